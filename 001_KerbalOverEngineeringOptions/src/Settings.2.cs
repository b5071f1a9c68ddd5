using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbalOverEngineering.Options
{
    /// <summary>
    /// Gatekeeper for every fix: a fix runs only when the config, live overrides and compatibility
    /// checks all allow it. All state is static and guarded by one lock.
    /// </summary>
    public static class Settings
    {
        private static readonly object gate = new object();
        private static OptionStore store;
        private static bool failed;
        private static readonly HashSet<string> compatibilityMessages = new HashSet<string>();

        public static string ConfigPath => Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalOverEngineering/Options.cfg");

        public static bool Enabled(string key)
        {
            lock (gate)
            {
                // A failed load is sticky: once the config cannot be read, every fix stays off for
                // the rest of the session instead of retrying on each call.
                if (failed)
                    return false;

                // Lazy load on first query, inside the lock, so the store is built and its summary
                // logged exactly once even if several callers race.
                if (store == null)
                {
                    try
                    {
                        // Support snapshots the loaded assemblies when it is built, so assemblies
                        // loaded after the first Enabled call are not seen by the dependency
                        // checks.
                        var support = new Support();
                        store = new OptionStore(ConfigPath, support.Check, feature => CommunityFixes.DefaultReason(feature.Key));
                        Debug.Log($"[KOE Runtime] {RuntimeCompatibility.Description}");
                        Debug.Log($"[KOE Options] {(store.Created ? "Generated " : "Read ")}{ConfigPath}");
                        foreach (var feature in Catalog.Features)
                            Debug.Log($"[KOE Options] {feature.Key}={store.Enabled(feature.Key)}{(store.Reason(feature.Key) == null ? "" : "; " + store.Reason(feature.Key))}");
                    }
                    catch (Exception ex)
                    {
                        failed = true;
                        Debug.LogError("[KOE Options] Cannot load config; fixes disabled: " + ex);
                        return false;
                    }
                }

                // A live override wins over the stored value; only keys without one fall back to
                // the config file.
                if (!(LiveOptions.TryGet(key, out var enabled) ? enabled : store.Enabled(key)))
                    return false;
                string reason;
                // The compatibility reason is asked on every call, not cached, so a fix can become
                // disabled later in the session. A throwing check counts as a reason, which turns
                // the fix off rather than letting the exception escape.
                try { reason = CommunityFixes.Reason(key); }
                catch (Exception e) { reason = "compatibility state unavailable: " + e.GetType().Name; }
                if (reason == null)
                    return true;
                // Logs each distinct key and reason pair once; a repeated query with the same
                // reason stays quiet, but a new reason for the same key is logged again.
                if (compatibilityMessages.Add(key + ":" + reason))
                    Debug.Log($"[KOE Compatibility] {key} disabled: {reason}");
                return false;
            }
        }

        /// <summary>
        /// Decides whether a feature's dependencies are present and match pinned identities. Each
        /// check returns null when satisfied, or a short reason string.
        /// </summary>
        private sealed class Support
        {
            private readonly Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            /// <summary>
            /// File hashes are cached by full path, case-insensitively, so a file shared by several
            /// features is hashed at most once per Support instance. Only existing files are
            /// cached; a missing file is checked again next time.
            /// </summary>
            private readonly Dictionary<string, string> hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            private string FileProblem(string relative, params string[] expected)
            {
                var path = Path.Combine(KSPUtil.ApplicationRootPath, relative);
                if (!hashes.TryGetValue(path, out var actual))
                {
                    if (!File.Exists(path))
                        return relative + " is missing";
                    using (var sha = SHA256.Create())
                    using (var stream = File.OpenRead(path))
                        actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    hashes[path] = actual;
                }
                // Any of several expected hashes is accepted. The hash is compared as lowercase
                // hex without dashes, e.g. bytes 0xAB 0x01 become "ab01".
                return expected.Contains(actual) ? null : relative + " identity is unverified";
            }

            private string AssemblyProblem(string name, string mvid = null)
            {
                var assembly = assemblies.FirstOrDefault(a => a.GetName().Name == name);
                if (assembly == null)
                    return name + " is missing";
                // With no module version id, presence alone is enough; with one, the exact build
                // must match.
                return mvid == null || assembly.ManifestModule.ModuleVersionId == new Guid(mvid)
                    ? null
                    : name + " version is unverified";
            }

            private string Direct3D()
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || IntPtr.Size != 8)
                    return "Windows x64 required";
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
                    return "Direct3D 11 required";
                return null;
            }

            /// <summary>
            /// Turns any exception from a check into a reason, so one broken dependency probe
            /// disables only that feature.
            /// </summary>
            public string Check(Feature feature)
            {
                try
                {
                    return CheckFeature(feature);
                }
                catch (Exception ex)
                {
                    return feature.Key + " dependency check failed: " + ex.GetType().Name + ": " + ex.Message;
                }
            }

            private string CheckFeature(Feature feature)
            {
                // Every feature needs the pinned game assembly, whatever its requirement.
                var problem = AssemblyProblem("Assembly-CSharp", "4b449f28-41f8-4227-adfa-ad3149c8fdba");
                if (problem != null) return problem;
                problem = AssemblyProblem("0Harmony");
                // These requirements do not need Harmony, so its absence is ignored for them and
                // still fails every other requirement.
                if (problem != null && feature.Requirement != "D3D11" && feature.Requirement != "UnityD3D11" && feature.Requirement != "OpticalFlow" && feature.Requirement != "Native" && feature.Requirement != "EveD3D11")
                    return problem;
                if (feature.Key == "Stock.PqsPatchStateMemo")
                {
                    // This feature pins Harmony twice, by module version id and by file hash, and
                    // skips the requirement switch entirely.
                    var harmony = AssemblyProblem("0Harmony", "212c5fc0-752a-439c-8523-73c986c00088") ??
                        FileProblem("GameData/000_Harmony/0Harmony.dll", "19ce60ac3280f72ec1751d36a40cb7e2fece2934df8345969dc7feb83bd633e4");
                    return harmony;
                }

                switch (feature.Requirement)
                {
                    case "Deferred":
                        return AssemblyProblem("Deferred");
                    case "Scatterer":
                        return AssemblyProblem("scatterer");
                    case "CameraTools":
                        return AssemblyProblem("CameraTools");
                    case "FAR":
                        return AssemblyProblem("FerramAerospaceResearch", "4c2950d0-b874-40bb-9f5c-1800283c5f75");
                    case "FarNative":
                        return AssemblyProblem("FerramAerospaceResearch") ??
                            FileProblem("GameData/FerramAerospaceResearch/Plugins/FerramAerospaceResearch.dll", "cef968a7378b8a5a31fd3cfa3e5cf72fdca8c46248f8fe4280e56b42d8277fd5") ??
                            (!(Environment.OSVersion.Platform == PlatformID.Win32NT && IntPtr.Size == 8) ? "Windows x64 required" :
                            FileProblem("UnityPlayer.dll", "e661981f033e2f1d32db6e44d43c0e0c1783b4cb3115caf393e7722673473317"));
                    case "FreeIva":
                        return AssemblyProblem("FreeIva", "44f85c42-e554-4c92-842c-629cde208456");
                    case "KSPCF":
                        return AssemblyProblem("KSPCommunityFixes") ??
                            FileProblem("GameData/KSPCommunityFixes/Plugins/KSPCommunityFixes.dll", "e08ebbec7ab34f4f7ff56d6e900051bb0d259a4bc092881d7db3ca2f9f2e9a11");
                    case "KspCfCompute":
                        var gpu = Direct3D() ?? (SystemInfo.supportsComputeShaders ? null : "Compute shaders required");
                        return gpu ?? AssemblyProblem("KSPCommunityFixes", "62bb7f54-2099-4f40-9a34-377c091e8538") ??
                            FileProblem("GameData/KSPCommunityFixes/Plugins/KSPCommunityFixes.dll", "e08ebbec7ab34f4f7ff56d6e900051bb0d259a4bc092881d7db3ca2f9f2e9a11");
                    case "Waterfall":
                        return AssemblyProblem("Waterfall") ??
                            FileProblem("GameData/Waterfall/Plugins/Waterfall.dll", "e68ec4b2cd7f65637a815b782f729ba7395ed78a2cde19dfd2d819e9a9913f0d");
                    case "Native":
                        if (!(Environment.OSVersion.Platform == PlatformID.Win32NT && IntPtr.Size == 8))
                            return "Windows x64 required";
                        return FileProblem("UnityPlayer.dll", "e661981f033e2f1d32db6e44d43c0e0c1783b4cb3115caf393e7722673473317");
                    case "UnityD3D11":
                        var native = Direct3D();
                        return native ?? FileProblem("UnityPlayer.dll", "e661981f033e2f1d32db6e44d43c0e0c1783b4cb3115caf393e7722673473317");
                    case "EVE":
                    case "EveD3D11":
                        var atmosphere = assemblies.FirstOrDefault(a => a.GetName().Name == "Atmosphere");
                        var utils = assemblies.FirstOrDefault(a => a.GetName().Name == "Utils");
                        var eve = ManagedContract.EveProblem(atmosphere, utils, feature.Name);
                        if (eve != null)
                            return eve;
                        // Both EVE requirements share the managed contract check; only EveD3D11
                        // also needs Direct3D 11.
                        return feature.Requirement == "EveD3D11" ? Direct3D() : null;
                    case "Parallax":
                        var parallax = assemblies.FirstOrDefault(a => a.GetName().Name == "ParallaxContinued");
                        var reason = ManagedContract.ParallaxProblem(parallax, feature.Name);
                        // Only BiomeRgbPreparation goes on to need Kopernicus; other Parallax
                        // features stop after the Parallax check.
                        if (reason != null || feature.Name != "BiomeRgbPreparation") return reason;
                        var kopernicus = assemblies.FirstOrDefault(a => a.GetName().Name == "Kopernicus");
                        return ManagedContract.IndexedBiomeProblem(kopernicus == null ? null : kopernicus.GetType("Kopernicus.Components.KopernicusCBAttributeMapSO", false));
                    case "Firefly": {
                        var firefly = AssemblyProblem("Firefly") ?? AssemblyProblem("FireflyAPI") ??
                            FileProblem("GameData/Firefly/Plugins/Firefly.dll", "e312eede3f5f4837aadae302c721f8cbd67222b8722a5f01a5899f29dc288829", "91eda0df1d1f6502bc80cf48fde8bc6cbe8fdfeb1da7e087dc9a6e6305238aec") ??
                            FileProblem("GameData/FireflyAPI/Plugins/FireflyAPI.dll", "b9fd1f72f3dd3fce34caf1ff424172af881be5e2262117fdec88268d7ebe637d") ??
                            FileProblem("GameData/Firefly/Assets/fireflybundle.ksp", "abe1db2b133decab1c879ac03660dee919b3e245b6c659883a0ddd527ce6be28");
                        // The chain stops at the first missing assembly or mismatched file; only
                        // DepthLighting adds the Direct3D requirement.
                        return firefly ?? (feature.Name == "DepthLighting" ? Direct3D() : null);
                    }
                    case "D3D11":
                        return Direct3D() ?? AssemblyProblem("Deferred");
                    case "OpticalFlow":
                        var direct3d = Direct3D();
                        if (direct3d != null)
                            return direct3d;
                        // Under Wine the vendor id test is skipped, and the hardware probe alone
                        // decides.
                        if (!RuntimeCompatibility.IsWine && SystemInfo.graphicsDeviceVendorID != 0x10DE)
                            return "NVIDIA Optical Flow hardware required";
                        return HardwareProbe.OpticalFlow();
                    default:
                        // Unknown or empty requirements impose nothing beyond the game assembly
                        // and Harmony checks above.
                        return null;
                }
            }
        }
    }
}
