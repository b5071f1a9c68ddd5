/*
 * Decides whether a named fix may run. The first call, under a lock, loads the option store from
 * the config file and hands it a per-feature dependency check and a default-reason lookup. Each
 * call then takes a live override if one exists, else the stored value, and still turns the fix
 * off whenever the compatibility layer gives a reason. A failed load is latched, so every later
 * call returns false. The dependency checks compare loaded assemblies by name and optionally by
 * module version id, and compare files by SHA-256 hashes cached per path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbalOverEngineering.Options
{
    public static class Settings
    {
        /// <summary>
        /// Serializes lazy loading and the message set, so concurrent first calls cannot build two
        /// stores or race the HashSet.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Stays null until the first Enabled call builds it, then is reused for the rest of the
        /// process.
        /// </summary>
        private static OptionStore store;
        /// <summary>
        /// Once set, Enabled returns false for every key without trying to load again.
        /// </summary>
        private static bool failed;
        /// <summary>
        /// Holds "key:reason" pairs so each distinct reason for a key is logged once, not on every
        /// query.
        /// </summary>
        private static readonly HashSet<string> compatibilityMessages = new HashSet<string>();

        /// <summary>
        /// Rebuilt from the application root on each access, not cached.
        /// </summary>
        public static string ConfigPath { get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalOverEngineering/Options.cfg"); } }

        /// <summary>
        /// Returns true only when loading succeeded, the key is on (live value first, else stored),
        /// and the compatibility layer reports no reason.
        /// </summary>
        public static bool Enabled(string key)
        {
            lock (gate)
            {
                if (failed) return false;
                // Any exception thrown while building or logging the store, including from the
                // OptionStore constructor, latches failed and disables every fix.
                if (store == null) try
                {
                    var support = new Support();
                    store = new OptionStore(ConfigPath, support.Check, feature => CommunityFixes.DefaultReason(feature.Key));
                    Debug.Log("[KOE Runtime] " + RuntimeCompatibility.Description);
                    Debug.Log("[KOE Options] " + (store.Created ? "Generated " : "Read ") + ConfigPath);
                    // The reason is appended after "; " only when the store reports one; a null
                    // reason logs just key=value.
                    foreach (var feature in Catalog.Features) Debug.Log("[KOE Options] " + feature.Key + "=" + store.Enabled(feature.Key) + (store.Reason(feature.Key) == null ? "" : "; " + store.Reason(feature.Key)));
                }
                catch (Exception exception) { failed = true; Debug.LogError("[KOE Options] Cannot load config; fixes disabled: " + exception); return false; }
                // When a live value exists it replaces the stored one entirely, so a live false
                // turns the fix off even when the file enables it.
                if (!(LiveOptions.TryGet(key, out bool stored) ? stored : store.Enabled(key))) return false;
                string reason;
                // An exception here is treated as a reason, so an unreadable compatibility state
                // disables the key instead of escaping to the caller.
                try { reason = CommunityFixes.Reason(key); } catch (Exception exception) { reason = "compatibility state unavailable: " + exception.GetType().Name; }
                if (reason == null) return true;
                // HashSet.Add returns false for a repeat, so the same reason is logged once, while
                // a new reason for the same key logs again.
                if (compatibilityMessages.Add(key + ":" + reason)) Debug.Log("[KOE Compatibility] " + key + " disabled: " + reason);
                return false;
            }
        }

        private sealed class Support
        {
            /// <summary>
            /// The assembly list is captured when Support is constructed, so assemblies loaded
            /// afterwards are not seen by these checks.
            /// </summary>
            private readonly Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            /// <summary>
            /// Keyed by full path, ignoring case, so one file shared by several features is hashed
            /// only once.
            /// </summary>
            private readonly Dictionary<string, string> hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Returns null when the file's hash equals any expected value. A missing file is not
            /// cached, so it is checked again on the next call.
            /// </summary>
            private string FileProblem(string relative, params string[] expected)
            {
                string path = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, relative);
                if (!hashes.TryGetValue(path, out string value))
                {
                    if (!System.IO.File.Exists(path)) return relative + " is missing";
                    // BitConverter produces "AB-CD-…"; removing dashes and lowering case yields
                    // "abcd…", the form of the expected strings.
                    using (SHA256 sha = SHA256.Create()) using (var stream = System.IO.File.OpenRead(path)) value = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    hashes[path] = value;
                }
                return Array.Exists(expected, hash => hash == value) ? null : relative + " identity is unverified";
            }

            /// <summary>
            /// Matches the first loaded assembly with the exact simple name. A null mvid means
            /// presence alone passes. A malformed mvid string makes the Guid constructor throw,
            /// which Check turns into a reason.
            /// </summary>
            private string AssemblyProblem(string name, string mvid = null)
            {
                var assembly = Array.Find(assemblies, candidate => candidate.GetName().Name == name);
                if (assembly == null) return name + " is missing";
                return mvid != null && assembly.ManifestModule.ModuleVersionId != new Guid(mvid) ? name + " version is unverified" : null;
            }

            private string Direct3D()
            {
                // IntPtr.Size of 8 means a 64-bit process.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || IntPtr.Size != 8) return "Windows x64 required";
                return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11 ? "Direct3D 11 required" : null;
            }

            /// <summary>
            /// Turns any exception from the checks into a reason string with the key, exception
            /// type and message, so a check can only disable its feature, never throw.
            /// </summary>
            public string Check(Feature feature)
            {
                try { return CheckFeature(feature); }
                catch (Exception exception) { return feature.Key + " dependency check failed: " + exception.GetType().Name + ": " + exception.Message; }
            }

            private string CheckFeature(Feature feature)
            {
                // This exact module version is required for every feature and is checked before
                // anything else.
                string problem = AssemblyProblem("Assembly-CSharp", "4b449f28-41f8-4227-adfa-ad3149c8fdba");
                if (problem != null) return problem;
                problem = AssemblyProblem("0Harmony");
                // A missing 0Harmony is returned at once except for these five requirements, which
                // go on to their own checks below.
                if (problem != null && feature.Requirement != "D3D11" && feature.Requirement != "UnityD3D11" && feature.Requirement != "OpticalFlow" && feature.Requirement != "Native" && feature.Requirement != "EveD3D11") return problem;
                // This key needs both the exact 0Harmony module and a matching file hash, whatever
                // its requirement.
                if (feature.Key == "Stock.PqsPatchStateMemo")
                    return AssemblyProblem("0Harmony", "212c5fc0-752a-439c-8523-73c986c00088") ?? FileProblem("GameData/000_Harmony/0Harmony.dll", "19ce60ac3280f72ec1751d36a40cb7e2fece2934df8345969dc7feb83bd633e4");
                switch (feature.Requirement)
                {
                    case "Deferred": return AssemblyProblem("Deferred");
                    case "Scatterer": return AssemblyProblem("scatterer");
                    case "CameraTools": return AssemblyProblem("CameraTools");
                    case "FAR": return AssemblyProblem("FerramAerospaceResearch", "4c2950d0-b874-40bb-9f5c-1800283c5f75");
                    case "FarNative":
                        // Checks that the managed assembly is loaded and its file matches, then
                        // the platform, then the player library hash. The first failure wins.
                        return (AssemblyProblem("FerramAerospaceResearch") ?? FileProblem("GameData/FerramAerospaceResearch/Plugins/FerramAerospaceResearch.dll", "cef968a7378b8a5a31fd3cfa3e5cf72fdca8c46248f8fe4280e56b42d8277fd5"))
                            ?? (Environment.OSVersion.Platform != PlatformID.Win32NT || IntPtr.Size != 8 ? "Windows x64 required" : FileProblem("UnityPlayer.dll", "e661981f033e2f1d32db6e44d43c0e0c1783b4cb3115caf393e7722673473317"));
                    case "FreeIva": return AssemblyProblem("FreeIva", "44f85c42-e554-4c92-842c-629cde208456");
                    case "KSPCF":
                        return AssemblyProblem("KSPCommunityFixes") ?? FileProblem("GameData/KSPCommunityFixes/Plugins/KSPCommunityFixes.dll", "e08ebbec7ab34f4f7ff56d6e900051bb0d259a4bc092881d7db3ca2f9f2e9a11");
                    case "KspCfCompute":
                        // Checks run in order: Direct3D, compute shader support, exact module
                        // version, then file hash.
                        return Direct3D() ?? (SystemInfo.supportsComputeShaders ? null : "Compute shaders required")
                            ?? AssemblyProblem("KSPCommunityFixes", "62bb7f54-2099-4f40-9a34-377c091e8538")
                            ?? FileProblem("GameData/KSPCommunityFixes/Plugins/KSPCommunityFixes.dll", "e08ebbec7ab34f4f7ff56d6e900051bb0d259a4bc092881d7db3ca2f9f2e9a11");
                    case "Waterfall":
                        return AssemblyProblem("Waterfall")
                            ?? FileProblem("GameData/Waterfall/Plugins/Waterfall.dll", "e68ec4b2cd7f65637a815b782f729ba7395ed78a2cde19dfd2d819e9a9913f0d");
                    case "Native":
                        if (Environment.OSVersion.Platform != PlatformID.Win32NT || IntPtr.Size != 8) return "Windows x64 required";
                        return FileProblem("UnityPlayer.dll", "e661981f033e2f1d32db6e44d43c0e0c1783b4cb3115caf393e7722673473317");
                    case "UnityD3D11":
                        return Direct3D() ?? FileProblem("UnityPlayer.dll", "e661981f033e2f1d32db6e44d43c0e0c1783b4cb3115caf393e7722673473317");
                    case "EVE":
                    case "EveD3D11":
                        // Either assembly may be null when not loaded; ManagedContract receives
                        // that as it is.
                        problem = ManagedContract.EveProblem(
                            Array.Find(assemblies, a => a.GetName().Name == "Atmosphere"),
                            Array.Find(assemblies, a => a.GetName().Name == "Utils"), feature.Name);
                        if (problem != null) return problem;
                        // EVE passes once the contract holds; EveD3D11 also needs Direct3D 11 on
                        // Windows x64.
                        return feature.Requirement == "EveD3D11" ? Direct3D() : null;
                    case "EveVisual": return Direct3D() ?? AssemblyProblem("Atmosphere");
                    case "ScattererD3D11": return Direct3D() ?? AssemblyProblem("scatterer");
                    case "Parallax":
                        Assembly parallax = Array.Find(assemblies, assembly => assembly.GetName().Name == "ParallaxContinued");
                        problem = ManagedContract.ParallaxProblem(parallax, feature.Name);
                        // Only BiomeRgbPreparation goes on to the indexed-biome check. Every other
                        // Parallax feature returns the contract result.
                        if (problem != null || feature.Name != "BiomeRgbPreparation") return problem;
                        Assembly kopernicus = Array.Find(assemblies, assembly => assembly.GetName().Name == "Kopernicus");
                        // GetType with throwOnError false yields null when the type is absent, so
                        // a missing type reaches IndexedBiomeProblem as null.
                        return ManagedContract.IndexedBiomeProblem(kopernicus == null ? null
                            : kopernicus.GetType("Kopernicus.Components.KopernicusCBAttributeMapSO", false));
                    case "Firefly":
                        // Both the plugin and API assemblies must be loaded. The plugin file may
                        // match either of two hashes. Only DepthLighting also needs Direct3D.
                        return AssemblyProblem("Firefly") ?? AssemblyProblem("FireflyAPI")
                            ?? FileProblem("GameData/Firefly/Plugins/Firefly.dll", "e312eede3f5f4837aadae302c721f8cbd67222b8722a5f01a5899f29dc288829", "91eceaec0eba59fe2695d865726809375716fa162e85e1fe0dc09e85f7129c8d")
                            ?? FileProblem("GameData/FireflyAPI/Plugins/FireflyAPI.dll", "b9fd1f72f3dd3fce34caf1ff424172af881be5e2262117fdec88268d7ebe637d")
                            ?? FileProblem("GameData/Firefly/Assets/fireflybundle.ksp", "abe1db2b133decab1c879ac03660dee919b3e245b6c659883a0ddd527ce6be28")
                            ?? (feature.Name == "DepthLighting" ? Direct3D() : null);
                    case "D3D11": return Direct3D() ?? AssemblyProblem("Deferred");
                    // Under RuntimeCompatibility.IsWine the vendor test is skipped and the
                    // hardware probe alone decides.
                    case "OpticalFlow": return Direct3D() ?? (!RuntimeCompatibility.IsWine && SystemInfo.graphicsDeviceVendorID != 0x10de ? "NVIDIA Optical Flow hardware required" : HardwareProbe.OpticalFlow());
                }
                // A requirement not listed above, including null, passes once the shared assembly
                // checks have passed.
                return null;
            }
        }
    }
}
