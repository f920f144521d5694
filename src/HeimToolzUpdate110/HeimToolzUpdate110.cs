/*
 * Reroutes production-station output and scales minimap fog clearing at runtime by patching game
 * methods with Harmony. DirectOutputRoutingRuntime puts prefixes on the smelter, cooking-station
 * and fermenter spawn methods. Produced items are first added to in-range containers that already
 * hold the same item, and the vanilla ground drop shrinks or is skipped for whatever fit.
 * PathfinderLiveRuntime multiplies the minimap explore radius for the local player around each
 * UpdateExplore call and puts the original value back afterwards. Both classes read ConfigEntry
 * objects found by field name in another assembly, and each Initialize runs once, caching private
 * game members through reflection before installing its patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace HeimToolzUpdate110
{
    /// <summary>
    /// Holds all state in static fields, so one set of config entries and reflection handles serves
    /// every station instance.
    /// </summary>
    internal static class DirectOutputRoutingRuntime
    {
        /// <summary>
        /// Set only after the patches are installed, so a repeated Initialize call returns early
        /// instead of patching the same methods twice.
        /// </summary>
        private static bool _initialized;
        private static ConfigEntry<bool> _masterEnabled;
        private static ConfigEntry<bool> _autoCraftingEnabled;
        private static ConfigEntry<bool> _depositOutputs;
        /// <summary>
        /// Reflection handles to private Smelter and Fermenter members, resolved once in
        /// Initialize; each may stay null, and every user checks for null before calling it.
        /// </summary>
        private static MethodInfo _smelterGetItemConversion;
        private static FieldInfo _smelterNoSourceConversionField;
        private static FieldInfo _smelterConversionField;
        private static MethodInfo _fermenterGetItemConversion;
        private static FieldInfo _fermenterDelayedTapItemField;
        private static FieldInfo _fermenterDelayedTapCheatedField;
        private static FieldInfo _fermenterNViewField;
        private static FieldInfo _fermenterOutputPointField;

        /// <summary>
        /// Order matters here: config and member handles are cached first, then patches from
        /// AutoCraftingOutputRoutingPatch types are removed, and only then are the new prefixes
        /// attached, so two routers never act on the same spawn call.
        /// </summary>
        internal static void Initialize(Assembly assembly, Harmony harmony)
        {
            if (_initialized) return;
            _masterEnabled = GetConfig<bool>(assembly, "MasterEnabled");
            _autoCraftingEnabled = GetConfig<bool>(assembly, "AutoCraftingEnabled");
            _depositOutputs = GetConfig<bool>(assembly, "AutoCraftingDepositOutputs");
            // Overloads are chosen by exact parameter types, because the fermenter version takes
            // an int while the smelter version takes a string.
            _smelterGetItemConversion = AccessTools.Method(typeof(Smelter), "GetItemConversion", new Type[] { typeof(string) });
            _smelterNoSourceConversionField = AccessTools.Field(typeof(Smelter), "m_noSourceConversion");
            _smelterConversionField = AccessTools.Field(typeof(Smelter), "m_conversion");
            _fermenterGetItemConversion = AccessTools.Method(typeof(Fermenter), "GetItemConversion", new Type[] { typeof(int) });
            _fermenterDelayedTapItemField = AccessTools.Field(typeof(Fermenter), "m_delayedTapItem");
            _fermenterDelayedTapCheatedField = AccessTools.Field(typeof(Fermenter), "m_delayedTapItemCheated");
            _fermenterNViewField = AccessTools.Field(typeof(Fermenter), "m_nview");
            _fermenterOutputPointField = AccessTools.Field(typeof(Fermenter), "m_outputPoint");

            MethodInfo smelterSpawn = AccessTools.Method(typeof(Smelter), "Spawn", new Type[] { typeof(string), typeof(int) });
            MethodInfo cookingStationSpawnItem = AccessTools.Method(typeof(CookingStation), "SpawnItem", new Type[] { typeof(string), typeof(int), typeof(Vector3), typeof(bool) });
            MethodInfo fermenterDelayedTap = AccessTools.Method(typeof(Fermenter), "DelayedTap");
            RemoveLegacyOutputRoutingPatches(assembly, harmony, new MethodInfo[] { smelterSpawn, cookingStationSpawnItem, fermenterDelayedTap });

            // Counts successful patches for the log message; a missing target adds zero instead of
            // aborting the remaining patches.
            int patched = 0;
            patched += PatchPrefix(harmony, smelterSpawn, "SmelterSpawnPrefix");
            patched += PatchPrefix(harmony, cookingStationSpawnItem, "CookingStationSpawnItemPrefix");
            patched += PatchPrefix(harmony, fermenterDelayedTap, "FermenterDelayedTapPrefix");
            _initialized = true;
            UpdateLog.Info("Direct station-output routing installed on " + patched + " production output method(s). Outputs are inserted directly into allowed matching chests inside Container Range before any world drop is created; only leftovers with no matching chest space use the vanilla ground-drop path.");
        }

        /// <summary>
        /// Returns null when the field is absent or holds a ConfigEntry of another type;
        /// RoutingEnabled reads a null entry as enabled.
        /// </summary>
        private static ConfigEntry<T> GetConfig<T>(Assembly assembly, string fieldName)
        {
            FieldInfo field = ReflectionUtil.FindStaticField(assembly, fieldName);
            if (field == null) return null;
            return field.GetValue(null) as ConfigEntry<T>;
        }

        /// <summary>
        /// Returns 1 on success and 0 on any failure, so Initialize can add up results without
        /// throwing.
        /// </summary>
        private static int PatchPrefix(Harmony harmony, MethodInfo target, string prefixName)
        {
            if (target == null)
            {
                UpdateLog.Warn("Direct output routing target was not found: " + prefixName);
                return 0;
            }
            MethodInfo prefix = AccessTools.Method(typeof(DirectOutputRoutingRuntime), prefixName);
            if (prefix == null) return 0;
            try
            {
                // Priority.First puts this prefix ahead of other prefixes on the same method, so
                // the reduced stack or the skip decision is made before they see the call.
                harmony.Patch(target, new HarmonyMethod(prefix) { priority = Priority.First }, null);
                return 1;
            }
            catch (Exception ex)
            {
                UpdateLog.Warn("Could not patch direct output target " + target.DeclaringType.Name + "." + target.Name + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Collects every static method of each type whose name contains
        /// AutoCraftingOutputRoutingPatch, then asks Harmony to unpatch each of them from every
        /// currently patched method.
        /// </summary>
        private static void RemoveLegacyOutputRoutingPatches(Assembly assembly, Harmony harmony, params MethodInfo[] originals)
        {
            int removed = 0;
            List<MethodInfo> legacyPatches = new List<MethodInfo>();
            foreach (Type type in ReflectionUtil.SafeGetTypes(assembly))
            {
                if (type == null || type == typeof(DirectOutputRoutingRuntime)) continue;
                string name = type.Name ?? string.Empty;
                // The case-insensitive substring match also catches nested or renamed variants of
                // that type name.
                if (name.IndexOf("AutoCraftingOutputRoutingPatch", StringComparison.OrdinalIgnoreCase) < 0) continue;
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
                catch { continue; }
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i] != null) legacyPatches.Add(methods[i]);
                }
            }
            // With no matching types, the scan of all patched methods is skipped.
            if (legacyPatches.Count == 0) return;

            List<MethodBase> allPatched = new List<MethodBase>();
            // A failure while enumerating patched methods leaves the list empty, so nothing is
            // unpatched, but initialization goes on.
            try { foreach (MethodBase method in Harmony.GetAllPatchedMethods()) if (method != null) allPatched.Add(method); }
            catch { }

            // Unpatch is tried for every pair of patched method and collected method; pairs that
            // do not apply throw, and the empty catch swallows the exception.
            for (int methodIndex = 0; methodIndex < allPatched.Count; methodIndex++)
            {
                MethodBase original = allPatched[methodIndex];
                for (int i = 0; i < legacyPatches.Count; i++)
                {
                    try
                    {
                        harmony.Unpatch(original, legacyPatches[i]);
                        removed++;
                    }
                    catch { }
                }
            }

            if (removed > 0)
                UpdateLog.Info("Replaced the legacy AutoCrafting output router with direct pre-spawn matching-chest routing.");
        }

        /// <summary>
        /// Routing runs only when none of the three switches is explicitly off; a config entry that
        /// could not be found counts as on.
        /// </summary>
        private static bool RoutingEnabled()
        {
            if (_masterEnabled != null && !_masterEnabled.Value) return false;
            if (_autoCraftingEnabled != null && !_autoCraftingEnabled.Value) return false;
            return _depositOutputs == null || _depositOutputs.Value;
        }

        /// <summary>
        /// Harmony prefix: returning true lets Smelter.Spawn run, false skips it, and the ref stack
        /// lets the prefix lower the amount the original spawns.
        /// </summary>
        private static bool SmelterSpawnPrefix(Smelter __instance, string ore, ref int stack)
        {
            // A stack of zero or less has nothing to route, so vanilla handles it unchanged.
            if (!RoutingEnabled() || __instance == null || stack <= 0) return true;
            try
            {
                ItemDrop output = ResolveSmelterOutput(__instance, ore);
                if (output == null || output.m_itemData == null || output.m_itemData.m_shared == null) return true;
                string sharedName = output.m_itemData.m_shared.m_name;
                // The station's own position is passed so that range checks are made against the
                // smelter, not the player.
                int deposited = DepositIntoMatchingContainers(__instance.transform.position, output.gameObject, sharedName, stack);
                if (deposited <= 0) return true;
                // Example: stack 5 with 3 deposited leaves stack 2, and the original spawns 2.
                // With all 5 deposited, stack becomes 0, the prefix returns false, and no ground
                // drop is made.
                stack = Math.Max(0, stack - deposited);
                return stack > 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Cooking stations spawn one item per call, so exactly one unit is offered to containers.
        /// </summary>
        private static bool CookingStationSpawnItemPrefix(CookingStation __instance, string name, int slot, Vector3 userPoint, bool cheated)
        {
            if (!RoutingEnabled() || __instance == null || string.IsNullOrEmpty(name) || ObjectDB.instance == null) return true;
            try
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null) return true;
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) return true;
                string sharedName = itemDrop.m_itemData.m_shared.m_name;
                // Returns false, skipping vanilla SpawnItem, only when that single item was
                // stored; otherwise the item drops normally.
                return DepositIntoMatchingContainers(__instance.transform.position, prefab, sharedName, 1) <= 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Unlike the smelter, DelayedTap has no amount parameter to shrink. Once anything is
        /// deposited, the original is skipped and the leftover is spawned here instead.
        /// </summary>
        private static bool FermenterDelayedTapPrefix(Fermenter __instance)
        {
            if (!RoutingEnabled() || __instance == null) return true;
            try
            {
                // Minus one is passed to GetItemConversion when the tap-item field is missing or
                // not an int.
                int tapItem = -1;
                if (_fermenterDelayedTapItemField != null)
                {
                    object value = _fermenterDelayedTapItemField.GetValue(__instance);
                    if (value is int) tapItem = (int)value;
                }
                object conversion = null;
                if (_fermenterGetItemConversion != null)
                    conversion = _fermenterGetItemConversion.Invoke(__instance, new object[] { tapItem });
                if (conversion == null) return true;

                ItemDrop output = GetConversionOutput(conversion);
                int produced = GetConversionProducedItems(conversion);
                if (output == null || produced <= 0 || output.m_itemData == null || output.m_itemData.m_shared == null) return true;
                string sharedName = output.m_itemData.m_shared.m_name;
                // The full m_producedItems count is offered at once, not one item at a time.
                int deposited = DepositIntoMatchingContainers(__instance.transform.position, output.gameObject, sharedName, produced);
                if (deposited <= 0) return true;
                // Example: 6 produced and 4 deposited leaves 2, which SpawnFermenterRemainder
                // drops at the output point.
                int remainder = Math.Max(0, produced - deposited);
                if (remainder > 0) SpawnFermenterRemainder(__instance, output, remainder);
                // Returning false here means the vanilla DelayedTap body never runs for this tap,
                // even when only part of the batch was stored.
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Tries three sources in order: the conversion for this ore, then m_noSourceConversion,
        /// then the first entry of m_conversion whose m_from is null. It returns null when none
        /// yields an m_to item.
        /// </summary>
        private static ItemDrop ResolveSmelterOutput(Smelter smelter, string ore)
        {
            object conversion = null;
            if (_smelterGetItemConversion != null)
            {
                try { conversion = _smelterGetItemConversion.Invoke(smelter, new object[] { ore }); }
                catch { }
            }
            ItemDrop output = GetConversionOutput(conversion);
            if (output != null) return output;

            // Reached when the ore has no conversion or the conversion has no output item.
            if (_smelterNoSourceConversionField != null)
            {
                try
                {
                    conversion = _smelterNoSourceConversionField.GetValue(smelter);
                    output = GetConversionOutput(conversion);
                    if (output != null) return output;
                }
                catch { }
            }

            // Entries are read through reflection on their runtime type, because the conversion
            // class is handled only as object here.
            if (_smelterConversionField != null)
            {
                try
                {
                    IEnumerable conversions = _smelterConversionField.GetValue(smelter) as IEnumerable;
                    if (conversions != null)
                    {
                        foreach (object entry in conversions)
                        {
                            if (entry == null) continue;
                            FieldInfo fromField = AccessTools.Field(entry.GetType(), "m_from");
                            object from = (fromField != null) ? fromField.GetValue(entry) : null;
                            // Only entries with a null source are accepted here, matching the
                            // source-less conversion that the second fallback looks for.
                            if (from != null) continue;
                            output = GetConversionOutput(entry);
                            if (output != null) return output;
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Reads m_to from any conversion object by its runtime type, so smelter and fermenter
        /// conversions share this helper.
        /// </summary>
        private static ItemDrop GetConversionOutput(object conversion)
        {
            if (conversion == null) return null;
            try
            {
                // The field is looked up again on every call, so nothing is cached per conversion
                // type.
                FieldInfo toField = AccessTools.Field(conversion.GetType(), "m_to");
                return (toField != null) ? toField.GetValue(conversion) as ItemDrop : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 for null, a missing field or a non-int value, and callers treat 0 as nothing
        /// to route.
        /// </summary>
        private static int GetConversionProducedItems(object conversion)
        {
            if (conversion == null) return 0;
            try
            {
                FieldInfo producedField = AccessTools.Field(conversion.GetType(), "m_producedItems");
                if (producedField == null) return 0;
                object value = producedField.GetValue(conversion);
                return (value is int) ? (int)value : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns how many of amount were stored, from 0 to amount. A container qualifies only if
        /// it passes ContainerCanSupply and already holds at least one item with sharedName.
        /// </summary>
        private static int DepositIntoMatchingContainers(Vector3 stationPosition, GameObject prefab, string sharedName, int amount)
        {
            if (prefab == null || string.IsNullOrEmpty(sharedName) || amount <= 0) return 0;
            IEnumerable containers = DeepNorthFuelRuntime.GetRegisteredContainersForOutput();
            if (containers == null) return 0;
            float range = DeepNorthFuelRuntime.GetContainerRange();
            // A non-positive range is passed on as -1 instead of a squared value, so
            // ContainerCanSupply can tell it apart from a real range.
            float rangeSquared = (range > 0f) ? range * range : -1f;
            int remaining = amount;
            foreach (object entry in containers)
            {
                // Stops visiting containers once the full amount is placed.
                if (remaining <= 0) break;
                Container container = entry as Container;
                if (!DeepNorthFuelRuntime.ContainerCanSupply(container, stationPosition, rangeSquared)) continue;

                Inventory inventory;
                try { inventory = container.GetInventory(); }
                catch { inventory = null; }
                if (inventory == null) continue;

                int before;
                try { before = inventory.CountItems(sharedName, -1, true); }
                catch { before = 0; }
                // A before count of zero means the container does not yet hold this item, so it is
                // never given a new item type.
                if (before <= 0 || !DeepNorthFuelRuntime.PrepareContainerForWrite(container)) continue;

                // The whole remaining amount is offered; AddItem may store only part of it when
                // the container is nearly full.
                try { inventory.AddItem(prefab, remaining); }
                catch { continue; }

                int after;
                try { after = inventory.CountItems(sharedName, -1, true); }
                catch { after = before; }
                // Stored units are measured as the change in count, not taken from AddItem.
                // Example: before 10, offering 5 with room for 3, after 13, so 3 are added and 2
                // remain for the next container. The clamp keeps a negative or oversized
                // difference from changing remaining wrongly.
                int added = Mathf.Clamp(after - before, 0, remaining);
                if (added > 0)
                {
                    remaining -= added;
                    DeepNorthFuelRuntime.SaveContainer(container);
                }
            }
            // Containers that accepted nothing are not saved; only those whose count rose are
            // passed to SaveContainer.
            return amount - remaining;
        }

        /// <summary>
        /// Rebuilds the ground drop for items the containers could not take, one ItemDrop per unit.
        /// </summary>
        private static void SpawnFermenterRemainder(Fermenter fermenter, ItemDrop output, int amount)
        {
            if (fermenter == null || output == null || amount <= 0) return;
            Transform outputPoint = null;
            if (_fermenterOutputPointField != null)
            {
                try { outputPoint = _fermenterOutputPointField.GetValue(fermenter) as Transform; }
                catch { outputPoint = null; }
            }
            // Falls back to the fermenter's own transform when m_outputPoint is missing or
            // unreadable.
            if (outputPoint == null) outputPoint = fermenter.transform;

            bool cheated = false;
            if (_fermenterDelayedTapCheatedField != null)
            {
                try
                {
                    object value = _fermenterDelayedTapCheatedField.GetValue(fermenter);
                    if (value is bool) cheated = (bool)value;
                }
                catch { }
            }
            // The cheated mark is set if either the delayed-tap flag or the networked object's
            // s_cheated value is true.
            if (_fermenterNViewField != null)
            {
                try
                {
                    ZNetView nview = _fermenterNViewField.GetValue(fermenter) as ZNetView;
                    if (nview != null && nview.IsValid() && nview.GetZDO() != null)
                        cheated = cheated || nview.GetZDO().GetBool(ZDOVars.s_cheated, false);
                }
                catch { }
            }
            // When cheat checks are bypassed, the spawned items are never marked as cheated.
            cheated = cheated && !BypassCheatChecks();

            for (int i = 0; i < amount; i++)
            {
                try
                {
                    // Each item is raised 0.3 units above the previous one, so 3 items appear at
                    // heights 0, 0.3 and 0.6 above the output point.
                    Vector3 position = outputPoint.position + Vector3.up * (0.3f * i);
                    ItemDrop spawned = UnityEngine.Object.Instantiate<ItemDrop>(output, position, Quaternion.identity);
                    ItemDrop.OnCreateNew(spawned, cheated);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads PlayerProfile.s_bypassCheatChecks as a property first and as a field second. It
        /// returns false when neither exists or the value is not a bool.
        /// </summary>
        private static bool BypassCheatChecks()
        {
            try
            {
                PropertyInfo property = typeof(PlayerProfile).GetProperty("s_bypassCheatChecks", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = property.GetValue(null, null);
                    if (value is bool) return (bool)value;
                }
                FieldInfo field = AccessTools.Field(typeof(PlayerProfile), "s_bypassCheatChecks");
                if (field != null)
                {
                    object value = field.GetValue(null);
                    if (value is bool) return (bool)value;
                }
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Scales the minimap explore radius only for the duration of each UpdateExplore call, so the
    /// stored m_exploreRadius keeps its base value between calls.
    /// </summary>
    internal static class PathfinderLiveRuntime
    {
        private static bool _initialized;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<bool> _masterEnabled;
        private static FieldInfo _exploreRadiusField;
        private static MethodInfo _exploreMethod;

        internal static void Initialize(Assembly assembly, Harmony harmony)
        {
            if (_initialized) return;
            _enabled = GetConfig<bool>(assembly, "SimplePathfinderEnabled");
            _multiplier = GetConfig<float>(assembly, "SimplePathfinderMultiplier");
            _masterEnabled = GetConfig<bool>(assembly, "MasterEnabled");
            // Without both entries nothing is patched and _initialized stays false, so a later
            // Initialize call can try again.
            if (_enabled == null || _multiplier == null)
            {
                UpdateLog.Warn("Pathfinder live update could not find the simplified Pathfinder config entries. Existing Pathfinder behavior was left untouched.");
                return;
            }
            _exploreRadiusField = AccessTools.Field(typeof(Minimap), "m_exploreRadius");
            _exploreMethod = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });
            // Patches from SimplePathfinderPatch are removed before the new prefix is added, so
            // the radius is not multiplied twice.
            UnpatchOldSimplePathfinder(harmony);

            MethodInfo updateExplore = FindUpdateExplore();
            // A missing radius field means the prefix could not read or restore anything, so no
            // patch is installed.
            if (updateExplore == null || _exploreRadiusField == null)
            {
                UpdateLog.Warn("Pathfinder live update could not resolve the current Minimap.UpdateExplore/m_exploreRadius API. Existing config remains available but no replacement patch was installed.");
                return;
            }
            MethodInfo prefix = AccessTools.Method(typeof(PathfinderLiveRuntime), "UpdateExplorePrefix");
            MethodInfo postfix = AccessTools.Method(typeof(PathfinderLiveRuntime), "UpdateExplorePostfix");
            MethodInfo finalizer = AccessTools.Method(typeof(PathfinderLiveRuntime), "UpdateExploreFinalizer");
            // The finalizer restores the radius even when UpdateExplore throws, in which case the
            // postfix does not run. On success both run, and the second restore writes the same
            // value again.
            harmony.Patch(updateExplore, new HarmonyMethod(prefix), new HarmonyMethod(postfix), null, new HarmonyMethod(finalizer));
            // Subscribing to config changes lets ApplyNow reveal the new radius at once rather
            // than on the next exploration tick.
            _enabled.SettingChanged += PathfinderSettingChanged;
            _multiplier.SettingChanged += PathfinderSettingChanged;
            _initialized = true;
            // Clears fog right away with the current multiplier once the patch is active.
            ApplyNow();
            UpdateLog.Info("Pathfinder live fog-radius patch installed. Fog Clear Multiplier is read on every exploration update and config changes apply without restarting Valheim.");
        }

        private static ConfigEntry<T> GetConfig<T>(Assembly assembly, string fieldName)
        {
            FieldInfo field = ReflectionUtil.FindStaticField(assembly, fieldName);
            if (field == null) return null;
            return field.GetValue(null) as ConfigEntry<T>;
        }

        /// <summary>
        /// Prefers the overload taking a float and a Player. Harmony binds the prefix's player
        /// argument by parameter name, so the chosen original must have a parameter named player.
        /// </summary>
        private static MethodInfo FindUpdateExplore()
        {
            foreach (MethodInfo method in typeof(Minimap).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!string.Equals(method.Name, "UpdateExplore", StringComparison.Ordinal)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(float) && parameters[1].ParameterType == typeof(Player))
                    return method;
            }
            // Falls back to looking up the method by name alone when no overload has that exact
            // signature.
            return AccessTools.Method(typeof(Minimap), "UpdateExplore");
        }

        /// <summary>
        /// Walks every patched method in the process and strips only the patches whose declaring
        /// type is named SimplePathfinderPatch, whichever Harmony instance owns them.
        /// </summary>
        private static void UnpatchOldSimplePathfinder(Harmony harmony)
        {
            try
            {
                foreach (MethodBase original in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(original);
                    if (info == null) continue;
                    UnpatchList(harmony, original, info.Prefixes);
                    UnpatchList(harmony, original, info.Postfixes);
                    UnpatchList(harmony, original, info.Transpilers);
                    UnpatchList(harmony, original, info.Finalizers);
                }
            }
            catch (Exception ex)
            {
                UpdateLog.Warn("Could not fully remove the previous SimplePathfinder patch: " + ex.Message);
            }
        }

        /// <summary>
        /// Matching is by exact, case-sensitive type name, so patches from any other type on the
        /// same method stay in place.
        /// </summary>
        private static void UnpatchList(Harmony harmony, MethodBase original, IEnumerable<Patch> patches)
        {
            if (patches == null) return;
            foreach (Patch patch in patches)
            {
                MethodInfo patchMethod = (patch != null) ? patch.PatchMethod : null;
                Type declaringType = (patchMethod != null) ? patchMethod.DeclaringType : null;
                if (declaringType == null || !string.Equals(declaringType.Name, "SimplePathfinderPatch", StringComparison.Ordinal)) continue;
                try { harmony.Unpatch(original, patchMethod); }
                catch { }
            }
        }

        /// <summary>
        /// A missing master entry counts as enabled.
        /// </summary>
        private static bool MasterIsEnabled()
        {
            return _masterEnabled == null || _masterEnabled.Value;
        }

        /// <summary>
        /// Cleans up the multiplier: NaN or infinity becomes 1, and a negative value becomes 0,
        /// which shrinks the radius to nothing instead of inverting it.
        /// </summary>
        private static float GetMultiplier()
        {
            float multiplier = _multiplier != null ? _multiplier.Value : 1f;
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return 1f;
            if (multiplier < 0f) return 0f;
            return multiplier;
        }

        /// <summary>
        /// __state carries the original radius to the postfix and finalizer; NaN marks that the
        /// radius was not changed.
        /// </summary>
        private static void UpdateExplorePrefix(Minimap __instance, Player player, out float __state)
        {
            // Set first so an early return or exception leaves the NaN marker and RestoreRadius
            // does nothing.
            __state = float.NaN;
            try
            {
                // Only the local player's update is scaled, since the radius field belongs to the
                // shared Minimap instance.
                if (__instance == null || player == null || !ReferenceEquals(player, Player.m_localPlayer) || !MasterIsEnabled() || _enabled == null || !_enabled.Value) return;
                float radius = Convert.ToSingle(_exploreRadiusField.GetValue(__instance), CultureInfo.InvariantCulture);
                __state = radius;
                // Example: a radius of 100 with multiplier 2.5 becomes 250 for this call, then is
                // set back to 100.
                _exploreRadiusField.SetValue(__instance, radius * GetMultiplier());
            }
            catch
            {
                __state = float.NaN;
            }
        }

        private static void UpdateExplorePostfix(Minimap __instance, float __state)
        {
            RestoreRadius(__instance, __state);
        }

        /// <summary>
        /// Returning __exception unchanged lets an exception from UpdateExplore continue on after
        /// the radius is restored.
        /// </summary>
        private static Exception UpdateExploreFinalizer(Exception __exception, Minimap __instance, float __state)
        {
            RestoreRadius(__instance, __state);
            return __exception;
        }

        private static void RestoreRadius(Minimap minimap, float originalRadius)
        {
            // The NaN marker from the prefix means nothing was changed, so nothing is written
            // back.
            if (minimap == null || _exploreRadiusField == null || float.IsNaN(originalRadius)) return;
            try { _exploreRadiusField.SetValue(minimap, originalRadius); }
            catch { }
        }

        private static void PathfinderSettingChanged(object sender, EventArgs e)
        {
            ApplyNow();
        }

        /// <summary>
        /// Calls Minimap.Explore once at the player's position with the scaled radius, so a config
        /// change clears fog without waiting for the next UpdateExplore.
        /// </summary>
        private static void ApplyNow()
        {
            try
            {
                if (!MasterIsEnabled() || _enabled == null || !_enabled.Value || _exploreRadiusField == null) return;
                Minimap minimap = Minimap.instance;
                Player player = Player.m_localPlayer;
                if (minimap == null || player == null) return;
                float radius = Convert.ToSingle(_exploreRadiusField.GetValue(minimap), CultureInfo.InvariantCulture);
                float scaled = radius * GetMultiplier();
                // A scaled radius of zero, from a multiplier of 0, skips the call because there is
                // no area to clear.
                if (_exploreMethod != null && scaled > 0f)
                    _exploreMethod.Invoke(minimap, new object[] { player.transform.position, scaled });
            }
            catch (Exception ex)
            {
                UpdateLog.Warn("Pathfinder config changed but the immediate map refresh could not be applied: " + ex.Message);
            }
        }
    }
}
