/*
 * Lets the local player count, take from and sort into storage containers near them, as if those
 * containers were part of the player's inventory. Containers register themselves as they wake.
 * GetNearbyContainers filters that registry by radius, use and access, and briefly caches the list
 * nearest first. The counting, consuming, pulling and sorting methods all walk that list after the
 * player's own inventory. Thread-static depth counters mark which build, craft or UI context is
 * running, and ShouldAddNearbyCounts and ShouldConsumeNearby read them to decide whether nearby
 * stock counts. Each change to a container is followed by a save attempt and a clear of the
 * per-item count cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz
{
    internal static class NearbyStorage
    {
        /// <summary>
        /// Entries are added and never removed here, so destroyed containers stay in the set.
        /// GetNearbyContainers skips them through the Unity null check.
        /// </summary>
        internal static readonly HashSet<Container> RegisteredContainers = new HashSet<Container>();
        /// <summary>
        /// GetNearbyContainers returns this very list instance to its callers, so they share it
        /// until the next rebuild replaces it.
        /// </summary>
        private static List<Container> _cachedNearbyContainers = new List<Container>();
        private static Vector3 _cachedNearbyCenter = Vector3.zero;
        private static float _cachedNearbyRadius = -1f;
        /// <summary>
        /// The -999 start time puts the first lookup far outside the half-second window, so the
        /// first call always rebuilds. RegisterContainer resets the time to this value to force the
        /// same.
        /// </summary>
        private static float _cachedNearbyTime = -999f;
        private const float NearbyCacheSeconds = 0.5f;
        private const float CountCacheSeconds = 0.2f;

        /// <summary>
        /// Each counter tracks how many calls of its kind are running on this thread, so nested
        /// calls keep the context until the outermost one ends. The decrements shown here clamp at
        /// zero.
        /// </summary>
        [ThreadStatic] internal static int BuildCheckDepth;
        [ThreadStatic] internal static int CraftCheckDepth;
        [ThreadStatic] internal static int BuildActionDepth;
        [ThreadStatic] internal static int CraftActionDepth;
        [ThreadStatic] internal static int RequirementUiDepth;
        /// <summary>
        /// CountRaw raises this while it counts, which turns ShouldAddNearbyCounts off for the
        /// duration.
        /// </summary>
        [ThreadStatic] internal static int SuppressNearbyCountDepth;

        /// <summary>
        /// Holds a summed count and the Time.time it was taken, so CountAvailable can reuse the sum
        /// for 0.2 seconds.
        /// </summary>
        private sealed class CountCacheEntry
        {
            internal int Count;
            internal float Time;
        }

        /// <summary>
        /// Keys have the form "name|quality|1" or "name|quality|0". The key holds neither player
        /// nor position, so within the 0.2-second window a repeated lookup returns the earlier sum
        /// even if the player has moved.
        /// </summary>
        private static readonly Dictionary<string, CountCacheEntry> CountCache = new Dictionary<string, CountCacheEntry>();

        /// <summary>
        /// Every public entry point checks this first. It needs the plugin instance plus both the
        /// master and nearby-storage settings to be on.
        /// </summary>
        internal static bool Active
        {
            get
            {
                return HeimToolzPlugin.Instance != null && HeimToolzPlugin.MasterEnabled.Value && HeimToolzPlugin.NearbyStorageEnabled.Value;
            }
        }

        /// <summary>
        /// Nearby stock is added only in three contexts: a build check or action with
        /// build-from-chests on; a craft check or action with craft-from-chests on; or requirement
        /// UI drawing with have/need counts shown and either source on. A count running inside
        /// CountRaw cancels all three.
        /// </summary>
        internal static bool ShouldAddNearbyCounts
        {
            get
            {
                if (!Active || SuppressNearbyCountDepth > 0) return false;
                bool buildContext = HeimToolzPlugin.BuildFromChestsEnabled.Value && (BuildCheckDepth > 0 || BuildActionDepth > 0);
                bool craftContext = HeimToolzPlugin.CraftFromChestsEnabled.Value && (CraftCheckDepth > 0 || CraftActionDepth > 0);
                bool uiContext = HeimToolzPlugin.ShowHaveNeedCounts.Value && RequirementUiDepth > 0 && (HeimToolzPlugin.BuildFromChestsEnabled.Value || HeimToolzPlugin.CraftFromChestsEnabled.Value);
                return buildContext || craftContext || uiContext;
            }
        }

        /// <summary>
        /// A build action takes precedence over a craft action. Outside both, either setting being
        /// on is enough.
        /// </summary>
        internal static bool ShouldConsumeNearby
        {
            get
            {
                if (!Active) return false;
                if (BuildActionDepth > 0) return HeimToolzPlugin.BuildFromChestsEnabled.Value;
                if (CraftActionDepth > 0) return HeimToolzPlugin.CraftFromChestsEnabled.Value;
                return HeimToolzPlugin.BuildFromChestsEnabled.Value || HeimToolzPlugin.CraftFromChestsEnabled.Value;
            }
        }

        /// <summary>
        /// Marking the nearby-list time stale and clearing counts makes a new container visible on
        /// the next lookup, instead of after the caches expire. Adding the same container twice
        /// changes nothing, because the set ignores duplicates.
        /// </summary>
        internal static void RegisterContainer(Container container)
        {
            if (container == null) return;
            RegisteredContainers.Add(container);
            _cachedNearbyTime = -999f;
            CountCache.Clear();
        }

        internal static void InvalidateCounts()
        {
            CountCache.Clear();
        }

        /// <summary>
        /// Returns a fresh empty list when inactive. Otherwise it reuses the cached list if the
        /// last build is at most 0.5 s old, the radius differs by under 0.01, and the center moved
        /// at most 2 units (squared distance at most 4). For example, moving 1.5 units 0.3 s later
        /// gives 2.25, so the cached list is reused.
        /// </summary>
        internal static List<Container> GetNearbyContainers(Vector3 center)
        {
            if (!Active) return new List<Container>();
            float radius = HeimToolzPlugin.StorageRadius.Value;
            float now = Time.time;
            bool cacheValid = now - _cachedNearbyTime <= NearbyCacheSeconds && Mathf.Abs(_cachedNearbyRadius - radius) < 0.01f && (center - _cachedNearbyCenter).sqrMagnitude <= 4f;
            if (cacheValid) return _cachedNearbyContainers;

            List<Container> result = new List<Container>();
            float r2 = radius * radius;
            foreach (Container c in RegisteredContainers)
            {
                // Destroyed Unity objects compare equal to null, so stale registry entries drop
                // out here.
                if (c == null || c.transform == null) continue;
                Vector3 delta = c.transform.position - center;
                // Comparing squared distances avoids a square root. With a radius of 10, r2 is
                // 100, so a container 11 units away (121) is skipped.
                if (delta.sqrMagnitude > r2) continue;
                Inventory inv = null;
                // Containers whose inventory can't be read, or that report being in use, are left
                // out. If IsInUse throws, the container is treated as not in use.
                try { inv = c.GetInventory(); } catch { }
                if (inv == null) continue;
                try { if (c.IsInUse()) continue; } catch { }
                if (!HasContainerAccess(c)) continue;
                result.Add(c);
            }
            // Sorting nearest first means consuming, pulling and sorting always use the closest
            // containers before farther ones.
            result.Sort((a, b) =>
            {
                float da = (a == null ? float.MaxValue : (a.transform.position - center).sqrMagnitude);
                float db = (b == null ? float.MaxValue : (b.transform.position - center).sqrMagnitude);
                return da.CompareTo(db);
            });
            // All four cache fields are written together, so the next validity check compares
            // against the same lookup.
            _cachedNearbyContainers = result;
            _cachedNearbyCenter = center;
            _cachedNearbyRadius = radius;
            _cachedNearbyTime = now;
            return _cachedNearbyContainers;
        }

        /// <summary>
        /// Denies access when either the container or the local player is null. Otherwise it looks
        /// up CheckAccess(long) by reflection and passes the player id. If the method is missing or
        /// throws, access is granted.
        /// </summary>
        internal static bool HasContainerAccess(Container container)
        {
            Player player = Player.m_localPlayer;
            if (container == null || player == null) return false;
            try
            {
                var mi = AccessTools.Method(container.GetType(), "CheckAccess", new Type[] { typeof(long) });
                if (mi != null) return Convert.ToBoolean(mi.Invoke(container, new object[] { player.GetPlayerID() }));
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Returns 0 for a null inventory or empty name. If the quality-specific count throws, it
        /// retries ignoring quality with world-level matching, so the result may then include items
        /// of any quality. If the retry also throws, it returns 0.
        /// </summary>
        internal static int CountRaw(Inventory inventory, string name, int quality = -1, bool matchWorldLevel = true)
        {
            if (inventory == null || string.IsNullOrEmpty(name)) return 0;
            try
            {
                // The increment sits inside try and the decrement in finally, so the depth comes
                // back down even if CountItems throws. While it is raised, ShouldAddNearbyCounts
                // is false, so this inventory is counted alone.
                SuppressNearbyCountDepth++;
                return inventory.CountItems(name, quality, matchWorldLevel);
            }
            catch
            {
                try { return inventory.CountItems(name, -1, true); }
                catch { return 0; }
            }
            finally
            {
                SuppressNearbyCountDepth = Mathf.Max(0, SuppressNearbyCountDepth - 1);
            }
        }

        /// <summary>
        /// Sums the player's inventory and every nearby container. For example, 3 on the player and
        /// 5 and 2 in chests gives 10, cached under a key like "name|2|1" for quality 2 with
        /// world-level matching.
        /// </summary>
        internal static int CountAvailable(Player player, string name, int quality, bool matchWorldLevel)
        {
            if (player == null || string.IsNullOrEmpty(name)) return 0;
            string key = name + "|" + quality + "|" + (matchWorldLevel ? "1" : "0");
            CountCacheEntry cached;
            if (CountCache.TryGetValue(key, out cached) && Time.time - cached.Time <= CountCacheSeconds)
            {
                return cached.Count;
            }
            int count = CountRaw(player.GetInventory(), name, quality, matchWorldLevel);
            List<Container> containers = GetNearbyContainers(player.transform.position);
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inv = null;
                try { inv = containers[i].GetInventory(); } catch { }
                count += CountRaw(inv, name, quality, matchWorldLevel);
            }
            CountCache[key] = new CountCacheEntry { Count = count, Time = Time.time };
            return count;
        }

        /// <summary>
        /// Looks only at nearby containers, never the player's own inventory. It ignores quality
        /// and stops at the first container holding at least one.
        /// </summary>
        internal static bool AnyNearbyHas(Player player, string name)
        {
            if (player == null) return false;
            List<Container> containers = GetNearbyContainers(player.transform.position);
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inv = null;
                try { inv = containers[i].GetInventory(); } catch { }
                if (CountRaw(inv, name, -1, true) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true without doing anything when there is no inventory or the amount is at most
        /// zero. Otherwise it removes at most what is present: asking for 5 with 3 present removes
        /// 3 and still returns true. It returns false only when none is present or both removal
        /// paths throw.
        /// </summary>
        internal static bool RemoveItems(Inventory inventory, string name, int amount, int quality = -1, bool matchWorldLevel = true)
        {
            if (inventory == null || amount <= 0) return true;
            int available = CountRaw(inventory, name, quality, matchWorldLevel);
            int toRemove = Math.Min(available, amount);
            if (toRemove <= 0) return false;
            try
            {
                // The reflected four-argument overload keeps the requested quality and world-level
                // matching. The direct fallback call below ignores both.
                MethodInfo mi = AccessTools.Method(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
                if (mi != null)
                {
                    mi.Invoke(inventory, new object[] { name, toRemove, quality, matchWorldLevel });
                    return true;
                }
            }
            catch { }
            try
            {
                inventory.RemoveItem(name, toRemove, -1, true);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Invokes a method named Save by reflection if one exists, then clears counts regardless,
        /// so the next CountAvailable re-reads inventories.
        /// </summary>
        internal static void SaveContainer(Container container)
        {
            if (container == null) return;
            try
            {
                MethodInfo mi = AccessTools.Method(container.GetType(), "Save", null, null);
                if (mi != null) mi.Invoke(container, null);
            }
            catch { }
            InvalidateCounts();
        }

        /// <summary>
        /// Each requirement is taken first from the player and then from containers nearest first.
        /// For example, 10 needed with 4 on the player, 3 in the nearest chest and 5 in the next
        /// takes 4, 3 and 3. It returns false at the first requirement that can't be covered in
        /// full. Items already removed for that requirement and earlier ones are not put back.
        /// </summary>
        internal static bool Consume(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (player == null || requirements == null) return false;
            Inventory mainInv = player.GetInventory();
            List<Container> containers = GetNearbyContainers(player.transform.position);
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement req = requirements[i];
                if (req == null || req.m_resItem == null) continue;
                // A multiplier below 1 is treated as 1.
                int remaining = req.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                if (remaining <= 0) continue;
                string itemName = req.m_resItem.m_itemData.m_shared.m_name;

                int fromPlayer = Math.Min(remaining, CountRaw(mainInv, itemName, itemQuality, true));
                if (fromPlayer > 0)
                {
                    RemoveItems(mainInv, itemName, fromPlayer, itemQuality, true);
                    remaining -= fromPlayer;
                }

                for (int j = 0; j < containers.Count && remaining > 0; j++)
                {
                    Container c = containers[j];
                    Inventory inv = null;
                    try { inv = c.GetInventory(); } catch { }
                    int available = CountRaw(inv, itemName, itemQuality, true);
                    int take = Math.Min(remaining, available);
                    if (take <= 0) continue;
                    // The remaining count drops only when removal succeeds. The container is saved
                    // right after each removal.
                    if (RemoveItems(inv, itemName, take, itemQuality, true))
                    {
                        remaining -= take;
                        SaveContainer(c);
                    }
                }
                if (remaining > 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the selected recipe and craft amount from private InventoryGui fields and always
        /// uses level 1. For example, 2 per craft times 3 crafts is 6 needed; with 2 on the player
        /// the shortage is 4. A nearest chest with 3 moves 3, and the next chest covers the last 1.
        /// </summary>
        internal static void PullMissingCraftRequirementsToPlayer(InventoryGui gui)
        {
            if (!Active || !HeimToolzPlugin.CraftFromChestsEnabled.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null || gui == null) return;

            Recipe recipe = null;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                if (field != null) recipe = field.GetValue(gui) as Recipe;
            }
            catch { }
            if (recipe == null || recipe.m_resources == null) return;

            int level = 1;
            int amount = 1;
            try
            {
                FieldInfo amountField = AccessTools.Field(typeof(InventoryGui), "m_craftAmount");
                if (amountField != null)
                {
                    object amountValue = amountField.GetValue(gui);
                    // A missing or unreadable craft amount falls back to 1. Values below 1 are
                    // raised to 1.
                    if (amountValue != null) amount = Mathf.Max(1, Convert.ToInt32(amountValue));
                }
            }
            catch { amount = 1; }

            Inventory playerInv = player.GetInventory();
            if (playerInv == null) return;
            List<Container> containers = GetNearbyContainers(player.transform.position);
            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                Piece.Requirement req = recipe.m_resources[i];
                if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null) continue;
                int needed = 0;
                try { needed = req.GetAmount(level) * amount; }
                catch { try { needed = req.m_amount * amount; } catch { needed = 0; } }
                if (needed <= 0) continue;
                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                // The player count ignores quality, so items of any quality already carried count
                // toward the need.
                int onPlayer = CountRaw(playerInv, itemName, -1, true);
                int shortage = Mathf.Max(0, needed - onPlayer);
                if (shortage <= 0) continue;

                for (int j = 0; j < containers.Count && shortage > 0; j++)
                {
                    Container c = containers[j];
                    if (c == null) continue;
                    Inventory inv = null;
                    try { inv = c.GetInventory(); } catch { }
                    if (inv == null) continue;
                    int available = CountRaw(inv, itemName, -1, true);
                    int move = Mathf.Min(shortage, available);
                    if (move <= 0) continue;
                    // The clone, taken before removal, carries the item's data into the player's
                    // inventory with the moved stack size.
                    ItemDrop.ItemData proto = req.m_resItem.m_itemData.Clone();
                    proto.m_stack = move;
                    if (!RemoveItems(inv, itemName, move, -1, true)) continue;
                    bool added = false;
                    try { added = playerInv.AddItem(proto); } catch { }
                    // If the player's inventory refuses the stack, it goes back into the chest it
                    // came from. The shortage is left unchanged, so the next chest is tried.
                    if (!added)
                    {
                        try { inv.AddItem(proto); } catch { }
                        SaveContainer(c);
                        continue;
                    }
                    shortage -= move;
                    SaveContainer(c);
                }
            }
            InvalidateCounts();
        }

        /// <summary>
        /// The ExtraSlots lookup runs only once. The flag stays set even when the type is absent,
        /// so later calls return false without searching again.
        /// </summary>
        private static MethodInfo _extraSlotsIsItemInSlot;
        private static bool _extraSlotsApiResolved;

        private static bool IsInExtraSlotsSpecialSlot(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (!_extraSlotsApiResolved)
                {
                    _extraSlotsApiResolved = true;
                    // With throwOnError set to false, Type.GetType returns null instead of
                    // throwing when the type can't be found.
                    Type t = Type.GetType("ExtraSlots.API, ExtraSlots", false);
                    if (t != null)
                    {
                        _extraSlotsIsItemInSlot = t.GetMethod("IsItemInSlot",
                            BindingFlags.Public | BindingFlags.Static, null,
                            new Type[] { typeof(ItemDrop.ItemData) }, null);
                    }
                }
                if (_extraSlotsIsItemInSlot == null) return false;
                object r = _extraSlotsIsItemInSlot.Invoke(null, new object[] { item });
                // Any result other than a boolean true counts as not being in a special slot.
                return r is bool && (bool)r;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true, meaning the item stays on the player, when the player or item is null. The
        /// checks below add further cases. All item comparisons use reference equality, so only
        /// that exact item object counts.
        /// </summary>
        internal static bool IsProtectedFromAutoSort(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return true;

            // Items in grid row 0 are always kept.
            try { if (item.m_gridPos.y == 0) return true; } catch { }

            if (IsInExtraSlotsSpecialSlot(item)) return true;

            try
            {
                var equippedField = AccessTools.Field(item.GetType(), "m_equipped");
                if (equippedField != null && equippedField.FieldType == typeof(bool) && Convert.ToBoolean(equippedField.GetValue(item))) return true;
            }
            catch { }

            try
            {
                // Reads the player's private m_foods collection and compares every ItemData-typed
                // field of each entry against the item.
                FieldInfo foodsField = AccessTools.Field(typeof(Player), "m_foods");
                object foods = foodsField == null ? null : foodsField.GetValue(player);
                System.Collections.IEnumerable enumerable = foods as System.Collections.IEnumerable;
                if (enumerable != null)
                {
                    foreach (object food in enumerable)
                    {
                        if (food == null) continue;
                        FieldInfo[] fields = food.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        for (int i = 0; i < fields.Length; i++)
                        {
                            if (!typeof(ItemDrop.ItemData).IsAssignableFrom(fields[i].FieldType)) continue;
                            object value = null;
                            try { value = fields[i].GetValue(food); } catch { }
                            if (object.ReferenceEquals(value, item)) return true;
                        }
                    }
                }
            }
            catch { }

            // Walks the type and each BaseType in turn, so ItemData fields declared on any base
            // class are checked too.
            try
            {
                Type t = player.GetType();
                while (t != null)
                {
                    FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (!typeof(ItemDrop.ItemData).IsAssignableFrom(fields[i].FieldType)) continue;
                        object value = null;
                        try { value = fields[i].GetValue(player); } catch { }
                        if (object.ReferenceEquals(value, item)) return true;
                    }
                    t = t.BaseType;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Adds a single-unit clone and leaves the source untouched, so the caller must decrement
        /// the source stack itself. If AddItem throws, it retries through reflection; a non-boolean
        /// return from that call is taken as success.
        /// </summary>
        private static bool TryAddOne(Inventory inventory, ItemDrop.ItemData source)
        {
            if (inventory == null || source == null) return false;
            ItemDrop.ItemData proto = null;
            try
            {
                proto = source.Clone();
                proto.m_stack = 1;
            }
            catch { return false; }

            try { return inventory.AddItem(proto); }
            catch
            {
                try
                {
                    MethodInfo mi = AccessTools.Method(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) });
                    if (mi == null) return false;
                    object r = mi.Invoke(inventory, new object[] { proto });
                    if (mi.ReturnType == typeof(bool)) return Convert.ToBoolean(r);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Only containers already holding an item with the same name receive it. For example, with
        /// 25 of an item and two such chests, each unit goes to the nearest chest that accepts it
        /// and then to the farther one. If both refuse after 18, the remaining 7 stay on the
        /// player.
        /// </summary>
        internal static void AutoSort(Player player)
        {
            if (!Active || !HeimToolzPlugin.AutoSortEnabled.Value || player == null) return;
            Inventory inv = player.GetInventory();
            if (inv == null) return;
            List<Container> containers = GetNearbyContainers(player.transform.position);
            if (containers.Count == 0)
            {
                try { player.Message(MessageHud.MessageType.Center, "Auto Sort: no nearby containers"); } catch { }
                return;
            }

            // Items are walked from a copy, so the RemoveItem calls below don't alter the sequence
            // being iterated.
            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>();
            try { snapshot.AddRange(inv.GetAllItems()); }
            catch { return; }

            int moved = 0;
            for (int si = 0; si < snapshot.Count; si++)
            {
                ItemDrop.ItemData item = snapshot[si];
                if (item == null) continue;
                if (item.m_stack <= 0) continue;
                if (IsProtectedFromAutoSort(player, item)) continue;

                string sharedName = item.m_shared == null ? null : item.m_shared.m_name;
                if (string.IsNullOrEmpty(sharedName)) continue;

                List<Container> acceptors = new List<Container>();
                for (int i = 0; i < containers.Count; i++)
                {
                    Inventory containerInventory = null;
                    try { containerInventory = containers[i].GetInventory(); } catch { }
                    if (CountRaw(containerInventory, sharedName, -1, true) <= 0) continue;
                    acceptors.Add(containers[i]);
                }
                if (acceptors.Count == 0) continue;

                // Units move one at a time, and the receiving container is saved after each unit.
                // The loop stops as soon as no acceptor takes a unit.
                while (item.m_stack > 0)
                {
                    bool placed = false;
                    for (int i = 0; i < acceptors.Count; i++)
                    {
                        Inventory containerInventory = null;
                        try { containerInventory = acceptors[i].GetInventory(); } catch { }
                        if (!TryAddOne(containerInventory, item)) continue;
                        // The stack is decremented directly on the player's item object, not
                        // through an inventory removal call.
                        item.m_stack -= 1;
                        moved++;
                        placed = true;
                        SaveContainer(acceptors[i]);
                        break;
                    }
                    if (!placed) break;
                }
                // Only fully emptied stacks are removed. Partly moved items keep their reduced
                // count in place.
                if (item.m_stack <= 0)
                {
                    try { inv.RemoveItem(item); } catch { }
                }
            }
            try
            {
                // Because stacks were edited in place, a method named Changed is invoked by
                // reflection if it exists.
                MethodInfo mi = AccessTools.Method(typeof(Inventory), "Changed", null, null);
                if (mi != null) mi.Invoke(inv, null);
            }
            catch { }
            InvalidateCounts();
            try { player.Message(MessageHud.MessageType.Center, moved > 0 ? "Auto Sort: moved " + moved + " item" + (moved == 1 ? "" : "s") : "Auto Sort: nothing matched nearby chests"); } catch { }
        }

        /// <summary>
        /// Takes one unit from the nearest container that holds the named item and adds it to the
        /// player, returning true only if that add succeeds. The reflection retry runs only when
        /// the direct AddItem throws. If the unit can't be added, it goes into the first nearby
        /// container that accepts it, which need not be the one it came from, and false is
        /// returned.
        /// </summary>
        internal static bool PullOneToPlayer(Player player, string name, Vector3 center)
        {
            if (player == null || string.IsNullOrEmpty(name)) return false;
            Inventory main = player.GetInventory();
            if (main == null) return false;
            ItemDrop.ItemData source = FindAndTakeOne(player, name, center);
            if (source == null) return false;
            try
            {
                if (main.AddItem(source)) { InvalidateCounts(); return true; }
            }
            catch
            {
                try
                {
                    MethodInfo mi = AccessTools.Method(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) });
                    if (mi != null)
                    {
                        object r = mi.Invoke(main, new object[] { source });
                        bool added = mi.ReturnType == typeof(bool) ? Convert.ToBoolean(r) : true;
                        if (added) { InvalidateCounts(); return true; }
                    }
                }
                catch { }
            }
            List<Container> containers = GetNearbyContainers(center);
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inv = null;
                try { inv = containers[i].GetInventory(); } catch { }
                if (inv == null) continue;
                try
                {
                    if (inv.AddItem(source))
                    {
                        SaveContainer(containers[i]);
                        return false;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Scans containers nearest first and looks up the item with any quality and no world-level
        /// matching. It removes one unit from the first container holding one, saves that
        /// container, and returns a one-unit clone. Containers with an unreadable inventory are
        /// skipped, because the lookup's exception is caught.
        /// </summary>
        internal static ItemDrop.ItemData FindAndTakeOne(Player player, string name, Vector3 center)
        {
            if (player == null || string.IsNullOrEmpty(name)) return null;
            List<Container> containers = GetNearbyContainers(center);
            for (int i = 0; i < containers.Count; i++)
            {
                Container c = containers[i];
                Inventory inv = null;
                try { inv = c.GetInventory(); } catch { }
                ItemDrop.ItemData item = null;
                try { item = inv.GetItem(name, -1, false); } catch { }
                if (item == null) continue;

                ItemDrop.ItemData clone = null;
                try { clone = item.Clone(); clone.m_stack = 1; } catch { }
                if (RemoveItems(inv, name, 1, -1, true))
                {
                    SaveContainer(c);
                    return clone;
                }
            }
            return null;
        }
    }
}
