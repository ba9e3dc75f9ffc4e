// Stand-in for the game's own start: registers the game's scenes (built in code) and opens the main menu.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameStandIn
{
    public const string MainMenuScene = "MainMenu";

    /// <summary>Registers every scene the game stand-in can build; the host calls it before the loader starts.</summary>
    public static void Register()
    {
        SceneManager.RegisterScene(MainMenuScene, BuildMainMenu);
    }

    /// <summary>Opens the main menu; it is built at the start of the next frame.</summary>
    public static void Start() => SceneManager.LoadScene(MainMenuScene);

    private static void BuildMainMenu()
    {
        new GameObject("MainMenu");
        Debug.Log("Main menu loaded");
    }
}
