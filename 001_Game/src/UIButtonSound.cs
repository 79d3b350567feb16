using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Plays the UI hover and click sounds for the button on the same object. A button that is not
/// interactable stays silent.
/// </summary>
public class UIButtonSound : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
    private const float ClickVolume = 0.5f;
    private const float HoverVolume = 0.25f;

    private Selectable selectable;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!CanSound()) return;
        SFXManager.Instance?.Play(SFXType.UIHover, HoverVolume);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only the left button clicks a uGUI button.
        if (eventData.button != PointerEventData.InputButton.Left) return;
        if (!CanSound()) return;
        SFXManager.Instance?.Play(SFXType.UIClick, ClickVolume);
    }

    private bool CanSound()
    {
        // Looked up on first use, so it does not matter which component was added first.
        if (selectable == null) selectable = GetComponent<Selectable>();
        return selectable == null || (selectable.isActiveAndEnabled && selectable.IsInteractable());
    }
}
