/*
 * Speeds up building. A Harmony postfix scales Player.GetBuildStamina's result by a configured
 * multiplier. A transpiler on Player.UpdatePlacement swaps each load of the player's m_placeDelay
 * or m_removeDelay for a call to a static getter. The getters return the configured delays when
 * fast tools are on, and fixed values of 0.4 and 0.25 otherwise.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz
{
    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    internal static class BuildStaminaPatch
    {
        static void Postfix(ref float __result)
        {
            if (!HeimToolzPlugin.On(HeimToolzPlugin.FastToolsEnabled)) return;
            // A multiplier of 1 leaves the stamina cost unchanged, and 0.5 halves it, so a cost of
            // 10 becomes 5.
            __result *= HeimToolzPlugin.BuildStaminaMultiplier.Value;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class FastToolsPlacementPatch
    {
        public static float GetPlaceDelay()
        {
            if (!HeimToolzPlugin.On(HeimToolzPlugin.FastToolsEnabled)) return 0.4f;
            return HeimToolzPlugin.PlaceDelay.Value;
        }

        public static float GetRemoveDelay()
        {
            if (!HeimToolzPlugin.On(HeimToolzPlugin.FastToolsEnabled)) return 0.25f;
            return HeimToolzPlugin.RemoveDelay.Value;
        }

        /// <summary>
        /// Like PathfinderPatch.Transpiler, it holds an ldarg_0 until the next instruction is seen.
        /// Because the getters take no argument, the ldarg_0, ldfld pair becomes a single call,
        /// which keeps one float on the stack. An ldarg_0 followed by any other field load is
        /// emitted unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var placeMethod = AccessTools.Method(typeof(FastToolsPlacementPatch), nameof(GetPlaceDelay));
            var removeMethod = AccessTools.Method(typeof(FastToolsPlacementPatch), nameof(GetRemoveDelay));

            var iterator = instructions.GetEnumerator();
            CodeInstruction prev = null;
            while (iterator.MoveNext())
            {
                CodeInstruction cur = iterator.Current;
                if (prev != null)
                {
                    if (prev.opcode == OpCodes.Ldarg_0 && cur.opcode == OpCodes.Ldfld && cur.operand is FieldInfo f)
                    {
                        string name = f.Name;
                        if (name == "m_placeDelay")
                        {
                            yield return new CodeInstruction(OpCodes.Call, placeMethod);
                            prev = null;
                            continue;
                        }
                        if (name == "m_removeDelay")
                        {
                            yield return new CodeInstruction(OpCodes.Call, removeMethod);
                            prev = null;
                            continue;
                        }
                    }
                    yield return prev;
                }
                if (cur.opcode == OpCodes.Ldarg_0)
                {
                    prev = cur;
                    continue;
                }
                yield return cur;
                prev = null;
            }
            // An ldarg_0 left held at the end of the stream is flushed.
            if (prev != null) yield return prev;
        }
    }
}
