using UnityEngine;

/// <summary>
/// Added to the title screen object by GameManager.Start. Tells GameManager the title has gone
/// however it goes, destroyed or only switched off, so the hub is never left waiting behind a
/// title that no longer shows. OnTitleScreenDismissed is one-shot, so the call after the title's
/// own notice does nothing.
/// </summary>
public class TitleScreenNotifier : MonoBehaviour
{
    private void OnDisable()
    {
        if (GameManager.Instance != null)
            GameManager.Instance.OnTitleScreenDismissed();
    }
}
