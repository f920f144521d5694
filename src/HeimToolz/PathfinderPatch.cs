/*
 * Overrides the radius Minimap.UpdateExplore reads when revealing the map. A Harmony transpiler
 * rewrites each load of the minimap's m_exploreRadius field into a call to GetExploreRadius,
 * passing the method's second declared argument as the player. GetExploreRadius returns a fixed
 * 100 when the feature is off, 0 when the dungeon option is on and the player seems to be in an
 * instanced dungeon, and otherwise the radius the plugin computes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace HeimToolz
{
    /// <summary>
    /// Replaces reads of m_exploreRadius in Minimap.UpdateExplore.
    /// We rewrite the instruction stream so the loaded radius value is supplied by PathfinderPatch.GetExploreRadius.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class PathfinderPatch
    {
        /// <summary>Called from the transpiled IL; returns the desired explore radius.</summary>
        public static float GetExploreRadius(Player player)
        {
            if (!HeimToolzPlugin.On(HeimToolzPlugin.PathfinderEnabled)) return 100f;
            if (HeimToolzPlugin.PathfinderDisableInDungeons.Value && IsInsideInstancedDungeon(player)) return 0f;
            return HeimToolzPlugin.ComputeExploreRadius(player);
        }

        /// <summary>
        /// Judges dungeon presence on the client: true when the player is above y 3000, or when the
        /// current environment's m_name contains one of several keywords, compared in lower case. A
        /// null player or transform, a missing EnvMan instance, method or field, an empty name, or
        /// any reflection exception all give false.
        /// </summary>
        private static bool IsInsideInstancedDungeon(Player player)
        {
            if (player == null || player.transform == null) return false;

            // Client-side heuristics for instanced dungeon zones.
            if (player.transform.position.y > 3000f) return true;

            try
            {
                if (EnvMan.instance == null) return false;
                // The method and the field are found by reflection that includes non-public
                // members, so their access level does not matter, and the lookup is repeated on
                // every call.
                var method = typeof(EnvMan).GetMethod("GetCurrentEnvironment", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                object env = method?.Invoke(EnvMan.instance, null);
                if (env == null) return false;

                Type envType = env.GetType();
                string name = "";
                var nameField = envType.GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (nameField != null)
                {
                    object raw = nameField.GetValue(env);
                    if (raw != null) name = raw.ToString();
                }
                if (string.IsNullOrEmpty(name)) return false;

                string lower = name.ToLowerInvariant();
                return lower.Contains("crypt") || lower.Contains("dungeon") || lower.Contains("cave") || lower.Contains("burial") || lower.Contains("trollcave") || lower.Contains("sunken");
            }
            catch { return false; }
        }

        /// <summary>
        /// Holds each ldarg_0 until the next instruction is seen. If that instruction is ldfld
        /// m_exploreRadius, both are dropped and replaced by ldarg_2 plus a call, which leaves one
        /// float on the stack as before; otherwise the held ldarg_0 is emitted unchanged. For
        /// ldarg_0, ldarg_0, ldfld m_exploreRadius, the first ldarg_0 is emitted, and the second is
        /// held and then replaced.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var target = AccessTools.Method(typeof(PathfinderPatch), nameof(GetExploreRadius));

            // Looking for the sequence:  ldarg_0, ldfld m_exploreRadius  -> replace with: ldarg_2, call GetExploreRadius
            var iterator = instructions.GetEnumerator();
            CodeInstruction prev = null;
            while (iterator.MoveNext())
            {
                CodeInstruction cur = iterator.Current;

                if (prev != null)
                {
                    if (prev.opcode == OpCodes.Ldarg_0 && cur.opcode == OpCodes.Ldfld
                        && cur.operand is FieldInfo f && f.Name == "m_exploreRadius")
                    {
                        // Pass the player argument to GetExploreRadius.
                        yield return new CodeInstruction(OpCodes.Ldarg_2);
                        // Argument 0 is the Minimap instance, so the ldarg_2 above loads
                        // UpdateExplore's second declared parameter; the static call consumes it
                        // and pushes the radius.
                        yield return new CodeInstruction(OpCodes.Call, target);
                        prev = null;
                        continue;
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
            // An ldarg_0 still held when the stream ends is flushed so no instruction is lost.
            if (prev != null) yield return prev;
        }
    }
}
