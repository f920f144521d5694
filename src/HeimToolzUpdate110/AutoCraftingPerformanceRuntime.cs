/*
 * Gates the core's station feeding by distance. A Harmony prefix on every method named
 * TryFeedStation in the core assembly lets a call run only if the station among its arguments lies
 * within ActiveStationRadius of the local player. Initialize caches the core's master switch,
 * AutoCrafting switch and station-count entry by field name, pins the count to int.MaxValue, and
 * patches. The prefix re-pins the count on each call. It lets the call through when a switch is
 * off, no station is found, the radius is zero or negative, or any error occurs. It skips the call
 * when there is no local player or the station is too far away.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUpdate110
{
    internal static class AutoCraftingPerformanceRuntime
    {
        /// <summary>
        /// Set after the patch loop even if no method was patched, so repeated calls never add a
        /// second prefix.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Any of these three may be null if the field was missing; the prefix then treats that
        /// setting as placing no restriction.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _masterEnabled;
        private static ConfigEntry<int> _stationsPerTick;

        internal static void Initialize(
            BaseUnityPlugin core,
            Assembly coreAssembly,
            Harmony harmony)
        {
            if (_initialized)
            {
                return;
            }

            // Reads the field value at call time. Running after AutoCraftingConfigOrganizer.Apply,
            // this picks up the rebound entry.
            _enabled =
                GetConfig<bool>(coreAssembly, "AutoCraftingEnabled");
            _masterEnabled =
                GetConfig<bool>(coreAssembly, "MasterEnabled");
            _stationsPerTick =
                GetConfig<int>(
                    coreAssembly,
                    "AutoCraftingStationsPerTick");

            try
            {
                if (_stationsPerTick != null)
                {
                    _stationsPerTick.Value = int.MaxValue;
                }
            }
            catch
            {
            }

            // Collects static and instance methods of every type, including all overloads; each
            // one gets the same prefix.
            var methods = ReflectionUtil.FindMethods(
                coreAssembly,
                "TryFeedStation");

            var prefix = AccessTools.Method(
                typeof(AutoCraftingPerformanceRuntime),
                "TryFeedStationPrefix");

            var patched = 0;

            for (var i = 0; i < methods.Count; i++)
            {
                var target = methods[i];

                if (target == null)
                {
                    continue;
                }

                // Do not wrap this type's own methods.
                if (target.DeclaringType ==
                    typeof(AutoCraftingPerformanceRuntime))
                {
                    continue;
                }

                try
                {
                    harmony.Patch(
                        target,
                        prefix: new HarmonyMethod(prefix));
                    patched++;
                }
                catch (Exception exception)
                {
                    UpdateLog.Warn(
                        "Could not add the nearby-station radius gate to " +
                        target.DeclaringType.FullName +
                        ".TryFeedStation: " +
                        exception.Message);
                }
            }

            _initialized = true;
            UpdateLog.Info(
                "AutoCrafting nearby-station scheduler patched " + patched +
                " TryFeedStation method(s). All compatible loaded stations inside Active Station Radius are eligible every refill pass; there is no station-count or millisecond work-budget throttle.");
        }

        private static ConfigEntry<T> GetConfig<T>(
            Assembly coreAssembly,
            string fieldName)
        {
            var field = ReflectionUtil.FindStaticField(
                coreAssembly,
                fieldName);

            if (field == null)
            {
                return null;
            }

            return field.GetValue(null) as ConfigEntry<T>;
        }

        /// <summary>
        /// Harmony passes the original call's arguments as __args. Returning true runs the
        /// original, and returning false skips it for this call.
        /// </summary>
        private static bool TryFeedStationPrefix(
            object[] __args)
        {
            try
            {
                // With either switch off, the prefix stays out of the way and the original method
                // makes its own decision.
                if (_masterEnabled != null && !_masterEnabled.Value)
                {
                    return true;
                }

                if (_enabled != null && !_enabled.Value)
                {
                    return true;
                }

                // Keeps the count at int.MaxValue even if it was changed after Initialize.
                if (_stationsPerTick != null && _stationsPerTick.Value != int.MaxValue)
                {
                    _stationsPerTick.Value = int.MaxValue;
                }

                var station = FindStationComponent(__args);

                if (station == null)
                {
                    // Fuel helpers and other non-station calls are left unchanged.
                    return true;
                }

                // Without a local player there is no point to measure from, so every station call
                // is skipped.
                var player = Player.m_localPlayer;

                if (player == null)
                {
                    return false;
                }

                var radiusConfig = AutoCraftingConfigOrganizer.ActiveStationRadius;

                // Falls back to 100 while the organizer's entry is not yet bound; NaN or infinite
                // values below also become 100.
                var radius = radiusConfig != null
                    ? radiusConfig.Value
                    : 100f;

                if (float.IsNaN(radius) || float.IsInfinity(radius))
                {
                    radius = 100f;
                }

                // A disabled radius intentionally returns every loaded, compatible
                // processing station to the original servicing behavior.
                if (radius <= 0f)
                {
                    return true;
                }

                var stationPosition = station.transform.position;
                var playerPosition = player.transform.position;
                var deltaX = stationPosition.x - playerPosition.x;
                var deltaY = stationPosition.y - playerPosition.y;
                var deltaZ = stationPosition.z - playerPosition.z;
                // Compares squared distances to avoid a square root, and the edge is inclusive.
                // Example: with radius 100, a station offset (60, 0, 80) gives 3600 + 6400 = 10000
                // <= 10000, so it runs; offset (60, 0, 81) gives 10161 and is skipped.
                var distanceSquared =
                    deltaX * deltaX +
                    deltaY * deltaY +
                    deltaZ * deltaZ;

                return distanceSquared <= radius * radius;
            }
            catch
            {
                // Always fail open so this quality-of-life limit cannot disable
                // stock or other-mod refill behavior after an unexpected type.
                return true;
            }
        }

        /// <summary>
        /// Returns the first argument that is, or (like the core's StationState) holds in its
        /// Station field, a Component of a recognised processing type. A null array or no match
        /// returns null.
        /// </summary>
        private static Component FindStationComponent(object[] args)
        {
            if (args == null)
            {
                return null;
            }

            for (var i = 0; i < args.Length; i++)
            {
                // Each argument is taken either as a Component itself or as an object whose field
                // named Station holds one.
                var component = args[i] as Component ?? AccessTools.Field(args[i]?.GetType(), "Station")?.GetValue(args[i]) as Component;

                if (component == null)
                {
                    continue;
                }

                var type = component.GetType();

                // Exact game types are checked first. IsKnownProcessingType then accepts other
                // types by name.
                if (component is Smelter ||
                    component is CookingStation ||
                    component is Fermenter ||
                    component is Fireplace ||
                    IsKnownProcessingType(type))
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive substring test on the short type name. For example, a type named
        /// "ModdedSmelterV2" matches through "Smelter". A null type is rejected.
        /// </summary>
        private static bool IsKnownProcessingType(Type type)
        {
            if (type == null)
            {
                return false;
            }

            var name = type.Name ?? string.Empty;

            // Covers the EitrRefinery class and compatible modded/renamed processors
            // without requiring every third-party station type at compile time.
            return name.IndexOf(
                "EitrRefinery",
                StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf(
                    "Smelter",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf(
                    "CookingStation",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf(
                    "Fermenter",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf(
                    "Fireplace",
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
