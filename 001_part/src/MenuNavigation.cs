using UnityEngine;
using UnityEngine.SceneManagement;

// ReSharper disable once CheckNamespace
public class MenuNavigation : MonoBehaviour
{
    public GameObject MainMenu;
    public GameObject Hint;

    // Start is called before the first frame update
    void Start()
    {
        // Starts on the main menu with the hint hidden; the other methods switch between the two
        // screens.
        ShowMenu();
    }

    public void ShowMenu()
    {
        MainMenu.SetActive(true);
        Hint.SetActive(false);
    }

    public void StartGame()
    {
        // Loads the game scene by name, so it must be listed in the build settings.
        SceneManager.LoadSceneAsync("ObnoroTest");
    }

    public void ShowHint()
    {
        MainMenu.SetActive(false);
        Hint.SetActive(true);
    }
}
