/*
 * In presenter mode, releasing P toggles a split view in which the main camera takes the left
 * half, the remote character's camera is activated on the right half and the presenter UI is
 * shown; toggling off restores the full screen.
 */
using System.Linq;
using UnityEngine;

public class SplitScreen : MonoBehaviour
{
    public GameObject PresentModeUI;
    public bool EnablePresenterMode;
    private bool _splitScreenEnabled;

    public Camera LocalPlayerCamera => Camera.main;
    /// <summary>
    /// Searched anew on each access, and null until a Character not owned locally exists.
    /// </summary>
    public Camera OtherPlayerCamera => FindObjectsOfType<Character>().FirstOrDefault(c => !c.IsLocalPlayer) is { } otherPlayer ? otherPlayer.Camera.GetComponent<Camera>() : null;

    private void Update()
    {
        if (EnablePresenterMode && Input.GetKeyUp(KeyCode.P))
        {
            _splitScreenEnabled = !_splitScreenEnabled;
            SetSplitScreenEnabled(_splitScreenEnabled);
        }
    }

    public void SetSplitScreenEnabled(bool enabled)
    {
        PresentModeUI.SetActive(enabled);
        
        if (enabled)
        {
            if (LocalPlayerCamera != null)
                LocalPlayerCamera.rect = new Rect(0, 0, 0.5f, 1);
            if (OtherPlayerCamera != null)
            {
                OtherPlayerCamera.gameObject.SetActive(true);
                // Viewport rects are normalized, so x 0.5 with width 0.5 is the right half.
                OtherPlayerCamera.rect = new Rect(0.5f, 0, 0.5f, 1);
            }
        }
        else
        {
            if (LocalPlayerCamera != null)
                LocalPlayerCamera.rect = new Rect(0, 0, 1, 1);
            if (OtherPlayerCamera != null)
                OtherPlayerCamera.gameObject.SetActive(false);
        }
    }
}
