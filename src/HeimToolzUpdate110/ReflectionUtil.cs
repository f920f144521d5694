/*
 * HeimToolzUpdateHost is a MonoBehaviour placed on the core plugin's game object. Once Attach
 * hands it the plugin, Update retries every half second of unscaled time until the core's
 * SimplePathfinderMultiplier and AutoCraftingEnabled static fields exist and hold values. It then
 * creates one Harmony instance, initializes the runtime modules in a fixed order, saves the
 * config, and from then on calls DeepNorthFuelRuntime.Tick every frame. ReflectionUtil supplies
 * the name-based lookups these modules use: type listing that tolerates load failures, first
 * static field by name, and all methods by name. It also provides a numeric-type test and
 * invariant formatting for config descriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUpdate110
{
    internal sealed class HeimToolzUpdateHost : MonoBehaviour
    {
        private BaseUnityPlugin _core;
        private Harmony _harmony;
        private bool _initialized;
        /// <summary>
        /// Starts at 0, so the first Update after Attach makes an attempt straight away.
        /// </summary>
        private float _nextAttempt;

        internal void Attach(BaseUnityPlugin core)
        {
            _core = core;
        }

        private void Update()
        {
            // Does nothing until Attach supplies the plugin.
            if (_core == null)
            {
                return;
            }

            if (_initialized)
            {
                DeepNorthFuelRuntime.Tick();
                return;
            }

            if (Time.unscaledTime < _nextAttempt)
            {
                return;
            }

            // Scheduled before the attempt, so an early return or a caught failure inside
            // TryInitialize waits 0.5 s before the next try.
            _nextAttempt = Time.unscaledTime + 0.5f;
            TryInitialize();
        }

        private void TryInitialize()
        {
            try
            {
                var coreType = _core.GetType();
                var coreAssembly = coreType.Assembly;
                var multiplierField =
                    ReflectionUtil.FindStaticField(
                        coreAssembly,
                        "SimplePathfinderMultiplier");
                var autoCraftingField =
                    ReflectionUtil.FindStaticField(
                        coreAssembly,
                        "AutoCraftingEnabled");

                // Both fields must exist and be non-null, which shows the core has bound its
                // config. Otherwise the attempt ends and is retried later.
                if (multiplierField == null ||
                    multiplierField.GetValue(null) == null ||
                    autoCraftingField == null ||
                    autoCraftingField.GetValue(null) == null)
                {
                    return;
                }

                _harmony =
                    new Harmony("HeimToolz.Valheim.Update110.Runtime");

                // The organizer runs first, so ActiveStationRadius exists and the rebound entries
                // are already in the static fields when the later modules read them.
                AutoCraftingConfigOrganizer.Apply(_core, coreAssembly);
                AutoCraftingPerformanceRuntime.Initialize(
                    _core,
                    coreAssembly,
                    _harmony);
                StationCoverageRuntime.Initialize(
                    coreAssembly,
                    _harmony);
                DeepNorthFuelRuntime.Initialize(
                    coreAssembly,
                    _harmony);
                DirectOutputRoutingRuntime.Initialize(
                    coreAssembly,
                    _harmony);
                PathfinderLiveRuntime.Initialize(
                    coreAssembly,
                    _harmony);

                // Writes the rebound and new entries out; a failed save is ignored.
                try
                {
                    _core.Config.Save();
                }
                catch
                {
                }

                // Reached only if every Initialize returns. If one throws, the flag stays false
                // and the whole sequence is retried, with a new Harmony instance under the same
                // id. The organizer and the performance runtime return early on repeat calls
                // because of their own flags.
                _initialized = true;
                UpdateLog.Info(
                    "HeimToolz 1.0.10 runtime update initialized: " +
                    "player-radius AutoCrafting " +
                    "with direct Frigid Kiln Ice loading, Frost Foundry Liquid Frost fueling and Cast loading, " +
                    "instant matching-chest output routing at station spawn time, " +
                    "organized direct-entry config, Deep North station lifecycle tracking, and live Pathfinder refresh.");
            }
            catch (Exception exception)
            {
                UpdateLog.Error(
                    "HeimToolz 1.0.10 initialization failed: " + exception);
            }
        }
    }

    internal static class ReflectionUtil
    {
        /// <summary>
        /// On ReflectionTypeLoadException, returns the types that did load, with nulls dropped. Any
        /// other failure gives an empty array.
        /// </summary>
        internal static Type[] SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                var loaded = new List<Type>();
                var types = exception.Types;

                for (var i = 0; i < types.Length; i++)
                {
                    if (types[i] != null)
                    {
                        loaded.Add(types[i]);
                    }
                }

                return loaded.ToArray();
            }
            catch
            {
                return new Type[0];
            }
        }

        /// <summary>
        /// The first type in enumeration order that declares a static field of this name wins.
        /// Without FlattenHierarchy, static fields inherited from a base type are not found.
        /// </summary>
        internal static FieldInfo FindStaticField(
            Assembly assembly,
            string fieldName)
        {
            const BindingFlags flags =
                BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic;

            var types = SafeGetTypes(assembly);

            for (var i = 0; i < types.Length; i++)
            {
                var type = types[i];

                if (type == null)
                {
                    continue;
                }

                var field = type.GetField(fieldName, flags);

                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Without DeclaredOnly, inherited methods are listed too, so a method from a base type can
        /// appear again under each derived type. Types whose methods can't be listed are skipped.
        /// </summary>
        internal static List<MethodInfo> FindMethods(
            Assembly assembly,
            string methodName)
        {
            const BindingFlags flags =
                BindingFlags.Static | BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic;

            var result = new List<MethodInfo>();
            var types = SafeGetTypes(assembly);

            for (var i = 0; i < types.Length; i++)
            {
                var type = types[i];

                if (type == null)
                {
                    continue;
                }

                MethodInfo[] methods;

                try
                {
                    methods = type.GetMethods(flags);
                }
                catch
                {
                    continue;
                }

                for (var j = 0; j < methods.Length; j++)
                {
                    if (string.Equals(
                        methods[j].Name,
                        methodName,
                        StringComparison.Ordinal))
                    {
                        result.Add(methods[j]);
                    }
                }
            }

            return result;
        }

        internal static bool IsNumericType(Type type)
        {
            if (type == null)
            {
                return false;
            }

            // Unwraps Nullable<T> first, so an int? entry also counts as numeric.
            var target = Nullable.GetUnderlyingType(type) ?? type;

            return target == typeof(byte) ||
                target == typeof(sbyte) ||
                target == typeof(short) ||
                target == typeof(ushort) ||
                target == typeof(int) ||
                target == typeof(uint) ||
                target == typeof(long) ||
                target == typeof(ulong) ||
                target == typeof(float) ||
                target == typeof(double) ||
                target == typeof(decimal);
        }

        /// <summary>
        /// Null becomes "none". IFormattable values are formatted with the invariant culture, so
        /// 1.5f gives "1.5" whatever the system locale. If that throws, Convert.ToString is tried
        /// instead.
        /// </summary>
        internal static string FormatValue(object value)
        {
            if (value == null)
            {
                return "none";
            }

            var formattable = value as IFormattable;

            if (formattable != null)
            {
                try
                {
                    return formattable.ToString(
                        null,
                        CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
