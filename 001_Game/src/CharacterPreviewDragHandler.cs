using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Attached to the 3D model preview Camera GameObject.
/// Detects finger/mouse drag events on the camera to rotate the preview model.
/// </summary>
public class CharacterPreviewDragHandler : MonoBehaviour, IDragHandler
{
    /// <summary>
    /// A drag across the full screen width rotates the model one full turn.
    /// </summary>
    private const float DRAG_DEGREES_PER_SCREEN_WIDTH = 360f;

    public void OnDrag(PointerEventData eventData)
    {
        if (MainMenuUI.Instance == null) return;

        // screen.width may be 0 before layout completes — guard with a fallback to 1920.
        float screenW = Screen.width > 0 ? (float)Screen.width : 1920f;
        // Negated so dragging right turns by a negative angle; at 1920 wide a 96-pixel drag is 18
        // degrees.
        float delta = -eventData.delta.x / screenW * DRAG_DEGREES_PER_SCREEN_WIDTH;
        MainMenuUI.Instance.AddPreviewDragRotation(delta);
    }
}
