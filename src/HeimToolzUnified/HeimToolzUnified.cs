/*
 * Hooks three game methods with Harmony and hands each to RuntimeHost: player resource
 * consumption, container saves and the HUD's build-piece info. The consumption hook is the only
 * one that can stop the game's own code, and only while the RemoteWiFi setting is on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HeimToolzUnified
{
    [HarmonyPatch]
    internal static class RemoteWiFiConsumeResourcesPatch
    {
        /// <summary>
        /// Returns every ConsumeResources overload on Player, public or not, so each one gets this
        /// prefix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Player)
                .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(method => method.Name == "ConsumeResources");
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, MethodBase __originalMethod, object[] __args)
        {
            // With no host or the setting off, returning true lets the game consume resources
            // normally.
            if (RuntimeHost.Instance == null || RuntimeHost.RemoteWiFiEnabled == null || !RuntimeHost.RemoteWiFiEnabled.Value)
            {
                return true;
            }

            bool consumed = RuntimeHost.Instance.TryConsumeRemoteWiFiResources(__instance, __originalMethod, __args);
            // Returning false skips the original once the host has consumed the resources itself.
            return !consumed;
        }
    }

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class RemoteWiFiContainerSavePatch
    {
        private static void Postfix(Container __instance)
        {
            if (RuntimeHost.Instance != null)
            {
                RuntimeHost.Instance.RemoteWiFiContainerSaved(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class RemoteWiFiBuildRequirementTotalsPatch
    {
        /// <summary>
        /// Last priority runs this after other postfixes, so their changes to the piece info come
        /// before this update.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Hud __instance, Piece piece)
        {
            RuntimeHost.UpdateRemoteBuildRequirementDisplay(__instance, piece);
        }
    }
}
