// Stand-in for the game's own start: creates its services, registers the game's scenes (built in code) and opens the main menu.
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameStandIn
{
    public const string MainMenuScene = "MainMenu";

    /// <summary>Creates the game's services and registers every scene the game stand-in can build; the host calls it before the loader starts.</summary>
    public static void Register()
    {
        GameMenus.CreateServices();
        ContentBuiltIn.Register();
        ContentBuiltInSpells.Register();
        ContentBuiltInBuildings.Register();
        SceneManager.RegisterScene(MainMenuScene, BuildMainMenu);
        SceneManager.RegisterScene(TABSSceneManager.GameScene, GameMenus.BuildGameScene);
        EditorScene.Register();
    }

    /// <summary>Reads the player's custom content (saved units and factions) as the game does at boot, then opens the main menu; it is built at the start of the next frame.</summary>
    public static void Start()
    {
        new Landfall.TABS.Workshop.LocalCustomContentLoader().SearchForLocalCustomContent();
        SceneManager.LoadScene(MainMenuScene);
    }

    private static void BuildMainMenu()
    {
        new GameObject("MainMenu");
        GameMenus.BuildMainMenu();
        Debug.Log("Main menu loaded");
    }
}
