// Stand-in for the game's executable, not the game: it does the game's part at start-up and no more. It loads the
// plug-ins under GameData, starts their [KSPAddon(Instantly)] behaviours, runs frames through loading, changes
// scene to the main menu and the Space Center, where the launcher is ready, takes scripted clicks one a frame,
// prints each drawn window, and ends with a scene change to Flight.
// Usage: mono KSP.exe [--game FOLDER] [CLICK ...]; a click is "launcher" or the label of a control.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game");
        var clicks = args.ToList();
        if (clicks.Count >= 2 && clicks[0] == "--game") { root = clicks[1]; clicks.RemoveRange(0, 2); }
        KSPUtil.ApplicationRootPath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        HighLogic.LoadedScene = GameScenes.LOADING;
        // Plug-ins reference each other by name, whatever folder they were loaded from.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, request) => AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => assembly.GetName().Name == new AssemblyName(request.Name).Name);
        var plugins = Directory.GetFiles(Path.Combine(root, "GameData"), "*.dll", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal).Select(Assembly.LoadFrom).ToArray();
        var ui = new GameObject("UIMasterController").AddComponent<UIMasterController>();
        foreach (var type in plugins.SelectMany(assembly => assembly.GetTypes()))
            if (typeof(MonoBehaviour).IsAssignableFrom(type) && type.GetCustomAttributes(typeof(KSPAddon), false)
                .Cast<KSPAddon>().Any(addon => addon.startup == KSPAddon.Startup.Instantly))
                new GameObject(type.Name).AddComponent(type);
        Frames(3);
        foreach (var behaviour in Frame.Behaviours)
        {
            var postLoad = behaviour.GetType().GetMethod("ModuleManagerPostLoad", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (postLoad != null) postLoad.Invoke(behaviour, null);
        }
        Frames(3);
        ChangeScene(GameScenes.MAINMENU);
        Frames(1);
        ChangeScene(GameScenes.SPACECENTER);
        new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
        Frames(1);
        foreach (string click in clicks)
        {
            Console.WriteLine("> click " + click);
            if (click == "launcher") foreach (var button in ApplicationLauncher.Instance.Buttons.ToArray()) button.Click();
            else GUI.Click = click;
            Frames(1);
            if (GUI.Click != null) Console.WriteLine("> nothing to click: " + click);
            GUI.Click = null;
        }
        GameObject tooltip = ui.tooltip, canvas = ui.canvas;
        ChangeScene(GameScenes.FLIGHT);
        Console.WriteLine("> right after the scene change to FLIGHT: old tooltip " + (tooltip != null ? "alive" : "destroyed")
            + ", old canvas " + (canvas != null ? "alive" : "destroyed"));
        Frames(1);
    }

    static void Frames(int count)
    {
        for (int frame = 0; frame < count; frame++)
        {
            Frame.Run();
            foreach (string line in GUI.Drawn) Console.WriteLine("| " + line);
            GUI.Drawn.Clear();
        }
    }

    static void ChangeScene(GameScenes scene)
    {
        GameEvents.onGUIApplicationLauncherDestroyed.Fire();
        if (ApplicationLauncher.Instance != null) UnityEngine.Object.DestroyImmediate(ApplicationLauncher.Instance.gameObject);
        Console.WriteLine("> scene " + scene);
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        HighLogic.LoadedScene = scene;
    }
}
