/*
 * Binds the mod's settings, runs several feature systems every frame, and patches Valheim so that
 * building, crafting, item counts, requirement text and smelter or fire fuelling can draw on
 * NearbyStorage. Settings live in public static ConfigEntry fields filled in Awake, and patches
 * check them through On or IsBossPowerAvailable. The build, craft and requirement-UI patches raise
 * a depth counter on NearbyStorage in a prefix and lower it again in a finalizer or postfix. Two
 * further patches skip rain wear on wet building pieces and take finished food off cooking
 * stations, the second through reflection it looks up lazily.
 */
#pragma warning disable CS0618
#pragma warning disable CS0168
#pragma warning disable CS0414

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HeimToolz
{
    /// <summary>
    /// The core plug-in: owns the one config file and drives, from Update, the features that no
    /// patch starts. Its patch classes are installed by RuntimeHost, not here.
    /// </summary>
    [BepInPlugin("HeimToolz.Valheim", "HeimToolz", "1.0.10")]
    public class HeimToolzPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set as the first step of Awake; On returns false while it is null, so any patch gated by
        /// On does nothing until the plugin has loaded.
        /// </summary>
        public static HeimToolzPlugin Instance;
        // Static and not readonly: other parts find these by name and replace them.
        public static ConfigEntry<bool> MasterEnabled;
        public static ConfigEntry<bool> CarryWeightEnabled;
        public static ConfigEntry<float> CarryWeightMultiplier;
        public static ConfigEntry<bool> RegenerationEnabled;
        public static ConfigEntry<float> StaminaCostMultiplier;
        public static ConfigEntry<float> StaminaRegenMultiplier;
        public static ConfigEntry<float> StaminaRegenDelayMultiplier;
        public static ConfigEntry<float> EitrRegenRate;
        public static ConfigEntry<float> HealthRegenDelayMultiplier;
        public static ConfigEntry<float> HealthRegenMultiplier;
        public static ConfigEntry<bool> AutoConsumeExtraSlotsFood;
        public static ConfigEntry<bool> WaterEquipmentEnabled;
        public static ConfigEntry<bool> FastToolsEnabled;
        public static ConfigEntry<float> BuildStaminaMultiplier;
        /// <summary>
        /// Seconds between placements; it sits beside the other Fast Tools entries and only this
        /// section's switch groups them.
        /// </summary>
        public static ConfigEntry<float> PlaceDelay;
        public static ConfigEntry<float> RemoveDelay;
        public static ConfigEntry<bool> SkipIntroEnabled;
        public static ConfigEntry<bool> FermenterEnabled;
        public static ConfigEntry<float> FermenterMinutes;
        public static ConfigEntry<bool> FermenterShowProgress;
        public static ConfigEntry<bool> FermenterNoCover;
        public static ConfigEntry<bool> BuildSpaceEnabled;
        public static ConfigEntry<float> BuildRadiusMultiplier;
        public static ConfigEntry<bool> NoRainDamageEnabled;
        public static ConfigEntry<bool> BeehiveEnabled;
        public static ConfigEntry<float> HoneyProductionSeconds;
        /// <summary>
        /// Integer cap on stored honey, unlike the float entries around it.
        /// </summary>
        public static ConfigEntry<int> MaximumHoney;
        public static ConfigEntry<bool> FasterBoatsEnabled;
        public static ConfigEntry<float> BoatWindMultiplier;
        public static ConfigEntry<float> BoatRudderMultiplier;
        public static ConfigEntry<bool> QuickCartEnabled;
        public static ConfigEntry<bool> QuickCartOutOfPlace;
        public static ConfigEntry<float> QuickCartDistance;
        public static ConfigEntry<bool> PathfinderEnabled;
        public static ConfigEntry<bool> PathfinderDisableInDungeons;
        public static ConfigEntry<bool> BossPowersEnabled;
        public static ConfigEntry<bool> BossPowersRequireDefeat;
        public static ConfigEntry<bool> BossEikthyrEnabled;
        public static ConfigEntry<bool> BossElderEnabled;
        public static ConfigEntry<bool> BossBonemassEnabled;
        public static ConfigEntry<bool> BossModerEnabled;
        public static ConfigEntry<bool> BossYagluthEnabled;
        public static ConfigEntry<bool> BossQueenEnabled;
        public static ConfigEntry<bool> BossFaderEnabled;
        public static ConfigEntry<float> EikthyrRunStaminaReduction;
        public static ConfigEntry<float> EikthyrJumpStaminaReduction;
        public static ConfigEntry<float> EikthyrSwimStaminaReduction;
        public static ConfigEntry<float> ElderHealthRegen;
        public static ConfigEntry<float> ElderChopDamage;
        public static ConfigEntry<float> ElderPickaxeDamage;
        public static ConfigEntry<float> BonemassBlockStaminaReduction;
        public static ConfigEntry<float> BonemassStaminaReturn;
        public static ConfigEntry<float> BonemassBluntResistance;
        public static ConfigEntry<float> BonemassSlashResistance;
        public static ConfigEntry<float> BonemassPierceResistance;
        public static ConfigEntry<float> ModerCarryWeight;
        public static ConfigEntry<float> ModerMovementSpeed;
        public static ConfigEntry<bool> ModerTailwind;
        public static ConfigEntry<float> ModerFrostResistance;
        public static ConfigEntry<float> YagluthFarmingSkill;
        public static ConfigEntry<float> YagluthDamage;
        public static ConfigEntry<float> YagluthLightningResistance;
        public static ConfigEntry<float> QueenEitrRegen;
        public static ConfigEntry<float> QueenSneakStaminaReduction;
        public static ConfigEntry<float> QueenPoisonResistance;
        public static ConfigEntry<float> FaderAdrenalineGain;
        public static ConfigEntry<float> FaderStaggerReduction;
        public static ConfigEntry<float> FaderFireResistance;
        public static ConfigEntry<bool> HuntingGroundsEnabled;
        public static ConfigEntry<float> HuntingSpawnInterval;
        public static ConfigEntry<float> HuntingPlayerRange;
        public static ConfigEntry<float> HuntingSpawnRadius;
        public static ConfigEntry<int> HuntingDeerCap;
        public static ConfigEntry<int> HuntingBoarCap;
        public static ConfigEntry<int> HuntingNeckCap;
        public static ConfigEntry<int> HuntingOtherCap;
        public static ConfigEntry<bool> DigDeeperEnabled;
        public static ConfigEntry<float> DigDepth;
        public static ConfigEntry<float> RaiseHeight;
        public static ConfigEntry<bool> NearbyStorageEnabled;
        public static ConfigEntry<bool> BuildFromChestsEnabled;
        public static ConfigEntry<bool> CraftFromChestsEnabled;
        public static ConfigEntry<bool> ShowHaveNeedCounts;
        public static ConfigEntry<bool> UseItemsFromChestsEnabled;
        public static ConfigEntry<bool> AutoSortEnabled;
        /// <summary>
        /// Read every frame in Update through KeyboardShortcut.IsDown, so changing the binding in
        /// the config takes effect without a restart.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> AutoSortHotkey;
        public static ConfigEntry<float> StorageRadius;
        public static ConfigEntry<bool> AutoCraftingEnabled;
        public static ConfigEntry<bool> AutoCraftingAutoRefillLights;
        public static ConfigEntry<float> AutoCraftingRange;
        public static ConfigEntry<float> AutoCraftingInterval;
        public static ConfigEntry<int> AutoCraftingStationsPerTick;
        public static ConfigEntry<float> AutoCraftingContainerCacheSeconds;
        public static ConfigEntry<bool> AutoCraftingLeaveOneInput;
        public static ConfigEntry<bool> AutoCraftingDepositOutputs;
        public static ConfigEntry<bool> AutoCraftingAutoPopCookingStations;
        public static ConfigEntry<bool> AutoCraftingBetterBlastFurnaces;
        public static ConfigEntry<float> AutoCraftingBlastFurnaceSeconds;
        public static ConfigEntry<bool> AutoCraftingWoodChests;
        public static ConfigEntry<bool> AutoCraftingReinforcedChests;
        public static ConfigEntry<bool> AutoCraftingBlackMetalChests;
        public static ConfigEntry<bool> AutoCraftingPersonalChests;
        public static ConfigEntry<bool> AutoCraftingCartContainers;
        public static ConfigEntry<bool> AutoCraftingShipContainers;
        public static ConfigEntry<bool> AutoCraftingOtherContainers;
        /// <summary>
        /// Integer entry; the description gives 0 a meaning of its own, so a threshold check must
        /// not treat 0 as "stop at once".
        /// </summary>
        public static ConfigEntry<int> AutoCraftingKilnCharcoalTarget;
        /// <summary>
        /// KilnWoodTypes is used as a flags set: the default below ORs four members together, and
        /// any subset can be stored.
        /// </summary>
        public static ConfigEntry<KilnWoodTypes> AutoCraftingKilnWoodTypes;

        /// <summary>
        /// Binds every entry with Config.Bind(section, key, default, description); BepInEx returns
        /// the value already in the config file when the key exists there, and otherwise writes the
        /// default. The section and key strings are the identity of each setting in the file, so
        /// renaming either one loses what users have saved.
        /// </summary>
        private void Awake()
        {
            // Assigned before any entry is bound, so during Awake a non-null Instance does not yet
            // mean MasterEnabled is set; On would throw if something called it before the next
            // line ran.
            Instance = this;
            MasterEnabled = Config.Bind("00 - General", "Enabled", true, "Master switch for every HeimToolz feature.");
            CarryWeightEnabled = Config.Bind("01 - Carry Weight", "Enabled", true, "Multiply the maximum carry weight.");
            CarryWeightMultiplier = Config.Bind("01 - Carry Weight", "Multiplier", 1.5f, "Maximum carry weight multiplier.");
            RegenerationEnabled = Config.Bind("02 - Regeneration", "Enabled", true, "Stamina, eitr and health regeneration tweaks.");
            StaminaCostMultiplier = Config.Bind("02 - Regeneration", "Stamina Cost Multiplier", 0.5f, "Every stamina cost is multiplied by this; 0.5 halves it.");
            StaminaRegenMultiplier = Config.Bind("02 - Regeneration", "Stamina Regen Multiplier", 2f, "Stamina regained per update is multiplied by this.");
            StaminaRegenDelayMultiplier = Config.Bind("02 - Regeneration", "Stamina Regen Delay Multiplier", 0.5f, "The delay before stamina regenerates is multiplied by this.");
            EitrRegenRate = Config.Bind("02 - Regeneration", "Eitr Regen Rate", 10f, "Eitr regeneration rate.");
            // The lower limit the description gives is not applied here; only the default and the
            // text are set.
            HealthRegenDelayMultiplier = Config.Bind("02 - Regeneration", "Health Regen Delay Multiplier", 0.5f, "The time between food heals is multiplied by this (at least 0.1).");
            HealthRegenMultiplier = Config.Bind("02 - Regeneration", "Health Regen Multiplier", 2f, "Every heal the player gets is multiplied by this.");
            AutoConsumeExtraSlotsFood = Config.Bind("02 - Regeneration", "Auto Eat ExtraSlots Food", true, "Eat food from the ExtraSlots food slots when a food runs low.");
            WaterEquipmentEnabled = Config.Bind("03 - Water Equipment", "Enabled", true, "Keep and equip gear while swimming.");
            FastToolsEnabled = Config.Bind("04 - Fast Tools", "Enabled", true, "Faster building and removing.");
            BuildStaminaMultiplier = Config.Bind("04 - Fast Tools", "Build Stamina Multiplier", 0.5f, "Build stamina cost multiplier.");
            PlaceDelay = Config.Bind("04 - Fast Tools", "Place Delay", 0.1f, "Seconds between placements.");
            RemoveDelay = Config.Bind("04 - Fast Tools", "Remove Delay", 0.1f, "Seconds between removals.");
            SkipIntroEnabled = Config.Bind("05 - Skip Intro", "Enabled", true, "Skip the intro cinematic.");
            FermenterEnabled = Config.Bind("06 - Fermenter", "Enabled", true, "Fermenter tweaks.");
            FermenterMinutes = Config.Bind("06 - Fermenter", "Minutes", 3f, "Fermenting time in minutes.");
            FermenterShowProgress = Config.Bind("06 - Fermenter", "Show Progress", true, "Show fermenting progress in the hover text.");
            FermenterNoCover = Config.Bind("06 - Fermenter", "No Cover Needed", true, "Ferment without a roof.");
            BuildSpaceEnabled = Config.Bind("07 - Build Space", "Enabled", true, "Larger workbench build radius.");
            BuildRadiusMultiplier = Config.Bind("07 - Build Space", "Radius Multiplier", 1.5f, "Workbench build radius multiplier.");
            NoRainDamageEnabled = Config.Bind("08 - No Rain Damage", "Enabled", true, "Building pieces take no rain damage.");
            BeehiveEnabled = Config.Bind("09 - Beehive", "Enabled", true, "Beehive production settings.");
            HoneyProductionSeconds = Config.Bind("09 - Beehive", "Honey Production Seconds", 1200f, "Seconds per honey.");
            MaximumHoney = Config.Bind("09 - Beehive", "Maximum Honey", 4, "Honey a hive holds.");
            FasterBoatsEnabled = Config.Bind("10 - Vehicles", "Faster Boats", true, "Stronger sail and rudder.");
            BoatWindMultiplier = Config.Bind("10 - Vehicles", "Boat Wind Multiplier", 2f, "Sail force multiplier.");
            BoatRudderMultiplier = Config.Bind("10 - Vehicles", "Boat Rudder Multiplier", 2f, "Backward force multiplier.");
            QuickCartEnabled = Config.Bind("10 - Vehicles", "Quick Cart", true, "Attach to carts from farther away.");
            QuickCartOutOfPlace = Config.Bind("10 - Vehicles", "Quick Cart Out Of Place", true, "Attach without standing at the cart's handles.");
            QuickCartDistance = Config.Bind("10 - Vehicles", "Quick Cart Distance", 3f, "Attach distance in meters.");
            PathfinderEnabled = Config.Bind("11 - Pathfinder", "Enabled", true, "Larger map exploration radius.");
            PathfinderDisableInDungeons = Config.Bind("11 - Pathfinder", "Disable In Dungeons", true, "No exploration inside dungeons.");
            BossPowersEnabled = Config.Bind("12 - Boss Powers", "Enabled", true, "Permanent boss powers.");
            BossPowersRequireDefeat = Config.Bind("12 - Boss Powers", "Require Defeat", true, "A power needs its boss defeated in this world.");
            BossEikthyrEnabled = Config.Bind("12 - Boss Powers", "Eikthyr", true, "Eikthyr's power.");
            BossElderEnabled = Config.Bind("12 - Boss Powers", "Elder", true, "The Elder's power.");
            BossBonemassEnabled = Config.Bind("12 - Boss Powers", "Bonemass", true, "Bonemass's power.");
            BossModerEnabled = Config.Bind("12 - Boss Powers", "Moder", true, "Moder's power.");
            BossYagluthEnabled = Config.Bind("12 - Boss Powers", "Yagluth", true, "Yagluth's power.");
            BossQueenEnabled = Config.Bind("12 - Boss Powers", "Queen", true, "The Queen's power.");
            BossFaderEnabled = Config.Bind("12 - Boss Powers", "Fader", true, "Fader's power.");
            EikthyrRunStaminaReduction = Config.Bind("12 - Boss Powers", "Eikthyr Run Stamina Reduction", 60f, "Percent.");
            EikthyrJumpStaminaReduction = Config.Bind("12 - Boss Powers", "Eikthyr Jump Stamina Reduction", 60f, "Percent.");
            EikthyrSwimStaminaReduction = Config.Bind("12 - Boss Powers", "Eikthyr Swim Stamina Reduction", 60f, "Percent.");
            ElderHealthRegen = Config.Bind("12 - Boss Powers", "Elder Health Regen", 30f, "Percent.");
            ElderChopDamage = Config.Bind("12 - Boss Powers", "Elder Chop Damage", 50f, "Percent added to chop damage.");
            ElderPickaxeDamage = Config.Bind("12 - Boss Powers", "Elder Pickaxe Damage", 50f, "Percent added to pickaxe damage.");
            BonemassBlockStaminaReduction = Config.Bind("12 - Boss Powers", "Bonemass Block Stamina Reduction", 100f, "Percent.");
            BonemassStaminaReturn = Config.Bind("12 - Boss Powers", "Bonemass Stamina Return", 5f, "Stamina back on each block.");
            BonemassBluntResistance = Config.Bind("12 - Boss Powers", "Bonemass Blunt Resistance", 25f, "Percent.");
            BonemassSlashResistance = Config.Bind("12 - Boss Powers", "Bonemass Slash Resistance", 25f, "Percent.");
            BonemassPierceResistance = Config.Bind("12 - Boss Powers", "Bonemass Pierce Resistance", 25f, "Percent.");
            ModerCarryWeight = Config.Bind("12 - Boss Powers", "Moder Carry Weight", 300f, "Added carry weight.");
            ModerMovementSpeed = Config.Bind("12 - Boss Powers", "Moder Movement Speed", 10f, "Percent.");
            ModerTailwind = Config.Bind("12 - Boss Powers", "Moder Tailwind", true, "Wind always from behind while aboard.");
            ModerFrostResistance = Config.Bind("12 - Boss Powers", "Moder Frost Resistance", 50f, "Percent.");
            YagluthFarmingSkill = Config.Bind("12 - Boss Powers", "Yagluth Farming Skill", 25f, "Added Farming levels.");
            YagluthDamage = Config.Bind("12 - Boss Powers", "Yagluth Damage", 10f, "Percent added to the player's damage.");
            YagluthLightningResistance = Config.Bind("12 - Boss Powers", "Yagluth Lightning Resistance", 50f, "Percent.");
            QueenEitrRegen = Config.Bind("12 - Boss Powers", "Queen Eitr Regen", 100f, "Percent.");
            QueenSneakStaminaReduction = Config.Bind("12 - Boss Powers", "Queen Sneak Stamina Reduction", 100f, "Percent.");
            QueenPoisonResistance = Config.Bind("12 - Boss Powers", "Queen Poison Resistance", 50f, "Percent.");
            FaderAdrenalineGain = Config.Bind("12 - Boss Powers", "Fader Adrenaline Gain", 100f, "Percent.");
            FaderStaggerReduction = Config.Bind("12 - Boss Powers", "Fader Stagger Reduction", 50f, "Percent.");
            FaderFireResistance = Config.Bind("12 - Boss Powers", "Fader Fire Resistance", 50f, "Percent.");
            HuntingGroundsEnabled = Config.Bind("13 - Hunting Grounds", "Enabled", true, "Buildable animal spawners.");
            // As with the other "(at least …)" descriptions, this binding sets no lower bound; the
            // value is stored as the user entered it.
            HuntingSpawnInterval = Config.Bind("13 - Hunting Grounds", "Spawn Interval", 60f, "Seconds between spawns (at least 5).");
            HuntingPlayerRange = Config.Bind("13 - Hunting Grounds", "Player Range", 60f, "Markers spawn while the player is this close.");
            HuntingSpawnRadius = Config.Bind("13 - Hunting Grounds", "Spawn Radius", 20f, "Animals appear within this many meters.");
            HuntingDeerCap = Config.Bind("13 - Hunting Grounds", "Deer Cap", 3, "Deer kept around a marker.");
            HuntingBoarCap = Config.Bind("13 - Hunting Grounds", "Boar Cap", 3, "Boars kept around a marker.");
            HuntingNeckCap = Config.Bind("13 - Hunting Grounds", "Neck Cap", 3, "Necks kept around a marker.");
            HuntingOtherCap = Config.Bind("13 - Hunting Grounds", "Other Cap", 2, "Other animals kept around a marker.");
            DigDeeperEnabled = Config.Bind("14 - Dig Deeper", "Enabled", true, "Terrain tools and deeper digging.");
            DigDepth = Config.Bind("14 - Dig Deeper", "Dig Depth", 8f, "Meters below the original ground.");
            RaiseHeight = Config.Bind("14 - Dig Deeper", "Raise Height", 8f, "Meters above the original ground.");
            NearbyStorageEnabled = Config.Bind("17 - Nearby Storage", "Enabled", true, "Use nearby chests.");
            BuildFromChestsEnabled = Config.Bind("17 - Nearby Storage", "Build From Chests", true, "Building uses nearby chests.");
            CraftFromChestsEnabled = Config.Bind("17 - Nearby Storage", "Craft From Chests", true, "Crafting uses nearby chests.");
            ShowHaveNeedCounts = Config.Bind("17 - Nearby Storage", "Show Have/Need Counts", true, "Requirement text counts nearby chests.");
            UseItemsFromChestsEnabled = Config.Bind("17 - Nearby Storage", "Use Items From Chests", true, "Smelters and fires take fuel from nearby chests.");
            AutoSortEnabled = Config.Bind("17 - Nearby Storage", "Auto Sort", true, "Move backpack items into chests that already hold them.");
            // The default shortcut is F6 with no modifiers; BepInEx stores it in the file as text
            // and parses it back when loading.
            AutoSortHotkey = Config.Bind("17 - Nearby Storage", "Auto Sort Hotkey", new KeyboardShortcut(KeyCode.F6), "Key that runs Auto Sort.");
            StorageRadius = Config.Bind("17 - Nearby Storage", "Storage Radius", 20f, "Meters.");
            AutoCraftingEnabled = Config.Bind("18 - AutoCrafting", "Enabled", true, "Feed stations from nearby chests.");
            AutoCraftingAutoRefillLights = Config.Bind("18 - AutoCrafting", "Auto Refill Lights", true, "Refuel fires, torches and lamps.");
            AutoCraftingRange = Config.Bind("18 - AutoCrafting", "Range", 20f, "Container range in meters.");
            AutoCraftingInterval = Config.Bind("18 - AutoCrafting", "Interval", 2f, "Seconds between refill passes.");
            AutoCraftingStationsPerTick = Config.Bind("18 - AutoCrafting", "Stations Per Tick", 20, "Stations serviced per pass.");
            AutoCraftingContainerCacheSeconds = Config.Bind("18 - AutoCrafting", "Container Cache Seconds", 5f, "Seconds a station keeps its chest list.");
            AutoCraftingLeaveOneInput = Config.Bind("18 - AutoCrafting", "Leave One Input", true, "Keep one of each input in the chest.");
            AutoCraftingDepositOutputs = Config.Bind("18 - AutoCrafting", "Deposit Outputs", true, "Put outputs into chests that already hold them.");
            AutoCraftingAutoPopCookingStations = Config.Bind("18 - AutoCrafting", "Auto Pop Cooking Stations", true, "Take done food off cooking stations.");
            AutoCraftingBetterBlastFurnaces = Config.Bind("18 - AutoCrafting", "Better Blast Furnaces", true, "Blast furnaces smelt every ore.");
            AutoCraftingBlastFurnaceSeconds = Config.Bind("18 - AutoCrafting", "Blast Furnace Seconds", 2.5f, "Seconds per product (at least 0.1).");
            AutoCraftingWoodChests = Config.Bind("18 - AutoCrafting", "Wood Chests", true, "Use wood chests.");
            AutoCraftingReinforcedChests = Config.Bind("18 - AutoCrafting", "Reinforced Chests", true, "Use reinforced chests.");
            AutoCraftingBlackMetalChests = Config.Bind("18 - AutoCrafting", "Black Metal Chests", true, "Use black metal chests.");
            AutoCraftingPersonalChests = Config.Bind("18 - AutoCrafting", "Personal Chests", true, "Use personal chests.");
            AutoCraftingCartContainers = Config.Bind("18 - AutoCrafting", "Cart Storage", true, "Use carts.");
            AutoCraftingShipContainers = Config.Bind("18 - AutoCrafting", "Ship Storage", true, "Use ships.");
            AutoCraftingOtherContainers = Config.Bind("18 - AutoCrafting", "Other Containers", true, "Use other or modded containers.");
            AutoCraftingKilnCharcoalTarget = Config.Bind("18 - AutoCrafting", "Kiln Charcoal Target", 0, "Stop feeding kilns at this much charcoal nearby; 0 never stops.");
            // The default allows all four wood types; a user can remove any of them to keep that
            // wood out of kilns.
            AutoCraftingKilnWoodTypes = Config.Bind("18 - AutoCrafting", "Kiln Wood Types", KilnWoodTypes.Wood | KilnWoodTypes.CoreWood | KilnWoodTypes.FineWood | KilnWoodTypes.YggdrasilWood, "Woods kilns may burn.");
        }

        /// <summary>
        /// Runs each frame with no config check of its own, so the called systems get control even
        /// when MasterEnabled is off. Registration comes before the hunting tick and the
        /// world-object refresh comes before the auto-crafting tick, so each tick sees the state
        /// prepared in the same frame.
        /// </summary>
        private void Update()
        {
            HuntingGrounds.EnsureRegistered();
            HuntingGrounds.Tick();
            AutoCrafting.RefreshExistingWorldObjects();
            AutoCrafting.Tick();
            // Player.m_localPlayer is null in the main menu and while loading, and it is passed on
            // as it is.
            RegenerationFoodSlots.TryAutoConsume(Player.m_localPlayer);
            // IsDown is true only on the frame the main key goes down with every modifier held, so
            // holding F6 runs AutoSort once, not every frame.
            if (AutoSortHotkey.Value.IsDown()) NearbyStorage.AutoSort(Player.m_localPlayer);
        }

        /// <summary>
        /// All three conditions must hold: the plugin has loaded, the master switch is on and the
        /// feature's own entry is on. For example, Master on with the feature off returns false,
        /// and any feature returns false before Awake has run.
        /// </summary>
        public static bool On(ConfigEntry<bool> feature)
        {
            return Instance != null && MasterEnabled.Value && feature.Value;
        }

        /// <summary>
        /// Three gates in order: the Boss Powers section plus this boss's own switch, then whether
        /// defeat is required at all, then the world's global key. With Require Defeat on and the
        /// key unset, or with no ZoneSystem yet (such as in the main menu), the result is false.
        /// </summary>
        public static bool IsBossPowerAvailable(ConfigEntry<bool> bossEnabled, string globalKey)
        {
            if (!On(BossPowersEnabled) || !bossEnabled.Value) return false;
            if (!BossPowersRequireDefeat.Value) return true;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(globalKey);
        }

        /// <summary>
        /// Only the local player qualifies, so calling this for another character's Player always
        /// gives false, whatever the boss state.
        /// </summary>
        public static bool ModerMovementBonusActive(Player player)
        {
            return player != null && player == Player.m_localPlayer && IsBossPowerAvailable(BossModerEnabled, "defeated_dragon");
        }

        /// <summary>
        /// Returns 100 scaled by the Pathfinder multiplier taken from RuntimeHost, with negatives
        /// clamped to zero. A multiplier of 1.5 gives 150, -2 gives 0, and a null entry gives the
        /// base 100.
        /// </summary>
        public static float ComputeExploreRadius(Player player)
        {
            // This entry belongs to RuntimeHost, not to the fields bound in Awake, and it can be
            // null when that host has not set it; the null check below covers that.
            ConfigEntry<float> multiplier = HeimToolzUnified.RuntimeHost.SimplePathfinderMultiplier;
            return 100f * (multiplier != null ? Mathf.Max(0f, multiplier.Value) : 1f);
        }
    }

    /// <summary>
    /// The two helpers BossFarmingSkillPatch calls.
    /// </summary>
    internal static class BossPowerRuntime
    {
        /// <summary>
        /// Compares by reference with the local player's Skills object, so a Skills instance that
        /// belongs to another character, or any call made while there is no local player, gives
        /// false.
        /// </summary>
        internal static bool IsLocalSkills(Skills skills)
        {
            return skills != null && Player.m_localPlayer != null && Player.m_localPlayer.GetSkills() == skills;
        }

        /// <summary>
        /// Searches an argument array of unknown shape for a boxed SkillType equal to Farming. For
        /// example, [Farming, 1f] gives true, a null array gives false, and a boxed int with the
        /// same numeric value gives false, because the type test needs an actual SkillType.
        /// </summary>
        internal static bool ArgIsFarming(object[] args)
        {
            if (args == null) return false;
            foreach (object arg in args)
                if (arg is Skills.SkillType && (Skills.SkillType)arg == Skills.SkillType.Farming) return true;
            return false;
        }
    }

    /// <summary>
    /// Marks the time spent inside any TryPlacePiece overload that takes a Piece first, by raising
    /// NearbyStorage.BuildActionDepth on entry and lowering it when the call ends.
    /// </summary>
    [HarmonyPatch]
    internal static class NearbyStorageBuildActionContextPatch
    {
        /// <summary>
        /// The counter is a shared static, so a placement that leads to another patched placement
        /// leaves it at 2 until the inner call finishes.
        /// </summary>
        private static void Prefix()
        {
            NearbyStorage.BuildActionDepth++;
        }

        /// <summary>
        /// Harmony runs a finalizer after the original, whether it returned or threw. Returning
        /// __exception unchanged lets a thrown exception carry on as before, and the Mathf.Max
        /// clamp keeps the counter at zero or above.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.BuildActionDepth = Mathf.Max(0, NearbyStorage.BuildActionDepth - 1);
            return __exception;
        }

        /// <summary>
        /// Takes every public or non-public instance method named TryPlacePiece whose first
        /// parameter is a Piece, so each matching overload gets the same prefix and finalizer;
        /// overloads that take something else first are left alone.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // The name test comes first so that parameter lists are only read for candidate
                // methods.
                if (method.Name != "TryPlacePiece") continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length > 0 && parameters[0].ParameterType == typeof(Piece))
                    yield return method;
            }
        }
    }

    /// <summary>
    /// Surrounds every DoCrafting overload on InventoryGui with NearbyStorage.CraftActionDepth, and
    /// calls PullMissingCraftRequirementsToPlayer before the original body runs.
    /// </summary>
    [HarmonyPatch]
    internal static class NearbyStorageCraftActionContextPatch
    {
        /// <summary>
        /// The depth is raised before the pull, so code that runs during
        /// PullMissingCraftRequirementsToPlayer already sees a craft action in progress.
        /// </summary>
        private static void Prefix(InventoryGui __instance)
        {
            NearbyStorage.CraftActionDepth++;
            NearbyStorage.PullMissingCraftRequirementsToPlayer(__instance);
        }

        /// <summary>
        /// Lowers the craft depth with the same clamp and exception pass-through as the build
        /// finalizer, so a DoCrafting that throws does not leave the counter raised.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.CraftActionDepth = Mathf.Max(0, NearbyStorage.CraftActionDepth - 1);
            return __exception;
        }

        /// <summary>
        /// Matches by name alone, so every DoCrafting overload is patched; the prefix only needs
        /// the InventoryGui instance, which every instance overload supplies.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(InventoryGui).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name == "DoCrafting")
                    yield return method;
            }
        }
    }

    /// <summary>
    /// Targets only the CountItems overload that takes (string, int, bool); other overloads keep
    /// their original counts.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class NearbyStorageCountItemsPatch
    {
        // Raises the count only for the local player's own inventory, and only while
        // NearbyStorage.ShouldAddNearbyCounts is true.
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (!NearbyStorage.ShouldAddNearbyCounts) return;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || __instance != localPlayer.GetInventory()) return;

            // The amount added is worked out from CountRaw and CountAvailable, not from __result,
            // and then added to whatever __result already holds.
            int raw = NearbyStorage.CountRaw(__instance, name, quality, matchWorldLevel);
            int combined = NearbyStorage.CountAvailable(localPlayer, name, quality, matchWorldLevel);
            // Adds only the surplus of the combined count over the raw one. With raw 3 and
            // combined 10 the result rises by 7; when combined is below raw, nothing is
            // subtracted.
            __result += Mathf.Max(0, combined - raw);
        }
    }

    /// <summary>
    /// Targets the (string, bool) HaveItem overload only.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
    internal static class NearbyStorageHaveItemPatch
    {
        // Only turns a false result into true; a true result from the inventory itself is never
        // changed.
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            if (__result || !NearbyStorage.ShouldAddNearbyCounts) return;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || __instance != localPlayer.GetInventory()) return;
            // AnyNearbyHas gets only the player and the name, so matchWorldLevel has no effect on
            // the nearby lookup.
            __result = NearbyStorage.AnyNearbyHas(localPlayer, name);
        }
    }

    /// <summary>
    /// While NearbyStorage.ShouldConsumeNearby is true, replaces every ConsumeResources overload
    /// with NearbyStorage.Consume, which receives arguments read from the boxed argument array.
    /// </summary>
    [HarmonyPatch]
    internal static class NearbyStorageConsumeResourcesPatch
    {
        /// <summary>
        /// __args holds the call's arguments in declared order, boxed, which lets one prefix serve
        /// overloads with different parameter lists.
        /// </summary>
        private static bool Prefix(Player __instance, object[] __args)
        {
            if (!NearbyStorage.ShouldConsumeNearby) return true;
            // Only the first argument must be a Piece.Requirement[]; the trailing
            // numbers are optional and converted defensively.
            if (__args == null || __args.Length < 2) return true;
            // The as cast gives null when the first argument has some other type, and in that case
            // the original method runs.
            Piece.Requirement[] requirements = __args[0] as Piece.Requirement[];
            if (requirements == null) return true;

            // Defaults apply when an argument is absent or fails conversion: quality level 1, item
            // quality -1, multiplier 1.
            int qualityLevel = 1;
            // Default item quality when the call has no third argument.
            int itemQuality = -1;
            int multiplier = 1;
            // Convert.ToInt32 turns a null argument into 0 rather than keeping the default; an
            // argument it cannot convert throws, and the empty catch keeps the default.
            try { qualityLevel = Convert.ToInt32(__args[1]); } catch { }
            // Each optional argument is read only when the array is long enough. A call with
            // (requirements, 2) therefore gives quality 2, item quality -1 and multiplier 1.
            if (__args.Length > 2) { try { itemQuality = Convert.ToInt32(__args[2]); } catch { } }
            if (__args.Length > 3) { try { multiplier = Convert.ToInt32(__args[3]); } catch { } }

            // All removal of resources for this call happens in Consume, with the values read
            // above.
            NearbyStorage.Consume(__instance, requirements, qualityLevel, itemQuality, multiplier);
            // Returning false stops the original ConsumeResources from running, so the items are
            // not taken a second time from the player's inventory.
            return false;
        }

        /// <summary>
        /// Selects overloads by name only; the prefix copes with differing signatures through
        /// __args and its length checks.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name == "ConsumeResources")
                    yield return method;
            }
        }
    }

    /// <summary>
    /// Rewrites the have/need text of each requirement row that InventoryGui.SetupRequirement
    /// draws, so the count includes nearby storage.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class NearbyStorageRequirementUiPatch
    {
        /// <summary>
        /// Raises RequirementUiDepth before the original SetupRequirement runs, so the counts it
        /// asks for are made while the counter is up.
        /// </summary>
        private static void Prefix()
        {
            NearbyStorage.RequirementUiDepth++;
        }

        /// <summary>
        /// Parameter names must match those of the original method, because Harmony binds postfix
        /// arguments by name.
        /// </summary>
        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
        {
            try
            {
                // Does nothing while nearby storage is off, while the count display is off, or
                // when the requirement, its item or the player is missing.
                if (!NearbyStorage.Active || !HeimToolzPlugin.ShowHaveNeedCounts.Value || req == null || req.m_resItem == null || player == null) return;
                // Crafting rows follow the Craft From Chests switch, and building rows follow the
                // Build From Chests switch on the next line.
                if (craft && !HeimToolzPlugin.CraftFromChestsEnabled.Value) return;
                if (!craft && !HeimToolzPlugin.BuildFromChestsEnabled.Value) return;
                // Need = per-quality amount × craft multiplier, with the multiplier raised to at
                // least 1. For example, GetAmount(2) = 4 with multiplier 3 gives 12, and
                // multiplier 0 gives 4.
                int amount = req.GetAmount(quality) * Mathf.Max(1, craftMultiplier);
                if (amount <= 0) return;
                // The row's text is found by the child name "res_amount"; a layout without that
                // child is left as the original drew it.
                Transform haveTransform = elementRoot == null ? null : elementRoot.Find("res_amount");
                if (haveTransform == null) return;
                TMPro.TMP_Text have = haveTransform.GetComponent<TMPro.TMP_Text>();
                if (have == null) return;
                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                // Item quality -1 and matchWorldLevel true are passed for every row, whatever
                // quality the recipe asks for.
                int combined = NearbyStorage.CountAvailable(player, itemName, -1, true);
                // Replaces the original text with "have / need", for example "15 / 12".
                have.text = combined + " / " + amount;
            }
            catch {}
            finally
            {
                // Runs when the postfix finishes, including after the early returns and after an
                // exception caught above, and the Mathf.Max clamp keeps the counter at zero or
                // above.
                NearbyStorage.RequirementUiDepth = Mathf.Max(0, NearbyStorage.RequirementUiDepth - 1);
            }
        }

        /// <summary>
        /// Harmony runs this after the original and the postfix, including when either throws. It
        /// lowers the counter only while it is above zero, and it returns the exception unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (NearbyStorage.RequirementUiDepth > 0) NearbyStorage.RequirementUiDepth--;
            return __exception;
        }
    }

    /// <summary>
    /// Before a smelter's wood or ore switch is used, pulls one matching item from nearby storage
    /// into the player's inventory when the player carries none, so the original Interact then
    /// finds it there.
    /// </summary>
    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class NearbyStorageSwitchInteractPatch
    {
        /// <summary>
        /// Stops at once unless nearby storage and Use Items From Chests are both on.
        /// </summary>
        private static void Prefix(Switch __instance, object[] __args)
        {
            if (!NearbyStorage.Active || !HeimToolzPlugin.UseItemsFromChestsEnabled.Value || __instance == null || __args == null) return;
            Humanoid humanoid = null;
            // Takes the first Humanoid argument as the interacting character. Any bool argument
            // that is true ends the prefix, so only interactions whose bool flags are all false
            // can pull items.
            for (int i = 0; i < __args.Length; i++)
            {
                if (humanoid == null && __args[i] is Humanoid) humanoid = (Humanoid)__args[i];
                if (__args[i] is bool && (bool)__args[i]) return;
            }
            Player player = humanoid as Player;
            if (player == null) return;

            Smelter smelter = null;
            // GetComponentInParent also looks at the switch's own GameObject, then up through its
            // parents, so it finds the smelter that owns the switch.
            try { smelter = __instance.GetComponentInParent<Smelter>(); } catch { }
            if (smelter == null) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            // Both switch references are read from private Smelter fields by name; if a lookup
            // fails, that switch stays null, so it matches no switch below and nothing is pulled
            // for it.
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

            // ReferenceEquals compares object identity and skips Unity's overloaded == operator,
            // which is enough for telling which of the smelter's own switches was used.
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
                    // If this call also throws, personallyHas stays false and a pull is attempted.
                    try { personallyHas = inventory.HaveItem(fuelName, true); }
                    catch {}
                }
                // The smelter's position goes to PullOneToPlayer along with the fuel's item name.
                // Nothing is pulled when the player already carries the fuel.
                if (!personallyHas) NearbyStorage.PullOneToPlayer(player, fuelName, smelter.transform.position);
                return;
            }

            // The ore switch works in two passes over m_conversion: the first ends the prefix when
            // the player carries any accepted input, and the second tries one pull per input in
            // list order.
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
                    // A single input in the player's inventory is enough to skip pulling, so the
                    // original interaction uses what the player carries.
                    if (personallyHas) return;
                }
                for (int j = 0; j < smelter.m_conversion.Count; j++)
                {
                    Smelter.ItemConversion entry = smelter.m_conversion[j];
                    if (entry == null || entry.m_from == null) continue;
                    string itemName = entry.m_from.m_itemData.m_shared.m_name;
                    // Stops after the first PullOneToPlayer call that returns true. With the
                    // conversions [copper, tin], copper is tried first, and tin is tried only when
                    // that first call returns false.
                    if (NearbyStorage.PullOneToPlayer(player, itemName, smelter.transform.position)) return;
                }
            }
        }
    }

    /// <summary>
    /// Same flow as the smelter wood switch, but for a Fireplace's private m_fuelItem: if the
    /// player carries none of that fuel, one is pulled toward them from nearby storage before the
    /// original Interact.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "Interact")]
    internal static class NearbyStorageFireplaceInteractPatch
    {
        /// <summary>
        /// Reads the arguments in the same way as the smelter patch: the first Humanoid is the
        /// user, and any true bool ends the prefix.
        /// </summary>
        private static void Prefix(Fireplace __instance, object[] __args)
        {
            if (!NearbyStorage.Active || !HeimToolzPlugin.UseItemsFromChestsEnabled.Value || __instance == null || __args == null) return;
            Humanoid humanoid = null;
            for (int i = 0; i < __args.Length; i++)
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
            // The pull is made relative to the fireplace's position; nothing happens when the
            // player's own inventory already holds the fuel.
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
        // Cached result of the IsWet lookup; it stays null when that method cannot be found.
        private static MethodInfo _isWetMethod;
        // Set before the lookup is tried, so the reflection search runs once even when it fails.
        private static bool _isWetResolved;

        // Skips ApplyDamage only when every test passes: the feature is on, there is no HitData,
        // health is above 50%, damage matches 5% of m_health, and the piece is wet. For example,
        // m_health 1000, damage 50, health at 80% and wet gives a skip; any failed test lets the
        // original run.
        private static bool Prefix(WearNTear __instance, float damage, HitData hitData)
        {
            if (!HeimToolzPlugin.On(HeimToolzPlugin.NoRainDamageEnabled) || __instance == null || hitData != null) return true;
            // At 50% health or lower the damage goes through even when it matches the rain amount.
            if (__instance.GetHealthPercentage() <= 0.5f) return true;
            float rainDamage = __instance.m_health * 0.05f;
            // Mathf.Approximately allows only a very small relative difference, so a damage value
            // scaled by anything else does not count as rain.
            if (!Mathf.Approximately(damage, rainDamage)) return true;
            if (!IsWet(__instance)) return true;
            return false;
        }

        // Looks up a parameterless IsWet on WearNTear by reflection and returns false when it is
        // missing, throws, or returns something other than a bool; in each of those cases the
        // damage is applied.
        private static bool IsWet(WearNTear instance)
        {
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
                // Invoke gets null for the argument array because the method found takes no
                // parameters.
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
        /// <summary>
        /// First GetSlot overload found whose first parameter is an int and which takes at least
        /// two parameters.
        /// </summary>
        private static MethodInfo _getSlotMethod;
        private static FieldInfo _slotsField;
        /// <summary>
        /// First RPC_RemoveDoneItem overload found by name.
        /// </summary>
        private static MethodInfo _removeDoneMethod;
        /// <summary>
        /// Unscaled time before which EnsureReflection will not search again; 0 at start, so the
        /// first call searches at once.
        /// </summary>
        private static float _nextReflectionRefresh;

        /// <summary>
        /// Gated like On plus the auto-pop switch, and also by HuntingGrounds.IsOwner for the
        /// station's GameObject. It counts the done slots first, then calls the remove method that
        /// many times, so removals during the loop cannot change how many calls are made.
        /// </summary>
        internal static void TryPopDone(CookingStation station)
        {
            if (station == null || HeimToolzPlugin.Instance == null) return;
            if (!HeimToolzPlugin.MasterEnabled.Value || !HeimToolzPlugin.AutoCraftingEnabled.Value || !HeimToolzPlugin.AutoCraftingAutoPopCookingStations.Value) return;
            if (!HuntingGrounds.IsOwner(station.gameObject)) return;

            // Without both methods, nothing is popped on this call; a later call may find them
            // when the next search runs.
            EnsureReflection();
            if (_getSlotMethod == null || _removeDoneMethod == null) return;

            int count = GetSlotCount(station);
            if (count <= 0) return;

            int doneCount = 0;
            for (int i = 0; i < count; i++)
            {
                if (IsSlotDone(station, i)) doneCount++;
            }
            if (doneCount <= 0) return;

            // RPC_RemoveDoneItem removes one cooked item. Call it once per currently-done
            // slot, dropping the result just above the station.
            for (int i = 0; i < doneCount; i++)
            {
                // Each removal has its own try, so one call that throws does not stop the
                // remaining ones.
                try { InvokeRemoveDoneItem(station); } catch {}
            }
        }

        /// <summary>
        /// Returns at once when both methods are known. Otherwise it searches all instance methods
        /// at most once every 2 seconds of unscaled time, which still advances while time scale is
        /// 0.
        /// </summary>
        private static void EnsureReflection()
        {
            if (_getSlotMethod != null && _removeDoneMethod != null) return;
            if (Time.unscaledTime < _nextReflectionRefresh) return;
            // For example, a search at t = 10 that finds nothing means the next search comes at t
            // ≥ 12.
            _nextReflectionRefresh = Time.unscaledTime + 2f;

            Type t = typeof(CookingStation);
            MethodInfo[] methods = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (_getSlotMethod == null && m.Name == "GetSlot")
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length >= 2 && ps[0].ParameterType == typeof(int)) _getSlotMethod = m;
                }
                if (_removeDoneMethod == null && m.Name == "RPC_RemoveDoneItem")
                {
                    _removeDoneMethod = m;
                }
            }
            // Looked up on every search but not after both methods are found, so it can stay null;
            // GetSlotCount then probes slots instead.
            _slotsField = AccessTools.Field(t, "m_slots");
        }

        /// <summary>
        /// Gets the slot count from m_slots as an array length or an ICollection count. Otherwise
        /// it probes GetSlot from index 0 upward and stops at the first slot it cannot read, up to
        /// 32.
        /// </summary>
        private static int GetSlotCount(CookingStation station)
        {
            if (station == null) return 0;
            try
            {
                if (_slotsField != null)
                {
                    object slots = _slotsField.GetValue(station);
                    Array array = slots as Array;
                    if (array != null) return array.Length;
                    // Some versions expose a List<T> or similar collection.
                    ICollection collection = slots as ICollection;
                    if (collection != null) return collection.Count;
                }
            }
            catch {}

            // Conservative fallback for builds where the backing collection is not an array.
            int found = 0;
            // The probe is capped at 32. When GetSlot returns no bool and never throws, every
            // index counts, so the result is 32.
            for (int i = 0; i < 32; i++)
            {
                if (!CanReadSlot(station, i)) break;
                found++;
            }
            return found;
        }

        /// <summary>
        /// With a bool return type, that value decides whether the slot can be read; any other
        /// return type counts as readable, and an exception counts as not readable.
        /// </summary>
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

        /// <summary>
        /// Calls GetSlot and then reads the argument array back, because reflection copies out and
        /// ref results into that array. The slot counts as done only when an enum argument now
        /// holds a value named Done or Cooked, or a name containing "done".
        /// </summary>
        private static bool IsSlotDone(CookingStation station, int index)
        {
            object[] args;
            try
            {
                args = BuildGetSlotArgs(index);
                object ret = _getSlotMethod.Invoke(station, args);
                bool ok = true;
                if (_getSlotMethod.ReturnType == typeof(bool)) ok = Convert.ToBoolean(ret);
                // A false return from a bool-returning GetSlot means the slot is not done, before
                // any enum argument is looked at.
                if (!ok) return false;
            }
            catch { return false; }

            // Prefer a structured ready/done parameter if present.
            ParameterInfo[] ps = _getSlotMethod.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                // By-ref parameters are unwrapped so that out enum parameters are checked like
                // plain ones.
                if (pt.IsByRef) pt = pt.GetElementType();
                if (pt == null || !pt.IsEnum) continue;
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

        /// <summary>
        /// Builds placeholder arguments for GetSlot: the slot index at position 0 when that
        /// parameter is an int, and a typed default for each other parameter, such as null, 0,
        /// false or enum value 0.
        /// </summary>
        private static object[] BuildGetSlotArgs(int index)
        {
            ParameterInfo[] ps = _getSlotMethod.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                // By-ref types are unwrapped so the placeholder matches the underlying type that
                // reflection expects.
                if (pt.IsByRef) pt = pt.GetElementType();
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

        /// <summary>
        /// Fills every parameter by type: long 0, the drop point for Vector3, 1 for int or float,
        /// false for bool and null for reference types. It returns without calling when a parameter
        /// has any other value type.
        /// </summary>
        private static void InvokeRemoveDoneItem(CookingStation station)
        {
            if (_removeDoneMethod == null || station == null) return;
            ParameterInfo[] ps = _removeDoneMethod.GetParameters();
            object[] args = new object[ps.Length];
            // The drop point is 1.25 units above the station's origin; a station at (10, 20, 30)
            // gives (10, 21.25, 30).
            Vector3 dropPoint = station.transform.position + Vector3.up * 1.25f;
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (pt == typeof(long)) args[i] = 0L;
                else if (pt == typeof(Vector3)) args[i] = dropPoint;
                else if (pt == typeof(int)) args[i] = 1;
                else if (pt == typeof(float)) args[i] = 1f;
                else if (pt == typeof(bool)) args[i] = false;
                else if (!pt.IsValueType) args[i] = null;
                else return;
            }
            // Exceptions from this call reach TryPopDone, where each call's try catches them.
            _removeDoneMethod.Invoke(station, args);
        }
    }

    /// <summary>
    /// Adds a postfix to every UpdateCooking overload, so TryPopDone runs after each cooking update
    /// with that station.
    /// </summary>
    [HarmonyPatch]
    internal static class AutoCraftingCookingAutoPopPatch
    {
        private static void Postfix(CookingStation __instance)
        {
            AutoCraftingCookingAutoPop.TryPopDone(__instance);
        }

        /// <summary>
        /// Selects overloads by name across public and non-public instance methods, so every
        /// UpdateCooking gets the same postfix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] methods = typeof(CookingStation).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (m.Name == "UpdateCooking")
                {
                    yield return m;
                }
            }
        }
    }
}
