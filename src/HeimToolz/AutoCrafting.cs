using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz
{
    /// <summary>
    /// Every member is static, so registered stations, fireplaces, drops and caches persist between
    /// ticks until they are pruned or cleared.
    /// </summary>
    internal static class AutoCrafting
    {
        /// <summary>
        /// One registered station. Inputs and Outputs are filled by BuildStationRecipeCache, and
        /// CachedContainers by RefreshContainersIfNeeded.
        /// </summary>
        private sealed class StationState
        {
            /// <summary>
            /// Tested with Unity's overloaded null check, so a destroyed station reads as null even
            /// though the reference is still held.
            /// </summary>
            internal Component Station;
            /// <summary>
            /// Time.time after which RefreshContainersIfNeeded rebuilds CachedContainers; setting
            /// it to 0 forces a rebuild on the next visit.
            /// </summary>
            internal float NextContainerRefresh;
            /// <summary>
            /// Round-robin cursor into Inputs, so each visit starts with a different input; with
            /// inputs A, B, C and cursor 1 the try order is B, C, A.
            /// </summary>
            internal int NextInputIndex;
            /// <summary>
            /// Unique by shared item name, because AddInput skips names it has already seen; for a
            /// smelter the fuel item comes first.
            /// </summary>
            internal readonly List<ItemDrop> Inputs = new List<ItemDrop>();
            /// <summary>
            /// Shared names of the products. Used to recognise kilns, to find the charcoal name for
            /// the kiln target and to match dropped items back to a station.
            /// </summary>
            internal readonly List<string> Outputs = new List<string>();
            /// <summary>
            /// Ordered nearest first. Holds containers that were in range, accessible, not in use
            /// and allowed by config at the time of the last rebuild.
            /// </summary>
            internal readonly List<Container> CachedContainers = new List<Container>();
        }

        /// <summary>
        /// An item drop recorded by RegisterDrop, with the scaled Time.time at which it was
        /// recorded.
        /// </summary>
        private sealed class DropState
        {
            internal ItemDrop Drop;
            internal float SpawnTime;
        }

        /// <summary>
        /// Round-robin order of stations. StationById indexes the same objects by instance id;
        /// RegisterStation and CleanupDeadStations update both together.
        /// </summary>
        private static readonly List<StationState> StationStates = new List<StationState>();
        /// <summary>
        /// Kept free of duplicates by RegisterFireplace; destroyed entries are pruned at the start
        /// of TickFireplaces.
        /// </summary>
        private static readonly List<Fireplace> RegisteredFireplaces = new List<Fireplace>();
        /// <summary>
        /// Fireplace instance id mapped to the Time.unscaledTime before which that fireplace is
        /// skipped, giving each one a 2 second cooldown.
        /// </summary>
        private static readonly Dictionary<int, float> FireplaceNextCheck = new Dictionary<int, float>();
        /// <summary>
        /// Instance id to station record; it lets re-registration rebuild an existing record and
        /// lets GetCachedOutputs find a station's outputs.
        /// </summary>
        private static readonly Dictionary<int, StationState> StationById = new Dictionary<int, StationState>();
        /// <summary>
        /// Drops waiting to be routed; each is retried on every tick for at most 2.5 seconds.
        /// </summary>
        private static readonly List<DropState> RecentDrops = new List<DropState>();
        /// <summary>
        /// Container instance id mapped to the result of IsContainerAllowed; InvalidateConfigCaches
        /// clears it so changed chest settings take effect.
        /// </summary>
        private static readonly Dictionary<int, bool> ContainerAllowedCache = new Dictionary<int, bool>();
        /// <summary>
        /// A null FieldInfo is stored as well, so a member that does not exist is looked up by
        /// reflection only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> MemberFieldCache = new Dictionary<string, FieldInfo>();
        private static int _nextFireplaceIndex;
        /// <summary>
        /// Set before the search runs, so a failed search (null result) is cached too and the
        /// assemblies are scanned at most once.
        /// </summary>
        private static bool _eitrTypeResolved;
        private static Type _eitrRefineryType;
        /// <summary>
        /// Scaled Time.time before which Tick does nothing.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Unscaled time before which Tick may not retry world discovery while nothing is
        /// registered.
        /// </summary>
        private static float _nextEmptyRegistryRefresh;
        private static int _nextStationIndex;
        /// <summary>
        /// Raised around the AddItem call in TryRouteRecentDrop and lowered afterwards, floored at
        /// 0.
        /// </summary>
        private static int _routingGuard;
        /// <summary>
        /// Unscaled time before which RefreshExistingWorldObjects returns at once; it gives the
        /// scan a 10 second throttle.
        /// </summary>
        private static float _nextWorldObjectRefresh;
        /// <summary>
        /// ThreadStatic, so each thread has its own count; it is above zero only while
        /// LoanAndInvoke is calling a station input method.
        /// </summary>
        [ThreadStatic] private static int _messageSuppressGuard;
        /// <summary>
        /// Unscaled time until which messages stay suppressed, extended 0.75 s past each input call
        /// to cover messages raised after the call returns.
        /// </summary>
        private static float _suppressMessagesUntil;

        /// <summary>
        /// True while an input call is running on this thread, or within 0.75 s after the latest
        /// one.
        /// </summary>
        internal static bool SuppressAutoCraftingMessages => _messageSuppressGuard > 0 || Time.unscaledTime < _suppressMessagesUntil;

        internal static bool Active
        {
            get
            {
                // The plugin instance is checked first, so the config entries are only read once
                // the plugin exists.
                return HeimToolzPlugin.Instance != null
                    && HeimToolzPlugin.MasterEnabled.Value
                    && HeimToolzPlugin.AutoCraftingEnabled.Value;
            }
        }

        /// <summary>
        /// Looks for a type with the exact, case-sensitive name "EitrRefinery" and no namespace in
        /// each loaded assembly, and returns the first match. The result, including null, is
        /// cached, so an assembly that loads after the first call is never searched.
        /// </summary>
        internal static Type GetEitrRefineryType()
        {
            if (_eitrTypeResolved)
            {
                return _eitrRefineryType;
            }

            _eitrTypeResolved = true;
            _eitrRefineryType = null;

            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly == null) continue;
                    // A separate try for each assembly, so an exception from one assembly only
                    // skips that assembly rather than ending the search.
                    try
                    {
                        Type found = assembly.GetType("EitrRefinery", false, false);
                        if (found != null)
                        {
                            _eitrRefineryType = found;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return _eitrRefineryType;
        }

        /// <summary>
        /// Clears the config-dependent caches: container permission results, fireplace cooldowns,
        /// and each station's chest list. Each station's refresh time is zeroed so its next visit
        /// rebuilds the list.
        /// </summary>
        internal static void InvalidateConfigCaches()
        {
            ContainerAllowedCache.Clear();
            FireplaceNextCheck.Clear();
            for (int i = 0; i < StationStates.Count; i++)
            {
                StationState state = StationStates[i];
                if (state != null)
                {
                    state.NextContainerRefresh = 0f;
                    state.CachedContainers.Clear();
                }
            }
        }

        /// <summary>
        /// Scans the scene for containers, fireplaces, smelters, cooking stations, fermenters and
        /// the optional refinery type, and registers each one it finds. Each kind is scanned in its
        /// own try, so a failure in one scan does not stop the others. Registering an already known
        /// station rebuilds its recipe cache instead of adding a second record.
        /// </summary>
        internal static void RefreshExistingWorldObjects()
        {
            if (!Active)
            {
                return;
            }

            if (Time.unscaledTime < _nextWorldObjectRefresh)
            {
                return;
            }

            // Set before the scans, so a scan that throws still waits the full 10 seconds before
            // the next attempt.
            _nextWorldObjectRefresh = Time.unscaledTime + 10f;

            try
            {
                Container[] containers = UnityEngine.Object.FindObjectsOfType<Container>();
                if (containers != null)
                {
                    // Nulls are filtered out and the result is copied into an array before
                    // registration starts.
                    foreach (Container container in containers.Where(c => c != null).ToArray())
                    {
                        NearbyStorage.RegisterContainer(container);
                    }
                }
            }
            catch
            {
            }

            try
            {
                Fireplace[] fireplaces = UnityEngine.Object.FindObjectsOfType<Fireplace>();
                if (fireplaces != null)
                {
                    foreach (Fireplace fireplace in fireplaces.Where(f => f != null).ToArray())
                    {
                        RegisterFireplace(fireplace);
                    }
                }
            }
            catch
            {
            }

            try
            {
                Smelter[] smelters = UnityEngine.Object.FindObjectsOfType<Smelter>();
                if (smelters != null)
                {
                    foreach (Smelter smelter in smelters)
                    {
                        // BetterBlastFurnace.ApplyOrRestore runs on each smelter before
                        // RegisterStation reads its recipe fields.
                        BetterBlastFurnace.ApplyOrRestore(smelter);
                        RegisterStation(smelter);
                    }
                }
            }
            catch
            {
            }

            try
            {
                CookingStation[] cooking = UnityEngine.Object.FindObjectsOfType<CookingStation>();
                if (cooking != null)
                {
                    foreach (CookingStation station in cooking)
                    {
                        RegisterStation(station);
                    }
                }
            }
            catch
            {
            }

            try
            {
                Fermenter[] fermenters = UnityEngine.Object.FindObjectsOfType<Fermenter>();
                if (fermenters != null)
                {
                    foreach (Fermenter fermenter in fermenters)
                    {
                        RegisterStation(fermenter);
                    }
                }
            }
            catch
            {
            }

            try
            {
                Type eitrRefineryType = GetEitrRefineryType();
                if (eitrRefineryType != null)
                {
                    // The non-generic FindObjectsOfType returns base Objects, so each one is cast
                    // to Component and anything else is skipped.
                    UnityEngine.Object[] eitrRefineries = UnityEngine.Object.FindObjectsOfType(eitrRefineryType);
                    if (eitrRefineries != null)
                    {
                        foreach (UnityEngine.Object refinery in eitrRefineries)
                        {
                            Component station = refinery as Component;
                            if (station != null) RegisterStation(station);
                        }
                    }
                }
            }
            catch
            {
            }

            // Invalidation runs after registration, so every station rebuilds its chest list
            // against the newly registered containers.
            InvalidateConfigCaches();
        }

        /// <summary>
        /// Ignores null and destroyed fireplaces. A linear search by Unity equality keeps the list
        /// free of duplicates.
        /// </summary>
        internal static void RegisterFireplace(Fireplace fireplace)
        {
            if (fireplace == null || fireplace.gameObject == null)
            {
                return;
            }

            foreach (Fireplace registered in RegisteredFireplaces)
            {
                if (registered == fireplace)
                {
                    return;
                }
            }

            RegisteredFireplaces.Add(fireplace);
        }

        /// <summary>
        /// A station that is already known, found by instance id, has its Inputs and Outputs
        /// rebuilt in place and its input cursor reset. It keeps its chest cache and its place in
        /// the round-robin. A new station is added at the end of the round-robin order.
        /// </summary>
        internal static void RegisterStation(Component station)
        {
            if (station == null || station.gameObject == null)
            {
                return;
            }

            int instanceId = station.GetInstanceID();
            StationState state;
            if (StationById.TryGetValue(instanceId, out state) && state != null)
            {
                state.Inputs.Clear();
                state.Outputs.Clear();
                BuildStationRecipeCache(station, state.Inputs, state.Outputs);
                state.NextInputIndex = 0;
                return;
            }

            state = new StationState { Station = station };
            BuildStationRecipeCache(station, state.Inputs, state.Outputs);
            StationById[instanceId] = state;
            StationStates.Add(state);
        }

        /// <summary>
        /// Records drops only while auto-crafting is active. RouteRecentOutputs later decides, by
        /// item name and distance, whether a drop came from a station.
        /// </summary>
        internal static void RegisterDrop(ItemDrop drop)
        {
            if (!Active || drop == null || drop.gameObject == null)
            {
                return;
            }

            // Scaled Time.time is used here because RouteRecentOutputs measures the 2.5 second age
            // with Time.time as well.
            RecentDrops.Add(new DropState { Drop = drop, SpawnTime = Time.time });
        }

        /// <summary>
        /// One throttled pass. It covers discovery when empty, pruning, budgeted station feeding,
        /// fireplace refills when enabled, and output routing, in that order.
        /// </summary>
        internal static void Tick()
        {
            if (!Active || Time.time < _nextTick)
            {
                return;
            }

            // The interval is floored at 0.25 s, so a setting of 0.1 still ticks every 0.25 s. The
            // next time is set before the player check, so a pass without a local player also
            // waits.
            _nextTick = Time.time + Mathf.Max(0.25f, HeimToolzPlugin.AutoCraftingInterval.Value);

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Retry world object discovery only while nothing is registered yet.
            if (StationStates.Count == 0
                && NearbyStorage.RegisteredContainers.Count == 0
                && Time.unscaledTime >= _nextEmptyRegistryRefresh)
            {
                // This 15 second throttle applies on top of RefreshExistingWorldObjects' own 10
                // second throttle.
                _nextEmptyRegistryRefresh = Time.unscaledTime + 15f;
                RefreshExistingWorldObjects();
            }

            // Pruning runs before stationCount is read, so the round-robin indexing below only
            // sees live entries.
            CleanupDeadStations();

            int stationCount = StationStates.Count;
            if (stationCount > 0)
            {
                // Between 1 and 20 stations per tick, and never more than are registered, so no
                // station is visited twice in one tick, continuing round-robin from where the last
                // tick stopped. For example, with 5 stations and a budget of 3, one tick visits 0,
                // 1, 2 and the next visits 3, 4, 0. Stations skipped for lack of authority still
                // use up budget.
                int budget = Mathf.Clamp(HeimToolzPlugin.AutoCraftingStationsPerTick.Value, 1, Mathf.Min(20, stationCount));
                for (int checkedCount = 0; checkedCount < budget && stationCount > 0; checkedCount++)
                {
                    // The wrap check runs before each read, so the cursor left over from the last
                    // tick or from pruning never indexes past the end.
                    if (_nextStationIndex >= stationCount)
                    {
                        _nextStationIndex = 0;
                    }

                    // The post-increment moves the cursor even when the station is then skipped.
                    StationState state = StationStates[_nextStationIndex++];
                    if (state == null || state.Station == null || !StationHasAuthority(state.Station))
                    {
                        continue;
                    }

                    // The chest list is refreshed first, so TryFeedStation sees chests that are in
                    // range now rather than a stale list.
                    RefreshContainersIfNeeded(state);
                    TryFeedStation(state, player);
                }
            }

            if (HeimToolzPlugin.AutoCraftingAutoRefillLights.Value)
            {
                TickFireplaces();
            }

            // Routing runs on every tick that passes the throttle and has a local player, whatever
            // the station budget.
            RouteRecentOutputs();
        }

        /// <summary>
        /// After pruning destroyed entries, checks at most two fireplaces per tick in round-robin
        /// order, each no more than once per 2 seconds. With 5 fireplaces, one tick visits 0 and 1,
        /// the next 2 and 3, and the next 4 and 0.
        /// </summary>
        private static void TickFireplaces()
        {
            for (int i = RegisteredFireplaces.Count - 1; i >= 0; i--)
            {
                if (RegisteredFireplaces[i] == null || RegisteredFireplaces[i].gameObject == null)
                {
                    RegisteredFireplaces.RemoveAt(i);
                }
            }

            if (RegisteredFireplaces.Count == 0)
            {
                _nextFireplaceIndex = 0;
                return;
            }

            if (_nextFireplaceIndex >= RegisteredFireplaces.Count)
            {
                _nextFireplaceIndex = 0;
            }

            int budget = Mathf.Min(2, RegisteredFireplaces.Count);
            for (int checkedCount = 0; checkedCount < budget; checkedCount++)
            {
                if (_nextFireplaceIndex >= RegisteredFireplaces.Count)
                {
                    _nextFireplaceIndex = 0;
                }

                Fireplace fireplace = RegisteredFireplaces[_nextFireplaceIndex++];
                if (fireplace == null)
                {
                    continue;
                }

                int id = fireplace.GetInstanceID();
                float nextCheck;
                if (FireplaceNextCheck.TryGetValue(id, out nextCheck) && Time.unscaledTime < nextCheck)
                {
                    continue;
                }

                // The cooldown is set before the attempt, so a fireplace that cannot be refilled
                // is not retried for 2 seconds.
                FireplaceNextCheck[id] = Time.unscaledTime + 2f;
                TryRefillFireplace(fireplace);
            }
        }

        /// <summary>
        /// Reads the fuel item and maximum fuel by reflection and the current fuel from the ZDO. It
        /// picks the nearest chest holding spare fuel, applies fuel through the fireplace's RPC
        /// handler one unit at a time, and then takes exactly the number of units that took effect
        /// out of that chest.
        /// </summary>
        private static void TryRefillFireplace(Fireplace fireplace)
        {
            if (fireplace == null || fireplace.gameObject == null)
            {
                return;
            }

            ZNetView nview = fireplace.GetComponent<ZNetView>();
            // Goes on when there is no ZNetView or the view is not valid; it stops only when a
            // valid view is owned by someone else.
            if (nview != null && nview.IsValid() && !nview.IsOwner())
            {
                return; // Only the zone owner may mutate this light/input fuel.
            }

            ItemDrop fuelDrop = null;
            float maxFuel = 0f;
            float currentFuel = 0f;

            try
            {
                FieldInfo fuelField = GetCachedField(typeof(Fireplace), "m_fuelItem");
                if (fuelField != null)
                {
                    fuelDrop = fuelField.GetValue(fireplace) as ItemDrop;
                }
            }
            catch
            {
            }

            if (fuelDrop == null || fuelDrop.m_itemData == null || fuelDrop.m_itemData.m_shared == null)
            {
                return;
            }

            try
            {
                FieldInfo maxFuelField = GetCachedField(typeof(Fireplace), "m_maxFuel");
                if (maxFuelField != null)
                {
                    // Convert.ToSingle accepts any numeric field type; an unreadable value leaves
                    // maxFuel at 0, which ends the refill below.
                    maxFuel = Convert.ToSingle(maxFuelField.GetValue(fireplace));
                }
            }
            catch
            {
            }

            if (maxFuel <= 0f)
            {
                return;
            }

            currentFuel = GetFireplaceFuel(fireplace);
            // Half a unit of tolerance; with a maximum of 10 and current fuel of 9.6 nothing is
            // added.
            if (currentFuel >= maxFuel - 0.5f)
            {
                return;
            }

            string fuelName = fuelDrop.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(fuelName))
            {
                return;
            }

            Container sourceContainer = FindNearbyFuelContainer(fireplace.transform.position, fuelName);
            if (sourceContainer == null)
            {
                return;
            }

            Inventory sourceInventory = null;
            try { sourceInventory = sourceContainer.GetInventory(); } catch { }
            if (sourceInventory == null)
            {
                return;
            }

            int reserve = HeimToolzPlugin.AutoCraftingLeaveOneInput.Value ? 1 : 0;
            int available = NearbyStorage.CountRaw(sourceInventory, fuelName);
            // Needed fuel is the rounded-up gap capped by the spare stock. With a max of 10,
            // current 6.3, a chest of 3 and a reserve of 1, this is min(ceil(3.7)=4, 2) = 2.
            int needed = Mathf.Min(
                Mathf.Max(0, Mathf.CeilToInt(maxFuel - currentFuel)),
                Mathf.Max(0, available - reserve));

            if (needed <= 0)
            {
                return;
            }

            float fuelBeforeDirect = currentFuel;
            // Fuel goes in before the chest is touched, and the removal below uses the count of
            // increases actually seen rather than the requested amount.
            int added = TryApplyFireplaceFuelDirect(fireplace, needed, fuelBeforeDirect);
            if (added <= 0)
            {
                return;
            }

            if (!NearbyStorage.RemoveItems(sourceInventory, fuelName, added))
            {
                return;
            }

            NearbyStorage.SaveContainer(sourceContainer);
            // The cooldown is renewed after a successful refill, counting from its end.
            FireplaceNextCheck[fireplace.GetInstanceID()] = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// Returns the nearest registered, allowed container within range that holds more than the
        /// reserve of this fuel, or null. Range is floored at 1. Unlike RefreshContainersIfNeeded,
        /// it does not check HasContainerAccess or IsInUse.
        /// </summary>
        private static Container FindNearbyFuelContainer(Vector3 center, string fuelName)
        {
            float maxRange = Mathf.Max(1f, HeimToolzPlugin.AutoCraftingRange.Value);
            float maxSqr = maxRange * maxRange;
            int reserve = HeimToolzPlugin.AutoCraftingLeaveOneInput.Value ? 1 : 0;
            Container best = null;
            float bestSqr = float.MaxValue;

            foreach (Container container in NearbyStorage.RegisteredContainers)
            {
                if (container == null || container.transform == null)
                {
                    continue;
                }

                if (!IsContainerAllowedCached(container))
                {
                    continue;
                }

                float distSqr = (container.transform.position - center).sqrMagnitude;
                // Far containers are rejected before their inventory is counted. With ">=" an
                // equally close later container does not replace the first one found.
                if (distSqr > maxSqr || distSqr >= bestSqr)
                {
                    continue;
                }

                Inventory inventory = null;
                try { inventory = container.GetInventory(); } catch { }
                if (inventory == null || NearbyStorage.CountRaw(inventory, fuelName) <= reserve)
                {
                    continue;
                }

                best = container;
                bestSqr = distSqr;
            }

            return best;
        }

        /// <summary>
        /// Calls the fireplace's add-fuel RPC handler once per unit and counts a unit only when the
        /// ZDO fuel rises by more than 0.001. The loop ends at the first call that does not raise
        /// fuel, at an unsupported parameter type, or on an exception. For example, with 3
        /// requested and fuel going 4, 5, 6, 6, it returns 2.
        /// </summary>
        private static int TryApplyFireplaceFuelDirect(Fireplace fireplace, int requestedAmount, float beforeFuel)
        {
            if (fireplace == null || requestedAmount <= 0)
            {
                return 0;
            }

            MethodInfo addFuelMethod = FindFireplaceAddFuelHandler();
            if (addFuelMethod == null)
            {
                return 0;
            }

            int applied = 0;
            float before = beforeFuel;

            for (int i = 0; i < requestedAmount; i++)
            {
                try
                {
                    ParameterInfo[] parameters = addFuelMethod.GetParameters();
                    object[] args = new object[parameters.Length];
                    bool canInvoke = true;

                    for (int p = 0; p < parameters.Length; p++)
                    {
                        Type type = parameters[p].ParameterType;

                        // A long parameter gets this peer's ZNet UID, or 0 when reading it throws.
                        if (type == typeof(long))
                        {
                            long uid = 0L;
                            try { uid = ZNet.GetUID(); } catch { }
                            args[p] = uid;
                        }
                        else if (type == typeof(float))
                        {
                            // Numeric parameters are set to one unit; a bool parameter gets false.
                            args[p] = 1f;
                        }
                        else if (type == typeof(int))
                        {
                            args[p] = 1;
                        }
                        else if (type == typeof(bool))
                        {
                            args[p] = false;
                        }
                        else
                        {
                            // Any other parameter type makes the handler unusable, so the loop
                            // stops and returns what was applied so far.
                            canInvoke = false;
                            break;
                        }
                    }

                    if (!canInvoke)
                    {
                        break;
                    }

                    addFuelMethod.Invoke(fireplace, args);

                    float after = GetFireplaceFuel(fireplace);
                    // The ZDO value is the only proof the call worked; a handler that leaves it
                    // unchanged ends the loop.
                    if (after <= before + 0.001f)
                    {
                        break;
                    }

                    applied += 1;
                    before = after;
                }
                catch
                {
                    break;
                }
            }

            return applied;
        }

        /// <summary>
        /// Searches Fireplace's public and non-public instance methods by name, taking RPC_AddFuel
        /// before RPC_AddFuelAmount. With overloads, the first one in reflection order is returned.
        /// The result is not cached.
        /// </summary>
        private static MethodInfo FindFireplaceAddFuelHandler()
        {
            try
            {
                MethodInfo[] methods = typeof(Fireplace).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method != null && method.Name == "RPC_AddFuel")
                    {
                        return method;
                    }
                }

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method != null && method.Name == "RPC_AddFuelAmount")
                    {
                        return method;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads fuel from the networked ZDO under ZDOVars.s_fuel. It returns 0 when there is no
        /// valid view or ZDO, or on an exception, so 0 can mean either empty or unreadable.
        /// </summary>
        private static float GetFireplaceFuel(Fireplace fireplace)
        {
            if (fireplace == null)
            {
                return 0f;
            }

            try
            {
                ZNetView nview = fireplace.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    return 0f;
                }

                ZDO zdo = nview.GetZDO();
                if (zdo == null)
                {
                    return 0f;
                }

                return zdo.GetFloat(ZDOVars.s_fuel, 0f);
            }
            catch
            {
            }

            return 0f;
        }

        /// <summary>
        /// Reads m_maxFuel through the cached field in the same way as TryRefillFireplace,
        /// returning 0 when the field is missing or cannot be converted.
        /// </summary>
        private static float GetFireplaceMaxFuel(Fireplace fireplace)
        {
            if (fireplace == null)
            {
                return 0f;
            }

            try
            {
                FieldInfo maxFuelField = GetCachedField(typeof(Fireplace), "m_maxFuel");
                if (maxFuelField != null)
                {
                    return Convert.ToSingle(maxFuelField.GetValue(fireplace));
                }
            }
            catch
            {
            }

            return 0f;
        }


        /// <summary>
        /// Runs backwards so RemoveAt does not skip entries. Unity's null check also catches
        /// destroyed stations; their map entry is found by reference, as Unity's check hides them.
        /// </summary>
        private static void CleanupDeadStations()
        {
            for (int i = StationStates.Count - 1; i >= 0; i--)
            {
                StationState state = StationStates[i];
                if (state == null || state.Station == null || state.Station.gameObject == null)
                {
                    if (state != null && !ReferenceEquals(state.Station, null))
                    {
                        StationById.Remove(state.Station.GetInstanceID());
                    }
                    StationStates.RemoveAt(i);
                }
            }

            // Removals can leave the cursor past the end, so it is reset to the start.
            if (_nextStationIndex >= StationStates.Count)
            {
                _nextStationIndex = 0;
            }
        }

        /// <summary>
        /// Decides whether this client may feed the station. It uses the m_nview field when the
        /// type has one, otherwise the ZNetView component. No view counts as authority, an invalid
        /// view does not, and otherwise IsOwner decides. If the field exists but is null, the
        /// component is not checked and true is returned. A missing method or an exception also
        /// yields true.
        /// </summary>
        private static bool StationHasAuthority(Component station)
        {
            if (station == null)
            {
                return false;
            }

            try
            {
                FieldInfo nviewField = AccessTools.Field(station.GetType(), "m_nview");
                ZNetView nview = nviewField != null ? nviewField.GetValue(station) as ZNetView : station.GetComponent<ZNetView>();
                if (nview == null)
                {
                    return true;
                }

                MethodInfo isValid = AccessTools.Method(typeof(ZNetView), "IsValid", null, null);
                if (isValid != null && !Convert.ToBoolean(isValid.Invoke(nview, null)))
                {
                    return false;
                }

                MethodInfo isOwner = AccessTools.Method(typeof(ZNetView), "IsOwner", null, null);
                if (isOwner != null)
                {
                    return Convert.ToBoolean(isOwner.Invoke(nview, null));
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Rebuilds a station's chest list once its cache time has passed; the interval is floored
        /// at 0.5 s. Range is not floored here, so a range of 0 keeps only containers at the
        /// station's exact position.
        /// </summary>
        private static void RefreshContainersIfNeeded(StationState state)
        {
            if (state == null || state.Station == null)
            {
                return;
            }

            if (Time.time < state.NextContainerRefresh)
            {
                return;
            }

            state.NextContainerRefresh = Time.time + Mathf.Max(0.5f, HeimToolzPlugin.AutoCraftingContainerCacheSeconds.Value);
            // Cleared before the scan, so containers that moved out of range or became disallowed
            // drop out.
            state.CachedContainers.Clear();

            float range = HeimToolzPlugin.AutoCraftingRange.Value;
            float maxSqr = range * range;
            Vector3 center = state.Station.transform.position;

            foreach (Container container in NearbyStorage.RegisteredContainers)
            {
                if (container == null || container.transform == null)
                {
                    continue;
                }

                float distSqr = (container.transform.position - center).sqrMagnitude;
                if (distSqr > maxSqr || !NearbyStorage.HasContainerAccess(container))
                {
                    continue;
                }

                // If IsInUse throws, the container is treated as not in use and is still
                // considered.
                try
                {
                    if (container.IsInUse())
                    {
                        continue;
                    }
                }
                catch
                {
                }

                if (IsContainerAllowedCached(container))
                {
                    state.CachedContainers.Add(container);
                }
            }

            // Sorts nearest first around the station position captured for this refresh, so chests
            // are later tried from closest to farthest. Distances are recomputed in each
            // comparison.
            state.CachedContainers.Sort(delegate(Container a, Container b)
            {
                if (a == null)
                {
                    return 1;
                }

                if (b == null)
                {
                    return -1;
                }

                float da = (a.transform.position - center).sqrMagnitude;
                float db = (b.transform.position - center).sqrMagnitude;
                return da.CompareTo(db);
            });
        }

        /// <summary>
        /// Checks the prefab-name permission once per container instance and reuses the cached
        /// answer until InvalidateConfigCaches clears it.
        /// </summary>
        private static bool IsContainerAllowedCached(Container container)
        {
            if (container == null)
            {
                return false;
            }

            int id = container.GetInstanceID();
            bool allowed;
            if (ContainerAllowedCache.TryGetValue(id, out allowed))
            {
                return allowed;
            }

            allowed = IsContainerAllowed(container);
            ContainerAllowedCache[id] = allowed;
            return allowed;
        }

        /// <summary>
        /// Tries the station's inputs once around, starting at the cursor, and returns after the
        /// first input that is actually fed, so each visit adds at most one item. For kilns,
        /// feeding stops once the charcoal target is met, and only wood types enabled in config are
        /// offered.
        /// </summary>
        private static void TryFeedStation(StationState state, Player player)
        {
            if (state == null || state.Station == null || player == null || state.CachedContainers.Count == 0 || state.Inputs.Count == 0)
            {
                return;
            }

            if (IsKiln(state.Station))
            {
                if (KilnTargetReached(state))
                {
                    return;
                }
            }

            // Re-registration can shrink Inputs, so the cursor is checked again before it is used.
            if (state.NextInputIndex >= state.Inputs.Count)
            {
                state.NextInputIndex = 0;
            }

            int inputCount = state.Inputs.Count;
            for (int i = 0; i < inputCount; i++)
            {
                // The cursor moves past each input as it is tried, fed or not. With inputs [A, B]
                // and A fed, the next visit starts at B.
                ItemDrop item = state.Inputs[state.NextInputIndex++];
                if (state.NextInputIndex >= state.Inputs.Count)
                {
                    state.NextInputIndex = 0;
                }

                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                {
                    continue;
                }

                string sharedName = item.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(sharedName))
                {
                    continue;
                }

                if (IsKiln(state.Station) && !IsAllowedKilnWood(sharedName))
                {
                    continue;
                }

                // Fuel status only decides which input method names InvokeStationInput tries.
                bool isFuelItem = IsFuelItem(state.Station, item);
                if (TryFeedOne(state.Station, player, state.CachedContainers, sharedName, isFuelItem))
                {
                    return;
                }
            }
        }


        /// <summary>
        /// Accepts both "$item_…" localisation tokens and plain names, ignoring case and
        /// surrounding whitespace, and checks the matching flag in the configured set. For example,
        /// "$item_roundlog" and "corewood" both need the CoreWood flag.
        /// </summary>
        private static bool IsAllowedKilnWood(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName))
            {
                return false;
            }

            string normalized = sharedName.Trim().ToLowerInvariant();
            KilnWoodTypes allowed = HeimToolzPlugin.AutoCraftingKilnWoodTypes.Value;

            if ((normalized == "$item_wood" || normalized == "wood") && (allowed & KilnWoodTypes.Wood) != 0)
            {
                return true;
            }

            if ((normalized == "$item_roundlog" || normalized == "$item_corewood" || normalized == "roundlog" || normalized == "corewood") && (allowed & KilnWoodTypes.CoreWood) != 0)
            {
                return true;
            }

            if ((normalized == "$item_finewood" || normalized == "finewood") && (allowed & KilnWoodTypes.FineWood) != 0)
            {
                return true;
            }

            if ((normalized == "$item_yggdrasilwood" || normalized == "yggdrasilwood") && (allowed & KilnWoodTypes.YggdrasilWood) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats a station as a kiln when its object name contains "kiln" or any cached output
        /// name contains "coal". A station with no record in StationById is judged by its name
        /// alone.
        /// </summary>
        private static bool IsKiln(Component station)
        {
            if (station == null)
            {
                return false;
            }

            string goName = station.gameObject == null ? "" : station.gameObject.name;
            goName = (goName ?? "").ToLowerInvariant();
            if (goName.Contains("kiln"))
            {
                return true;
            }

            List<string> outputs = GetCachedOutputs(station);
            for (int i = 0; i < outputs.Count; i++)
            {
                string output = outputs[i] ?? "";
                if (output.IndexOf("coal", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns the registered station's own Outputs list rather than a copy, or a new empty
        /// list when the station is unknown.
        /// </summary>
        private static List<string> GetCachedOutputs(Component station)
        {
            if (station == null)
            {
                return new List<string>();
            }

            StationState state;
            if (StationById.TryGetValue(station.GetInstanceID(), out state) && state != null)
            {
                return state.Outputs;
            }

            return new List<string>();
        }

        /// <summary>
        /// Adds up charcoal across the station's cached chests and returns true as soon as the
        /// total reaches the target. A target of 0 or less turns the limit off. The charcoal name
        /// is the first output whose name contains "coal". For example, with a target of 50 and
        /// chests holding 30 and 25, it returns true at the second chest.
        /// </summary>
        private static bool KilnTargetReached(StationState state)
        {
            int target = HeimToolzPlugin.AutoCraftingKilnCharcoalTarget.Value;
            if (target <= 0 || state == null)
            {
                return false;
            }

            string charcoalName = null;
            for (int i = 0; i < state.Outputs.Count; i++)
            {
                string output = state.Outputs[i];
                if (string.IsNullOrEmpty(output))
                {
                    continue;
                }

                if (output.IndexOf("coal", StringComparison.OrdinalIgnoreCase) >= 0
                    || output.IndexOf("charcoal", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    charcoalName = output;
                    break;
                }
            }

            if (string.IsNullOrEmpty(charcoalName))
            {
                return false;
            }

            int total = 0;
            for (int i = 0; i < state.CachedContainers.Count; i++)
            {
                Container container = state.CachedContainers[i];
                Inventory inventory = null;
                try { inventory = container == null ? null : container.GetInventory(); } catch { }
                if (inventory == null)
                {
                    continue;
                }

                total += NearbyStorage.CountRaw(inventory, charcoalName);
                if (total >= target)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the chests nearest first, skipping any that do not hold more than the reserve. It
        /// loans one item to the station, and only after acceptance removes one item from that same
        /// chest and saves it. Returns true on the first success.
        /// </summary>
        private static bool TryFeedOne(Component station, Player player, List<Container> containers, string name, bool fuel)
        {
            int reserve = HeimToolzPlugin.AutoCraftingLeaveOneInput.Value ? 1 : 0;

            for (int i = 0; i < containers.Count; i++)
            {
                Container container = containers[i];
                Inventory inv = null;
                try { inv = container == null ? null : container.GetInventory(); } catch { }
                // With the reserve on, a chest holding exactly one of the item is skipped, so its
                // last one is kept.
                if (inv == null || NearbyStorage.CountRaw(inv, name) <= reserve)
                {
                    continue;
                }

                ItemDrop.ItemData source = FindItem(inv, name);
                if (source == null)
                {
                    continue;
                }

                if (!LoanAndInvoke(station, player, source, fuel))
                {
                    continue;
                }

                // If the removal fails, the next chest is tried.
                if (NearbyStorage.RemoveItems(inv, name, 1))
                {
                    NearbyStorage.SaveContainer(container);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first stack whose shared name matches exactly, or null when none matches or
        /// enumeration throws.
        /// </summary>
        private static ItemDrop.ItemData FindItem(Inventory inventory, string name)
        {
            if (inventory == null)
            {
                return null;
            }

            try
            {
                List<ItemDrop.ItemData> all = inventory.GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData data = all[i];
                    if (data != null && data.m_shared != null && data.m_shared.m_name == name)
                    {
                        return data;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Puts a one-item clone in the player's inventory, calls the station input method with
        /// messages suppressed, and then compares the player's count. A result of false is
        /// overridden when the loaned item is gone. Any leftover item above the starting count is
        /// removed whatever the result was. With 3 ore held, the count becomes 4; if the station
        /// consumes the loan it returns to 3 and counts as accepted, and if not, one is removed to
        /// give 3 again.
        /// </summary>
        private static bool LoanAndInvoke(Component station, Player player, ItemDrop.ItemData source, bool fuel)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null || source == null || source.m_shared == null)
            {
                return false;
            }

            string itemName = source.m_shared.m_name;
            int before = NearbyStorage.CountRaw(inventory, itemName);
            ItemDrop.ItemData loaned;

            try
            {
                // The source stack is cloned so the chest's own stack is not changed here; the
                // clone is cut to one item.
                loaned = source.Clone();
                loaned.m_stack = 1;
                // When the player's inventory has no room, nothing is loaned and nothing is fed.
                if (!inventory.AddItem(loaned))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            bool accepted = false;
            try
            {
                _messageSuppressGuard++;
                accepted = InvokeStationInput(station, player, loaned, fuel);
            }
            catch
            {
            }
            finally
            {
                _messageSuppressGuard = Mathf.Max(0, _messageSuppressGuard - 1);
                // The counter is lowered, but suppression stays on for 0.75 s so messages the
                // station sends after the call are hidden as well.
                _suppressMessagesUntil = Mathf.Max(_suppressMessagesUntil, Time.unscaledTime + 0.75f);
            }

            int after = NearbyStorage.CountRaw(inventory, itemName);
            if (!accepted && after <= before)
            {
                accepted = true;
            }

            if (after > before)
            {
                NearbyStorage.RemoveItems(inventory, itemName, 1);
            }

            return accepted;
        }

        /// <summary>
        /// Tries method names in preference order: fuel or wood names for fuel, otherwise ore, use
        /// and add names. Parameters are filled by type: the item, the player for Player or
        /// Humanoid, null for Switch and other reference types, and defaults for bool, int and
        /// float. A method needs an item parameter and no other value-type parameter. A bool return
        /// is used as the answer; any other return counts as accepted. An exception moves on to the
        /// next candidate, and false means nothing could be called.
        /// </summary>
        private static bool InvokeStationInput(Component station, Player player, ItemDrop.ItemData item, bool fuel)
        {
            if (station == null)
            {
                return false;
            }

            // The station's methods are looked up again on every call.
            MethodInfo[] methods = station.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            string[] preferred = fuel
                ? new[] { "OnAddFuel", "AddFuel", "OnAddWood", "AddWood" }
                : new[] { "OnAddOre", "AddOre", "OnUseItem", "UseItem", "OnAddItem", "AddItem" };

            for (int pass = 0; pass < preferred.Length; pass++)
            {
                string wanted = preferred[pass];
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != wanted)
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    object[] args = new object[parameters.Length];
                    bool hasItem = false;
                    bool valid = true;

                    for (int p = 0; p < parameters.Length; p++)
                    {
                        Type type = parameters[p].ParameterType;
                        if (typeof(ItemDrop.ItemData).IsAssignableFrom(type))
                        {
                            args[p] = item;
                            hasItem = true;
                            continue;
                        }

                        if (typeof(Player).IsAssignableFrom(type) || typeof(Humanoid).IsAssignableFrom(type))
                        {
                            args[p] = player;
                            continue;
                        }

                        if (typeof(Switch).IsAssignableFrom(type))
                        {
                            args[p] = null;
                            continue;
                        }

                        if (type == typeof(bool))
                        {
                            args[p] = false;
                            continue;
                        }

                        if (type == typeof(int))
                        {
                            args[p] = 0;
                            continue;
                        }

                        if (type == typeof(float))
                        {
                            args[p] = 0f;
                            continue;
                        }

                        if (!type.IsValueType)
                        {
                            args[p] = null;
                            continue;
                        }

                        valid = false;
                        break;
                    }

                    if (!valid || !hasItem)
                    {
                        continue;
                    }

                    try
                    {
                        object result = method.Invoke(station, args);
                        if (method.ReturnType == typeof(bool))
                        {
                            return Convert.ToBoolean(result);
                        }

                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a station's input and output lists. For a smelter, its fuel item is added first.
        /// Then every instance field that holds an enumerable is read and each element is probed
        /// for m_from/from and m_to/to fields holding an ItemDrop or a GameObject with one.
        /// Elements without those fields add nothing. The hash sets only prevent duplicates within
        /// this call, so callers pass empty lists.
        /// </summary>
        private static void BuildStationRecipeCache(Component station, List<ItemDrop> inputs, List<string> outputs)
        {
            if (station == null)
            {
                return;
            }

            HashSet<string> inputNames = new HashSet<string>();
            HashSet<string> outputNames = new HashSet<string>();

            if (station is Smelter)
            {
                AddInput(inputs, inputNames, GetItemDropFromMember(station, "m_fuelItem"));
            }

            FieldInfo[] fields = station.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < fields.Length; i++)
            {
                object value = null;
                try
                {
                    value = fields[i].GetValue(station);
                }
                catch
                {
                }

                IEnumerable enumerable = value as IEnumerable;
                // Strings and Transforms are enumerable but are not recipe lists (a Transform
                // enumerates its children), so they are skipped along with particle and audio
                // components.
                if (enumerable == null || value is string || value is Transform || value is ParticleSystem || value is AudioSource)
                {
                    continue;
                }

                foreach (object rawRecipe in enumerable)
                {
                    if (rawRecipe == null)
                    {
                        continue;
                    }

                    // Field lookups are cached per element type, so probing many elements of the
                    // same recipe type reflects only once.
                    ItemDrop from = GetItemDropFromMember(rawRecipe, "m_from") ?? GetItemDropFromMember(rawRecipe, "from");
                    AddInput(inputs, inputNames, from);

                    ItemDrop to = GetItemDropFromMember(rawRecipe, "m_to") ?? GetItemDropFromMember(rawRecipe, "to");
                    AddOutput(outputs, outputNames, to);
                }
            }
        }

        /// <summary>
        /// Adds an input item only when it has a non-empty shared name that has not been seen yet
        /// in this build.
        /// </summary>
        private static void AddInput(List<ItemDrop> list, HashSet<string> seen, ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return;
            }

            string name = item.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(name) || !seen.Add(name))
            {
                return;
            }

            list.Add(item);
        }

        /// <summary>
        /// Same filtering as AddInput, but only the shared name is stored.
        /// </summary>
        private static void AddOutput(List<string> list, HashSet<string> seen, ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return;
            }

            string name = item.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(name) || !seen.Add(name))
            {
                return;
            }

            list.Add(name);
        }

        private static FieldInfo GetCachedField(Type type, string member)
        {
            if (type == null || string.IsNullOrEmpty(member))
            {
                return null;
            }

            // The key uses the assembly-qualified name, so types with the same name from different
            // assemblies get separate entries.
            string key = type.AssemblyQualifiedName + "|" + member;
            FieldInfo cached;
            if (MemberFieldCache.TryGetValue(key, out cached))
            {
                return cached;
            }

            FieldInfo found = null;
            try
            {
                found = type.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch
            {
            }

            MemberFieldCache[key] = found;
            return found;
        }

        /// <summary>
        /// Reads a field by reflection and returns it as an ItemDrop, directly or through a
        /// GameObject's ItemDrop component. Returns null for a missing field, another value type,
        /// or an exception.
        /// </summary>
        private static ItemDrop GetItemDropFromMember(object owner, string member)
        {
            if (owner == null)
            {
                return null;
            }

            try
            {
                FieldInfo field = GetCachedField(owner.GetType(), member);
                if (field == null)
                {
                    return null;
                }

                object raw = field.GetValue(owner);
                ItemDrop item = raw as ItemDrop;
                if (item != null)
                {
                    return item;
                }

                GameObject go = raw as GameObject;
                if (go != null)
                {
                    return go.GetComponent<ItemDrop>();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// True only for a smelter input whose shared name equals the smelter's m_fuelItem name.
        /// </summary>
        private static bool IsFuelItem(Component station, ItemDrop item)
        {
            if (!(station is Smelter))
            {
                return false;
            }

            ItemDrop fuel = GetItemDropFromMember(station, "m_fuelItem");
            return fuel != null
                && fuel.m_itemData != null
                && fuel.m_itemData.m_shared != null
                && item != null
                && item.m_itemData != null
                && item.m_itemData.m_shared != null
                && fuel.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Matches the lower-case prefab name against fixed patterns in order, and the first match
        /// decides. "piece_chest_private" follows the personal setting, "piece_chest_wood" the wood
        /// setting, and unmatched names the other-containers setting. Because "cart" is checked
        /// before "ship", a name containing both follows the cart setting.
        /// </summary>
        private static bool IsContainerAllowed(Container container)
        {
            string prefab = GetContainerPrefabName(container).ToLowerInvariant();

            if (prefab.Contains("blackmetal") || prefab.Contains("black_metal") || prefab.Contains("black metal"))
            {
                return HeimToolzPlugin.AutoCraftingBlackMetalChests.Value;
            }

            if (prefab.Contains("private") || prefab.Contains("personal"))
            {
                return HeimToolzPlugin.AutoCraftingPersonalChests.Value;
            }

            if (prefab.Contains("reinforced") || prefab.Contains("ironchest") || prefab.Contains("iron_chest") || prefab.Contains("chest_iron"))
            {
                return HeimToolzPlugin.AutoCraftingReinforcedChests.Value;
            }

            if (prefab.Contains("cart"))
            {
                return HeimToolzPlugin.AutoCraftingCartContainers.Value;
            }

            if (prefab.Contains("karve") || prefab.Contains("longship") || prefab.Contains("viking_ship") || prefab.Contains("ship") || prefab.Contains("drakkar"))
            {
                return HeimToolzPlugin.AutoCraftingShipContainers.Value;
            }

            if (prefab == "piece_chest" || prefab.Contains("chest_wood") || prefab.Contains("woodchest") || prefab.Contains("wood_chest") || prefab == "chest")
            {
                return HeimToolzPlugin.AutoCraftingWoodChests.Value;
            }

            return HeimToolzPlugin.AutoCraftingOtherContainers.Value;
        }

        /// <summary>
        /// Uses ZNetView.GetPrefabName through reflection when it gives a non-empty result,
        /// otherwise the GameObject name. In both cases "(Clone)" is stripped and surrounding
        /// spaces are trimmed.
        /// </summary>
        private static string GetContainerPrefabName(Container container)
        {
            if (container == null)
            {
                return "";
            }

            string name = container.gameObject == null ? "" : container.gameObject.name;

            try
            {
                ZNetView nview = container.GetComponent<ZNetView>();
                MethodInfo getPrefab = nview == null ? null : AccessTools.Method(typeof(ZNetView), "GetPrefabName", null, null);
                if (getPrefab != null)
                {
                    object result = getPrefab.Invoke(nview, null);
                    if (result != null && !string.IsNullOrEmpty(result.ToString()))
                    {
                        name = result.ToString();
                    }
                }
            }
            catch
            {
            }

            return (name ?? "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// With depositing off, pending drops are discarded. Otherwise, iterating backwards, each
        /// drop is removed once it is destroyed, older than 2.5 s or routed, and the rest are
        /// retried next tick. With a 1 second interval a drop gets about two or three tries.
        /// </summary>
        private static void RouteRecentOutputs()
        {
            if (!HeimToolzPlugin.AutoCraftingDepositOutputs.Value)
            {
                RecentDrops.Clear();
                return;
            }

            float now = Time.time;
            for (int i = RecentDrops.Count - 1; i >= 0; i--)
            {
                DropState state = RecentDrops[i];
                if (state == null || state.Drop == null || state.Drop.gameObject == null)
                {
                    RecentDrops.RemoveAt(i);
                    continue;
                }

                if (now - state.SpawnTime > 2.5f)
                {
                    RecentDrops.RemoveAt(i);
                    continue;
                }

                if (TryRouteRecentDrop(state.Drop))
                {
                    RecentDrops.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Finds the nearest station within 3 metres (9 is 3 squared) whose outputs include the
        /// drop's name. The drop is only stacked into that station's chests that already hold some
        /// of the item, nearest first. A chest must take the whole stack; a partial add is taken
        /// back and the next chest is tried. On a full add the chest is saved and the drop
        /// destroyed.
        /// </summary>
        private static bool TryRouteRecentDrop(ItemDrop drop)
        {
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return false;
            }

            string name = drop.m_itemData.m_shared.m_name;
            StationState best = null;
            float bestSqr = float.MaxValue;

            for (int i = 0; i < StationStates.Count; i++)
            {
                StationState state = StationStates[i];
                if (state == null || state.Station == null || state.Outputs.Count == 0)
                {
                    continue;
                }

                bool match = false;
                for (int o = 0; o < state.Outputs.Count; o++)
                {
                    if (state.Outputs[o] == name)
                    {
                        match = true;
                        break;
                    }
                }

                if (!match)
                {
                    continue;
                }

                float distSqr = (state.Station.transform.position - drop.transform.position).sqrMagnitude;
                if (distSqr > 9f)
                {
                    continue;
                }

                if (distSqr < bestSqr)
                {
                    bestSqr = distSqr;
                    best = state;
                }
            }

            if (best == null)
            {
                return false;
            }

            // The station may not have been visited recently, so its chest list is refreshed
            // before use.
            RefreshContainersIfNeeded(best);

            int amount = Mathf.Max(1, drop.m_itemData.m_stack);
            for (int i = 0; i < best.CachedContainers.Count; i++)
            {
                Container container = best.CachedContainers[i];
                Inventory inventory = null;
                try { inventory = container == null ? null : container.GetInventory(); } catch { }
                if (inventory == null)
                {
                    continue;
                }

                int before = NearbyStorage.CountRaw(inventory, name);

                // Chests that do not already hold this item are skipped, so outputs only join
                // existing stacks.
                if (before <= 0)
                {
                    continue;
                }

                try
                {
                    // A clone is added, leaving the drop's own item data unchanged until the drop
                    // is destroyed.
                    ItemDrop.ItemData copy = drop.m_itemData.Clone();
                    copy.m_stack = amount;
                    _routingGuard++;
                    inventory.AddItem(copy);
                }
                catch
                {
                }
                finally
                {
                    _routingGuard = Mathf.Max(0, _routingGuard - 1);
                }

                int countAfterAdd = NearbyStorage.CountRaw(inventory, name);
                // The amount added is measured by the count change rather than AddItem's return.
                // With 10 before, a stack of 5 and 13 after, only 3 fit, so those 3 are removed
                // and the next chest is tried.
                int added = Math.Max(0, countAfterAdd - before);
                if (added >= amount)
                {
                    NearbyStorage.SaveContainer(container);
                    DestroyOutputDrop(drop);
                    return true;
                }

                if (added > 0)
                {
                    NearbyStorage.RemoveItems(inventory, name, added);
                    NearbyStorage.SaveContainer(container);
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the game's ZNetScene.Destroy(GameObject) through reflection and falls back to
        /// Unity's Destroy when there is no scene instance, the method is missing, or the call
        /// throws.
        /// </summary>
        private static void DestroyOutputDrop(ItemDrop drop)
        {
            if (drop == null || drop.gameObject == null)
            {
                return;
            }

            try
            {
                if (ZNetScene.instance != null)
                {
                    MethodInfo destroy = AccessTools.Method(typeof(ZNetScene), "Destroy", new Type[] { typeof(GameObject) }, null);
                    if (destroy != null)
                    {
                        destroy.Invoke(ZNetScene.instance, new object[] { drop.gameObject });
                        // Returning here keeps the Unity fallback from destroying the same object
                        // a second time.
                        return;
                    }
                }
            }
            catch
            {
            }

            UnityEngine.Object.Destroy(drop.gameObject);
        }
    }
}
