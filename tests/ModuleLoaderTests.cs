/*
 * Checks how KOE modules are started and held back. KoeModuleBootstrap starts the flight UI
 * module, whose Harmony patch on UIMasterController.OnSceneChange destroys the scene's UI as soon
 * as a FLIGHT load is requested. It is skipped when its feature is off or another owner already
 * patched the target. ModuleLoader.Start reads a wrapper assembly's module.info and module.bin
 * resources, starts the listed behaviours in order and stops at the first missing type. A module
 * in the KSPCF group waits for KSPCF to be ready, and it is dropped if loading reaches the main
 * menu first.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using KerbalOverEngineering.Options;
using KSP.UI;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public class ModuleLoaderTests
    {
        /// <summary>
        /// Matches by simple assembly name, so any loaded assembly of that name counts.
        /// </summary>
        static bool Loaded(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == name);
        }

        /// <summary>
        /// Matches by type name across Frame.Behaviours, whatever the namespace.
        /// </summary>
        static bool Running(string type)
        {
            return Frame.Behaviours.Any(behaviour => behaviour.GetType().Name == type);
        }

        [Fact]
        public void TheWrapperStartsTheModuleWhosePatchDestroysTheOldUiAtOnce()
        {
            string log = FreshGame.Run(FlightUiModule);
            Assert.Contains("[KOE FlightUI] Scene-owned UI is destroyed before replacement controllers awake", log);
        }

        static void FlightUiModule()
        {
            // The UI controller exists before the bootstrap, so the patched method has a live
            // instance whose tooltip and canvas can be watched.
            var ui = new GameObject("UIMasterController").AddComponent<UIMasterController>();
            new GameObject("KoeModuleBootstrap").AddComponent<KoeModuleBootstrap>();
            Assert.True(Running("Bootstrap"));
            GameObject tooltip = ui.tooltip, canvas = ui.canvas;
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.FLIGHT);
            // Both objects are gone right after the load request, before any later frame runs.
            Assert.True(tooltip == null && canvas == null);
        }

        [Fact]
        public void WithTheFeatureOffTheModuleIsNotLoaded()
        {
            FreshGame.RunWith(FeatureOff, FreshGame.Options, "schemaVersion = 1\n[Stock]\nFlightUiLifecycle = false\n");
        }

        static void FeatureOff()
        {
            new GameObject("KoeModuleBootstrap").AddComponent<KoeModuleBootstrap>();
            // With the feature false, the module's assembly is never loaded at all.
            Assert.False(Loaded("KoeFlightUiLifetime"));
        }

        [Fact]
        public void BootstrapRefusesATargetThatAnotherOwnerPatched()
        {
            string log = FreshGame.Run(PatchedByAnother);
            Assert.Contains("[KOE FlightUI] Disabled: UI scene cleanup already patched by other.mod", log);
        }

        static void Nothing() { }

        static void PatchedByAnother()
        {
            var ui = new GameObject("UIMasterController").AddComponent<UIMasterController>();
            var target = AccessTools.DeclaredMethod(typeof(UIMasterController), "OnSceneChange");
            // Another Harmony owner patches the target first. The owner list below then holds only
            // other.mod, which shows that KOE added no patch of its own, and the tooltip survives.
            new Harmony("other.mod").Patch(target, postfix: new HarmonyMethod(typeof(ModuleLoaderTests), "Nothing"));
            new GameObject("KoeModuleBootstrap").AddComponent<KoeModuleBootstrap>();
            Assert.Equal(new[] { "other.mod" }, Harmony.GetPatchInfo(target).Owners);
            GameObject tooltip = ui.tooltip;
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.FLIGHT);
            Assert.True(tooltip != null);
        }

        [Fact]
        public void RewriteTakesExactlyTwoDestroyCalls()
        {
            var destroy = AccessTools.DeclaredMethod(typeof(UnityEngine.Object), "Destroy", new[] { typeof(UnityEngine.Object) });
            // Builds a body of the given number of Object.Destroy calls followed by ret.
            Func<int, CodeInstruction[]> body = calls => Enumerable.Repeat(new CodeInstruction(OpCodes.Call, destroy), calls).Concat(new[] { new CodeInstruction(OpCodes.Ret) }).ToArray();
            var rewritten = KoeFlightUiLifetime.Bootstrap.Rewrite(body(2)).ToArray();
            // With exactly two calls, both become calls to DestroySceneUi. One or three calls
            // throw NotSupportedException, so the rewrite demands exactly two.
            Assert.All(rewritten.Take(2), instruction => Assert.Equal("DestroySceneUi", ((MethodInfo)instruction.operand).Name));
            Assert.Throws<NotSupportedException>(() => KoeFlightUiLifetime.Bootstrap.Rewrite(body(1)));
            Assert.Throws<NotSupportedException>(() => KoeFlightUiLifetime.Bootstrap.Rewrite(body(3)));
        }

        /// <summary>A wrapper of the test's own, whose module has the behaviours First and Last.</summary>
        static Assembly Wrapper(string info)
        {
            // Builds a module with the behaviours First and Last, then a wrapper that carries the
            // info text and the module's bytes as the resources module.info and module.bin.
            string module = Compiler.Build("ProbeModule", "public class First : UnityEngine.MonoBehaviour { } public class Last : UnityEngine.MonoBehaviour { }",
                new[] { Compiler.Beside("UnityEngine.dll") });
            return Assembly.LoadFrom(Compiler.Build("ProbeWrapper", "class Wrapper { }", null,
                Tuple.Create("module.info", Encoding.UTF8.GetBytes(info)), Tuple.Create("module.bin", System.IO.File.ReadAllBytes(module))));
        }

        [Fact]
        public void AMissingTypeStopsTheRestOfTheModule()
        {
            string log = FreshGame.Run(MissingType);
            Assert.Contains("[KOE] Module disabled: ProbeWrapper", log);
        }

        static void MissingType()
        {
            // The first line gives the feature key, and the rest name behaviours in start order.
            // First starts, Missing is not found, and Last is therefore never started.
            ModuleLoader.Start(Wrapper("Stock.ExhaustSync\nFirst\nMissing\nLast\n"));
            Assert.True(Running("First"));
            Assert.False(Running("Last"));
        }

        [Fact]
        public void AKspcfGroupModuleStartsOnceKspcfIsReady()
        {
            FreshGame.RunWith(StartsWhenReady, FreshGame.KspcfSettings, "PatchA = true\n");
        }

        static void StartsWhenReady()
        {
            var kspcf = new GameObject("KSPCommunityFixes").AddComponent<KSPCommunityFixes.KSPCommunityFixes>();
            // The first line lists two keys, separated by a comma. One of them is in the KSPCF
            // group, so the module must wait for KSPCF.
            ModuleLoader.Start(Wrapper("KSPCommunityFixes.CollisionStateDedup, Stock.ExhaustSync\nFirst\n"));
            // Two frames pass while KSPCF is not ready, and nothing starts.
            Frame.Run();
            Frame.Run();
            Assert.False(Running("First"));
            kspcf.ModuleManagerPostLoad();
            // The frame after ModuleManagerPostLoad starts First.
            Frame.Run();
            Assert.True(Running("First"));
        }

        [Fact]
        public void AKspcfGroupModuleIsDroppedWhenLoadingEndsFirst()
        {
            string log = FreshGame.Run(DroppedAfterLoading);
            Assert.Contains("[KOE Compatibility] ProbeWrapper disabled: KSPCF patch state unavailable", log);
        }

        static void DroppedAfterLoading()
        {
            new GameObject("KSPCommunityFixes").AddComponent<KSPCommunityFixes.KSPCommunityFixes>();
            ModuleLoader.Start(Wrapper("KSPCommunityFixes.CollisionStateDedup, Stock.ExhaustSync\nFirst\n"));
            Frame.Run();
            // Reaching the main menu before KSPCF is ready drops the module and logs the reason,
            // so later frames never start it.
            HighLogic.LoadedScene = GameScenes.MAINMENU;
            Frame.Run();
            Frame.Run();
            Assert.False(Running("First"));
        }
    }
}
