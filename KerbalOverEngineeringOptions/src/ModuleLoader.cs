/*
 * Loads an embedded plugin assembly and starts its components when its settings group is enabled,
 * optionally deferring until a compatibility mod is ready. Start reads the group names from
 * module.info and either calls StartNow directly or hands the wrapper to a persistent
 * CompatibilityStart, whose coroutine calls StartNow later. StartNow loads module.bin and adds one
 * persistent GameObject for each type listed on the later manifest lines.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace KerbalOverEngineering.Options {
    public static class ModuleLoader {
        public static void Start(Assembly wrapper) {
            if (CommunityFixes.Present) {
                // Only the first manifest line, the comma-separated group names, is needed to
                // decide whether to defer.
                string line; using (var reader = new StreamReader(wrapper.GetManifestResourceStream("module.info"))) line = reader.ReadLine();
                bool post = false, stock = false;
                foreach (string name in line.Split(','))
                { post |= CommunityFixes.NeedsPostLoad(name.Trim()); stock |= CommunityFixes.ReplacesStockLoader(name.Trim()); }
                if (post || stock) {
                    var host = new GameObject("KOE compatibility initialization");
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    host.AddComponent<CompatibilityStart>().Begin(wrapper, post);
                    return;
                }
            }
            StartNow(wrapper);
        }

        internal static void StartNow(Assembly wrapper) {
            try {
                // Splitting on newline and then trimming each line tolerates CRLF endings. The
                // first line lists groups, and each later non-empty line names a type in the
                // loaded plugin.
                string[] manifest; using (var reader = new StreamReader(wrapper.GetManifestResourceStream("module.info"))) manifest = reader.ReadToEnd().Trim().Split('\n');
                bool enabled = false;
                string pluginGroup = manifest[0].Trim();
                foreach (string name in pluginGroup.Split(','))
                    enabled |= Settings.Enabled(name.Trim());
                if (!enabled) return;
                byte[] plugin; using (var resource = wrapper.GetManifestResourceStream("module.bin")) using (var copy = new MemoryStream()) { resource.CopyTo(copy); plugin = copy.ToArray(); }
                var assembly = Assembly.Load(plugin);
                for (int index = 1; index < manifest.Length; index++) {
                    string name = manifest[index].Trim();
                    if (name.Length != 0) {
                        // Throws when a listed type is absent. The catch then logs and stops, and
                        // components already added stay in place.
                        var type = assembly.GetType(name, true);
                        var host = new GameObject("KOE " + name);
                        UnityEngine.Object.DontDestroyOnLoad(host);
                        host.AddComponent(type);
                    }
                }
            } catch (Exception error) { Debug.LogError("[KOE] Module disabled: " + wrapper.GetName().Name + ": " + error); }
        }
    }

    public sealed class CompatibilityStart : MonoBehaviour {
        public void Begin(Assembly wrapper, bool postLoad) { StartCoroutine(Wait(wrapper, postLoad)); }
        /// <summary>
        /// Waits one frame, then, when post-load is needed, polls each frame until ready. Leaving
        /// the loading scene first disables the module with a warning instead of starting it. The
        /// host is destroyed in both cases.
        /// </summary>
        System.Collections.IEnumerator Wait(Assembly wrapper, bool postLoad) {
            yield return null;
            while (postLoad && !CommunityFixes.Ready) {
                if (HighLogic.LoadedScene != GameScenes.LOADING) {
                    Debug.LogWarning("[KOE Compatibility] " + wrapper.GetName().Name + " disabled: KSPCF patch state unavailable");
                    Destroy(gameObject); yield break;
                }
                yield return null;
            }
            ModuleLoader.StartNow(wrapper);
            Destroy(gameObject);
        }
    }
}
