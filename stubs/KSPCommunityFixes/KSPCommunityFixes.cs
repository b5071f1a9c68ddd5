// Stand-in for the KSPCommunityFixes mod (KSPCommunityFixes.dll), not the mod: only the patch state that the
// options core reads, set from GameData/KSPCommunityFixes/Settings.cfg ("Name = true" lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KSPCommunityFixes
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class KSPCommunityFixes : MonoBehaviour
    {
        public static HashSet<string> enabledPatches = new HashSet<string>();

        internal static string[] EnabledInSettings()
        {
            string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KSPCommunityFixes/Settings.cfg");
            if (!File.Exists(path)) return new string[0];
            return File.ReadAllLines(path).Select(line => line.Split('=')).Where(parts => parts.Length == 2
                && parts[1].Trim().Equals("true", StringComparison.OrdinalIgnoreCase)).Select(parts => parts[0].Trim()).ToArray();
        }

        /// <summary>Called by the game when loading ends: the patches are applied then.</summary>
        public void ModuleManagerPostLoad()
        {
            foreach (string name in EnabledInSettings()) if (name != "KSPCFFastLoader") enabledPatches.Add(name);
        }
    }
}

namespace KSPCommunityFixes.Performance
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class KSPCFFastLoader : MonoBehaviour
    {
        public static bool IsPatchEnabled { get; private set; }

        void Awake() { IsPatchEnabled = global::KSPCommunityFixes.KSPCommunityFixes.EnabledInSettings().Contains("KSPCFFastLoader"); }
    }
}
