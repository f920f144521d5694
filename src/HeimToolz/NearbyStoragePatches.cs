/*
 * Hooks the game so NearbyStorage knows every container and when a build or craft requirement
 * check is running. Containers register after Awake. Each check patch raises a thread-static depth
 * around Player's requirement methods and lowers it in a finalizer, so the depth comes back down
 * even when the original method throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class NearbyStorageContainerRegistryPatch
    {
        static void Postfix(Container __instance)
        {
            if (__instance != null) NearbyStorage.RegisterContainer(__instance);
        }
    }

    [HarmonyPatch]
    internal static class NearbyStorageBuildCheckContextPatch
    {
        static void Prefix()
        {
            NearbyStorage.BuildCheckDepth++;
        }

        /// <summary>
        /// The finalizer runs whether or not the patched method threw, and returning the same
        /// exception leaves the game's behaviour unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.BuildCheckDepth = Mathf.Max(0, NearbyStorage.BuildCheckDepth - 1);
            return __exception;
        }

        /// <summary>
        /// Selects every Player.HaveRequirements overload whose first parameter is a Piece.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] all = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name != "HaveRequirements") continue;
                ParameterInfo[] ps = all[i].GetParameters();
                if (ps.Length > 0 && ps[0].ParameterType == typeof(Piece))
                {
                    yield return all[i];
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class NearbyStorageCraftCheckContextPatch
    {
        static void Prefix()
        {
            NearbyStorage.CraftCheckDepth++;
        }

        static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.CraftCheckDepth = Mathf.Max(0, NearbyStorage.CraftCheckDepth - 1);
            return __exception;
        }

        /// <summary>
        /// Selects every HaveRequirementItems overload on Player, whatever its parameters.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] all = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Name == "HaveRequirementItems")
                {
                    yield return all[i];
                }
            }
        }
    }
}
