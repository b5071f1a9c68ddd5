/*
 * Patches UIMasterController.OnSceneChange, when the setting is on, so its two
 * UnityEngine.Object.Destroy calls become DestroySceneUi, which destroys at once rather than at
 * the end of the frame. Awake checks the game module's version id and any existing patch owners,
 * then applies the Rewrite transpiler. Any failure removes this Harmony id's patches and logs the
 * reason. Every path ends with the component removing itself.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using KSP.UI;
using KerbalOverEngineering.Options;
using UnityEngine;

namespace KoeFlightUiLifetime
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class Bootstrap : MonoBehaviour
    {
        const string Id = "KerbalOverEngineering.Stock.FlightUiLifecycle";

        public void Awake()
        {
            if (!Settings.Enabled("Stock.FlightUiLifecycle"))
            {
                Destroy(this);
                return;
            }

            var harmony = new Harmony(Id);
            try
            {
                // Patching goes ahead only for the one game module whose version id matches; any
                // other build throws into the catch.
                if (typeof(UIMasterController).Module.ModuleVersionId !=
                    new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
                    throw new NotSupportedException("UI scene cleanup has not been reviewed for this game assembly");
                var target = AccessTools.DeclaredMethod(typeof(UIMasterController), "OnSceneChange");
                var info = Harmony.GetPatchInfo(target);
                // A patch on the same method from any other owner aborts, except from the one
                // named owner.
                if (info != null)
                    foreach (var owner in info.Owners)
                        if (owner != "local.koe.scene-benchmark")
                            throw new NotSupportedException("UI scene cleanup already patched by " + owner);
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(Bootstrap), "Rewrite"));
                Debug.Log("[KOE FlightUI] Scene-owned UI is destroyed before replacement controllers awake");
            }
            catch (Exception exception)
            {
                // Removes only patches made under this id, so a half-applied patch is not left
                // behind.
                harmony.UnpatchAll(Id);
                Debug.LogError("[KOE FlightUI] Disabled: " + exception.Message);
            }
            Destroy(this);
        }

        public static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
        {
            var instructions = new List<CodeInstruction>();
            foreach (var instruction in source)
                instructions.Add(new CodeInstruction(instruction));

            var destroy = AccessTools.DeclaredMethod(typeof(UnityEngine.Object),
                "Destroy", new[] { typeof(UnityEngine.Object) });
            var replacement = AccessTools.DeclaredMethod(typeof(Bootstrap), "DestroySceneUi");
            int changed = 0;
            foreach (var instruction in instructions)
                if (instruction.Calls(destroy))
                {
                    // Destroy(Object) is static and the replacement takes the same single
                    // argument, so the stack stays balanced.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = replacement;
                    ++changed;
                }
            // Exactly two matches are needed; otherwise patching fails and Awake disables the
            // feature.
            if (changed != 2)
                throw new NotSupportedException(
                    "Expected tooltip and canvas destruction in the scene-change callback");
            return instructions;
        }

        static void DestroySceneUi(UnityEngine.Object value)
        {
            // Unity's overloaded null check also skips objects that are already destroyed.
            if (value != null)
                UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
