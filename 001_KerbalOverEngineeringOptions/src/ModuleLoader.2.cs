using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace KerbalOverEngineering.Options
{
    /// <summary>
    /// Starts an embedded implementation module, waiting for KSPCommunityFixes first when one of
    /// the module's features interacts with it.
    /// </summary>
    public static class ModuleLoader
    {
        public static void Start(Assembly wrapper)
        {
            if (CommunityFixes.Present)
            {
                string names;
                // Only the first line of module.info is read here: the comma-separated feature
                // names the module belongs to.
                using (var reader = new StreamReader(wrapper.GetManifestResourceStream("module.info")))
                    names = reader.ReadLine();
                bool post = false, loader = false;
                foreach (var raw in names.Split(','))
                {
                    var name = raw.Trim();
                    post |= CommunityFixes.NeedsPostLoad(name);
                    loader |= CommunityFixes.ReplacesStockLoader(name);
                }
                if (post || loader)
                {
                    var go = new GameObject("KOE compatibility initialization");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    // The component calls StartNow after waiting at least one frame, so returning
                    // here avoids starting the module twice.
                    go.AddComponent<CompatibilityStart>().Begin(wrapper, post);
                    return;
                }
            }
            StartNow(wrapper);
        }

        internal static void StartNow(Assembly wrapper)
        {
            try
            {
                string[] implementationNames;
                using (var reader = new StreamReader(wrapper.GetManifestResourceStream("module.info")))
                    implementationNames = reader.ReadToEnd().Trim().Split('\n');
                bool enabled = false;
                string wrapperNames = implementationNames[0].Trim();
                foreach (var name in wrapperNames.Split(','))
                    enabled |= Settings.Enabled(name.Trim());
                // The module assembly is never loaded unless at least one of its features is
                // enabled.
                if (!enabled)
                    return;
                byte[] bytes;
                using (var stream = wrapper.GetManifestResourceStream("module.bin"))
                using (var target = new MemoryStream())
                {
                    stream.CopyTo(target);
                    bytes = target.ToArray();
                }
                Assembly implementation = Assembly.Load(bytes);
                // Starts at 1 to skip the feature-name line; blank lines, such as one left by CRLF
                // splitting, are ignored.
                for (int i = 1; i < implementationNames.Length; i++)
                {
                    string typeName = implementationNames[i].Trim();
                    if (typeName.Length == 0)
                        continue;
                    // throwOnError is true, so a missing type goes to the catch below and disables
                    // the remaining components too.
                    Type type = implementation.GetType(typeName, true);
                    GameObject go = new GameObject("KOE " + typeName);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(type);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[KOE] Module disabled: " + wrapper.GetName().Name + ": " + e);
            }
        }
    }

    public sealed class CompatibilityStart : MonoBehaviour
    {
        public void Begin(Assembly wrapper, bool postLoad)
        {
            StartCoroutine(Wait(wrapper, postLoad));
        }

        IEnumerator Wait(Assembly wrapper, bool postLoad)
        {
            // The first yield defers the start by one frame even when no post-load wait is needed.
            yield return null;
            while (postLoad && !CommunityFixes.Ready)
            {
                // Once the loading scene is over, KSPCF's state will never become ready, so the
                // module is dropped rather than started against an unknown patch state.
                if (HighLogic.LoadedScene != GameScenes.LOADING)
                {
                    Debug.LogWarning("[KOE Compatibility] " + wrapper.GetName().Name + " disabled: KSPCF patch state unavailable");
                    UnityEngine.Object.Destroy(gameObject);
                    yield break;
                }
                yield return null;
            }
            ModuleLoader.StartNow(wrapper);
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public static class NativeAssets
    {
        public static string Extract(Assembly assembly)
        {
            string root;
            using (var sha = SHA256.Create())
            {
                using (Stream entry = assembly.GetManifestResourceStream("native.manifest"))
                using (MemoryStream manifest = new MemoryStream())
                {
                    entry.CopyTo(manifest);
                    // The cache folder is named after the manifest hash, so each distinct bundle
                    // of native files gets its own directory and files from different bundles do
                    // not mix.
                    root = Path.Combine(KSPUtil.ApplicationRootPath, "KerbalOverEngineering-cache/native/" +
                        BitConverter.ToString(sha.ComputeHash(manifest.ToArray())).Replace("-", "").ToLowerInvariant());
                }
            }
            Directory.CreateDirectory(root);
            foreach (string entryName in assembly.GetManifestResourceNames())
            {
                if (!entryName.StartsWith("native.file.", StringComparison.Ordinal))
                    continue;
                string fileName = entryName.Substring("native.file.".Length);
                // Rejects names holding directory parts so a resource cannot write outside the
                // cache folder.
                if (Path.GetFileName(fileName) != fileName)
                    throw new InvalidDataException("Unsafe native asset name");
                byte[] bytes;
                using (Stream entry = assembly.GetManifestResourceStream(entryName))
                using (MemoryStream target = new MemoryStream())
                {
                    entry.CopyTo(target);
                    bytes = target.ToArray();
                }
                var path = Path.Combine(root, fileName);
                // Rewrites a file only when it is missing or different, which avoids touching a
                // library that may already be loaded.
                if (!File.Exists(path) || !Equal(File.ReadAllBytes(path), bytes))
                {
                    // Writes to a uniquely named temporary file and then swaps it in, so a reader
                    // never sees a partly written file; the finally removes the temporary file if
                    // the swap fails.
                    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.WriteAllBytes(temporary, bytes);
                        if (File.Exists(path))
                            File.Replace(temporary, path, null);
                        else
                            File.Move(temporary, path);
                    }
                    finally
                    {
                        if (File.Exists(temporary))
                            File.Delete(temporary);
                    }
                }
            }
            return root;
        }

        static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(a)) == BitConverter.ToString(sha.ComputeHash(b));
        }
    }

    public sealed class Feature
    {
        /// <summary>
        /// Parent, when set, is the Key of another feature this one depends on; Requirement names
        /// the prerequisite group the feature needs.
        /// </summary>
        public readonly string Group, Name, Requirement, Parent;
        public readonly bool DefaultEnabled;
        /// <summary>
        /// Group and Name together form the unique key, e.g. "EVE.DdsDirectUpload" and
        /// "Stock.DdsDirectUpload" are different features.
        /// </summary>
        public string Key { get { return Group + "." + Name; } }
        public Feature(string group, string name, string requirement, string parent, bool defaultEnabled = true)
        {
            Group = group; Name = name; Requirement = requirement; Parent = parent; DefaultEnabled = defaultEnabled;
        }
    }

    public static class Catalog
    {
        public const int SchemaVersion = 1;
        static Feature F(string group, string name, string requirement, string parent = null, bool defaultEnabled = true)
        {
            return new Feature(group, name, requirement, parent, defaultEnabled);
        }
        /// <summary>
        /// Every Parent listed here refers to a feature declared earlier in the same array; two
        /// features here are off by default.
        /// </summary>
        public static readonly Feature[] Features = new[] {
            F("Stock","ExhaustSync","Harmony"), F("Stock","PropellantMessageCache","Harmony"),
            F("Stock","PropellantArgumentReuse","Harmony","Stock.PropellantMessageCache"),
            F("Stock","DeltaVLookup","Harmony"),
            F("Stock","DeltaVReadBatch","Harmony"), F("Stock","SimulatedTransfer","Harmony"),
            F("Stock","ExpansionBufferReuse","Harmony"), F("Stock","DdsDirectUpload","Harmony"), F("Stock","DdsPrefetch","Harmony"),
            F("Stock","CraftLinkIndex","Harmony"), F("Stock","DlcLz4Cache","Harmony"), F("Stock","DlcEarlyPreparation","Harmony","Stock.DlcLz4Cache"),
            F("Stock","PngPipeline","Harmony"), F("Stock","ReadySceneReveal","Harmony"), F("Stock","OverlayCameraCleanup","Harmony"),
            F("Stock","FlightUiLifecycle","Harmony"), F("Stock","PlanetLaunchReadiness","Harmony"),
            F("Stock","DatabaseChildWaitDrain","Harmony"), F("Stock","DatabaseReadyAsyncDrain","Harmony"), F("Stock","DatabaseFrameBudget","Harmony"),
            F("Stock","NativeTextureEncoder","Native"), F("Stock","PqsNoisePreparation","Harmony"), F("Stock","PqsPatchStateMemo","Harmony","Stock.PqsNoisePreparation"),
            F("Stock","PortraitFullRate","Harmony"), F("Stock","PortraitHiddenCull","Harmony"),
            F("Stock","StageListReuse","Harmony"), F("Stock","DeltaVResetIndex","Harmony"),
            F("Stock","EvaTriggerListReuse","Harmony"), F("Stock","PropellantGaugeLookup","Harmony"),
            F("FAR","RendererInitDispatch","FAR"), F("FAR","HitSortBuffers","FAR"), F("FAR","FairingLifecycle","FAR"),
            F("FAR","ColliderOwnerIndex","FAR"), F("FAR","RustRendererFilter","FarNative"), F("FAR","RustRendererSetup","FarNative"),
            F("FAR","ExposurePoolReset","FAR"), F("Deferred","SsrResourceCleanup","Deferred"),
            F("Scatterer","ShadowCopyLifetime","Scatterer"), F("Scatterer","ScreenCopyReuse","Scatterer"),
            F("CameraTools","ToolbarLifetime","CameraTools"), F("FreeIva","HatchConnectionDedup","FreeIva"),
            F("FreeIva","ForeignVesselRefresh","FreeIva"), F("FreeIva","RendererVisitBuffers","FreeIva"),
            F("KSPCommunityFixes","CollisionStateDedup","KSPCF"), F("KSPCommunityFixes","DragGpuReduction","KspCfCompute"),
            F("KSPCommunityFixes","EarlyDlcCache","KSPCF"), F("Waterfall","RendererMembershipIndex","Waterfall"),
            F("EVE","IntervalGeometryMemo","EVE"), F("EVE","LayerOrderMemo","EVE"), F("EVE","MaterialSetupDedup","EVE"),
            F("EVE","TexturePrefetch","EVE"), F("EVE","DdsDirectUpload","EVE"), F("EVE","MenuInitScheduler","EVE"),
            F("EVE","CurveBakeHoist","EVE"), F("EVE","CoverageZeroCull","EVE"), F("EVE","ShaderCorrectionGuards","EveD3D11"),
            F("EVE","CloudShaderPacking","EveD3D11"), F("EVE","CloudPassFusion","EveD3D11","EVE.CloudShaderPacking"),
            F("EVE","CloudMapPacking","EveD3D11",defaultEnabled:false),
            F("ParallaxContinued","GpuSkyboxCopy","Parallax"), F("ParallaxContinued","DdsDirectUpload","Parallax"),
            F("ParallaxContinued","BiomeRgbPreparation","Parallax"), F("ParallaxContinued","LaunchTextureRetention","Parallax"),
            F("Firefly","ZeroStrengthGate","Firefly"), F("Firefly","DepthLighting","Firefly"), F("Firefly","GlobalCommandDedup","Firefly"),
            F("Rendering","InstancedPointLights","D3D11"), F("Rendering","BlendFactorNormalization","D3D11","Rendering.InstancedPointLights"),
            F("Rendering","ShadowDrawBatching","D3D11"), F("Rendering","ShaderConstantUpdates","UnityD3D11"),
            F("Rendering","RustShaderSubmission","UnityD3D11"),
            F("Rendering","FrameGeneration","OpticalFlow",defaultEnabled:false),
            F("Rendering","AdaptiveFrameCadence","OpticalFlow","Rendering.FrameGeneration")
        };
    }
}
