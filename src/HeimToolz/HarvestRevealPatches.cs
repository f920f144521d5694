using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HeimToolz
{
    // --- Beehive production time remaining ---
    // Extends the vanilla hover readout with the seconds until the beehive reaches
    // full honey at the configured production rate.

    /// <summary>
    /// Keeps a tiny per-hive progress snapshot up to date on every hive update
    /// so hover math can interpolate between updates.
    ///
    /// Snapshot: last observed s_product (seconds), Unity clock time and honey level.
    /// Interpolation projects s_product forward by elapsed unity seconds at 1:1.
    /// </summary>
    [HarmonyPatch(typeof(Beehive), "UpdateBees")]
    internal static class BeehiveUpdatePatch
    {
        /// <summary>
        /// One entry per hive, holding the ZDO's s_product as it was at the last UpdateBees call.
        /// </summary>
        internal sealed class ProgressSnapshot
        {
            internal float Product;
            internal float UnityTime;
            internal int HoneyLevel;
        }

        /// <summary>
        /// Keyed by Unity instance ID, which identifies one hive object only while that object
        /// exists.
        /// </summary>
        internal static readonly Dictionary<int, ProgressSnapshot> Progress
            = new Dictionary<int, ProgressSnapshot>();

        /// <summary>
        /// Keep the hive's production settings in sync with config each tick
        /// (m_secPerUnit, m_maxHoney are public instance fields on Beehive).
        /// </summary>
        static void Postfix(Beehive __instance)
        {
            if (!HeimToolzPlugin.On(HeimToolzPlugin.BeehiveEnabled))
            {
                return;
            }

            try
            {
                // These fields are written on every update, so config changes reach hives that
                // already exist. SecondsUntilFull reads the same config values, clamped to at
                // least 1.
                __instance.m_secPerUnit = HeimToolzPlugin.HoneyProductionSeconds.Value;
                __instance.m_maxHoney = HeimToolzPlugin.MaximumHoney.Value;
            }
            catch
            {
            }

            // Record the current honey level and partial-unit product for hover interpolation.
            int honeyLevel = GetHoneyLevel(__instance);
            // The ZDO is null when the net view has none, and product then stays 0.
            ZNetView nview = GetNView(__instance);
            ZDO zdo = nview == null ? null : nview.GetZDO();
            float product = 0f;
            if (zdo != null)
            {
                try
                {
                    product = zdo.GetFloat(ZDOVars.s_product, 0f);
                }
                catch
                {
                }
            }

            try
            {
                int id = __instance.GetInstanceID();
                ProgressSnapshot snap;
                if (!Progress.TryGetValue(id, out snap))
                {
                    snap = new ProgressSnapshot();
                    Progress[id] = snap;
                }

                snap.Product = product;
                // Storing Time.time lets the hover readout add the seconds that passed since this
                // update.
                snap.UnityTime = Time.time;
                snap.HoneyLevel = honeyLevel;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reflect the hive's whole-unit count via Beehive.GetHoneyLevel(),
        /// falling back to the ZDO's s_level value.
        /// </summary>
        internal static int GetHoneyLevel(Beehive hive)
        {
            if (hive == null)
            {
                return 0;
            }

            try
            {
                // If the method is missing or throws, the ZDO's s_level is read instead. The
                // result is 0 when neither source is available.
                MethodInfo getHoneyLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
                if (getHoneyLevel != null)
                {
                    return Convert.ToInt32(getHoneyLevel.Invoke(hive, null));
                }
            }
            catch
            {
            }

            try
            {
                ZNetView nview = GetNView(hive);
                ZDO zdo = nview == null ? null : nview.GetZDO();
                if (zdo != null)
                {
                    return zdo.GetInt(ZDOVars.s_level, 0);
                }
            }
            catch
            {
            }

            return 0;
        }

        internal static ZNetView GetNView(Beehive hive)
        {
            if (hive == null)
            {
                return null;
            }

            try
            {
                // The net view is taken from the private m_nview field when it can be read.
                // Otherwise the component on the hive is used.
                FieldInfo field = AccessTools.Field(typeof(Beehive), "m_nview");
                if (field != null)
                {
                    return field.GetValue(hive) as ZNetView;
                }
            }
            catch
            {
            }

            try
            {
                return hive.GetComponent<ZNetView>();
            }
            catch
            {
                return null;
            }
        }

        private static Container FindNearestContainer(Vector3 position, float range)
        {
            Container best = null;
            float bestDist = range;
            try
            {
                Container[] all = UnityEngine.Object.FindObjectsOfType<Container>();
                for (int i = 0; i < all.Length; i++)
                {
                    Container c = all[i];
                    if (c == null || !c.enabled || c.gameObject == null)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(HuntingGrounds.ReadMarkerSpecies(c.gameObject)))
                    {
                        continue; // skip hunting marker chests
                    }
                    ZNetView czn = null;
                    try
                    {
                        czn = c.GetComponent<ZNetView>();
                    }
                    catch
                    {
                    }
                    if (czn != null && czn.IsValid() && !czn.IsOwner())
                    {
                        continue; // owned by another client
                    }
                    float d = Vector3.Distance(position, c.transform.position);
                    if (d > bestDist)
                    {
                        continue;
                    }

                    Inventory inv = null;
                    try
                    {
                        inv = c.GetInventory();
                    }
                    catch
                    {
                    }

                    if (inv == null)
                    {
                        continue;
                    }

                    bestDist = d;
                    best = c;
                }
            }
            catch
            {
            }

            return best;
        }

        private static bool TryAddItemReflective(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null)
            {
                return false;
            }

            try
            {
                MethodInfo addItem = AccessTools.Method(typeof(Inventory), "AddItem",
                    new Type[] { typeof(ItemDrop.ItemData) });
                if (addItem == null)
                {
                    return false;
                }

                object result = addItem.Invoke(inventory, new object[] { item });
                if (addItem.ReturnType == typeof(bool))
                {
                    return Convert.ToBoolean(result);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Estimates seconds until this hive reaches full honey. Prefers the
        /// live progress snapshot; falls back to raw ZDO math when no snapshot
        /// exists yet. A snapshot taken at a different honey level is ignored.
        ///
        ///   total = (maxHoney - level) * secPerUnit - currentPartialUnitProduct
        /// </summary>
        internal static int SecondsUntilFull(Beehive hive)
        {
            if (hive == null)
            {
                return 0;
            }

            int level = GetHoneyLevel(hive);
            // Both config values are clamped to at least 1, so a zero or negative setting cannot
            // produce a zero or negative span.
            int maxHoney = Mathf.Max(1, HeimToolzPlugin.MaximumHoney.Value);
            if (level >= maxHoney)
            {
                return 0;
            }

            float secPerUnit = Mathf.Max(1f, HeimToolzPlugin.HoneyProductionSeconds.Value);
            float product = 0f;
            float productElapsed = 0f;

            try
            {
                int id = hive.GetInstanceID();
                ProgressSnapshot snap;
                if (Progress.TryGetValue(id, out snap))
                {
                    product = snap.Product;
                    productElapsed =
                        Mathf.Max(0f, Time.time - snap.UnityTime);
                    // A level change since the snapshot means the stored product belonged to the
                    // previous unit, so the estimate starts that unit from zero.
                    if (snap.HoneyLevel != level)
                    {
                        product = 0f;
                        productElapsed = 0f;
                    }
                }
                else
                {
                    // With no snapshot yet, the raw ZDO product is used with no elapsed time
                    // added.
                    ZNetView nv = GetNView(hive);
                    ZDO zdo = nv == null ? null : nv.GetZDO();
                    if (zdo != null)
                    {
                        product = zdo.GetFloat(ZDOVars.s_product, 0f);
                    }
                }
            }
            catch
            {
            }

            // The partial-unit progress can never exceed one unit's worth of seconds.
            float effectiveProduct = Mathf.Clamp(product + productElapsed, 0f, secPerUnit);
            // Example: with maxHoney 4, level 1 and secPerUnit 1200, a product of 300 plus 100
            // elapsed seconds gives 3 * 1200 - 400 = 3200.
            float remaining = (maxHoney - level) * secPerUnit - effectiveProduct;
            // Rounding up shows any fractional second as a whole one, and the floor of 0 keeps the
            // readout non-negative.
            return Mathf.Max(0, Mathf.CeilToInt(remaining));
        }
    }

    /// <summary>
    /// Appends the seconds remaining until full as " [Ns]" to the end of the first line
    /// of the hover text.
    /// </summary>
    [HarmonyPatch(typeof(Beehive), "GetHoverText")]
    internal static class BeehiveHoverPatch
    {
        static void Postfix(Beehive __instance, ref string __result)
        {
            if (!HeimToolzPlugin.On(HeimToolzPlugin.BeehiveEnabled))
            {
                return;
            }
            // Empty hover text is left as it is, with no suffix added.
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }

            int seconds = BeehiveUpdatePatch.SecondsUntilFull(__instance);
            string suffix = " [" + seconds + "s]";

            // Insert the suffix at the end of the first line.
            int firstNewline = __result.IndexOf('\n');
            if (firstNewline >= 0)
            {
                // The second Substring starts at the newline, so the remaining lines keep their
                // break. For example, "Beehive\nEmpty" becomes "Beehive [3200s]\nEmpty".
                __result = __result.Substring(0, firstNewline) + suffix + __result.Substring(firstNewline);
            }
            else
            {
                __result = __result + suffix;
            }
        }
    }
}
