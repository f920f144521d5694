/*
 * Turns any smelter whose object name contains "blast" into one that takes every ore-like input
 * found on the other loaded smelters and runs at a configured seconds-per-product, or puts it back
 * as it was. ApplyOrRestore is the entry point. It first snapshots the smelter's conversion list
 * and m_secPerProduct into a cache keyed by instance ID. Then, depending on the
 * AutoCraftingBetterBlastFurnaces setting, it either restores from that snapshot or appends
 * conversions and sets the speed. The snapshot is taken only once per ID, and additions skip
 * inputs already present, so repeated calls switch between the two states without piling up
 * entries. m_secPerProduct is reached by reflection, and the lookup is resolved once and cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz
{
    internal static class BetterBlastFurnace
    {
        /// <summary>
        /// Keyed by GetInstanceID. Entries are never removed, so a snapshot stays for as long as
        /// this static lives, even after its smelter is gone.
        /// </summary>
        private static readonly Dictionary<int, OriginalState> Originals = new Dictionary<int, OriginalState>();
        private static FieldInfo _secondsField;
        /// <summary>
        /// Kept apart from _secondsField so that a failed lookup, which leaves the field null, is
        /// also remembered and not retried on every call.
        /// </summary>
        private static bool _secondsFieldResolved;

        private static FieldInfo GetSecondsField()
        {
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
            string name = (smelter.gameObject.name ?? "").ToLowerInvariant();
            // Match Smelter_blast or Smelter_blast(Clone).
            return name.Contains("blast");
        }

        private static OriginalState Capture(Smelter smelter)
        {
            int id = smelter.GetInstanceID();
            OriginalState original;
            // The first snapshot wins: later calls return it even after the smelter was modified,
            // which is what lets Restore get back to the unmodified state.
            if (Originals.TryGetValue(id, out original)) return original;

            original = new OriginalState();
            try
            {
                // Copied entry by entry so that later Clear/Add on m_conversion leave the snapshot
                // intact; the conversion objects themselves are shared, not cloned.
                for (int i = 0; i < smelter.m_conversion.Count; i++)
                    original.Conversions.Add(smelter.m_conversion[i]);
            }
            catch { }

            try
            {
                FieldInfo f = GetSecondsField();
                if (f != null)
                {
                    // If the field was not found or the read threw, HaveSeconds stays false and
                    // Restore leaves the speed untouched.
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
            // Must run before any change, so that the first call records the values the smelter
            // had before this code touched it.
            OriginalState original = Capture(smelter);
            if (!HeimToolzPlugin.AutoCraftingBetterBlastFurnaces.Value)
            {
                Restore(smelter, original);
                return;
            }

            AddAllOreConversions(smelter);
            // Clamped to at least 0.1 seconds; a setting of 0 or -5 becomes 0.1. SetSpeed clamps
            // again for the restore path.
            SetSpeed(smelter, Mathf.Max(0.1f, HeimToolzPlugin.AutoCraftingBlastFurnaceSeconds.Value));
        }

        private static void Restore(Smelter smelter, OriginalState original)
        {
            if (smelter == null || original == null) return;
            try
            {
                // Clearing first drops everything AddAllOreConversions appended; the originals are
                // then re-added in their recorded order.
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
                // FindObjectsOfTypeAll also returns inactive objects and prefab assets, so
                // conversions can come from smelters that are not in the scene.
                Smelter[] all = Resources.FindObjectsOfTypeAll<Smelter>();
                for (int s = 0; s < all.Length; s++)
                {
                    Smelter source = all[s];
                    // Skipping the target keeps the inner loop from reading the list it is
                    // appending to.
                    if (source == null || source == target) continue;
                    for (int i = 0; i < source.m_conversion.Count; i++)
                    {
                        Smelter.ItemConversion conversion = source.m_conversion[i];
                        if (!LooksLikeOreConversion(conversion)) continue;
                        // Inputs are deduplicated by shared item name, so the first source smelter
                        // offering an input supplies its conversion, and a second apply adds
                        // nothing.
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
            string name = ((conversion.m_from.name ?? "") + " " + (conversion.m_from.m_itemData.m_shared.m_name ?? "")).ToLowerInvariant();
            // Matches by substring on the prefab name and the shared name joined and lowercased; a
            // prefab named "CopperOre" yields "copperore …", which contains "ore".
            return name.Contains("ore") || name.Contains("scrap") || name.Contains("blackmetal") || name.Contains("flametal");
        }

        private static bool HasInput(Smelter target, ItemDrop input)
        {
            if (target == null || input == null || input.m_itemData == null || input.m_itemData.m_shared == null)
                return false;
            // Compared with string ==, so the match is ordinal and case-sensitive, unlike the
            // lowercased check in LooksLikeOreConversion.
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
