/*
 * Eats food held in extra food slots that an optional external API exposes, reaching both that API
 * and the game's members through reflection. TryAutoConsume reads the slot items and counts the
 * player's entries in m_foods. For each valid food it either refreshes the food when it is already
 * active and at or below half its burn time, or starts it when fewer than three foods are active.
 * The first item that TryUseFood reports as used ends the call, so at most one food is used per
 * call. Reflection lookups are cached in static fields, and exceptions inside the reflective calls
 * are caught and read as false, zero or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz
{
    /// <summary>
    /// Uses food from the extra 4-6 Valheim Plus food slots when vanilla slots are empty.
    /// </summary>
    internal static class RegenerationFoodSlots
    {
        /// <summary>
        /// Set on the first ResolveApi call even when the lookup fails, so the API type is searched
        /// for only once and a null _getFoodSlotsItems stays null.
        /// </summary>
        private static bool _apiResolved;
        private static MethodInfo _getFoodSlotsItems;
        /// <summary>
        /// These hold the cached UseItem and ConsumeItem overloads; once either is set,
        /// ResolveConsumeMethods stops scanning, and while both are null it rescans on every
        /// TryUseFood call.
        /// </summary>
        private static MethodInfo _useItemMethod;
        private static MethodInfo _consumeItemMethod;
        private static MethodInfo _canConsumeItemMethod;
        private static bool _canConsumeResolved;

        /// <summary>
        /// Returns without acting on a null player, when the regeneration feature or the
        /// auto-consume option is off, or when the slots yield no items. activeFoodCount is taken
        /// once before the loop; it cannot go stale because the loop ends on the first successful
        /// use.
        /// </summary>
        internal static void TryAutoConsume(Player player)
        {
            if (player == null) return;
            if (!HeimToolzPlugin.On(HeimToolzPlugin.RegenerationEnabled)) return;
            if (!HeimToolzPlugin.AutoConsumeExtraSlotsFood.Value) return;

            List<ItemDrop.ItemData> extraFood = GetExtraSlotsFoodItems();
            if (extraFood == null || extraFood.Count == 0) return;

            int activeFoodCount = GetActiveFoodCount(player);
            for (int i = 0; i < extraFood.Count; i++)
            {
                ItemDrop.ItemData item = extraFood[i];
                if (!IsValidFoodItem(item)) continue;

                // With three foods active, an inactive slot item is skipped, while an active one
                // is eaten again only once IsFoodAtBlinkStage reports half its burn time or less.
                bool alreadyActive = IsFoodActive(player, item);
                if (alreadyActive)
                {
                    // Refresh only when this food is about to expire (<= 50% burn timer left).
                    if (!IsFoodAtBlinkStage(player, item)) continue;
                }
                else
                {
                    // Never consume an additional non-active food if vanilla 3 slots are full.
                    if (activeFoodCount >= 3) continue;
                }

                // A false result (the method refused, threw, or none was found) moves on to the
                // next slot item instead of stopping.
                if (TryUseFood(player, item))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Food is recognized by a positive m_food value on the shared data; empty stacks and items
        /// with no shared data are skipped.
        /// </summary>
        private static bool IsValidFoodItem(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_stack > 0
                && item.m_shared != null
                && item.m_shared.m_food > 0f;
        }

        /// <summary>
        /// Invokes the static API method with no target and no arguments, and keeps only the
        /// ItemData entries of whatever enumerable it returns. A missing method, a non-enumerable
        /// result or an exception gives null, which TryAutoConsume treats as no food.
        /// </summary>
        private static List<ItemDrop.ItemData> GetExtraSlotsFoodItems()
        {
            ResolveApi();
            if (_getFoodSlotsItems == null) return null;

            try
            {
                object result = _getFoodSlotsItems.Invoke(null, null);
                if (!(result is IEnumerable enumerable)) return null;

                var items = new List<ItemDrop.ItemData>();
                foreach (object entry in enumerable)
                {
                    if (entry is ItemDrop.ItemData item) items.Add(item);
                }
                return items;
            }
            catch
            {
                return null;
            }
        }

        private static bool ResolveCanConsumeMethod(Type playerType)
        {
            if (_canConsumeResolved) return _canConsumeItemMethod != null;
            _canConsumeResolved = true;
            if (playerType == null) return false;

            try
            {
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo[] methods = playerType.GetMethods(Flags);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "CanConsumeItem") continue;
                    if (method.ReturnType != typeof(bool)) continue;

                    ParameterInfo[] pars = method.GetParameters();
                    bool supportsKnownParams = true;
                    bool hasItemParam = false;
                    for (int p = 0; p < pars.Length; p++)
                    {
                        Type pt = pars[p].ParameterType;
                        if (pt == typeof(ItemDrop.ItemData))
                        {
                            hasItemParam = true;
                            continue;
                        }
                        if (pt == typeof(bool) || pt == typeof(Inventory)) continue;
                        supportsKnownParams = false;
                        break;
                    }
                    if (!supportsKnownParams || !hasItemParam) continue;

                    _canConsumeItemMethod = method;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool CanConsumeNow(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || _canConsumeItemMethod == null) return false;
            try
            {
                ParameterInfo[] pars = _canConsumeItemMethod.GetParameters();
                object[] args = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++)
                {
                    Type pt = pars[i].ParameterType;
                    if (pt == typeof(ItemDrop.ItemData)) args[i] = item;
                    else if (pt == typeof(bool)) args[i] = false;
                    else if (pt == typeof(Inventory)) args[i] = player.GetInventory();
                    else return false;
                }

                object result = _canConsumeItemMethod.Invoke(player, args);
                return result is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the non-null entries in the player's private m_foods collection, which is found
        /// by reflection on each call. A missing field or a non-enumerable value gives 0; if
        /// enumeration throws partway, the entries counted so far are returned.
        /// </summary>
        private static int GetActiveFoodCount(Player player)
        {
            int count = 0;
            try
            {
                var foodsField = AccessTools.Field(typeof(Player), "m_foods");
                var collection = foodsField?.GetValue(player) as IEnumerable;
                if (collection == null) return 0;
                foreach (object entry in collection)
                {
                    if (entry != null)
                        count++;
                }
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// Finds the first m_foods entry whose first non-null ItemData field has the same shared
        /// m_name as the slot item, then compares that entry's float m_time with half the burn
        /// time. The burn time comes from the entry's item and falls back to the slot item's when
        /// it is not positive. If both are zero or less, or if m_time is missing or not a float,
        /// the answer is false. Only the first entry that matches by name is checked.
        /// </summary>
        private static bool IsFoodAtBlinkStage(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || item.m_shared == null) return false;
            string itemName = item.m_shared.m_name ?? "";
            try
            {
                var foodsField = AccessTools.Field(typeof(Player), "m_foods");
                var collection = foodsField?.GetValue(player) as IEnumerable;
                if (collection == null) return false;

                foreach (object entry in collection)
                {
                    if (entry == null) continue;
                    Type entryType = entry.GetType();
                    FieldInfo[] fields = entryType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    ItemDrop.ItemData entryItem = null;
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        if (!typeof(ItemDrop.ItemData).IsAssignableFrom(field.FieldType)) continue;
                        try { entryItem = field.GetValue(entry) as ItemDrop.ItemData; } catch { entryItem = null; }
                        if (entryItem != null && entryItem.m_shared != null) break;
                    }
                    if (entryItem == null || entryItem.m_shared == null) continue;
                    if (entryItem.m_shared.m_name != itemName) continue;
                    float burnTime = entryItem.m_shared.m_foodBurnTime;
                    if (burnTime <= 0f) burnTime = item.m_shared.m_foodBurnTime;
                    if (burnTime <= 0f) return false;

                    FieldInfo timeField = entryType.GetField("m_time", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (timeField == null) return false;
                    if (timeField.FieldType != typeof(float)) return false;

                    float foodTime = Convert.ToSingle(timeField.GetValue(entry));
                    // With a burn time of 1200, an m_time of 500 gives 500 <= 600, which is true,
                    // while an m_time of 700 gives false.
                    return foodTime <= burnTime * 0.5f;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Treats the slot item as active when any m_foods entry has an ItemData field whose shared
        /// m_name equals the item's, or any non-empty string field equal to that name or to the
        /// item's drop prefab name. Field types are inspected per entry, so entries that hold
        /// either an item reference or a name string are both matched.
        /// </summary>
        private static bool IsFoodActive(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || item.m_shared == null) return false;
            string itemName = item.m_shared.m_name ?? "";
            string itemPrefabName = "";
            try { itemPrefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name ?? "" : ""; } catch { }

            try
            {
                var foodsField = AccessTools.Field(typeof(Player), "m_foods");
                var collection = foodsField?.GetValue(player) as IEnumerable;
                if (collection == null) return false;

                foreach (object entry in collection)
                {
                    if (entry == null) continue;
                    var fields = entry.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        if (typeof(ItemDrop.ItemData).IsAssignableFrom(field.FieldType))
                        {
                            ItemDrop.ItemData entryItem = null;
                            try { entryItem = field.GetValue(entry) as ItemDrop.ItemData; } catch { }
                            if (entryItem == null || entryItem.m_shared == null) continue;
                            if (entryItem.m_shared.m_name == itemName)
                                return true;
                            // A non-matching item field moves on to the next field, not the next
                            // entry, so the string fields of the same entry are still checked.
                            continue;
                        }

                        if (field.FieldType == typeof(string))
                        {
                            string value = null;
                            try { value = field.GetValue(entry) as string; } catch { }
                            if (string.IsNullOrEmpty(value)) continue;
                            if (value == itemName || (!string.IsNullOrEmpty(itemPrefabName) && value == itemPrefabName))
                                return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks up the external API type by assembly-qualified name, without throwing when its
        /// assembly is absent, and takes its public static GetFoodSlotsItems. Because the flag is
        /// already set, a null result disables auto-consume for the rest of the process.
        /// </summary>
        private static void ResolveApi()
        {
            if (_apiResolved) return;
            _apiResolved = true;

            try
            {
                // ExtraSlots
                Type extraSlotsApiType = Type.GetType("ExtraSlots.API, ExtraSlots", false);
                if (extraSlotsApiType == null) return;
                _getFoodSlotsItems = extraSlotsApiType.GetMethod(
                    "GetFoodSlotsItems",
                    BindingFlags.Public | BindingFlags.Static);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers UseItem over ConsumeItem. A definite true or false from the first method is
        /// returned as it is; only a null result, meaning its parameters could not be filled, falls
        /// through to ConsumeItem. With neither method resolved the result is false.
        /// </summary>
        private static bool TryUseFood(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return false;

            ResolveConsumeMethods(player.GetType());
            Inventory inventory = player.GetInventory();

            if (_useItemMethod != null)
            {
                bool? ok = InvokeFoodMethod(_useItemMethod, player, inventory, item);
                if (ok.HasValue) return ok.Value;
            }

            if (_consumeItemMethod != null)
            {
                bool? ok = InvokeFoodMethod(_consumeItemMethod, player, inventory, item);
                if (ok.HasValue) return ok.Value;
            }

            return false;
        }

        /// <summary>
        /// Scans the player type's methods, public and non-public, for UseItem and ConsumeItem
        /// whose parameters are only ItemData, Inventory or bool and include at least one ItemData.
        /// It keeps the first acceptable overload of each name. GetMethods returns members in no
        /// set order, so when several overloads match, which one is kept is not fixed.
        /// </summary>
        private static void ResolveConsumeMethods(Type playerType)
        {
            if (_useItemMethod != null || _consumeItemMethod != null || playerType == null) return;

            try
            {
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo[] methods = playerType.GetMethods(Flags);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "UseItem" && method.Name != "ConsumeItem") continue;

                    ParameterInfo[] pars = method.GetParameters();
                    bool supportsKnownParams = true;
                    bool hasItemParam = false;
                    for (int p = 0; p < pars.Length; p++)
                    {
                        Type pt = pars[p].ParameterType;
                        if (pt == typeof(ItemDrop.ItemData))
                        {
                            hasItemParam = true;
                            continue;
                        }
                        if (pt == typeof(Inventory) || pt == typeof(bool)) continue;
                        supportsKnownParams = false;
                        break;
                    }

                    if (!supportsKnownParams || !hasItemParam) continue;
                    if (method.Name == "UseItem" && _useItemMethod == null) _useItemMethod = method;
                    if (method.Name == "ConsumeItem" && _consumeItemMethod == null) _consumeItemMethod = method;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the argument list by parameter type: the item, the player's inventory, and false
        /// for every bool. Returns null when a parameter has any other type, the method's own
        /// result when it returns bool, true for any other return type, and false if the invocation
        /// throws.
        /// </summary>
        private static bool? InvokeFoodMethod(MethodInfo method, Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (method == null) return null;
            try
            {
                ParameterInfo[] pars = method.GetParameters();
                object[] args = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++)
                {
                    Type pt = pars[i].ParameterType;
                    if (pt == typeof(ItemDrop.ItemData)) args[i] = item;
                    else if (pt == typeof(Inventory)) args[i] = inventory;
                    else if (pt == typeof(bool)) args[i] = false;
                    else return null;
                }

                object result = method.Invoke(player, args);
                if (method.ReturnType == typeof(bool)) return Convert.ToBoolean(result);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
