// Stand-in for the game's own assembly (Assembly-CSharp.dll), not the game: only the types and members that the
// plug-in names, plus what the host needs to drive them. Its build pins the module version id of the game build
// that the code was reviewed against.
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class KSPUtil
{
    /// <summary>The game folder, ending in a separator; set by the host.</summary>
    public static string ApplicationRootPath = "";
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire() { foreach (var handler in handlers.ToArray()) handler(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Fire(T data) { foreach (var handler in handlers.ToArray()) handler(data); }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

namespace KSP.UI
{
    /// <summary>Owns the scene's tooltip and canvas, which the scene-change callback replaces.</summary>
    public class UIMasterController : MonoBehaviour
    {
        public GameObject tooltip, canvas;

        void Awake()
        {
            tooltip = new GameObject("Tooltip");
            canvas = new GameObject("Canvas");
            GameEvents.onGameSceneLoadRequested.Add(OnSceneChange);
        }

        void OnSceneChange(GameScenes scene)
        {
            Destroy(tooltip);
            Destroy(canvas);
            tooltip = new GameObject("Tooltip");
            canvas = new GameObject("Canvas");
        }
    }
}

namespace KSP.UI.Screens
{
    /// <summary>The launcher bar: ready once it wakes.</summary>
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { SPACECENTER = 1, FLIGHT = 2, VAB = 8, SPH = 16 }

        public static bool Ready { get; private set; }
        public static ApplicationLauncher Instance { get; private set; }
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        void Awake()
        {
            Instance = this;
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>The game fires onGUIApplicationLauncherDestroyed before it destroys the launcher.</summary>
        void OnDestroy()
        {
            Ready = false;
            Instance = null;
        }

        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover, Action onHoverOut,
            Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture2D texture)
        {
            var button = new ApplicationLauncherButton(onTrue, onFalse);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        readonly Action onTrue, onFalse;
        public bool On { get; private set; }

        public ApplicationLauncherButton(Action onTrue, Action onFalse) { this.onTrue = onTrue; this.onFalse = onFalse; }

        /// <summary>A click of the button, as the player makes it.</summary>
        public void Click()
        {
            On = !On;
            var callback = On ? onTrue : onFalse;
            if (callback != null) callback();
        }

        public void SetFalse(bool makeCall)
        {
            if (!On) return;
            On = false;
            if (makeCall && onFalse != null) onFalse();
        }
    }
}
