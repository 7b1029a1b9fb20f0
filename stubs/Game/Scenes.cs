// Stand-in for the host game's two scenes (not the game's scenes): the objects the mod looks up,
// built through the engine stand-in's scene builders.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScenes
{
    /// <summary>Registers "MainMenuScene" and "MainScene" with the engine stand-in.</summary>
    public static void Register()
    {
        SceneManager.Register("MainMenuScene", BuildMainMenu);
        SceneManager.Register("MainScene", BuildMain);
    }

    private static void BuildMainMenu()
    {
        new GameObject("SoundManager").AddComponent<SoundManager>();
        GameObject canvas = new GameObject("Canvas");
        canvas.AddComponent<Canvas>();
        StartMenuScreen menu = canvas.AddComponent<StartMenuScreen>();
        menu.standardLayout = new GameObject("StandardLayout");
        menu.standardLayout.transform.SetParent(canvas.transform);
        new GameObject("Main Camera").AddComponent<Camera>();
    }

    private static void BuildMain()
    {
    }
}
