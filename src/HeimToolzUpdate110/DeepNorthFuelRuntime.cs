/*
 * Keeps Frigid Kilns (smelters whose prefab is piece_FrostKiln) fuelled and Frost Foundries
 * (cooking stations whose prefab is piece_FrostFoundry) fuelled and loaded with one cast input,
 * taking the items from nearby storage containers. Initialize must run first: it resolves config
 * entries and private game members by reflection, then patches Awake and destroy hooks so the
 * static sets of containers, kilns and foundries track what is loaded. Tick is throttled by the
 * configured interval; on its first run with a local player it also registers stations that were
 * already loaded. After that it services each tracked station near the player. Before changing a
 * station or container, the code takes ownership of its network view, and it saves each container
 * it removes items from.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUpdate110
{
    internal static class DeepNorthFuelRuntime
    {
        /// <summary>
        /// Filled by the Container.Awake postfix and emptied by the OnDestroyed postfix. It is the
        /// last-resort supply list when neither reflected container collection has entries.
        /// </summary>
        private static readonly HashSet<Container> _knownContainers = new HashSet<Container>();
        /// <summary>
        /// Only smelters whose object or root is named piece_FrostKiln are kept. Entries leave on
        /// OnDestroy, or are pruned in ServiceFrigidKilns once Unity reports them destroyed.
        /// </summary>
        private static readonly HashSet<Smelter> _frostKilns = new HashSet<Smelter>();
        private static readonly HashSet<CookingStation> _frostFoundries = new HashSet<CookingStation>();
        /// <summary>
        /// Set only at the end of Initialize, so a second Initialize call does nothing and Tick
        /// stays inert until setup has finished.
        /// </summary>
        private static bool _initialized;
        private static bool _didInitialStationRecovery;
        /// <summary>
        /// The five config entries come from static fields found by name. Any of them may be null.
        /// Each use has a fallback: the enable flags count as on, the interval is 1 second, the
        /// range is 100 and leave-one-input is off.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _masterEnabled;
        private static ConfigEntry<float> _containerRange;
        private static ConfigEntry<float> _refillInterval;
        private static ConfigEntry<bool> _leaveOneInput;
        /// <summary>
        /// The next three members are found by name elsewhere in the assembly. When they are null,
        /// the code falls back to its own container set and to allowing every container.
        /// </summary>
        private static FieldInfo _cachedNearbyContainersField;
        private static FieldInfo _registeredContainersField;
        private static MethodInfo _isContainerAllowedMethod;
        private static FieldInfo _containerNViewField;
        private static MethodInfo _containerSaveMethod;
        private static MethodInfo _smelterGetFuel;
        private static MethodInfo _smelterSetFuel;
        private static FieldInfo _smelterNViewField;
        private static MethodInfo _cookingGetFuel;
        private static MethodInfo _cookingSetFuel;
        private static MethodInfo _cookingGetFreeSlot;
        private static MethodInfo _cookingIsItemAllowed;
        private static FieldInfo _cookingNViewField;
        private static FieldInfo _cookingConversionField;
        private static FieldInfo _itemConversionFromField;
        /// <summary>
        /// Compared against Time.unscaledTime, so the service rate does not change with the game's
        /// time scale.
        /// </summary>
        private static float _nextServiceTime;

        /// <summary>
        /// The reflection lookups run before the patches are installed. Any member that is not
        /// found stays null, and every method that needs it returns early instead of throwing.
        /// </summary>
        internal static void Initialize(Assembly assembly, Harmony harmony)
        {
            if (_initialized) return;
            _enabled = GetConfig<bool>(assembly, "AutoCraftingEnabled");
            _masterEnabled = GetConfig<bool>(assembly, "MasterEnabled");
            _containerRange = GetConfig<float>(assembly, "AutoCraftingRange");
            _refillInterval = GetConfig<float>(assembly, "AutoCraftingInterval");
            _leaveOneInput = GetConfig<bool>(assembly, "AutoCraftingLeaveOneInput");
            _cachedNearbyContainersField = ReflectionUtil.FindStaticField(assembly, "_cachedNearbyContainers");
            _registeredContainersField = ReflectionUtil.FindStaticField(assembly, "RegisteredContainers");
            // The cached predicate is preferred. Each lookup accepts only a static bool method
            // that takes one Container-compatible parameter.
            _isContainerAllowedMethod = FindSingleContainerPredicate(assembly, "IsContainerAllowedCached") ?? FindSingleContainerPredicate(assembly, "IsContainerAllowed");
            _containerNViewField = AccessTools.Field(typeof(Container), "m_nview");
            _containerSaveMethod = AccessTools.Method(typeof(Container), "Save");
            _smelterGetFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
            // The float overload is requested explicitly so the lookup does not pick another
            // SetFuel signature.
            _smelterSetFuel = AccessTools.Method(typeof(Smelter), "SetFuel", new Type[] { typeof(float) });
            _smelterNViewField = AccessTools.Field(typeof(Smelter), "m_nview");
            _cookingGetFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
            _cookingSetFuel = AccessTools.Method(typeof(CookingStation), "SetFuel", new Type[] { typeof(float) });
            _cookingGetFreeSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
            _cookingIsItemAllowed = AccessTools.Method(typeof(CookingStation), "IsItemAllowed", new Type[] { typeof(string) });
            _cookingNViewField = AccessTools.Field(typeof(CookingStation), "m_nview");
            _cookingConversionField = AccessTools.Field(typeof(CookingStation), "m_conversion");
            _itemConversionFromField = AccessTools.Field(typeof(CookingStation.ItemConversion), "m_from");
            InstallContainerRegistryPatches(harmony);
            InstallDeepNorthStationRegistryPatches(harmony);
            _initialized = true;
            UpdateLog.Info("Deep North station automation is active. Frigid Kilns and Frost Foundries are tracked directly by Awake hooks and serviced independently of the legacy TryFeedStation scheduler. Ice, Liquid Frost and valid Foundry casts are pulled from allowed nearby storage without a world scan.");
        }

        internal static void Tick()
        {
            if (!_initialized) return;
            // A missing config entry does not block the loop. Only an entry that exists and is
            // false stops it.
            if (_masterEnabled != null && !_masterEnabled.Value) return;
            if (_enabled != null && !_enabled.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Deferred until a local player exists and run only once. It picks up stations whose
            // Awake ran before the postfixes were installed.
            if (!_didInitialStationRecovery)
            {
                _didInitialStationRecovery = true;
                RecoverAlreadyLoadedStationsOnce();
            }

            // Example: with an interval of 2 and a service at now=10, the next service is set to
            // 12, so ticks at 10.5 or 11.9 return early. NaN or infinity becomes 1, and a negative
            // value becomes 0, which services on every tick.
            float now = Time.unscaledTime;
            float interval = _refillInterval != null ? _refillInterval.Value : 1f;
            if (float.IsNaN(interval) || float.IsInfinity(interval)) interval = 1f;
            if (interval < 0f) interval = 0f;
            if (interval > 0f && now < _nextServiceTime) return;
            _nextServiceTime = now + interval;

            ServiceFrigidKilns();
            ServiceFrostFoundries();
        }

        /// <summary>
        /// Returns null if the field is missing or holds a ConfigEntry of another type, because of
        /// the 'as' cast.
        /// </summary>
        private static ConfigEntry<T> GetConfig<T>(Assembly assembly, string fieldName)
        {
            FieldInfo field = ReflectionUtil.FindStaticField(assembly, fieldName);
            return field != null ? field.GetValue(null) as ConfigEntry<T> : null;
        }

        /// <summary>
        /// Returns the first method in list order that is static, returns bool and has exactly one
        /// parameter whose type can hold a Container (Container itself or a base type such as
        /// Component). Returns null if none qualifies.
        /// </summary>
        private static MethodInfo FindSingleContainerPredicate(Assembly assembly, string name)
        {
            List<MethodInfo> methods = ReflectionUtil.FindMethods(assembly, name);
            for (int i = 0; i < methods.Count; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || !method.IsStatic || method.ReturnType != typeof(bool)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(typeof(Container))) return method;
            }
            return null;
        }

        private static void InstallContainerRegistryPatches(Harmony harmony)
        {
            // Both container hooks share one try, so an exception while patching Awake also skips
            // the OnDestroyed patch. A postfix that cannot be found by name is skipped with no
            // warning.
            try
            {
                MethodInfo awake = AccessTools.Method(typeof(Container), "Awake");
                MethodInfo awakePostfix = AccessTools.Method(typeof(DeepNorthFuelRuntime), "ContainerAwakePostfix");
                if (awake != null && awakePostfix != null)
                    harmony.Patch(awake, postfix: new HarmonyMethod(awakePostfix));

                MethodInfo destroyed = AccessTools.Method(typeof(Container), "OnDestroyed");
                MethodInfo destroyedPostfix = AccessTools.Method(typeof(DeepNorthFuelRuntime), "ContainerDestroyedPostfix");
                if (destroyed != null && destroyedPostfix != null)
                    harmony.Patch(destroyed, postfix: new HarmonyMethod(destroyedPostfix));
            }
            catch (Exception ex)
            {
                UpdateLog.Warn("Deep North container registry hook was partially unavailable: " + ex.Message);
            }
        }

        private static void InstallDeepNorthStationRegistryPatches(Harmony harmony)
        {
            // Smelter and CookingStation hooks use OnDestroy, while the container hook uses
            // OnDestroyed.
            PatchStationMethod(harmony, typeof(Smelter), "Awake", "SmelterAwakePostfix");
            PatchStationMethod(harmony, typeof(CookingStation), "Awake", "CookingStationAwakePostfix");
            PatchStationMethod(harmony, typeof(Smelter), "OnDestroy", "SmelterDestroyedPostfix");
            PatchStationMethod(harmony, typeof(CookingStation), "OnDestroy", "CookingStationDestroyedPostfix");
        }

        /// <summary>
        /// Each hook gets its own try, so one failed patch does not prevent the others. If either
        /// the original or the postfix cannot be resolved, nothing is patched and nothing is
        /// logged.
        /// </summary>
        private static void PatchStationMethod(Harmony harmony, Type type, string methodName, string postfixName)
        {
            try
            {
                MethodInfo original = AccessTools.Method(type, methodName);
                MethodInfo postfix = AccessTools.Method(typeof(DeepNorthFuelRuntime), postfixName);
                if (original != null && postfix != null)
                    harmony.Patch(original, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception ex)
            {
                UpdateLog.Warn("Deep North station hook " + type.Name + "." + methodName + " was unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony fills __instance with the patched object. The postfixes are private and are
        /// found only by their method names, so renaming one silently removes its hook.
        /// </summary>
        private static void ContainerAwakePostfix(Container __instance)
        {
            if (__instance != null) _knownContainers.Add(__instance);
        }

        private static void ContainerDestroyedPostfix(Container __instance)
        {
            if (__instance != null) _knownContainers.Remove(__instance);
        }

        /// <summary>
        /// Runs for every smelter that wakes up, but RegisterSmelter keeps only Frigid Kilns.
        /// </summary>
        private static void SmelterAwakePostfix(Smelter __instance)
        {
            RegisterSmelter(__instance);
        }

        private static void CookingStationAwakePostfix(CookingStation __instance)
        {
            RegisterCookingStation(__instance);
        }

        private static void SmelterDestroyedPostfix(Smelter __instance)
        {
            if (__instance != null) _frostKilns.Remove(__instance);
        }

        private static void CookingStationDestroyedPostfix(CookingStation __instance)
        {
            if (__instance != null) _frostFoundries.Remove(__instance);
        }

        /// <summary>
        /// Adding to the HashSet is idempotent, so a station seen both here and in the recovery
        /// scan is stored once.
        /// </summary>
        private static void RegisterSmelter(Smelter station)
        {
            if (station == null) return;
            if (IsPrefab(station.gameObject, "piece_FrostKiln")) _frostKilns.Add(station);
        }

        private static void RegisterCookingStation(CookingStation station)
        {
            if (station == null) return;
            if (IsPrefab(station.gameObject, "piece_FrostFoundry")) _frostFoundries.Add(station);
        }

        /// <summary>
        /// Scans only active objects in unsorted order. HashSet.Add returns false for stations that
        /// are already tracked, so the counts include only newly found ones. Each type is scanned
        /// in its own try with errors swallowed, so a failure finding smelters does not stop the
        /// foundry scan.
        /// </summary>
        private static void RecoverAlreadyLoadedStationsOnce()
        {
            int kilns = 0;
            int foundries = 0;
            try
            {
                Smelter[] smelters = UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                for (int i = 0; i < smelters.Length; i++)
                {
                    Smelter station = smelters[i];
                    if (station != null && IsPrefab(station.gameObject, "piece_FrostKiln") && _frostKilns.Add(station)) kilns++;
                }
            }
            catch
            {
            }
            try
            {
                CookingStation[] stations = UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                for (int i = 0; i < stations.Length; i++)
                {
                    CookingStation station = stations[i];
                    if (station != null && IsPrefab(station.gameObject, "piece_FrostFoundry") && _frostFoundries.Add(station)) foundries++;
                }
            }
            catch
            {
            }
            if (kilns > 0 || foundries > 0)
                UpdateLog.Info("Deep North station recovery registered " + kilns + " Frigid Kiln(s) and " + foundries + " Frost Foundry station(s) that were already loaded.");
        }

        private static void ServiceFrigidKilns()
        {
            if (_frostKilns.Count == 0) return;
            List<Smelter> stale = null;
            // A destroyed Unity object compares equal to null while its reference stays in the
            // set. Such entries are collected and removed after the loop, because removing from a
            // HashSet during foreach would throw.
            foreach (Smelter kiln in _frostKilns)
            {
                if (kiln == null)
                {
                    if (stale == null) stale = new List<Smelter>();
                    stale.Add(kiln);
                    continue;
                }
                if (!WithinActiveStationRadius(kiln.transform.position)) continue;
                TryTopUpFrigidKiln(kiln);
            }
            if (stale != null) for (int i = 0; i < stale.Count; i++) _frostKilns.Remove(stale[i]);
        }

        private static void ServiceFrostFoundries()
        {
            if (_frostFoundries.Count == 0) return;
            List<CookingStation> stale = null;
            foreach (CookingStation foundry in _frostFoundries)
            {
                if (foundry == null)
                {
                    if (stale == null) stale = new List<CookingStation>();
                    stale.Add(foundry);
                    continue;
                }
                if (!WithinActiveStationRadius(foundry.transform.position)) continue;
                // Fuel is topped up before a cast is loaded, and both run on every service pass
                // for each foundry in range.
                TryTopUpFrostFoundryFuel(foundry);
                TryLoadFrostFoundryCast(foundry);
            }
            if (stale != null) for (int i = 0; i < stale.Count; i++) _frostFoundries.Remove(stale[i]);
        }

        /// <summary>
        /// A radius of zero or less means no limit, and NaN or infinity falls back to 100. Example:
        /// with a radius of 100, a station 80 units away gives 6400 &lt;= 10000 and is serviced.
        /// </summary>
        private static bool WithinActiveStationRadius(Vector3 position)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            float range = AutoCraftingConfigOrganizer.ActiveStationRadius != null ? AutoCraftingConfigOrganizer.ActiveStationRadius.Value : 100f;
            if (float.IsNaN(range) || float.IsInfinity(range)) range = 100f;
            if (range <= 0f) return true;
            return (position - player.transform.position).sqrMagnitude <= range * range;
        }

        private static void TryTopUpFrigidKiln(Smelter kiln)
        {
            if (kiln == null || kiln.m_maxFuel <= 0 || _smelterGetFuel == null || _smelterNViewField == null) return;
            ZNetView nview = _smelterNViewField.GetValue(kiln) as ZNetView;
            // Ownership is claimed before fuel is read. If another peer owns the station, it is
            // skipped on this pass.
            if (!PrepareStationForWrite(nview)) return;
            float fuel = ReadFuel(_smelterGetFuel, kiln);
            // The added 0.0001 absorbs float rounding. Example: with max 20 and fuel 17.00003, the
            // sum is 2.99997 + 0.0001 = 3.00007, which floors to 3 rather than 2. With fuel 17.5,
            // needed is 2.
            int needed = Mathf.FloorToInt(kiln.m_maxFuel - fuel + 0.0001f);
            if (needed <= 0) return;
            // The station's own fuel item is preferred. The "Ice" prefab from ObjectDB is used
            // only when m_fuelItem is unset.
            ItemDrop iceItem = kiln.m_fuelItem != null ? kiln.m_fuelItem : ResolveItem("Ice");
            if (iceItem == null) return;
            // Containers are matched by the item's shared display name, not by its prefab name.
            int taken = TakeItemsFromContainers(kiln.transform.position, iceItem.m_itemData.m_shared.m_name, needed);
            if (taken <= 0) return;
            float value = Mathf.Min(kiln.m_maxFuel, fuel + taken);
            // If the reflected setter is missing or throws, RPC_AddFuel is sent once per item
            // taken, so items already removed from storage still reach the station.
            if (!SetFuelDirect(_smelterSetFuel, kiln, value))
            {
                for (int i = 0; i < taken; i++) nview.InvokeRPC("RPC_AddFuel");
            }
        }

        private static void TryTopUpFrostFoundryFuel(CookingStation foundry)
        {
            if (foundry == null || foundry.m_maxFuel <= 0 || _cookingGetFuel == null || _cookingNViewField == null) return;
            ZNetView nview = _cookingNViewField.GetValue(foundry) as ZNetView;
            if (!PrepareStationForWrite(nview)) return;
            float fuel = ReadFuel(_cookingGetFuel, foundry);
            // Same arithmetic as the kiln: floor(max − fuel + 0.0001) whole items, with the result
            // clamped to m_maxFuel below.
            int needed = Mathf.FloorToInt(foundry.m_maxFuel - fuel + 0.0001f);
            if (needed <= 0) return;
            // The station's configured fuel item is preferred. "FrozenFuel" is looked up only when
            // m_fuelItem is unset.
            ItemDrop frozenFuel = foundry.m_fuelItem != null ? foundry.m_fuelItem : ResolveItem("FrozenFuel");
            if (frozenFuel == null) return;
            int taken = TakeItemsFromContainers(foundry.transform.position, frozenFuel.m_itemData.m_shared.m_name, needed);
            if (taken <= 0) return;
            float value = Mathf.Min(foundry.m_maxFuel, fuel + taken);
            if (!SetFuelDirect(_cookingSetFuel, foundry, value))
            {
                for (int i = 0; i < taken; i++) nview.InvokeRPC("RPC_AddFuel");
            }
        }

        /// <summary>
        /// Loads at most one item per call, and only when GetFreeSlot reports a free slot (0 or
        /// more). Conversions are tried in the station's own order. The first input that is allowed
        /// and can be taken from a container is sent with RPC_AddItem, along with that item's
        /// cheated flag.
        /// </summary>
        private static void TryLoadFrostFoundryCast(CookingStation foundry)
        {
            if (foundry == null || _cookingNViewField == null || _cookingGetFreeSlot == null || _cookingConversionField == null || _itemConversionFromField == null) return;
            int freeSlot;
            try
            {
                object slot = _cookingGetFreeSlot.Invoke(foundry, null);
                // A null slot result becomes -1, and a thrown exception returns outright, so any
                // doubt about free space means nothing is loaded.
                freeSlot = slot != null ? Convert.ToInt32(slot, CultureInfo.InvariantCulture) : -1;
            }
            catch
            {
                return;
            }
            if (freeSlot < 0) return;
            ZNetView nview = _cookingNViewField.GetValue(foundry) as ZNetView;
            if (!PrepareStationForWrite(nview)) return;
            IEnumerable conversions = _cookingConversionField.GetValue(foundry) as IEnumerable;
            if (conversions == null) return;
            foreach (object conversion in conversions)
            {
                if (conversion == null) continue;
                ItemDrop from = null;
                try { from = _itemConversionFromField.GetValue(conversion) as ItemDrop; }
                catch { from = null; }
                if (from == null || from.m_itemData == null || from.m_itemData.m_shared == null) continue;
                // The RPC needs the prefab name of the conversion's input, while the container
                // search below uses the shared item name.
                string prefabName = from.gameObject != null ? from.gameObject.name ?? string.Empty : string.Empty;
                if (string.IsNullOrEmpty(prefabName)) continue;
                // IsItemAllowed can only veto an input. If it is missing, throws or returns a
                // non-bool, the input is treated as allowed.
                if (_cookingIsItemAllowed != null)
                {
                    try
                    {
                        object allowed = _cookingIsItemAllowed.Invoke(foundry, new object[] { prefabName });
                        if (allowed is bool && !((bool)allowed)) continue;
                    }
                    catch
                    {
                    }
                }
                bool cheated;
                // The cheated flag is copied from the matching stack in the container, so the
                // station receives the same flag as the consumed item.
                if (!TryTakeOneItemFromContainers(foundry.transform.position, from.m_itemData.m_shared.m_name, out cheated)) continue;
                nview.InvokeRPC("RPC_AddItem", prefabName, cheated);
                return;
            }
        }

        /// <summary>
        /// Claims ownership only when no peer owns the view. If another client already owns it,
        /// IsOwner is false and the caller skips the write.
        /// </summary>
        private static bool PrepareStationForWrite(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return false;
            try
            {
                if (!nview.HasOwner()) nview.ClaimOwnership();
                return nview.IsOwner();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the station version, this returns true when the m_nview field could not be
        /// resolved, so the container is used without an ownership check.
        /// </summary>
        internal static bool PrepareContainerForWrite(Container container)
        {
            if (container == null) return false;
            if (_containerNViewField == null) return true;
            try
            {
                ZNetView nview = _containerNViewField.GetValue(container) as ZNetView;
                if (nview == null || !nview.IsValid()) return false;
                if (!nview.HasOwner()) nview.ClaimOwnership();
                return nview.IsOwner();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A false result, from a missing setter or a thrown exception, makes the callers fall back
        /// to RPC_AddFuel.
        /// </summary>
        private static bool SetFuelDirect(MethodInfo setter, object station, float value)
        {
            if (setter == null || station == null) return false;
            try
            {
                setter.Invoke(station, new object[] { value });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null result or a failure reads as 0 fuel, so the caller requests a full m_maxFuel
        /// worth of items, and the written value is still clamped to the maximum.
        /// </summary>
        private static float ReadFuel(MethodInfo getter, object station)
        {
            try
            {
                object result = getter.Invoke(station, null);
                if (result == null) return 0f;
                return Convert.ToSingle(result, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0f;
            }
        }

        private static ItemDrop ResolveItem(string prefabName)
        {
            try
            {
                if (ObjectDB.instance == null) return null;
                GameObject obj = ObjectDB.instance.GetItemPrefab(prefabName);
                return obj != null ? obj.GetComponent<ItemDrop>() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the containers in enumeration order until the request is met. Each container's
        /// contribution is the drop in its count around RemoveItem, clamped to 0..wanted. Example:
        /// needed 5 with leave-one on, container A holds 3 and gives 2, then container B holds 10
        /// (9 available) and gives the remaining 3, for a total of 5.
        /// </summary>
        private static int TakeItemsFromContainers(Vector3 stationPosition, string sharedName, int needed)
        {
            if (string.IsNullOrEmpty(sharedName) || needed <= 0) return 0;
            IEnumerable containers = GetContainerEnumerable();
            if (containers == null) return 0;
            float range = GetContainerRange();
            // A range of zero or less becomes -1, which ContainerCanSupply reads as no distance
            // limit.
            float rangeSq = range > 0f ? range * range : -1f;
            int taken = 0;
            foreach (object entry in containers)
            {
                if (taken >= needed) break;
                Container container = entry as Container;
                if (!ContainerCanSupply(container, stationPosition, rangeSq)) continue;
                if (!PrepareContainerForWrite(container)) continue;
                Inventory inventory;
                try { inventory = container.GetInventory(); }
                catch { inventory = null; }
                if (inventory == null) continue;
                int available;
                try { available = inventory.CountItems(sharedName); }
                catch { available = 0; }
                // With leave-one on, one item is held back, so a container holding exactly one
                // contributes nothing.
                if (_leaveOneInput != null && _leaveOneInput.Value && available > 0) available -= 1;
                if (available <= 0) continue;
                int wanted = Math.Min(needed - taken, available);
                int before;
                try { before = inventory.CountItems(sharedName); }
                catch { before = 0; }
                try { inventory.RemoveItem(sharedName, wanted); }
                catch { continue; }
                int after;
                try { after = inventory.CountItems(sharedName); }
                catch { after = Math.Max(0, before - wanted); }
                int delta = Mathf.Clamp(before - after, 0, wanted);
                if (delta <= 0) continue;
                // The container is saved only when items actually left it.
                SaveContainer(container);
                taken += delta;
            }
            return taken;
        }

        private static bool TryTakeOneItemFromContainers(Vector3 stationPosition, string sharedName, out bool cheated)
        {
            cheated = false;
            if (string.IsNullOrEmpty(sharedName)) return false;
            IEnumerable containers = GetContainerEnumerable();
            if (containers == null) return false;
            float range = GetContainerRange();
            float rangeSq = range > 0f ? range * range : -1f;
            foreach (object entry in containers)
            {
                Container container = entry as Container;
                if (!ContainerCanSupply(container, stationPosition, rangeSq)) continue;
                if (!PrepareContainerForWrite(container)) continue;
                Inventory inventory;
                try { inventory = container.GetInventory(); }
                catch { inventory = null; }
                if (inventory == null) continue;
                int count;
                try { count = inventory.CountItems(sharedName); }
                catch { count = 0; }
                // With leave-one on, a container needs at least 2 matching items before it gives
                // one away.
                if (_leaveOneInput != null && _leaveOneInput.Value && count <= 1) continue;
                if (count <= 0) continue;
                ItemDrop.ItemData item = null;
                try { item = inventory.GetItem(sharedName); }
                catch { item = null; }
                if (item != null) cheated = item.m_cheated;
                int before;
                try { before = inventory.CountItems(sharedName); }
                catch { before = count; }
                try { inventory.RemoveItem(sharedName, 1); }
                catch { continue; }
                int after;
                try { after = inventory.CountItems(sharedName); }
                catch { after = before - 1; }
                // Success requires the count to actually drop. Otherwise the search moves on to
                // the next container.
                if (after >= before) continue;
                SaveContainer(container);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A negative rangeSquared disables the distance test. The allowed-container predicate is
        /// applied in every case.
        /// </summary>
        internal static bool ContainerCanSupply(Container container, Vector3 stationPosition, float rangeSquared)
        {
            if (container == null) return false;
            if (rangeSquared >= 0f && (container.transform.position - stationPosition).sqrMagnitude > rangeSquared) return false;
            return IsContainerAllowed(container);
        }

        /// <summary>
        /// NaN or infinity becomes 100, but zero and negative values are returned unchanged, and
        /// the callers treat them as unlimited.
        /// </summary>
        internal static float GetContainerRange()
        {
            float range = _containerRange != null ? _containerRange.Value : 100f;
            if (float.IsNaN(range) || float.IsInfinity(range)) return 100f;
            return range;
        }

        internal static void SaveContainer(Container container)
        {
            if (container == null || _containerSaveMethod == null) return;
            try { _containerSaveMethod.Invoke(container, null); }
            catch { }
        }

        /// <summary>
        /// Chooses the first source that is a non-empty ICollection: the cached nearby containers,
        /// then the registered containers, then this class's own set. Example: if the cached list
        /// is empty and the registered list has 4 entries, the registered list is used. Any
        /// exception also falls back to the own set.
        /// </summary>
        internal static IEnumerable GetContainerEnumerable()
        {
            try
            {
                object cached = _cachedNearbyContainersField != null ? _cachedNearbyContainersField.GetValue(null) : null;
                ICollection cachedCollection = cached as ICollection;
                if (cachedCollection != null && cachedCollection.Count > 0) return cached as IEnumerable;
                object registered = _registeredContainersField != null ? _registeredContainersField.GetValue(null) : null;
                ICollection registeredCollection = registered as ICollection;
                if (registeredCollection != null && registeredCollection.Count > 0) return registered as IEnumerable;
                return _knownContainers;
            }
            catch
            {
                return _knownContainers;
            }
        }

        /// <summary>
        /// Like GetContainerEnumerable but skips the cached nearby list, so output always considers
        /// the full registered list when it has entries.
        /// </summary>
        internal static IEnumerable GetRegisteredContainersForOutput()
        {
            try
            {
                object registered = _registeredContainersField != null ? _registeredContainersField.GetValue(null) : null;
                ICollection registeredCollection = registered as ICollection;
                if (registeredCollection != null && registeredCollection.Count > 0) return registered as IEnumerable;
                return _knownContainers;
            }
            catch
            {
                return _knownContainers;
            }
        }

        /// <summary>
        /// A missing predicate or a thrown exception allows the container. A non-bool result denies
        /// it.
        /// </summary>
        internal static bool IsContainerAllowed(Container container)
        {
            if (_isContainerAllowedMethod == null) return true;
            try
            {
                object value = _isContainerAllowedMethod.Invoke(null, new object[] { container });
                return value is bool && (bool)value;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Compares case-insensitively after removing a trailing "(Clone)", so
        /// "piece_FrostKiln(Clone)" matches piece_FrostKiln. If the object's own name does not
        /// match, the root transform's name is checked the same way, which covers components placed
        /// on child objects.
        /// </summary>
        private static bool IsPrefab(GameObject gameObject, string prefabName)
        {
            if (gameObject == null || string.IsNullOrEmpty(prefabName)) return false;
            string name = gameObject.name ?? string.Empty;
            if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - "(Clone)".Length);
            if (string.Equals(name, prefabName, StringComparison.OrdinalIgnoreCase)) return true;
            Transform root = gameObject.transform != null ? gameObject.transform.root : null;
            string rootName = root != null && root.gameObject != null ? root.gameObject.name ?? string.Empty : string.Empty;
            if (rootName.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) rootName = rootName.Substring(0, rootName.Length - "(Clone)".Length);
            return string.Equals(rootName, prefabName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
