/*
 * When the exit button is clicked, loads the scene named MainMenu asynchronously.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class EndMenu : MonoBehaviour
{
    public Button ExitButton;

    private void Awake() {
        ExitButton.onClick.AddListener(OnExitButtonClicked);
    }

    private void OnExitButtonClicked()
    {
        SceneManager.LoadSceneAsync("MainMenu");
    }
}
