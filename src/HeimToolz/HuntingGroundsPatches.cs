/*
 * Turns placement of a hunting-ground piece into a native chest marker tagged with a species, and
 * keeps that tag across reloads. The PlacePiece prefix swaps the requested piece for the chest
 * prefab and carries species and position to the postfix, which hands them to
 * FinalizeNativePlacement. Every ZNetView Awake first offers itself to TryStampPendingPlacement;
 * otherwise any object with a stored species is configured and registered again. Chest interaction
 * is blocked on marked objects, and network prefabs are ensured once the scene starts, when the
 * feature is enabled.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

namespace HeimToolz
{
    internal class HuntingGroundMarkerInitializer : MonoBehaviour
    {
        public string Species = "Deer";

        private void Start()
        {
            // Only the owner writes the species into the ZDO, so non-owning clients never
            // overwrite the shared value; any failure here is swallowed, and configuration and
            // registration below still run.
            try
            {
                ZNetView nview = GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    ZDO zdo = nview.GetZDO();
                    if (zdo != null && nview.IsOwner())
                    {
                        zdo.Set("HeimHuntingSpecies", Species);
                    }
                }
            }
            catch
            {
            }

            HuntingGrounds.ConfigurePlacedMarker(gameObject, Species);

            ZNetView nv = GetComponent<ZNetView>();
            if (nv != null)
            {
                HuntingGrounds.RegisterMarker(nv, Species);
            }
        }
    }

    internal class HuntingGroundSpawner : MonoBehaviour
    {
        public string Species = "Deer";
        private float _nextCheck;
        private ZNetView _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // A species stored on the marker overrides the "Deer" default; an empty or missing
            // value keeps the default.
            string markerSpecies = HuntingGrounds.ReadMarkerSpecies(gameObject);
            if (!string.IsNullOrEmpty(markerSpecies)) Species = markerSpecies;
        }

        private void Start()
        {
            // Stagger checks across objects so they don't all fire on the same frame
            _nextCheck = Time.time + UnityEngine.Random.Range(1f, 3f);
        }

        private void Update()
        {
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    internal static class HuntingGroundPlacementPatch
    {
        internal sealed class PlacementState
        {
            internal string Species;
            internal Vector3 Position;
        }

        // Leaving __state null tells the postfix to do nothing, so every early return here lets
        // the original piece be placed unchanged.
        private static void Prefix(Player __instance, ref Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated, out PlacementState __state)
        {
            __state = null;
            if (__instance == null || piece == null || ZNetScene.instance == null) return;
            string species = HuntingGrounds.GetSpeciesForPiece(piece);
            if (string.IsNullOrEmpty(species)) return;

            GameObject marker = null;
            try
            {
                // "piece_chest_wood" is tried first, with "piece_chest" as the fallback name.
                marker = ZNetScene.instance.GetPrefab("piece_chest_wood");
                if (marker == null) marker = ZNetScene.instance.GetPrefab("piece_chest");
            }
            catch { }

            if (marker == null)
            {
                UnityEngine.Debug.LogWarning("HeimToolz Hunting Grounds: native chest prefab was not found.");
                return;
            }

            Piece markerPiece = marker.GetComponent<Piece>();
            if (markerPiece == null)
            {
                UnityEngine.Debug.LogWarning("HeimToolz Hunting Grounds: native chest prefab has no Piece component.");
                return;
            }

            __state = new PlacementState { Species = species, Position = pos };
            // Because piece is passed by ref, the game places the chest in place of the
            // hunting-ground piece, at the same pos and rot.
            piece = markerPiece;
        }

        private static void Postfix(PlacementState __state)
        {
            if (__state == null || string.IsNullOrEmpty(__state.Species)) return;
            HuntingGrounds.FinalizeNativePlacement(__state.Species, __state.Position);
        }
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class HuntingGroundMarkerRestorePatch
    {
        private static void Postfix(ZNetView __instance)
        {
            if (__instance == null || __instance.gameObject == null) return;
            // A view claimed by a pending placement is handled there, so it skips the
            // stored-species restore below.
            if (HuntingGrounds.TryStampPendingPlacement(__instance)) return;
            string species = HuntingGrounds.ReadMarkerSpecies(__instance.gameObject);
            // Objects with no stored species are ordinary objects and are left untouched.
            if (string.IsNullOrEmpty(species)) return;
            HuntingGrounds.ConfigurePlacedMarker(__instance.gameObject, species);
            HuntingGrounds.RegisterMarker(__instance, species);
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class HuntingGroundContainerBlockInteractPatch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (__instance == null) return true;
            string species = HuntingGrounds.ReadMarkerSpecies(__instance.gameObject);
            if (string.IsNullOrEmpty(species)) return true;
            // Returning false skips the original Interact, and __result reports the interaction as
            // not handled.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class HuntingGroundsZNetScenePatch
    {
        private static void Postfix()
        {
            // A missing config entry counts as disabled.
            if (HeimToolzPlugin.HuntingGroundsEnabled == null || !HeimToolzPlugin.HuntingGroundsEnabled.Value) return;
            HuntingGrounds.EnsureNetworkPrefabs();
        }
    }
}
