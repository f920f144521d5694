#pragma warning disable CS0618
#pragma warning disable CS0168
#pragma warning disable CS0414

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HeimToolz
{
    [HarmonyPatch]
    internal static class NearbyStorageBuildActionContextPatch
    {
        private static void Prefix()
        {
            // The depth is a counter rather than a flag, so nested or repeated placement calls
            // stay inside the build context until the outermost call ends.
            NearbyStorage.BuildActionDepth++;
        }

        private static Exception Finalizer(Exception __exception)
        {
            // Finalizers run even when the original throws, so the depth is always released; the
            // clamp keeps it from going below zero.
            NearbyStorage.BuildActionDepth = Mathf.Max(0, NearbyStorage.BuildActionDepth - 1);
            // Returning the exception unchanged rethrows it, so this patch never hides errors from
            // TryPlacePiece.
            return __exception;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Every TryPlacePiece overload whose first parameter is a Piece is patched, so
                // signature variants are all covered.
                if (method.Name != "TryPlacePiece") continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length > 0 && parameters[0].ParameterType == typeof(Piece))
                    yield return method;
            }
        }
    }

    [HarmonyPatch]
    internal static class NearbyStorageCraftActionContextPatch
    {
        private static void Prefix(InventoryGui __instance)
        {
            NearbyStorage.CraftActionDepth++;
            // Missing craft materials are moved into the player's inventory before DoCrafting
            // runs, so the original crafting code finds them there.
            NearbyStorage.PullMissingCraftRequirementsToPlayer(__instance);
        }

        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.CraftActionDepth = Mathf.Max(0, NearbyStorage.CraftActionDepth - 1);
            return __exception;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(InventoryGui).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name == "DoCrafting")
                    yield return method;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class NearbyStorageCountItemsPatch
    {
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (!NearbyStorage.ShouldAddNearbyCounts) return;
            Player localPlayer = Player.m_localPlayer;
            // Only the local player's inventory is extended; chest and other inventories keep
            // their own counts.
            if (localPlayer == null || __instance != localPlayer.GetInventory()) return;

            int raw = NearbyStorage.CountRaw(__instance, name, quality, matchWorldLevel);
            int combined = NearbyStorage.CountAvailable(localPlayer, name, quality, matchWorldLevel);
            // Adds only the amount beyond the player's own count. With raw 3 and combined 10, 7 is
            // added; if combined is lower than raw, nothing is added.
            __result += Mathf.Max(0, combined - raw);
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
    internal static class NearbyStorageHaveItemPatch
    {
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // A true result from the player's own inventory is kept; only a false result is
            // widened to nearby storage, and the nearby check is by name only.
            if (__result || !NearbyStorage.ShouldAddNearbyCounts) return;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || __instance != localPlayer.GetInventory()) return;
            __result = NearbyStorage.AnyNearbyHas(localPlayer, name);
        }
    }

    [HarmonyPatch]
    internal static class NearbyStorageConsumeResourcesPatch
    {
        /// <summary>
        /// Returning false replaces the original ConsumeResources, so requirements are taken only
        /// through NearbyStorage.Consume and not a second time.
        /// </summary>
        private static bool Prefix(Player __instance, object[] __args)
        {
            if (!NearbyStorage.ShouldConsumeNearby) return true;
            // Only the first argument must be a Piece.Requirement[]; the trailing
            // numbers are optional and converted defensively.
            if (__args == null || __args.Length < 2) return true;
            Piece.Requirement[] requirements = __args[0] as Piece.Requirement[];
            if (requirements == null) return true;

            // Defaults apply when an argument is absent or fails conversion: multiplier 1, level
            // -1, item multiplier 1.
            int localMultiplier = 1;
            int playerLevel = -1;
            int itemMultiplier = 1;
            try { localMultiplier = Convert.ToInt32(__args[1]); } catch { }
            if (__args.Length > 2) { try { playerLevel = Convert.ToInt32(__args[2]); } catch { } }
            if (__args.Length > 3) { try { itemMultiplier = Convert.ToInt32(__args[3]); } catch { } }

            NearbyStorage.Consume(__instance, requirements, localMultiplier, playerLevel, itemMultiplier);
            return false;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name == "ConsumeResources")
                    yield return method;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class NearbyStorageRequirementUiPatch
    {
        private static void Prefix()
        {
            NearbyStorage.RequirementUiDepth++;
        }

        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
        {
            try
            {
                if (!NearbyStorage.Active || !HeimToolzPlugin.ShowHaveNeedCounts.Value || req == null || req.m_resItem == null || player == null) return;
                if (craft && !HeimToolzPlugin.CraftFromChestsEnabled.Value) return;
                if (!craft && !HeimToolzPlugin.BuildFromChestsEnabled.Value) return;
                // The needed amount scales with the craft multiplier, never below one; e.g. 4 per
                // craft with multiplier 3 needs 12, shown as "15 / 12" when 15 are available.
                int amount = req.GetAmount(quality) * Mathf.Max(1, craftMultiplier);
                if (amount <= 0) return;
                // If the "res_amount" child or its text component is missing, the game's own text
                // stays as it was.
                Transform haveTransform = elementRoot == null ? null : elementRoot.Find("res_amount");
                if (haveTransform == null) return;
                TMPro.TMP_Text have = haveTransform.GetComponent<TMPro.TMP_Text>();
                if (have == null) return;
                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                int combined = NearbyStorage.CountAvailable(player, itemName, -1, true);
                have.text = combined + " / " + amount;
            }
            catch {}
            finally
            {
                // The UI depth is released in finally so an exception in the count code cannot
                // leave it raised.
                NearbyStorage.RequirementUiDepth = Mathf.Max(0, NearbyStorage.RequirementUiDepth - 1);
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            if (NearbyStorage.RequirementUiDepth > 0) NearbyStorage.RequirementUiDepth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class NearbyStorageSwitchInteractPatch
    {
        private static void Prefix(Switch __instance, object[] __args)
        {
            if (!NearbyStorage.Active || !HeimToolzPlugin.UseItemsFromChestsEnabled.Value || __instance == null || __args == null) return;
            Humanoid humanoid = null;
            int i;
            for (i = 0; i < __args.Length; i++)
            {
                if (humanoid == null && __args[i] is Humanoid) humanoid = (Humanoid)__args[i];
                // A true bool argument ends the patch, so that interaction variant never pulls
                // from storage.
                if (__args[i] is bool && (bool)__args[i]) return;
            }
            Player player = humanoid as Player;
            if (player == null) return;

            Smelter smelter = null;
            try { smelter = __instance.GetComponentInParent<Smelter>(); } catch { }
            if (smelter == null) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            Switch woodSwitch = null;
            Switch oreSwitch = null;
            try
            {
                FieldInfo f = AccessTools.Field(typeof(Smelter), "m_addWoodSwitch");
                if (f != null) woodSwitch = f.GetValue(smelter) as Switch;
            }
            catch {}
            try
            {
                FieldInfo f = AccessTools.Field(typeof(Smelter), "m_addOreSwitch");
                if (f != null) oreSwitch = f.GetValue(smelter) as Switch;
            }
            catch {}

            if (object.ReferenceEquals(__instance, woodSwitch))
            {
                ItemDrop fuel = null;
                try
                {
                    FieldInfo f = AccessTools.Field(typeof(Smelter), "m_fuelItem");
                    if (f != null) fuel = f.GetValue(smelter) as ItemDrop;
                }
                catch {}
                if (fuel == null || fuel.m_itemData == null) return;
                string fuelName = fuel.m_itemData.m_shared.m_name;
                bool personallyHas = false;
                try { personallyHas = inventory.HaveItem(fuelName, true); }
                catch
                {
                    try { personallyHas = inventory.HaveItem(fuelName, true); }
                    catch {}
                }
                // One fuel item is pulled only when the player carries none, so the player's own
                // fuel is used first.
                if (!personallyHas) NearbyStorage.PullOneToPlayer(player, fuelName, smelter.transform.position);
                return;
            }

            if (object.ReferenceEquals(__instance, oreSwitch))
            {
                for (int j = 0; j < smelter.m_conversion.Count; j++)
                {
                    Smelter.ItemConversion entry = smelter.m_conversion[j];
                    if (entry == null || entry.m_from == null) continue;
                    string itemName = entry.m_from.m_itemData.m_shared.m_name;
                    bool personallyHas = false;
                    try { personallyHas = inventory.HaveItem(itemName, true); }
                    catch
                    {
                        try { personallyHas = inventory.HaveItem(itemName, true); }
                        catch {}
                    }
                    // If the player already carries any convertible input, nothing is pulled and
                    // the smelter takes from the player as usual.
                    if (personallyHas) return;
                }
                for (int j = 0; j < smelter.m_conversion.Count; j++)
                {
                    Smelter.ItemConversion entry = smelter.m_conversion[j];
                    if (entry == null || entry.m_from == null) continue;
                    string itemName = entry.m_from.m_itemData.m_shared.m_name;
                    // Inputs are tried in m_conversion order and only the first successful pull
                    // happens, so at most one item moves per interaction.
                    if (NearbyStorage.PullOneToPlayer(player, itemName, smelter.transform.position)) return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Interact")]
    internal static class NearbyStorageFireplaceInteractPatch
    {
        private static void Prefix(Fireplace __instance, object[] __args)
        {
            if (!NearbyStorage.Active || !HeimToolzPlugin.UseItemsFromChestsEnabled.Value || __instance == null || __args == null) return;
            Humanoid humanoid = null;
            int i;
            for (i = 0; i < __args.Length; i++)
            {
                if (humanoid == null && __args[i] is Humanoid) humanoid = (Humanoid)__args[i];
                if (__args[i] is bool && (bool)__args[i]) return;
            }
            Player player = humanoid as Player;
            if (player == null) return;

            ItemDrop fuel = null;
            try
            {
                FieldInfo f = AccessTools.Field(typeof(Fireplace), "m_fuelItem");
                if (f != null) fuel = f.GetValue(__instance) as ItemDrop;
            }
            catch {}
            if (fuel == null || fuel.m_itemData == null) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            string fuelName = fuel.m_itemData.m_shared.m_name;
            bool personallyHas = false;
            try { personallyHas = inventory.HaveItem(fuelName, true); }
            catch
            {
                try { personallyHas = inventory.HaveItem(fuelName, true); }
                catch {}
            }
            // Same rule as the smelter wood switch: one fuel item is pulled only when the player
            // has none of it.
            if (!personallyHas) NearbyStorage.PullOneToPlayer(player, fuelName, __instance.transform.position);
        }
    }

    // -------------------------------------------------------------------------
    // No rain damage
    // -------------------------------------------------------------------------
    // Rain damage arrives without HitData and equals 5% of the piece's max health.
    // It is skipped while the piece is wet and still above half health.
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage", new Type[] { typeof(float), typeof(HitData) })]
    internal static class NoRainDamageApplyDamagePatch
    {
        private static MethodInfo _isWetMethod;
        private static bool _isWetResolved;

        private static bool Prefix(WearNTear __instance, float damage, HitData hitData)
        {
            // Only damage without HitData is considered, and only while the piece is above half
            // health; at or below half, rain wear proceeds normally.
            if (!HeimToolzPlugin.On(HeimToolzPlugin.NoRainDamageEnabled) || __instance == null || hitData != null) return true;
            if (__instance.GetHealthPercentage() <= 0.5f) return true;
            float rainDamage = __instance.m_health * 0.05f;
            // Approximately is used because the expected value is a float product, e.g. m_health
            // 1000 gives 50, and an exact compare could miss it.
            if (!Mathf.Approximately(damage, rainDamage)) return true;
            // Returning false skips the original ApplyDamage, so no health is lost for this tick.
            if (!IsWet(__instance)) return true;
            return false;
        }

        private static bool IsWet(WearNTear instance)
        {
            // The lookup runs once; if IsWet cannot be found, every later call returns false and
            // rain damage applies as usual.
            if (!_isWetResolved)
            {
                _isWetResolved = true;
                try
                {
                    _isWetMethod = typeof(WearNTear).GetMethod("IsWet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
                catch
                {
                    _isWetMethod = null;
                }
            }
            if (_isWetMethod == null) return false;
            try
            {
                object result = _isWetMethod.Invoke(instance, null);
                return result is bool && (bool)result;
            }
            catch { return false; }
        }
    }

    // Auto-crafting persistence for cooking stations.
    //
    // Finished items are removed from the station through RPC_RemoveDoneItem,
    // which removes one done item per call.
    internal static class AutoCraftingCookingAutoPop
    {
        private static MethodInfo _getSlotMethod;
        private static FieldInfo _slotsField;
        private static MethodInfo _removeDoneMethod;
        private static float _nextReflectionRefresh;

        internal static void TryPopDone(CookingStation station)
        {
            if (station == null || HeimToolzPlugin.Instance == null) return;
            if (!HeimToolzPlugin.MasterEnabled.Value || !HeimToolzPlugin.AutoCraftingEnabled.Value || !HeimToolzPlugin.AutoCraftingAutoPopCookingStations.Value) return;
            // Removal only proceeds when HuntingGrounds.IsOwner accepts the station's object.
            if (!HuntingGrounds.IsOwner(station.gameObject)) return;

            EnsureReflection();
            if (_getSlotMethod == null || _removeDoneMethod == null) return;

            int count = GetSlotCount(station);
            if (count <= 0) return;

            int doneCount = 0;
            for (int i = 0; i < count; i++)
            {
                // Done slots are counted before any removal, so the removal loop below runs a
                // fixed number of times even though each call changes the slots.
                if (IsSlotDone(station, i)) doneCount++;
            }
            if (doneCount <= 0) return;

            // RPC_RemoveDoneItem removes one cooked item. Call it once per currently-done
            // slot, dropping the result just above the station.
            for (int i = 0; i < doneCount; i++)
            {
                // A failed removal is swallowed so the remaining done slots are still attempted.
                try { InvokeRemoveDoneItem(station); } catch {}
            }
        }

        private static void EnsureReflection()
        {
            if (_getSlotMethod != null && _removeDoneMethod != null) return;
            // While either method is unresolved, lookups are retried at most every two seconds of
            // unscaled time instead of every update.
            if (Time.unscaledTime < _nextReflectionRefresh) return;
            _nextReflectionRefresh = Time.unscaledTime + 2f;

            Type t = typeof(CookingStation);
            MethodInfo[] methods = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (_getSlotMethod == null && m.Name == "GetSlot")
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // Only a GetSlot overload taking an int index first and at least one more
                    // parameter is used, because the slot state is read back from those extra
                    // parameters.
                    if (ps.Length >= 2 && ps[0].ParameterType == typeof(int)) _getSlotMethod = m;
                }
                if (_removeDoneMethod == null && m.Name == "RPC_RemoveDoneItem")
                {
                    _removeDoneMethod = m;
                }
            }
            _slotsField = AccessTools.Field(t, "m_slots");
        }

        private static int GetSlotCount(CookingStation station)
        {
            if (station == null) return 0;
            try
            {
                if (_slotsField != null)
                {
                    object slots = _slotsField.GetValue(station);
                    Array a = slots as Array;
                    if (a != null) return a.Length;
                    // Some versions expose a List<T> or similar collection.
                    System.Collections.ICollection c = slots as System.Collections.ICollection;
                    if (c != null) return c.Count;
                }
            }
            catch {}

            // Conservative fallback for builds where the backing collection is not an array.
            int found = 0;
            // Without a readable slot collection, slots are probed by index until GetSlot fails or
            // returns false, up to 32.
            for (int i = 0; i < 32; i++)
            {
                if (!CanReadSlot(station, i)) break;
                found++;
            }
            return found;
        }

        private static bool CanReadSlot(CookingStation station, int index)
        {
            try
            {
                object[] args = BuildGetSlotArgs(index);
                object ret = _getSlotMethod.Invoke(station, args);
                if (_getSlotMethod.ReturnType == typeof(bool)) return Convert.ToBoolean(ret);
                return true;
            }
            catch { return false; }
        }

        private static bool IsSlotDone(CookingStation station, int index)
        {
            object[] args;
            try
            {
                args = BuildGetSlotArgs(index);
                object ret = _getSlotMethod.Invoke(station, args);
                bool ok = true;
                if (_getSlotMethod.ReturnType == typeof(bool)) ok = Convert.ToBoolean(ret);
                if (!ok) return false;
            }
            catch { return false; }

            // Prefer a structured ready/done parameter if present.
            ParameterInfo[] ps = _getSlotMethod.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (pt.IsByRef) pt = pt.GetElementType();
                if (pt == null || !pt.IsEnum) continue;
                // Reflection writes by-ref results back into the args array, so after Invoke this
                // holds the slot's state value.
                object value = args[i];
                if (value == null) continue;
                string name = value.ToString();
                if (string.Equals(name, "Done", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Cooked", StringComparison.OrdinalIgnoreCase) ||
                    name.IndexOf("done", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            // GetSlot returning true is intentionally not treated as "done".
            return false;
        }

        private static object[] BuildGetSlotArgs(int index)
        {
            ParameterInfo[] ps = _getSlotMethod.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (pt.IsByRef) pt = pt.GetElementType();
                // Only a leading int receives the slot index; other parameters get neutral
                // defaults, enums their zero value.
                if (i == 0 && pt == typeof(int))
                    args[i] = index;
                else if (pt == typeof(string))
                    args[i] = null;
                else if (pt == typeof(float))
                    args[i] = 0f;
                else if (pt == typeof(int))
                    args[i] = 0;
                else if (pt == typeof(bool))
                    args[i] = false;
                else if (pt != null && pt.IsEnum)
                    args[i] = Enum.ToObject(pt, 0);
                else
                    args[i] = null;
            }
            return args;
        }

        private static void InvokeRemoveDoneItem(CookingStation station)
        {
            if (_removeDoneMethod == null || station == null) return;
            ParameterInfo[] ps = _removeDoneMethod.GetParameters();
            object[] args = new object[ps.Length];
            // Finished items are dropped 1.25 units above the station's position.
            Vector3 p = station.transform.position + Vector3.up * 1.25f;
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                // A long parameter is passed as 0 and a Vector3 as the drop point.
                if (pt == typeof(long)) args[i] = 0L;
                else if (pt == typeof(Vector3)) args[i] = p;
                else if (pt == typeof(int)) args[i] = 1;
                else if (pt == typeof(float)) args[i] = 1f;
                else if (pt == typeof(bool)) args[i] = false;
                else if (!pt.IsValueType) args[i] = null;
                else return;
            }
            _removeDoneMethod.Invoke(station, args);
        }
    }

    [HarmonyPatch]
    internal static class AutoCraftingCookingAutoPopPatch
    {
        private static void Postfix(CookingStation __instance)
        {
            AutoCraftingCookingAutoPop.TryPopDone(__instance);
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] methods = typeof(CookingStation).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                // Every UpdateCooking overload is patched, so done items are popped after each
                // cooking update.
                if (m.Name == "UpdateCooking")
                {
                    yield return m;
                }
            }
        }
    }
}
