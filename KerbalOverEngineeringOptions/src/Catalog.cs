/*
 * Declares the fixed list of optional features that the options code reads, each built by F from a
 * group, a name, a requirement tag, an optional parent key and a default state. A feature's key is
 * Group.Name, so the same Name can appear in several groups without a clash, as DdsDirectUpload
 * does in Stock, EVE and ParallaxContinued. The tests expect the generated options file to show
 * every feature under its [Group] section, after a Requires comment that gives its requirement
 * and, when set, its parent.
 */
namespace KerbalOverEngineering.Options
{
    /// <summary>
    /// Static and read-only, so every caller sees the same array. Nothing here stops a caller from
    /// overwriting its elements, since arrays stay mutable.
    /// </summary>
    public static class Catalog
    {
        /// <summary>
        /// The options files written in the tests open with schemaVersion = 1. A file that gives 2
        /// leaves its features off.
        /// </summary>
        public const int SchemaVersion = 1;
        /// <summary>
        /// Shortens the table. Parent stays null for a feature that depends on no other. Only the
        /// entries that pass defaultEnabled:false by name start off; every other entry starts on. A
        /// parent is given as a full key, for example Stock.PropellantMessageCache, which the tests
        /// show must be on for PropellantArgumentReuse to be on.
        /// </summary>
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
