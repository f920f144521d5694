/*
 * Moves the core plugin's AutoCrafting settings into one section, "19 - AutoCrafting", with
 * numbered keys and longer descriptions, and adds an Active Station Radius entry. The core entries
 * are found as static ConfigEntry fields, looked up by name in the core assembly. For each table
 * row, RebindOne binds a new entry of the same setting type by reflection and carries over the
 * in-memory value unless the key was already in the file. It then removes the old definition and
 * points the static field at the new entry, so core code reading that field sees the new entry.
 * Apply reads the config file once, before any binding, rebinds every row and adds the radius
 * entry. It also pins the core's station-count entry to int.MaxValue and drops its definition.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUpdate110
{
    /// <summary>
    /// One row of the rebinding table. FieldName is the static field searched for in the core
    /// assembly, NewKey is the key under Section, and Description plus the optional VanillaText
    /// form the new description.
    /// </summary>
    internal sealed class AutoCraftingConfigSpec
    {
        internal string FieldName;
        internal string NewKey;
        internal string Description;
        internal string VanillaText;

        internal AutoCraftingConfigSpec(
            string fieldName,
            string newKey,
            string description,
            string vanillaText)
        {
            FieldName = fieldName;
            NewKey = newKey;
            Description = description;
            VanillaText = vanillaText;
        }
    }

    internal static class AutoCraftingConfigOrganizer
    {
        /// <summary>
        /// Used both as the target section for every rebind and as the header that
        /// ContainsConfigKey looks for in the file, written as "[19 - AutoCrafting]".
        /// </summary>
        private const string Section = "19 - AutoCrafting";

        /// <summary>
        /// Set only at the end of a completed Apply. A call that stops early because core or Config
        /// is null leaves it false, so a later call can still run.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// AutoCraftingPerformanceRuntime's prefix reads this entry. It stays null until Apply
        /// binds it, and the prefix treats null as a radius of 100.
        /// </summary>
        internal static ConfigEntry<float> ActiveStationRadius;

        /// <summary>
        /// Rows are rebound in this order. The keys carry their own numeric prefixes with gaps (no
        /// 05, nothing from 12 to 19), and "03A" is bound separately in Apply. A null VanillaText
        /// means no vanilla note is appended.
        /// </summary>
        private static readonly AutoCraftingConfigSpec[] Specs =
            new AutoCraftingConfigSpec[]
            {
                new AutoCraftingConfigSpec(
                    "AutoCraftingEnabled",
                    "01 - Enabled",
                    "Master switch for automatic station refilling and output handling.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingAutoRefillLights",
                    "02 - Auto Refill Lights",
                    "Automatically refuel supported fires, torches, lamps and other Fireplace-family fuel consumers from allowed nearby storage.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingRange",
                    "03 - Container Range",
                    "Maximum distance in meters used by AutoCrafting when selecting allowed storage.",
                    "Vanilla value: not applicable; vanilla does not auto-pull station materials from nearby containers."),
                new AutoCraftingConfigSpec(
                    "AutoCraftingInterval",
                    "04 - Refill Interval Seconds",
                    "Seconds between automatic station-processing passes. Larger values reduce background work.",
                    "Vanilla value: not applicable; vanilla does not run an automatic refill pass."),
                new AutoCraftingConfigSpec(
                    "AutoCraftingContainerCacheSeconds",
                    "06 - Container Cache Seconds",
                    "Seconds the nearby-container cache remains valid before it may be refreshed. Raising this reduces repeated storage work in large bases.",
                    "Vanilla value: not applicable; vanilla has no AutoCrafting container cache."),
                new AutoCraftingConfigSpec(
                    "AutoCraftingLeaveOneInput",
                    "07 - Leave One Input In Chest",
                    "Leave one matching input item in storage instead of consuming the final one.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingDepositOutputs",
                    "08 - Deposit Outputs Into Matching Chests",
                    "Route supported completed outputs into matching allowed storage when the module can do so safely.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingAutoPopCookingStations",
                    "09 - Auto Pop Cooking Stations",
                    "Automatically collect completed cooking-station output where supported.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingBetterBlastFurnaces",
                    "10 - Better Blast Furnaces",
                    "Enable HeimToolz blast-furnace behavior adjustments.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingBlastFurnaceSeconds",
                    "11 - Blast Furnace Smelting Seconds",
                    "Processing seconds used by the Better Blast Furnaces option.",
                    "Vanilla value: 30 seconds per product for the standard Blast Furnace."),
                new AutoCraftingConfigSpec(
                    "AutoCraftingWoodChests",
                    "20 - Wood Chests",
                    "Allow normal wood chests as AutoCrafting storage.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingReinforcedChests",
                    "21 - Reinforced Chests",
                    "Allow reinforced chests as AutoCrafting storage.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingBlackMetalChests",
                    "22 - Black Metal Chests",
                    "Allow black metal chests as AutoCrafting storage.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingPersonalChests",
                    "23 - Personal Chests",
                    "Allow personal chests when access rules permit it.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingCartContainers",
                    "24 - Cart Storage",
                    "Allow cart storage as an AutoCrafting source/destination where supported.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingShipContainers",
                    "25 - Ship Storage",
                    "Allow ship storage as an AutoCrafting source/destination where supported.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingOtherContainers",
                    "26 - Other Or Modded Containers",
                    "Allow compatible containers not covered by the built-in chest categories.",
                    null),
                new AutoCraftingConfigSpec(
                    "AutoCraftingKilnCharcoalTarget",
                    "30 - Kiln Charcoal Target",
                    "Optional charcoal stock target used by kiln automation.",
                    "Vanilla value: not applicable; vanilla kilns do not stop based on nearby charcoal stock."),
                new AutoCraftingConfigSpec(
                    "AutoCraftingKilnWoodTypes",
                    "31 - Kiln Wood Types",
                    "Select which compatible wood types AutoCrafting may supply to charcoal kilns.",
                    null)
            };

        internal static void Apply(
            BaseUnityPlugin core,
            Assembly coreAssembly)
        {
            // Returns before _applied is set, so this does not count as a completed run.
            if (_applied || core == null || core.Config == null)
            {
                return;
            }

            // Stays empty when the file is missing or can't be read. ContainsConfigKey then
            // returns false for every key, so every new entry takes the old in-memory value.
            string fileText = string.Empty;

            // The snapshot is taken before any Bind or Save below can touch the file. Only keys
            // present at startup therefore count as already set.
            try
            {
                if (File.Exists(core.Config.ConfigFilePath))
                {
                    fileText = File.ReadAllText(core.Config.ConfigFilePath);
                }
            }
            catch
            {
            }

            for (var i = 0; i < Specs.Length; i++)
            {
                RebindOne(core.Config, coreAssembly, Specs[i], fileText);
            }

            // Plain new entry with no migration: its value comes from the file if the key is
            // there, otherwise from the default of 100.
            ActiveStationRadius = core.Config.Bind<float>(
                Section,
                "03A - Active Station Radius",
                100f,
                new ConfigDescription(
                    "All compatible loaded processing stations within this many meters of the local player are serviced on every AutoCrafting refill pass. There is no station-count limit and no work-budget throttle. 0 or a negative value means all loaded compatible stations are eligible regardless of distance. Changes apply live; no restart is required. Type any finite value directly; this setting is intentionally not slider-capped. Vanilla value: not applicable; vanilla does not auto-service processing stations. Mod default: 100 meters."));
            MakeCoreStationSchedulerUnlimited(core.Config, coreAssembly);

            _applied = true;
            UpdateLog.Info(
                "AutoCrafting config reorganized into radius, cadence, storage, and kiln groups. Numeric entries are direct-entry and are not soft-capped; the legacy station-count limiter is disabled internally.");
        }

        private static void MakeCoreStationSchedulerUnlimited(
            ConfigFile config,
            Assembly coreAssembly)
        {
            try
            {
                var field = ReflectionUtil.FindStaticField(
                    coreAssembly,
                    "AutoCraftingStationsPerTick");

                if (field == null)
                {
                    UpdateLog.Warn(
                        "AutoCraftingStationsPerTick field was not found; the core scheduler may already be unlimited.");
                    return;
                }

                // The "as" cast yields null if the field holds an entry of some other type, which
                // is then reported as not ready.
                var entry = field.GetValue(null) as ConfigEntry<int>;

                if (entry == null)
                {
                    UpdateLog.Warn(
                        "AutoCraftingStationsPerTick entry was not ready; the core scheduler may already be unlimited.");
                    return;
                }

                // Pinned to int.MaxValue in memory, then its definition is removed from the
                // ConfigFile. AutoCraftingPerformanceRuntime also re-pins this value on each
                // TryFeedStation call.
                entry.Value = int.MaxValue;
                RemoveDefinition(config, entry.Definition);

                UpdateLog.Info(
                    "AutoCrafting station-count limiter disabled: every eligible loaded station may be serviced each refill pass.");
            }
            catch (Exception exception)
            {
                UpdateLog.Warn(
                    "Could not disable the legacy AutoCrafting station-count limiter: " +
                    exception.Message);
            }
        }

        private static void RebindOne(
            ConfigFile config,
            Assembly coreAssembly,
            AutoCraftingConfigSpec spec,
            string fileText)
        {
            // Returns the first static field with this name in any type of the core assembly, or
            // null.
            var field = ReflectionUtil.FindStaticField(
                coreAssembly,
                spec.FieldName);

            if (field == null)
            {
                UpdateLog.Warn(
                    "AutoCrafting config field was not found: " +
                    spec.FieldName);
                return;
            }

            // The "as" cast gives null both for a null field value and for a value that isn't a
            // ConfigEntryBase.
            var oldEntry = field.GetValue(null) as ConfigEntryBase;

            if (oldEntry == null)
            {
                UpdateLog.Warn(
                    "AutoCrafting config entry was not ready: " +
                    spec.FieldName);
                return;
            }

            // Already migrated. Preserve the exact reference.
            if (oldEntry.Definition != null &&
                string.Equals(
                    oldEntry.Definition.Section,
                    Section,
                    StringComparison.Ordinal) &&
                string.Equals(
                    oldEntry.Definition.Key,
                    spec.NewKey,
                    StringComparison.Ordinal))
            {
                return;
            }

            // Captured from the old entry before binding. The current value may be carried over,
            // the default becomes the new entry's default, and the setting type selects the
            // generic Bind<T>.
            var currentValue = oldEntry.BoxedValue;
            var defaultValue = oldEntry.DefaultValue;
            var settingType = oldEntry.SettingType;
            var description = spec.Description;

            if (!string.IsNullOrEmpty(spec.VanillaText))
            {
                description = description + " " + spec.VanillaText;
            }

            // Example: a numeric entry whose default is 30f gets " Mod default: 30. Type any
            // finite value directly; ..." appended. FormatValue uses the invariant culture, so
            // decimals always use a dot.
            if (ReflectionUtil.IsNumericType(settingType))
            {
                description = description +
                    " Mod default: " +
                    ReflectionUtil.FormatValue(defaultValue) +
                    ". Type any finite value directly; this entry is intentionally not slider-capped.";
            }

            // Checks the startup snapshot for NewKey under Section, not for the old key.
            var existedInFile = ContainsConfigKey(
                fileText,
                Section,
                spec.NewKey);

            try
            {
                // Binds under the new section and key with the old default. If the key is already
                // in the file, BepInEx loads its stored value into the new entry.
                var replacement = BindUntyped(
                    config,
                    settingType,
                    Section,
                    spec.NewKey,
                    defaultValue,
                    description);

                // No matching Bind overload was found. The old entry and the static field are left
                // unchanged.
                if (replacement == null)
                {
                    UpdateLog.Warn(
                        "Could not bind reorganized AutoCrafting entry: " +
                        spec.NewKey);
                    return;
                }

                // Never let a generated default overwrite a value already
                // set in the file. A brand-new entry inherits the old
                // in-memory value.
                if (!existedInFile)
                {
                    // If assigning the boxed value throws, the error is swallowed and the new
                    // entry keeps the old default.
                    try
                    {
                        replacement.BoxedValue = currentValue;
                    }
                    catch
                    {
                    }
                }

                // The old definition is removed only after the new entry exists. The field is then
                // repointed so core code that reads it uses the new entry. If binding throws, the
                // catch below leaves both untouched.
                RemoveDefinition(config, oldEntry.Definition);
                field.SetValue(null, replacement);
            }
            catch (Exception exception)
            {
                UpdateLog.Warn(
                    "Could not reorganize AutoCrafting entry " +
                    spec.FieldName + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Calls ConfigFile.Bind&lt;T&gt;(string section, string key, T default, ConfigDescription)
        /// through reflection, with T known only at runtime. It takes the first public instance
        /// generic Bind with four parameters typed string, string, any, ConfigDescription, and
        /// returns null if there is none. An exception thrown inside Bind reaches the caller
        /// wrapped by Invoke.
        /// </summary>
        private static ConfigEntryBase BindUntyped(
            ConfigFile config,
            Type settingType,
            string section,
            string key,
            object defaultValue,
            string description)
        {
            const BindingFlags flags =
                BindingFlags.Instance | BindingFlags.Public;

            var methods = typeof(ConfigFile).GetMethods(flags);

            for (var i = 0; i < methods.Length; i++)
            {
                var method = methods[i];

                if (!string.Equals(
                    method.Name,
                    "Bind",
                    StringComparison.Ordinal))
                {
                    continue;
                }

                if (!method.IsGenericMethodDefinition)
                {
                    continue;
                }

                var parameters = method.GetParameters();

                if (parameters.Length != 4)
                {
                    continue;
                }

                if (parameters[0].ParameterType != typeof(string) ||
                    parameters[1].ParameterType != typeof(string) ||
                    parameters[3].ParameterType != typeof(ConfigDescription))
                {
                    continue;
                }

                // Closes the generic method over the old entry's setting type, so defaultValue
                // must be of that type for Invoke to accept it.
                var generic = method.MakeGenericMethod(settingType);
                return generic.Invoke(
                    config,
                    new object[]
                    {
                        section,
                        key,
                        defaultValue,
                        new ConfigDescription(description)
                    }) as ConfigEntryBase;
            }

            return null;
        }

        /// <summary>
        /// Looks up a Remove(ConfigDefinition) method on the config object's runtime type. If none
        /// exists, or the call throws, nothing happens and no error is reported.
        /// </summary>
        private static void RemoveDefinition(
            ConfigFile config,
            ConfigDefinition definition)
        {
            if (config == null || definition == null)
            {
                return;
            }

            try
            {
                var removeMethod = AccessTools.Method(
                    config.GetType(),
                    "Remove",
                    new Type[] { typeof(ConfigDefinition) });

                if (removeMethod != null)
                {
                    removeMethod.Invoke(config, new object[] { definition });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Plain text scan. The first "[section]" header is found ignoring case, and the section
        /// body runs to the next "\n[" or to the end of the text. The key must appear as "key ="
        /// anywhere in that body, ignoring case. Example: in "[19 - AutoCrafting]\n01 - Enabled =
        /// true\n[X]" the body stops before "[X]" and contains "01 - Enabled =", so the result is
        /// true. CRLF files still match, because "\r" sits before the "\n".
        /// </summary>
        private static bool ContainsConfigKey(
            string text,
            string section,
            string key)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var sectionHeader = "[" + section + "]";
            var start = text.IndexOf(
                sectionHeader,
                StringComparison.OrdinalIgnoreCase);

            if (start < 0)
            {
                return false;
            }

            var next = text.IndexOf(
                "\n[",
                start + sectionHeader.Length,
                StringComparison.Ordinal);

            var end = next >= 0 ? next : text.Length;
            // The body includes the header itself. Header text cannot produce a false match
            // because it never contains " =".
            var body = text.Substring(start, end - start);

            return body.IndexOf(
                key + " =",
                StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
