/*
 * Provides an in-game toolbar button and window for toggling catalog features, editing the config
 * file at Settings.ConfigPath in place. Load reads the file into editable values, a snapshot of
 * them, and the raw bytes. Save refuses to write if those bytes no longer match the file, rewrites
 * known option lines, appends any missing features, and swaps in the result through a temp file.
 * It then offers each changed option to LiveOptions and reports whether any need a restart.
 * Opening the window always reloads, so unsaved edits are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace KerbalOverEngineering.Options
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class OptionsWindow : MonoBehaviour
    {
        /// <summary>
        /// Current toggle states shown in the window, one per catalog key.
        /// </summary>
        private readonly Dictionary<string, bool> values = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// States as of the last Load or Save; Save compares against these to find which options
        /// changed.
        /// </summary>
        private readonly Dictionary<string, bool> loadedValues = new Dictionary<string, bool>(StringComparer.Ordinal);
        private KSP.UI.Screens.ApplicationLauncherButton button;
        private Texture2D icon;
        private Rect window = new Rect(200, 100, 700, 600);
        private Vector2 scroll;
        private string selected = "Stock", error = "";
        /// <summary>
        /// Exact file contents from the last Load or Save, used to detect edits made outside the
        /// window.
        /// </summary>
        private byte[] loadedFile;
        /// <summary>
        /// Enables the Save button; set when a toggle changes and cleared on open and after a save.
        /// </summary>
        private bool visible, dirty;
        /// <summary>
        /// Per-group messages shown above that group's options.
        /// </summary>
        private Dictionary<string, string> notices;

        public void Awake()
        {
            // The addon is created once at startup, so it must survive scene changes to keep its
            // button and state.
            DontDestroyOnLoad(gameObject);
            // Touches Settings before Load, so that the config exists at Settings.ConfigPath
            // before it is read.
            Settings.Enabled("Stock.ExhaustSync");
            Load();
            notices = ModVersionNotices.Collect();
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            // If the launcher is already up, its ready event won't fire again, so the button is
            // added now; AddButton ignores a second call.
            if (KSP.UI.Screens.ApplicationLauncher.Ready) AddButton();
        }

        private void AddButton()
        {
            if (button != null || KSP.UI.Screens.ApplicationLauncher.Instance == null) return;
            icon = MakeIcon();
            // The open callback reloads from disk and clears the edited flag and message before
            // showing the window.
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                () => { Load(); dirty = false; error = ""; visible = true; },
                () => visible = false,
                null,
                null,
                null,
                null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT | KSP.UI.Screens.ApplicationLauncher.AppScenes.SPH | KSP.UI.Screens.ApplicationLauncher.AppScenes.VAB | KSP.UI.Screens.ApplicationLauncher.AppScenes.SPACECENTER,
                icon);
        }

        private void RemoveButton()
        {
            // Also safe to call when no button exists; the icon texture is destroyed with the
            // button.
            if (button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null) KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
            if (icon != null) Destroy(icon);
            icon = null;
        }

        private static Texture2D MakeIcon()
        {
            // Builds a 38x38 icon with a solid fill and a 5-row by 9-column glyph drawn at 3x
            // scale.
            var texture = new Texture2D(38, 38, TextureFormat.RGBA32, false);
            var pixels = Enumerable.Repeat(new Color32(63, 52, 132, 255), 38 * 38).ToArray();
            string[] glyph = { "101111111", "110101100", "100101110", "110101100", "101111111" };
            // Rows are flipped because texture row 0 is the bottom. Glyph row 0 lands on pixel
            // rows 27 to 25 and row 4 on rows 15 to 13. Column 8 lands on pixel columns 29 to 31,
            // after a left margin of 5.
            for (int row = 0; row < glyph.Length; row++)
                for (int column = 0; column < glyph[row].Length; column++)
                    if (glyph[row][column] == '1')
                        for (int y = 0; y < 3; y++)
                            for (int x = 0; x < 3; x++)
                                pixels[(27 - row * 3 - y) * 38 + 5 + column * 3 + x] = new Color32(255, 255, 255, 255);
            texture.SetPixels32(pixels); // Pixel order is bottom-left toward top-right.
            texture.Apply();
            return texture;
        }

        private void Load()
        {
            values.Clear();
            // Every feature is reset to off first, so missing or unreadable lines show unchecked.
            // With no file, that all-off state is what the window shows.
            foreach (var feature in Catalog.Features) values[feature.Key] = false;
            if (!File.Exists(Settings.ConfigPath)) return;
            // The bytes are taken before parsing so Save can tell whether anything touched the
            // file since.
            loadedFile = File.ReadAllBytes(Settings.ConfigPath);
            string group = "";
            foreach (string raw in File.ReadAllLines(Settings.ConfigPath))
            {
                string line = raw.Trim();
                // Unlike OptionStore, there is no schemaVersion or duplicate check here: a later
                // line simply overrides an earlier one, and keys not in the catalog are ignored.
                if (line.StartsWith("[") && line.EndsWith("]")) group = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("//") && !line.StartsWith("#"))
                {
                    int separator = line.IndexOf('=');
                    bool value;
                    if (separator > 0 && bool.TryParse(line.Substring(separator + 1).Trim(), out value))
                    {
                        string key = group + "." + line.Substring(0, separator).Trim();
                        if (values.ContainsKey(key)) values[key] = value;
                    }
                }
            }
            loadedValues.Clear();
            foreach (var pair in values) loadedValues.Add(pair.Key, pair.Value);
        }

        /// <summary>
        /// Decides which groups get a tab. Stock and Rendering always do; the named groups map to
        /// specific assembly names, matched case-sensitively. Any other group shows when an
        /// assembly has the group's name, ignoring case. It runs for every group on every Draw.
        /// </summary>
        private static bool Present(string group)
        {
            if (group == "Stock" || group == "Rendering") return true;
            string[] assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToArray();
            switch (group)
            {
                case "FreeIva": return assemblies.Contains("FreeIva");
                case "FAR": return assemblies.Contains("FerramAerospaceResearch");
                case "EVE": return assemblies.Contains("Atmosphere") || assemblies.Contains("Utils");
                case "Scatterer": return assemblies.Contains("scatterer");
                default: return assemblies.Any(n => string.Equals(n, group, StringComparison.OrdinalIgnoreCase));
            }
        }

        private bool Save()
        {
            string path = Settings.ConfigPath;
            // Throws if the file was never loaded here or its bytes differ from what Load or the
            // last Save saw; a deleted file makes ReadAllBytes throw. Draw shows either message.
            if (loadedFile == null || !loadedFile.SequenceEqual(File.ReadAllBytes(path))) throw new InvalidOperationException("Options.cfg changed outside this window; reopen it and try again.");
            var lines = File.ReadAllLines(path);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var output = new List<string>();
            string group = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) group = line.Substring(1, line.Length - 2).Trim();
                int equal = line.IndexOf('=');
                // Known option lines are rewritten in the form name = true/false without their
                // indentation; comments, headers, schemaVersion and unknown keys are copied as
                // they were.
                if (!line.StartsWith("//") && !line.StartsWith("#") && equal > 0)
                {
                    string key = group + "." + line.Substring(0, equal).Trim();
                    if (values.ContainsKey(key))
                    {
                        // Throwing here happens before anything is written, so the file is left
                        // unchanged.
                        if (!seen.Add(key)) throw new InvalidOperationException("Duplicate option: " + key);
                        output.Add(line.Substring(0, equal).Trim() + " = " + (values[key] ? "true" : "false"));
                        continue;
                    }
                }
                output.Add(raw);
            }
            // Features with no line in the file are appended under fresh section headers, one per
            // group, even if that section already exists; the parser accepts repeated headers.
            foreach (var addition in Catalog.Features.Where(f => !seen.Contains(f.Key)).GroupBy(f => f.Group))
            {
                output.Add(""); output.Add("[" + addition.Key + "]");
                foreach (var feature in addition) output.Add(feature.Name + " = " + (values[feature.Key] ? "true" : "false"));
            }
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllLines(temp, output, new UTF8Encoding(false));
                // File.Replace swaps the temp file over the original; if it fails, the finally
                // block removes the temp file.
                File.Replace(temp, path, null);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // Refreshing the bytes lets the next Save pass the outside-edit check.
            loadedFile = File.ReadAllBytes(path);
            bool restartNeeded = false;
            foreach (var pair in values)
            {
                bool previous;
                // Only options that changed since the snapshot are passed to LiveOptions.Apply; a
                // false result from any of them means a restart is needed.
                if (loadedValues.TryGetValue(pair.Key, out previous) && previous != pair.Value && !LiveOptions.Apply(pair.Key, pair.Value)) restartNeeded = true;
            }
            loadedValues.Clear();
            foreach (var pair in values) loadedValues.Add(pair.Key, pair.Value);
            dirty = false;
            return restartNeeded;
        }

        private void OnGUI()
        {
            // The instance ID keeps the window ID stable across frames; the returned rect keeps
            // the position after dragging.
            if (visible) window = GUILayout.Window(GetInstanceID(), window, Draw, "KOE settings");
        }

        private void Draw(int id)
        {
            GUILayout.Label("Live options apply after Save; other changes require restarting KSP.");
            // The tab list is recomputed every frame from catalog order, filtered to groups that
            // are present.
            var groups = Catalog.Features.Select(f => f.Group).Distinct().Where(Present).ToArray();
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(160));
            // Toggles drawn in button style act as tabs; pressing one selects its group.
            foreach (string group in groups) if (GUILayout.Toggle(selected == group, group, GUI.skin.button)) selected = group;
            GUILayout.EndVertical();
            scroll = GUILayout.BeginScrollView(scroll);
            string notice;
            if (notices.TryGetValue(selected, out notice)) GUILayout.Label(notice);
            foreach (var feature in Catalog.Features.Where(f => f.Group == selected))
            {
                // For live options the label shows the currently active state; all others are
                // marked as needing a restart.
                bool before = values[feature.Key], liveValue, live = LiveOptions.TryGet(feature.Key, out liveValue);
                string status = live ? "  ·  Live (active: " + (liveValue ? "on" : "off") + ")" : "  ·  Restart required";
                bool after = GUILayout.Toggle(before, feature.Name + status);
                if (after != before) { values[feature.Key] = after; dirty = true; }
                if (feature.Parent != null) GUILayout.Label("Requires " + feature.Parent);
            }
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(error)) GUILayout.Label(error);
            GUILayout.BeginHorizontal();
            // Save is greyed out until something changes; GUI.enabled is reset afterwards so Close
            // stays usable.
            GUI.enabled = dirty;
            if (GUILayout.Button("Save"))
            {
                // A true result means some changes could not be applied live.
                try { error = Save() ? "Saved. Restart KSP for remaining changes." : "Saved and applied."; }
                catch (Exception caught) { error = "Could not save: " + caught.Message; }
            }
            GUI.enabled = true;
            // The false argument resets the toolbar button without running its close callback.
            if (GUILayout.Button("Close")) { visible = false; if (button != null) button.SetFalse(false); }
            GUILayout.EndHorizontal();
            // Called last so the window can be dragged from any area not taken by a control.
            GUI.DragWindow();
        }

        public void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            // Unsubscribes first so a late launcher event can't add the button back after it is
            // removed.
            RemoveButton();
        }
    }
}
