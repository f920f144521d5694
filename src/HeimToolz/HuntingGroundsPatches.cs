using System;
using System.Reflection;
using System.Collections.Generic;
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
            try
            {
                // Only the owner writes the species into the ZDO. Non-owners skip the write but
                // are still configured and registered below.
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

            // Runs even if the ZDO write above threw, because that exception is swallowed.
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
            // A species stored on the marker overrides the "Deer" default.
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

        // Swaps the placed piece for the game's chest prefab, so every hunting-ground marker is
        // placed as a native chest. The species and position go through __state to the postfix.
        private static void Prefix(Player __instance, ref Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated, out PlacementState __state)
        {
            __state = null;
            if (__instance == null || piece == null || ZNetScene.instance == null) return;
            string species = HuntingGrounds.GetSpeciesForPiece(piece);
            if (string.IsNullOrEmpty(species)) return;

            GameObject marker = null;
            try
            {
                // Tries "piece_chest_wood" first and falls back to "piece_chest". If neither
                // prefab is found, the piece is left unchanged and no state is passed on.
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

            // State is set only once a usable chest prefab is certain. A null __state tells the
            // postfix there is nothing to finalize.
            __state = new PlacementState { Species = species, Position = pos };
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
            // A view that takes a pending placement stamp is handled there. The saved-species path
            // below is then skipped for it.
            if (HuntingGrounds.TryStampPendingPlacement(__instance)) return;
            string species = HuntingGrounds.ReadMarkerSpecies(__instance.gameObject);
            if (string.IsNullOrEmpty(species)) return;
            HuntingGrounds.ConfigurePlacedMarker(__instance.gameObject, species);
            HuntingGrounds.RegisterMarker(__instance, species);
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class HuntingGroundContainerBlockInteractPatch
    {
        /// <summary>
        /// Returning false skips the game's Interact, and __result false reports that nothing
        /// happened. Any container that carries a marker species can never be opened.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (__instance == null) return true;
            string species = HuntingGrounds.ReadMarkerSpecies(__instance.gameObject);
            if (string.IsNullOrEmpty(species)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class HuntingGroundsZNetScenePatch
    {
        private static void Postfix()
        {
            // The null check guards the case where the config entry is not yet bound when the
            // scene wakes.
            if (HeimToolzPlugin.HuntingGroundsEnabled == null || !HeimToolzPlugin.HuntingGroundsEnabled.Value) return;
            HuntingGrounds.EnsureNetworkPrefabs();
        }
    }
    
    internal static class BetterBlastFurnace
    {
        /// <summary>
        /// Keyed by Unity instance ID. Each furnace is captured once, so it always keeps the values
        /// it had when first seen.
        /// </summary>
        private static readonly Dictionary<int, OriginalState> Originals = new Dictionary<int, OriginalState>();
        private static FieldInfo _secondsField;
        private static bool _secondsFieldResolved;

        private static FieldInfo GetSecondsField()
        {
            // The flag caches a null result too, so the reflection lookup is tried only once.
            if (_secondsFieldResolved) return _secondsField;
            _secondsFieldResolved = true;
            _secondsField = AccessTools.Field(typeof(Smelter), "m_secPerProduct");
            return _secondsField;
        }

        private sealed class OriginalState
        {
            internal float Seconds;
            internal bool HaveSeconds;
            internal readonly List<Smelter.ItemConversion> Conversions = new List<Smelter.ItemConversion>();
        }

        internal static bool IsBlastFurnace(Smelter smelter)
        {
            if (smelter == null || smelter.gameObject == null) return false;
            // Any object whose name contains "blast" counts, in any letter case.
            string n = ((smelter.gameObject.name ?? "") + "").ToLowerInvariant();
            // Match Smelter_blast or Smelter_blast(Clone).
            return n.Contains("blast");
        }

        private static OriginalState Capture(Smelter smelter)
        {
            int id = smelter.GetInstanceID();
            OriginalState original;
            if (Originals.TryGetValue(id, out original)) return original;

            original = new OriginalState();
            try
            {
                for (int i = 0; i < smelter.m_conversion.Count; i++)
                    original.Conversions.Add(smelter.m_conversion[i]);
            }
            catch { }

            try
            {
                FieldInfo f = GetSecondsField();
                if (f != null)
                {
                    original.Seconds = Convert.ToSingle(f.GetValue(smelter));
                    original.HaveSeconds = true;
                }
            }
            catch { }

            Originals[id] = original;
            return original;
        }

        internal static void ApplyOrRestore(Smelter smelter)
        {
            if (!IsBlastFurnace(smelter)) return;
            // The capture must happen before any change, or a later restore would bring back the
            // modified values.
            OriginalState original = Capture(smelter);
            if (!HeimToolzPlugin.AutoCraftingBetterBlastFurnaces.Value)
            {
                Restore(smelter, original);
                return;
            }

            AddAllOreConversions(smelter);
            // Configured seconds are clamped to at least 0.1. For example, 0 becomes 0.1 and 2.5
            // stays 2.5.
            SetSpeed(smelter, Mathf.Max(0.1f, HeimToolzPlugin.AutoCraftingBlastFurnaceSeconds.Value));
        }

        private static void Restore(Smelter smelter, OriginalState original)
        {
            if (smelter == null || original == null) return;
            try
            {
                // Replaces the whole list with the captured one, so conversions added from other
                // smelters are dropped.
                smelter.m_conversion.Clear();
                for (int i = 0; i < original.Conversions.Count; i++)
                    smelter.m_conversion.Add(original.Conversions[i]);
            }
            catch { }
            if (original.HaveSeconds)
                SetSpeed(smelter, original.Seconds);
        }

        private static void SetSpeed(Smelter smelter, float seconds)
        {
            try
            {
                FieldInfo f = GetSecondsField();
                if (f != null) f.SetValue(smelter, Mathf.Max(0.1f, seconds));
            }
            catch { }
        }

        private static void AddAllOreConversions(Smelter target)
        {
            if (target == null) return;
            try
            {
                // FindObjectsOfTypeAll also returns prefabs and inactive smelters, so their
                // conversions count as sources.
                Smelter[] all = Resources.FindObjectsOfTypeAll<Smelter>();
                for (int s = 0; s < all.Length; s++)
                {
                    Smelter source = all[s];
                    if (source == null || source == target) continue;
                    for (int i = 0; i < source.m_conversion.Count; i++)
                    {
                        Smelter.ItemConversion conversion = source.m_conversion[i];
                        if (!LooksLikeOreConversion(conversion)) continue;
                        // Inputs are matched by shared item name. Only the first conversion found
                        // for each input is added, and inputs the furnace already has stay as they
                        // are.
                        if (HasInput(target, conversion.m_from)) continue;
                        target.m_conversion.Add(conversion);
                    }
                }
            }
            catch { }
        }

        private static bool LooksLikeOreConversion(Smelter.ItemConversion conversion)
        {
            if (conversion == null || conversion.m_from == null || conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null || conversion.m_to == null)
                return false;
            // Matches on the prefab name and the item name together, as substrings. For example,
            // any name containing "scrap" qualifies.
            string name = ((conversion.m_from.name ?? "") + " " + (conversion.m_from.m_itemData.m_shared.m_name ?? "")).ToLowerInvariant();
            return name.Contains("ore") || name.Contains("scrap") || name.Contains("blackmetal") || name.Contains("flametal");
        }

        private static bool HasInput(Smelter target, ItemDrop input)
        {
            if (target == null || input == null || input.m_itemData == null || input.m_itemData.m_shared == null)
                return false;
            string key = input.m_itemData.m_shared.m_name;
            for (int i = 0; i < target.m_conversion.Count; i++)
            {
                Smelter.ItemConversion c = target.m_conversion[i];
                if (c != null && c.m_from != null && c.m_from.m_itemData != null && c.m_from.m_itemData.m_shared != null && c.m_from.m_itemData.m_shared.m_name == key)
                    return true;
            }
            return false;
        }
    }
}
