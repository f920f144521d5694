/*
 * Hosts a runtime extension for a separately loaded core plugin. It finds that plugin through the
 * BepInEx chainloader or by assembly name, reads the core's config fields by reflection, and
 * strips or overrides selected core Harmony patches. Awake connects to the core, removes the
 * core's boss and Pathfinder patches, binds the Remote WiFi and chest SORT settings into the
 * core's ConfigFile, then patches this assembly's HarmonyPatch classes. Update handles chest SORT
 * input and the right-click every frame, and every 0.75 seconds of unscaled time it retries
 * neutralization and maintains passive powers, grappling hook tuning and the remote chest index.
 * The index is built by a coroutine over the world ZDOs of owned container prefabs, swapped in
 * whole when the coroutine finishes, and updated per chest on save or withdrawal. Static helpers
 * serve as entry points for patch classes and are gated by thread-static depth counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HeimToolzUnified
{
    /// <summary>
    /// Only one live host is expected: Awake overwrites the static Instance and HarmonyInstance,
    /// and every static helper reads state through Instance. The static ConfigEntry fields stay
    /// null until their Bind calls run, so every reader checks them for null before using Value.
    /// </summary>
    internal sealed class RuntimeHost : MonoBehaviour
    {
        /// <summary>
        /// Compared ordinally with the keys of Chainloader.PluginInfos in LocateHeimToolz to find
        /// the core plugin instance.
        /// </summary>
        public const string CorePluginGuid = "HeimToolz.Valheim";
        /// <summary>
        /// Used only in the startup log line.
        /// </summary>
        public const string RuntimeVersion = "1.0.7";
        /// <summary>
        /// This id differs from the core's Harmony id, so UnpatchAll(Id) in OnDestroy removes only
        /// patches made here, including the boss runtime skip prefixes.
        /// </summary>
        private const string PatchHarmonyId = "HeimToolz.SingleAssembly.Runtime";
        /// <summary>
        /// Set in Awake and cleared at the end of OnDestroy. Static helpers return their neutral
        /// result (0, false, null) while it is null.
        /// </summary>
        internal static RuntimeHost Instance;
        /// <summary>
        /// Installs this assembly's patches and also removes the core's patches.
        /// Harmony.Unpatch(original, patchMethod) targets a specific patch method, so core-owned
        /// patches can be removed through this instance even though their owner id differs.
        /// </summary>
        internal static Harmony HarmonyInstance;
        /// <summary>
        /// Read once in Awake and then cleared. When it is set, it supplies both the core plugin
        /// and its assembly, so LocateHeimToolz returns at its first check and needs no chainloader
        /// scan.
        /// </summary>
        internal static BaseUnityPlugin PendingCoreHost;
        private static readonly ManualLogSource RuntimeLogger = BepInEx.Logging.Logger.CreateLogSource("HeimToolz");
        /// <summary>
        /// Seven vanilla status effect names. RemoveAllPassiveEffects derives the replacement
        /// effects' hashes from them by adding the "HeimPassive_" prefix, and
        /// RemoveVanillaTimedPowers looks up the vanilla effects by these same names.
        /// </summary>
        private static readonly string[] ManagedPowerNames = { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Fader" };
        /// <summary>
        /// Simple type names compared ordinally. PatchOwnHarmonyTypesSafely skips same-named
        /// classes in this assembly, and UnpatchOriginalBoss removes core patches whose declaring
        /// type has one of these names. That removal only happens when the declaring type lives in
        /// the core assembly.
        /// </summary>
        private static readonly HashSet<string> OriginalBossPatchTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "DisableGuardianPowerActivationPatch",
            "ModerMovementSpeedPatch",
            "BossPowerSEModifierPatch",
            "BossDamageRuntimePatch",
            "BossBlockStaminaReturnPatch",
            "BossFarmingSkillPatch",
            "BossModerTailwindPatch",
            "BossModerCarryWeightPatch"
        };
        /// <summary>
        /// Works like the boss list, but for the Pathfinder module. It is used both to skip this
        /// assembly's class and to unpatch the core's class.
        /// </summary>
        private static readonly HashSet<string> OriginalPathfinderPatchTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "PathfinderPatch"
        };
        /// <summary>
        /// Caches reflected config fields by name for GetConfigValue. A name is cached only once it
        /// has been found. A name that is never found makes every later lookup rescan all core
        /// types.
        /// </summary>
        private readonly Dictionary<string, FieldInfo> _configFields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
        /// <summary>
        /// One SE_Stats object per vanilla power name, created on demand in
        /// GetOrCreatePassiveEffect and reused as the template for AddStatusEffect.
        /// </summary>
        private readonly Dictionary<string, SE_Stats> _passiveEffects = new Dictionary<string, SE_Stats>(StringComparer.Ordinal);
        /// <summary>
        /// Caches ObjectDB status effects by the vanilla name that was requested. For GP_Fader, the
        /// cached effect may be one with a different object name.
        /// </summary>
        private readonly Dictionary<string, StatusEffect> _vanillaEffects = new Dictionary<string, StatusEffect>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the values an attack had when it was first seen, so turning the upgrade off
        /// restores those values rather than any tuned ones.
        /// </summary>
        private readonly Dictionary<Attack, GrappleAttackDefaults> _grappleAttackDefaults = new Dictionary<Attack, GrappleAttackDefaults>();
        private readonly Dictionary<Projectile, GrappleProjectileDefaults> _grappleProjectileDefaults = new Dictionary<Projectile, GrappleProjectileDefaults>();
        /// <summary>
        /// Holds each grappling point's original m_maxLength. TuneRuntimeGrapplePoint doubles from
        /// this stored base, and RestoreCachedGrapplePoints writes it back.
        /// </summary>
        private readonly Dictionary<GrapplingPoint, float> _grapplePointDefaults = new Dictionary<GrapplingPoint, float>();
        /// <summary>
        /// Static so the static helpers IsKnownGrappleAttack and IsGrapplingHookItem can recognize
        /// grapple attacks by reference. Entries are only ever added.
        /// </summary>
        private static readonly HashSet<Attack> KnownGrappleAttacks = new HashSet<Attack>();
        /// <summary>
        /// Normalized projectile prefab names (with "(Clone)" removed) compared without regard to
        /// case, so spawned instances match prefab names.
        /// </summary>
        private static readonly HashSet<string> KnownGrappleProjectileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Assembly _heimAssembly;
        private BaseUnityPlugin _heimPlugin;
        /// <summary>
        /// Next unscaled time at which Update runs its throttled upkeep block.
        /// </summary>
        private float _nextMaintain;
        /// <summary>
        /// Becomes true only after a full boss neutralization pass completes without throwing.
        /// Until then, Update retries the pass on each throttled tick.
        /// </summary>
        private bool _bossModuleNeutralized;
        /// <summary>
        /// Bound in SimplifyPathfinderModule, not in SetupRemoteWiFiStorage, so these stay null
        /// until the Pathfinder section has been rebuilt.
        /// </summary>
        internal static ConfigEntry<bool> SimplePathfinderEnabled;
        internal static ConfigEntry<float> SimplePathfinderMultiplier;
        internal static ConfigEntry<bool> PathfinderGrappleUpgrade;
        /// <summary>
        /// Set after SimplifyPathfinderModule finishes. It stops further unpatching and rebinding
        /// attempts.
        /// </summary>
        private bool _pathfinderNeutralized;
        private bool _loggedDirectGrappleTuning;
        private float _nextGrappleMaintenance;
        /// <summary>
        /// Throttles the costly scene-wide GrapplingPoint search to one run every 0.25 seconds
        /// while a hook is held.
        /// </summary>
        private float _nextGrappleAttachScan;
        private bool _cachedLocalGrappleAttached;
        /// <summary>
        /// The last enabled and instant-reload pair applied to ObjectDB. ApplyGrappleTuning runs
        /// only when one of them changes, or on the first call.
        /// </summary>
        private bool _lastGrappleEnabled;
        private bool _lastGrappleInstantReload;
        private bool _grappleStateInitialized;
        /// <summary>
        /// Read by ShouldForceGrappleReel. It is recomputed on each throttled tick, and Update
        /// clears it on a right-click between ticks.
        /// </summary>
        private bool _autoReelActive;
        /// <summary>
        /// Latches a right-click cancel while the hook stays attached.
        /// MaintainPathfinderGrappleUpgrade clears it when no attachment is detected.
        /// </summary>
        private bool _autoReelCancelled;
        private float _nextChestSortUiTick;
        /// <summary>
        /// These Nearby Storage entries are all bound in SetupRemoteWiFiStorage. They remain null
        /// when the core ConfigFile is unavailable, which leaves Remote WiFi and chest SORT
        /// inactive.
        /// </summary>
        internal static ConfigEntry<bool> RemoteWiFiEnabled;
        internal static ConfigEntry<bool> RemoteWiFiBuilding;
        internal static ConfigEntry<bool> RemoteWiFiCrafting;
        internal static ConfigEntry<bool> RemoteWiFiMachineInteractions;
        internal static ConfigEntry<bool> RemoteWiFiInventoryFirst;
        internal static ConfigEntry<float> RemoteWiFiRefreshSeconds;
        internal static ConfigEntry<float> RemoteWiFiScanBudgetMs;
        internal static ConfigEntry<int> RemoteWiFiMaxChests;
        internal static ConfigEntry<bool> RemoteWiFiShowRequirementTotals;
        internal static ConfigEntry<bool> ChestSortEnabled;
        internal static ConfigEntry<bool> ChestSortButtonEnabled;
        internal static ConfigEntry<bool> ChestSortCombineStacks;
        internal static ConfigEntry<KeyboardShortcut> ChestSortHotkey;
        internal static ConfigEntry<bool> RemoteWiFiDebug;
        /// <summary>
        /// Per-thread nesting counters. Any value above zero means the current call is inside the
        /// matching build, craft, UI or machine context, which ShouldAddRemoteWiFiCounts and
        /// ShouldUseRemoteWiFiMachines test.
        /// </summary>
        [ThreadStatic] internal static int RemoteBuildCheckDepth;
        [ThreadStatic] internal static int RemoteCraftCheckDepth;
        [ThreadStatic] internal static int RemoteUiCheckDepth;
        [ThreadStatic] internal static int RemoteMachineDepth;
        /// <summary>
        /// The cloned SORT button and the two RectTransforms used to place it next to the container
        /// name. They are created once by EnsureChestSortButton.
        /// </summary>
        private GameObject _chestSortButtonObject;
        private RectTransform _chestSortButtonRect;
        private RectTransform _chestSortNameRect;
        private bool _chestSortUiLoggedFailure;
        /// <summary>
        /// The live index. _remoteTotals[item] equals the sum of that item's Counts over the
        /// records in _remoteByItem[item]. ReplaceRemoteRecord keeps this true per chest, and the
        /// scan coroutine replaces all three together.
        /// </summary>
        private Dictionary<ZDO, RemoteChestRecord> _remoteChests = new Dictionary<ZDO, RemoteChestRecord>();
        private Dictionary<string, int> _remoteTotals = new Dictionary<string, int>(StringComparer.Ordinal);
        private Dictionary<string, List<RemoteChestRecord>> _remoteByItem = new Dictionary<string, List<RemoteChestRecord>>(StringComparer.Ordinal);
        /// <summary>
        /// The container prefab names and sizes the scan iterates. CollectRemoteWiFiPrefabTypes
        /// rebuilds them, and RemoteWiFiContainerSaved adds to them.
        /// </summary>
        private readonly Dictionary<string, RemoteChestSize> _remotePrefabSizes = new Dictionary<string, RemoteChestSize>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _remotePrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One cached ItemData template per lookup key. The key has a "P:" prefix for a prefab-name
        /// lookup and "S:" for a shared-name lookup, so the two kinds never collide.
        /// </summary>
        private readonly Dictionary<string, ItemDrop.ItemData> _remoteGhostTemplates = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
        private Coroutine _remoteScanCoroutine;
        /// <summary>
        /// The world manager, scene and player id the current index was built for. A change in any
        /// of them discards the index in MaintainRemoteWiFiStorage.
        /// </summary>
        private ZDOMan _remoteWorldManager;
        private ZNetScene _remoteScene;
        private long _remotePlayerId;
        /// <summary>
        /// False until a scan coroutine publishes its results. Until then,
        /// MaintainRemoteWiFiStorage keeps starting a scan whenever none is running.
        /// </summary>
        private bool _remoteIndexReady;
        /// <summary>
        /// Reflection handles to non-public game members used by chest SORT. Any of them may be
        /// null, and every use checks before reading or invoking.
        /// </summary>
        private static readonly FieldInfo ChestSortCurrentContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo ChestSortDragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo ChestSortStackButtonField = AccessTools.Field(typeof(InventoryGui), "m_stackAllButton");
        private static readonly FieldInfo ChestSortContainerNameField = AccessTools.Field(typeof(InventoryGui), "m_containerName");
        private static readonly FieldInfo ChestSortInventoryListField = AccessTools.Field(typeof(Inventory), "m_inventory");
        private static readonly FieldInfo ChestSortGridPositionField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
        private static readonly MethodInfo ChestSortInventoryChangedMethod = AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// Every one of these six classes must install for _remoteWiFiPatchesReady to become true.
        /// That flag is the condition for removing the core's craft and build storage hooks.
        /// </summary>
        private static readonly HashSet<string> RequiredRemoteWiFiPatchTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "RemoteWiFiBuildCheckContextPatch",
            "RemoteWiFiCraftCheckContextPatch",
            "RemoteWiFiCountItemsPatch",
            "RemoteWiFiHaveItemPatch",
            "RemoteWiFiConsumeResourcesPatch",
            "RemoteWiFiContainerSavePatch"
        };
        /// <summary>
        /// The core patch classes removed by NeutralizeOriginalNearbyStorageCraftBuild once the
        /// Remote WiFi replacements have installed.
        /// </summary>
        private static readonly HashSet<string> OriginalNearbyStorageCraftBuildPatchTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "NearbyStorageBuildCheckContextPatch",
            "NearbyStorageCraftCheckContextPatch",
            "NearbyStorageBuildActionContextPatch",
            "NearbyStorageCraftActionContextPatch",
            "NearbyStorageCountItemsPatch",
            "NearbyStorageHaveItemPatch",
            "NearbyStorageConsumeResourcesPatch",
            "NearbyStorageRequirementUiPatch"
        };
        private bool _nearbyStorageCraftBuildNeutralized;
        private bool _remoteWiFiPatchesReady;
        private float _nextRemoteFullRefresh;
        /// <summary>
        /// Stores the five attack values that ApplyKnownGrappleAttack changes, captured from the
        /// first call for each attack.
        /// </summary>
        private sealed class GrappleAttackDefaults { internal float ReloadTime; internal float BlockReloadTime; internal float LaunchAngle; internal float ProjectileAccuracy; internal float ProjectileAccuracyMin; }
        private sealed class GrappleProjectileDefaults { internal float Gravity; internal float Drag; internal float Ttl; }
        /// <summary>
        /// A snapshot of one owned chest. Counts is keyed by the item's shared m_name and sums
        /// every stack of that name. Width and Height are at least 1, so LoadRemoteInventory can
        /// build a matching grid.
        /// </summary>
        private sealed class RemoteChestRecord
        {
            internal ZDO Zdo;
            internal string PrefabName;
            internal int Width;
            internal int Height;
            internal Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
            internal Vector3 Position;
        }
        /// <summary>
        /// One resource requirement after TryParseConsumeResourcesArguments has summed duplicate
        /// entries for the same item name.
        /// </summary>
        private sealed class RemoteNeed
        {
            internal string Name;
            internal int Amount;
        }
        private sealed class RemoteChestSize
        {
            internal int Width;
            internal int Height;
        }

        /// <summary>
        /// Sends all of this class's logging to the shared static "HeimToolz" source.
        /// </summary>
        private ManualLogSource Logger => RuntimeLogger;
        /// <summary>
        /// Order matters here. The core must be connected first, because neutralization and config
        /// binding both need the core assembly and plugin. Removing core hooks for Nearby Storage
        /// must wait until PatchOwnHarmonyTypesSafely has set _remoteWiFiPatchesReady.
        /// </summary>
        private void Awake()
        {
            Instance = this; HarmonyInstance = new Harmony(PatchHarmonyId);
            // Takes the handed-over core plugin and clears the static, so a later host does not
            // reuse it.
            if (PendingCoreHost != null) { _heimPlugin = PendingCoreHost; _heimAssembly = PendingCoreHost.GetType().Assembly; PendingCoreHost = null; }
            // On failure, no config is bound and no patches are installed. The component stays
            // enabled, however, so Update keeps running and GetConfigValue keeps trying to locate
            // the core.
            if (!ConnectToHeimToolz()) { Logger.LogError("HeimToolz could not connect to its core. The runtime extension was not started."); return; }
            // The boss and Pathfinder neutralizers remove core patches before this assembly's
            // classes are patched. SetupRemoteWiFiStorage binds its entries before any Remote WiFi
            // patch can read them.
            NeutralizeOriginalBossModule(); SimplifyPathfinderModule(); SetupRemoteWiFiStorage();
            // An exception from terrain tools startup is logged, and Awake continues with
            // patching.
            try { TerrainToolsNative.Initialize(this); } catch (Exception ex) { Logger.LogError("Terrain Tools initialization was isolated; all other HeimToolz modules remain active. " + ex); }
            PatchOwnHarmonyTypesSafely();
            // When some required class failed to patch, _remoteWiFiPatchesReady stays false.
            // MaintainRemoteWiFiStorage then never removes the core hooks either, so the core's
            // craft/build storage path remains in place.
            if (RemoteWiFiEnabled != null && RemoteWiFiEnabled.Value && _remoteWiFiPatchesReady) NeutralizeOriginalNearbyStorageCraftBuild();
            else if (RemoteWiFiEnabled != null && RemoteWiFiEnabled.Value) Logger.LogWarning("Remote WiFi did not install every required hook. Original Nearby Storage craft/build hooks were left untouched.");
            // Informational startup lines only. They have no effect on behavior.
            Logger.LogInfo("HeimToolz " + RuntimeVersion + " single-assembly runtime initialized.");
            Logger.LogInfo("Single-config architecture active. HeimToolz core config: " + (_heimPlugin != null && _heimPlugin.Config != null ? _heimPlugin.Config.ConfigFilePath : "(unavailable)"));
            Logger.LogInfo("HeimToolz modules are active; BossPowers uses the permanent passive implementation.");
            Logger.LogInfo("Pathfinder multiplies the vanilla m_exploreRadius value inside Minimap.UpdateExplore; optional max-Crossbow Grappling Hook upgrade enabled.");
            Logger.LogInfo("All upper-right status-effect HUD entries are scaled to 70%.");
            Logger.LogInfo("Nearby Storage Remote WiFi hub: owned player-built chests are indexed incrementally with no distance scan.");
            Logger.LogInfo("Remote WiFi requirement display uses COST/TOTAL from the existing cache; no extra chest scan is performed.");
            Logger.LogInfo("Remote WiFi machine interactions use the same cache/ZDO index; no radius scan or item transfer to the backpack is required.");
            Logger.LogInfo("Chest SORT only touches the currently open chest; it performs no background/world scan.");
            Logger.LogInfo("Single-assembly architecture active: one BepInEx plugin, one config owner, one HeimToolz.dll.");
        }
        private void PatchOwnHarmonyTypesSafely()
        {
            // Only this assembly's classes marked HarmonyPatch are patched, less the original boss and
            // Pathfinder classes that were just neutralized. Non-RemoteWiFi classes
            // go first, then RemoteWiFi ones, each ordered by ordinal name, so the startup order
            // is the same on every run.
            List<Type> types = SafeGetTypes(Assembly.GetExecutingAssembly()).Where(type => type != null && type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0 && !OriginalBossPatchTypes.Contains(type.Name) && !OriginalPathfinderPatchTypes.Contains(type.Name)).OrderBy(type => type.Name.StartsWith("RemoteWiFi", StringComparison.Ordinal) ? 1 : 0).ThenBy(type => type.Name, StringComparer.Ordinal).ToList();
            // Only Remote WiFi classes are recorded by name, because only they feed the readiness
            // check. The counters are used only for the summary log.
            HashSet<string> installedRemote = new HashSet<string>(StringComparer.Ordinal); int core = 0, remote = 0;
            foreach (Type type in types)
            {
                bool isRemote = type.Name.StartsWith("RemoteWiFi", StringComparison.Ordinal);
                try
                {
                    // Each class is patched in its own try block, so one class throwing does not
                    // stop the classes after it from installing.
                    HarmonyInstance.CreateClassProcessor(type).Patch();
                    if (isRemote) { installedRemote.Add(type.Name); remote++; } else core++;
                }
                catch (Exception ex) { Logger.LogError("Harmony patch class " + type.Name + " failed and was isolated; HeimToolz modules will continue. " + ex.GetType().Name + ": " + ex.Message); }
            }
            // True only when all six required names were installed. For example, with five of six
            // installed it is false, and the core's Nearby Storage hooks are kept.
            _remoteWiFiPatchesReady = RequiredRemoteWiFiPatchTypes.All(name => installedRemote.Contains(name));
            Logger.LogInfo("Isolated Harmony startup complete: core=" + core + ", RemoteWiFi=" + remote + ", RemoteWiFiReady=" + _remoteWiFiPatchesReady);
        }
        /// <summary>
        /// Each cleanup step has its own try, so a failing step does not skip the ones after it.
        /// Removing this id's patches comes last, after effects, the coroutine, terrain tools and
        /// the button have been torn down.
        /// </summary>
        private void OnDestroy()
        {
            try { RemoveAllPassiveEffects(); } catch { }
            try { if (_remoteScanCoroutine != null) { StopCoroutine(_remoteScanCoroutine); _remoteScanCoroutine = null; } } catch { }
            ClearRemoteWiFiIndex(); try { TerrainToolsNative.Shutdown(); } catch { }
            try { if (_chestSortButtonObject != null) { Destroy(_chestSortButtonObject); _chestSortButtonObject = null; } } catch { }
            // UnpatchAll with this host's id removes only this host's patches. Core patches
            // already removed by the neutralizers are not restored.
            if (HarmonyInstance != null) HarmonyInstance.UnpatchAll(HarmonyInstance.Id); Instance = null;
        }
        /// <summary>
        /// Work that must react within a frame runs before the throttle check. Everything below the
        /// throttle runs at most once every 0.75 seconds.
        /// </summary>
        private void Update()
        {
            try { TerrainToolsNative.Update(); } catch (Exception ex) { TerrainToolsNative.ReportUpdateError(ex); }
            // When MasterEnabled is false, passives are removed, the SORT button is hidden and
            // auto-reel is cleared every frame. All other upkeep, including the throttled block,
            // is skipped.
            if (!ToolsCoreEnabled()) {
                try { RemoveAllPassiveEffects(); if (_chestSortButtonObject != null && _chestSortButtonObject.activeSelf) _chestSortButtonObject.SetActive(false); } catch { }
                _autoReelActive = false; _autoReelCancelled = false; return;
            }
            // The first SORT UI exception is logged once. Later ones are caught silently, and the
            // method is still called every frame.
            try { MaintainChestSortUi(); }
            catch (Exception ex) { if (!_chestSortUiLoggedFailure) { _chestSortUiLoggedFailure = true; Logger.LogWarning("Chest SORT was isolated after a UI error; HeimToolz modules remain active. " + ex.Message); } }
            // A right-click is read on every frame, so one between upkeeps also stops auto-reel.
            try { if (_autoReelActive && Input.GetMouseButtonDown(1)) { _autoReelCancelled = true; _autoReelActive = false; } } catch { }
            // Uses unscaled time, so the 0.75 second interval is not affected by game time scale.
            if (Time.unscaledTime < _nextMaintain) return; _nextMaintain = Time.unscaledTime + 0.75f;
            // Retries the core lookup and neutralization. This covers a core that was not yet
            // registered at Awake, or a neutralization pass that threw.
            if (!_bossModuleNeutralized || !_pathfinderNeutralized) {
                LocateHeimToolz(); if (!_bossModuleNeutralized) NeutralizeOriginalBossModule(); if (!_pathfinderNeutralized) SimplifyPathfinderModule();
            }
            // The three maintainers run in this order on every throttled tick. Each one checks its
            // own settings and returns early when it has nothing to do.
            MaintainPassivePowers(); MaintainPathfinderGrappleUpgrade(); MaintainRemoteWiFiStorage();
        }
        /// <summary>
        /// Binds every Remote WiFi and chest SORT entry into the core's ConfigFile, so these
        /// settings live in the core's single config file. Without a core config, all of them stay
        /// null.
        /// </summary>
        private void SetupRemoteWiFiStorage()
        {
            try
            {
                ConfigFile cfg = _heimPlugin != null ? _heimPlugin.Config : null;
                if (cfg == null) { Logger.LogError("HeimToolz core ConfigFile was unavailable; Remote WiFi/SORT settings were not bound."); return; }
                RemoteWiFiEnabled = cfg.Bind("17 - Nearby Storage", "Remote WiFi Storage", true, "Use resources from player-built chests placed by this same character anywhere in the world. No chest names/tags are required.");
                RemoteWiFiBuilding = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Building", true, "Allow building pieces, boats, portals, crafting stations and other placeables to consume resources from the Remote WiFi chest index.");
                RemoteWiFiCrafting = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Crafting", true, "Allow crafting and upgrading to consume resources from the Remote WiFi chest index.");
                RemoteWiFiMachineInteractions = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Machine Interactions", true, "Allow refueling/loading vanilla machines and interactable structures from Remote WiFi storage, including Shield Generators, smelters, kilns, fireplaces, cooking stations, fermenters and turrets.");
                RemoteWiFiInventoryFirst = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Inventory First", true, "Consume carried resources before taking the remaining amount from remote chests.");
                // The default is 300 seconds, with a range of 0 to 3600. A value of 0 makes the
                // scan coroutine set the next refresh to positive infinity, so only the first scan
                // and per-chest updates happen.
                RemoteWiFiRefreshSeconds = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Full Refresh Seconds", 300f, new ConfigDescription("Seconds between full background index refreshes. Loaded chest changes update individually, so this can stay high. 0 disables periodic full rescans after the initial scan.", new AcceptableValueRange<float>(0f, 3600f)));
                // This budget is compared with a stopwatch inside the scan loop. For example, at
                // 0.75 the coroutine yields once about 0.75 ms of work has built up.
                RemoteWiFiScanBudgetMs = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Scan Budget ms", 0.75f, new ConfigDescription("Maximum approximate processing time per scan slice. Lower values reduce frame impact but make the initial index take longer.", new AcceptableValueRange<float>(0.1f, 5f)));
                // The cap is read once when each scan starts. Chests past the cap are not indexed
                // until a later scan.
                RemoteWiFiMaxChests = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Maximum Indexed Chests", 5000, new ConfigDescription("Safety cap for owned player-built chests stored in the global index.", new AcceptableValueRange<int>(100, 20000)));
                RemoteWiFiShowRequirementTotals = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Show Requirement Totals", true, "Show build/crafting requirements as COST/TOTAL, where TOTAL is carried inventory plus all indexed Remote WiFi chests.");
                ChestSortEnabled = cfg.Bind("17 - Nearby Storage", "Chest SORT", true, "Enable manual sorting for the currently open chest.");
                ChestSortButtonEnabled = cfg.Bind("17 - Nearby Storage", "Chest SORT - Show Button", true, "Show a SORT button next to the open chest name.");
                ChestSortCombineStacks = cfg.Bind("17 - Nearby Storage", "Chest SORT - Combine Stacks", true, "Combine compatible partial stacks before arranging the chest.");
                // The main key is S and the modifier is LeftAlt. KeyboardShortcut.IsDown is polled
                // in MaintainChestSortUi.
                ChestSortHotkey = cfg.Bind("17 - Nearby Storage", "Chest SORT - Hotkey", new KeyboardShortcut(KeyCode.S, KeyCode.LeftAlt), "Sort the currently open chest. Adjustable in Config Manager.");
                RemoteWiFiDebug = cfg.Bind("17 - Nearby Storage", "Remote WiFi - Debug", false, "Write Remote WiFi scan/cache diagnostics to the BepInEx log.");
            }
            catch (Exception ex) { Logger.LogError("Could not bind Nearby Storage Remote WiFi settings: " + ex); }
        }
        /// <summary>
        /// Runs on the throttled tick. It handles resetting the index on a world or character
        /// change, the first scan and periodic full rescans. Chest-level updates come through
        /// RemoteWiFiContainerSaved instead.
        /// </summary>
        private void MaintainRemoteWiFiStorage()
        {
            if (RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value) return;
            Player player = Player.m_localPlayer; if (player == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            // Retries removing the core hooks. The first attempt returns early when the core
            // assembly was not known at Awake.
            if (!_nearbyStorageCraftBuildNeutralized && _remoteWiFiPatchesReady) NeutralizeOriginalNearbyStorageCraftBuild();
            long playerId = player.GetPlayerID();
            // A new ZDOMan, a new ZNetScene or a different player id means a different world
            // session or character. The running scan is stopped and the index is cleared before a
            // fresh scan begins.
            if (!ReferenceEquals(_remoteWorldManager, ZDOMan.instance) || !ReferenceEquals(_remoteScene, ZNetScene.instance) || _remotePlayerId != playerId)
            {
                _remoteWorldManager = ZDOMan.instance; _remoteScene = ZNetScene.instance; _remotePlayerId = playerId;
                if (_remoteScanCoroutine != null) { StopCoroutine(_remoteScanCoroutine); _remoteScanCoroutine = null; }
                ClearRemoteWiFiIndex(); BeginRemoteWiFiScan(); return;
            }
            // At most one scan runs at a time. A new one starts only when no index exists yet or
            // when the refresh time has passed.
            if (_remoteScanCoroutine == null)
            {
                if (!_remoteIndexReady) BeginRemoteWiFiScan();
                else if (RemoteWiFiRefreshSeconds.Value > 0f && Time.unscaledTime >= _nextRemoteFullRefresh) BeginRemoteWiFiScan();
            }
        }
        /// <summary>
        /// Replaces the three index maps with new empty ones and clears the prefab and template
        /// caches. Setting _nextRemoteFullRefresh to 0 makes a refresh due at once. A running scan
        /// is not stopped here, so callers stop it first.
        /// </summary>
        private void ClearRemoteWiFiIndex()
        {
            _remoteChests = new Dictionary<ZDO, RemoteChestRecord>();
            _remoteTotals = new Dictionary<string, int>(StringComparer.Ordinal);
            _remoteByItem = new Dictionary<string, List<RemoteChestRecord>>(StringComparer.Ordinal);
            _remotePrefabNames.Clear(); _remotePrefabSizes.Clear(); _remoteGhostTemplates.Clear();
            _remoteIndexReady = false; _nextRemoteFullRefresh = 0f;
        }
        /// <summary>
        /// Does nothing while a scan is already running or when the world or player is missing.
        /// Prefab types are recollected right before each scan, because the coroutine iterates that
        /// set.
        /// </summary>
        private void BeginRemoteWiFiScan()
        {
            if (_remoteScanCoroutine != null || RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value || Player.m_localPlayer == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            CollectRemoteWiFiPrefabTypes(); _remoteScanCoroutine = StartCoroutine(RemoteWiFiScanCoroutine());
        }
        /// <summary>
        /// Builds the set of container prefabs from ZNetScene's private m_namedPrefabs dictionary.
        /// A prefab qualifies when it has both Container and Piece and has none of Ship, Vagon or
        /// TombStone. Sizes are clamped to at least 1.
        /// </summary>
        private void CollectRemoteWiFiPrefabTypes()
        {
            // Clearing here also drops names that RemoteWiFiContainerSaved added. Only prefabs
            // found in the scene dictionary take part in the next scan.
            _remotePrefabNames.Clear(); _remotePrefabSizes.Clear();
            try
            {
                ZNetScene scene = ZNetScene.instance; if (scene == null) return;
                FieldInfo namedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                IDictionary dictionary = namedPrefabsField != null ? namedPrefabsField.GetValue(scene) as IDictionary : null;
                if (dictionary == null) { RemoteWiFiLog("Could not access ZNetScene named prefab dictionary."); return; }
                foreach (DictionaryEntry entry in dictionary)
                {
                    GameObject prefab = entry.Value as GameObject; if (prefab == null) continue;
                    Container container = prefab.GetComponent<Container>(); Piece piece = prefab.GetComponent<Piece>();
                    if (container == null || piece == null || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null || prefab.GetComponent<TombStone>() != null) continue;
                    string name = NormalizePrefabName(prefab.name); if (string.IsNullOrEmpty(name)) continue;
                    _remotePrefabNames.Add(name);
                    _remotePrefabSizes[name] = new RemoteChestSize { Width = Mathf.Max(1, container.m_width), Height = Mathf.Max(1, container.m_height) };
                }
            }
            catch (Exception ex) { RemoteWiFiLog("Prefab collection failed: " + ex.Message); }
        }
        /// <summary>
        /// Builds the index into local maps and publishes them only at the end. Readers keep using
        /// the previous index (or the empty one after a clear) until then. The work is spread
        /// across frames by a time budget and by one yield per ZDO batch.
        /// </summary>
        private IEnumerator RemoteWiFiScanCoroutine()
        {
            Dictionary<ZDO, RemoteChestRecord> replacementChests = new Dictionary<ZDO, RemoteChestRecord>();
            Dictionary<string, int> replacementTotals = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, List<RemoteChestRecord>> replacementByItem = new Dictionary<string, List<RemoteChestRecord>>(StringComparer.Ordinal);
            int indexed = 0;
            // The cap and the owner id are captured once, so a settings change mid-scan does not
            // change this scan's rules.
            int maxChests = RemoteWiFiMaxChests != null ? RemoteWiFiMaxChests.Value : 5000;
            long wantedOwner = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            string[] prefabNames = _remotePrefabNames.ToArray();
            for (int p = 0; p < prefabNames.Length; p++)
            {
                string prefabName = prefabNames[p];
                // Stops when the world goes away or the local player changes. Breaking out here
                // still falls through to the publish step with whatever was indexed so far.
                if (ZDOMan.instance == null || Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != wantedOwner) break;
                int zdoIndex = 0; bool done = false;
                while (!done)
                {
                    // The bool returned by GetAllZDOsWithPrefabIterative ends the batch loop, and
                    // zdoIndex carries the read position between calls for the same prefab.
                    List<ZDO> batch = new List<ZDO>(); done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, batch, ref zdoIndex);
                    for (int i = 0; i < batch.Count; i++)
                    {
                        // Once the cap is reached, this batch loop ends, and the check after it
                        // ends the prefab loop too.
                        if (indexed >= maxChests) { done = true; break; }
                        ZDO zdo = batch[i];
                        RemoteChestRecord record = BuildRemoteChestRecord(zdo, prefabName, wantedOwner);
                        if (record == null) continue;
                        replacementChests[zdo] = record; AddRecordToIndex(record, replacementTotals, replacementByItem); indexed++;
                        // Yields in the middle of a batch when the time budget is spent, then
                        // restarts timing for the next slice.
                        if (watch.Elapsed.TotalMilliseconds >= RemoteWiFiScanBudgetMs.Value) { watch.Restart(); yield return null; }
                    }
                    // A yield after every batch guarantees at least one frame break per batch,
                    // even when the budget was not reached.
                    yield return null; watch.Restart();
                }
                if (indexed >= maxChests) break;
            }
            // All three maps are swapped together, which keeps the totals/byItem invariant.
            // Per-chest changes made to the old maps during the scan are not carried over.
            _remoteChests = replacementChests; _remoteTotals = replacementTotals; _remoteByItem = replacementByItem; _remoteIndexReady = true;
            float refreshSeconds = RemoteWiFiRefreshSeconds != null ? RemoteWiFiRefreshSeconds.Value : 300f;
            // For example, a 300 second refresh finishing at unscaled time 1000 schedules the next
            // full scan at 1300. A value of 0 gives infinity, so no periodic scan.
            _nextRemoteFullRefresh = refreshSeconds > 0f ? Time.unscaledTime + refreshSeconds : float.PositiveInfinity;
            _remoteScanCoroutine = null;
            Logger.LogInfo("[Remote WiFi] Index ready: owned player-built chests=" + _remoteChests.Count + ", resource types=" + _remoteTotals.Count);
            RemoteWiFiLog("Index refresh complete.");
        }
        /// <summary>
        /// Returns null when the ZDO is invalid, not persistent, or was created by another player.
        /// Such chests are left out of the index, and ReplaceRemoteRecord ignores a null result.
        /// </summary>
        private RemoteChestRecord BuildRemoteChestRecord(ZDO zdo, string prefabName, long playerId)
        {
            try
            {
                if (zdo == null || !zdo.IsValid() || !zdo.Persistent) return null;
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != playerId) return null;
                // A prefab size missing from the table falls back to an 8 by 8 grid, so the saved
                // items still load into a grid.
                RemoteChestSize size; if (!_remotePrefabSizes.TryGetValue(prefabName, out size)) size = new RemoteChestSize { Width = 8, Height = 8 };
                RemoteChestRecord record = new RemoteChestRecord { Zdo = zdo, PrefabName = prefabName, Width = Mathf.Max(1, size.Width), Height = Mathf.Max(1, size.Height), Position = zdo.GetPosition() };
                // The chest's saved item bytes are loaded into a detached Inventory and counted by
                // shared name. For example, stacks of 50 and 20 with the same name give a count of
                // 70.
                Inventory inventory = LoadRemoteInventory(zdo, record.Width, record.Height);
                if (inventory != null)
                {
                    List<ItemDrop.ItemData> items = inventory.GetAllItems();
                    if (items != null)
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            ItemDrop.ItemData item = items[i]; if (item == null || item.m_stack <= 0 || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)) continue;
                            int old; record.Counts.TryGetValue(item.m_shared.m_name, out old); record.Counts[item.m_shared.m_name] = old + item.m_stack;
                        }
                    }
                }
                // A chest with no saved items produces a record with empty Counts. That record is
                // kept in _remoteChests but appears in no per-item list.
                return record;
            }
            catch (Exception ex) { RemoteWiFiLog("Failed to index chest " + prefabName + ": " + ex.Message); return null; }
        }
        /// <summary>
        /// Returns a new Inventory built from the ZDO's item bytes, not the live container's
        /// inventory. Changes made to it only persist through SaveRemoteInventory.
        /// </summary>
        private static Inventory LoadRemoteInventory(ZDO zdo, int width, int height)
        {
            if (zdo == null) return null;
            Inventory inventory = new Inventory("HeimToolz WiFi", null, Mathf.Max(1, width), Mathf.Max(1, height));
            byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
            if (data != null && data.Length > 0) inventory.Load(new ZPackage(data));
            return inventory;
        }
        /// <summary>
        /// Serializes the detached inventory and writes the bytes back under the same ZDO key that
        /// LoadRemoteInventory reads.
        /// </summary>
        private static void SaveRemoteInventory(ZDO zdo, Inventory inventory)
        {
            if (zdo == null || inventory == null) return;
            ZPackage pkg = new ZPackage(); inventory.Save(pkg); zdo.Set(ZDOVars.s_items, pkg.GetArray());
        }
        /// <summary>
        /// Adds each of the record's counts to the totals and adds the record to that item's list.
        /// A record with an empty Counts touches neither map.
        /// </summary>
        private static void AddRecordToIndex(RemoteChestRecord record, Dictionary<string, int> totals, Dictionary<string, List<RemoteChestRecord>> byItem)
        {
            if (record == null) return;
            foreach (KeyValuePair<string, int> pair in record.Counts)
            {
                int old; totals.TryGetValue(pair.Key, out old); totals[pair.Key] = old + pair.Value;
                List<RemoteChestRecord> list; if (!byItem.TryGetValue(pair.Key, out list)) { list = new List<RemoteChestRecord>(); byItem[pair.Key] = list; } list.Add(record);
            }
        }
        /// <summary>
        /// Removes the old record's contribution before adding the new one, so totals never count a
        /// chest twice. For example, with a total of 70, an old count of 20 and a new count of 5,
        /// the total becomes 55.
        /// </summary>
        private void ReplaceRemoteRecord(RemoteChestRecord replacement)
        {
            if (replacement == null || replacement.Zdo == null) return;
            RemoteChestRecord old;
            if (_remoteChests.TryGetValue(replacement.Zdo, out old))
            {
                foreach (KeyValuePair<string, int> pair in old.Counts)
                {
                    // A total that drops to zero or below is removed rather than stored, so
                    // GetRemoteWiFiCount reports 0 through its missing-key path.
                    int total; if (_remoteTotals.TryGetValue(pair.Key, out total)) { total -= pair.Value; if (total <= 0) _remoteTotals.Remove(pair.Key); else _remoteTotals[pair.Key] = total; }
                    List<RemoteChestRecord> list; if (_remoteByItem.TryGetValue(pair.Key, out list)) { list.Remove(old); if (list.Count == 0) _remoteByItem.Remove(pair.Key); }
                }
            }
            // With a null replacement the method returned at its first check, so a chest that can
            // no longer be rebuilt keeps its old record.
            _remoteChests[replacement.Zdo] = replacement; AddRecordToIndex(replacement, _remoteTotals, _remoteByItem);
        }
        /// <summary>
        /// Updates one chest from its live container without a full scan. It is called from chest
        /// SORT here. The owner, component and Piece filters match the scan's rules, so only owned
        /// player-built chests enter the index.
        /// </summary>
        internal void RemoteWiFiContainerSaved(Container container)
        {
            if (RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value || container == null || Player.m_localPlayer == null) return;
            try
            {
                ZNetView view = container.GetComponent<ZNetView>(); ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator, 0L) != Player.m_localPlayer.GetPlayerID()) return;
                GameObject go = container.gameObject; if (go == null || go.GetComponent<Ship>() != null || go.GetComponent<Vagon>() != null || go.GetComponent<TombStone>() != null || go.GetComponent<Piece>() == null) return;
                // Registers the live container's prefab name and dimensions first, so
                // BuildRemoteChestRecord uses this container's actual size.
                string prefabName = NormalizePrefabName(go.name); _remotePrefabNames.Add(prefabName); _remotePrefabSizes[prefabName] = new RemoteChestSize { Width = Mathf.Max(1, container.m_width), Height = Mathf.Max(1, container.m_height) };
                ReplaceRemoteRecord(BuildRemoteChestRecord(zdo, prefabName, Player.m_localPlayer.GetPlayerID()));
            }
            catch (Exception ex) { RemoteWiFiLog("Loaded chest cache update failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads only the cached total and never loads chest data, so the value can lag behind
        /// chest contents until the next update.
        /// </summary>
        internal static int GetRemoteWiFiCount(string itemName)
        {
            if (Instance == null || RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value || string.IsNullOrEmpty(itemName)) return 0;
            int amount; return Instance._remoteTotals.TryGetValue(itemName, out amount) ? amount : 0;
        }

        /// <summary>
        /// True only inside a build, craft, machine or UI context whose counter is above zero. The
        /// build, craft and machine contexts each also need their own setting, while the UI context
        /// needs only the main switch.
        /// </summary>
        internal static bool ShouldAddRemoteWiFiCounts()
        {
            if (!ToolsCoreEnabledStatic() || RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value) return false;
            return (RemoteBuildCheckDepth > 0 && RemoteWiFiBuilding != null && RemoteWiFiBuilding.Value)
                || (RemoteCraftCheckDepth > 0 && RemoteWiFiCrafting != null && RemoteWiFiCrafting.Value)
                || (RemoteMachineDepth > 0 && RemoteWiFiMachineInteractions != null && RemoteWiFiMachineInteractions.Value)
                || RemoteUiCheckDepth > 0;
        }
        internal static bool IsLocalPlayerInventory(Inventory inventory)
        {
            try { return inventory != null && Player.m_localPlayer != null && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory()); }
            catch { return false; }
        }
        internal static bool ShouldUseRemoteWiFiMachines()
        {
            return ToolsCoreEnabledStatic() && Instance != null && RemoteWiFiEnabled != null && RemoteWiFiEnabled.Value
                && RemoteWiFiMachineInteractions != null && RemoteWiFiMachineInteractions.Value
                && RemoteMachineDepth > 0 && Player.m_localPlayer != null;
        }
        /// <summary>
        /// Compares by reference, so it is true only when this exact ItemData object is in the
        /// inventory list.
        /// </summary>
        internal static bool InventoryContainsExactItem(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null) return false;
            try { List<ItemDrop.ItemData> items = inventory.GetAllItems(); return items != null && items.Contains(item); }
            catch { return false; }
        }
        /// <summary>
        /// A quality below zero matches any quality. worldLevelBased skips items whose world level
        /// is below the current Game.m_worldLevel. Only the stack sizes of matching items are
        /// summed.
        /// </summary>
        internal static int CountLocalItemRaw(Inventory inventory, string itemName, int quality, bool worldLevelBased)
        {
            if (inventory == null || string.IsNullOrEmpty(itemName)) return 0;
            int total = 0;
            try
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                if (items == null) return 0;
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null || item.m_shared == null || !string.Equals(item.m_shared.m_name, itemName, StringComparison.Ordinal)) continue;
                    if (quality >= 0 && item.m_quality != quality) continue;
                    if (worldLevelBased && item.m_worldLevel < Game.m_worldLevel) continue;
                    total += item.m_stack;
                }
            }
            catch { }
            return total;
        }
        internal static ItemDrop.ItemData CreateRemoteWiFiGhostItem(string name, bool isPrefabName)
        {
            if (Instance == null || string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            try
            {
                string key = (isPrefabName ? "P:" : "S:") + name; ItemDrop.ItemData template;
                if (!Instance._remoteGhostTemplates.TryGetValue(key, out template))
                {
                    if (ObjectDB.instance.m_items == null) return null;
                    for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
                    {
                        GameObject prefab = ObjectDB.instance.m_items[i]; if (prefab == null) continue;
                        ItemDrop drop = prefab.GetComponent<ItemDrop>(); if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                        // A prefab-name lookup compares normalized names without regard to case. A
                        // shared-name lookup compares m_shared.m_name exactly.
                        bool matches = isPrefabName
                            ? string.Equals(NormalizePrefabName(prefab.name), NormalizePrefabName(name), StringComparison.OrdinalIgnoreCase)
                            : string.Equals(drop.m_itemData.m_shared.m_name, name, StringComparison.Ordinal);
                        if (!matches) continue;
                        template = drop.m_itemData.Clone();
                        template.m_stack = 1;
                        Instance._remoteGhostTemplates[key] = template;
                        break;
                    }
                }
                if (template == null || template.m_shared == null) return null;
                string itemName = template.m_shared.m_name;
                if (GetRemoteWiFiCount(itemName) <= 0) return null;
                ItemDrop.ItemData result = template.Clone();
                result.m_stack = 1;
                return result;
            }
            catch { return null; }
        }
        /// <summary>
        /// Takes machine fuel or input straight from remote chests, skipping the backpack. The
        /// cached total is checked first, then the chests are reloaded and written. The method
        /// returns true only when exactly the requested amount was removed.
        /// </summary>
        internal static bool TryConsumeRemoteWiFiMachineItem(string itemName, int amount)
        {
            if (!ShouldUseRemoteWiFiMachines() || string.IsNullOrEmpty(itemName) || amount <= 0) return false;
            try
            {
                if (GetRemoteWiFiCount(itemName) < amount) return false;
                int removed = Instance.RemoveRemoteWiFiItem(itemName, amount);
                if (removed == amount)
                {
                    Instance.RemoteWiFiLog("Machine interaction consumed " + amount + "x " + itemName + " from Remote WiFi.");
                    return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// The TOTAL shown in requirement text. It counts carried stacks of the name at any quality
        /// or world level, plus the cached remote total.
        /// </summary>
        internal static int GetRemoteWiFiDisplayedTotal(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || Player.m_localPlayer == null) return 0;
            int carried = 0;
            try
            {
                Inventory inventory = Player.m_localPlayer.GetInventory();
                if (inventory != null)
                {
                    List<ItemDrop.ItemData> items = inventory.GetAllItems();
                    if (items != null)
                        for (int i = 0; i < items.Count; i++)
                        {
                            ItemDrop.ItemData item = items[i];
                            if (item != null && item.m_shared != null && string.Equals(item.m_shared.m_name, itemName, StringComparison.Ordinal)) carried += item.m_stack;
                        }
                }
            }
            catch { }
            return carried + GetRemoteWiFiCount(itemName);
        }
        /// <summary>
        /// Reads a requirement object by reflection: m_resItem gives the item name, and
        /// GetAmount(int) gives the amount, falling back to m_amount. Quality is raised to at least
        /// 1 and the multiplier to at least 1. For example, GetAmount returning 3 with a multiplier
        /// of 5 gives 15.
        /// </summary>
        internal static bool TryGetRemoteRequirementInfo(object requirement, int quality, int multiplier, out string itemName, out int requiredAmount)
        {
            itemName = null; requiredAmount = 0; if (requirement == null) return false;
            try
            {
                Type type = requirement.GetType();
                FieldInfo resField = AccessTools.Field(type, "m_resItem");
                ItemDrop resource = resField != null ? resField.GetValue(requirement) as ItemDrop : null;
                if (resource == null || resource.m_itemData == null || resource.m_itemData.m_shared == null || string.IsNullOrEmpty(resource.m_itemData.m_shared.m_name)) return false;
                itemName = resource.m_itemData.m_shared.m_name;
                MethodInfo getAmount = AccessTools.Method(type, "GetAmount", new Type[] { typeof(int) });
                if (getAmount != null) requiredAmount = Convert.ToInt32(getAmount.Invoke(requirement, new object[] { Mathf.Max(1, quality) }));
                else { FieldInfo amountField = AccessTools.Field(type, "m_amount"); if (amountField != null) requiredAmount = Convert.ToInt32(amountField.GetValue(requirement)); }
                requiredAmount *= Mathf.Max(1, multiplier);
                // A negative computed amount makes the method report failure, even though the name
                // and amount were already written to the out values.
                return requiredAmount >= 0;
            }
            catch { itemName = null; requiredAmount = 0; return false; }
        }
        /// <summary>
        /// Looks for a child named "res_amount", first as a direct child and then anywhere below
        /// (ignoring case). It writes the first component that has a public writable string "text"
        /// property, so no particular text component type is needed.
        /// </summary>
        internal static bool SetRemoteRequirementText(Transform requirementRoot, string value)
        {
            if (requirementRoot == null || string.IsNullOrEmpty(value)) return false;
            try
            {
                Transform amountTransform = requirementRoot.Find("res_amount");
                if (amountTransform == null)
                    foreach (Transform child in requirementRoot.GetComponentsInChildren<Transform>(true))
                        if (child != null && string.Equals(child.name, "res_amount", StringComparison.OrdinalIgnoreCase)) { amountTransform = child; break; }
                if (amountTransform == null) return false;
                Component[] components = amountTransform.GetComponents<Component>();
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i]; if (component == null) continue;
                    PropertyInfo textProperty = component.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                    if (textProperty == null || !textProperty.CanWrite || textProperty.PropertyType != typeof(string)) continue;
                    textProperty.SetValue(component, value, null); return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Works out the roles of a patched method's arguments. The first Transform is the row, the
        /// first Player is the player, and the first object with an m_resItem field is the
        /// requirement. Int arguments are matched by parameter name, so only quality or multiplier
        /// names change the defaults of 1.
        /// </summary>
        internal static void UpdateRemoteCraftRequirementDisplay(MethodBase method, object[] args)
        {
            if (RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value || RemoteWiFiCrafting == null || !RemoteWiFiCrafting.Value || RemoteWiFiShowRequirementTotals == null || !RemoteWiFiShowRequirementTotals.Value || args == null) return;
            try
            {
                Transform root = null; object requirement = null; Player player = null; int quality = 1; int multiplier = 1; ParameterInfo[] parameters = method != null ? method.GetParameters() : null;
                for (int i = 0; i < args.Length; i++)
                {
                    object value = args[i];
                    if (root == null && value is Transform) root = value as Transform;
                    else if (player == null && value is Player) player = value as Player;
                    else if (requirement == null && value != null && AccessTools.Field(value.GetType(), "m_resItem") != null) requirement = value;
                    else if (parameters != null && i < parameters.Length && value is int)
                    {
                        string name = parameters[i].Name ?? ""; if (string.Equals(name, "quality", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "qualityLevel", StringComparison.OrdinalIgnoreCase)) quality = (int)value; else if (string.Equals(name, "amount", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "multiplier", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "craftMultiplier", StringComparison.OrdinalIgnoreCase)) multiplier = (int)value;
                    }
                }
                // Rows for any player other than the local one are left with their original text.
                if (root == null || requirement == null || player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
                string itemName; int required;
                if (!TryGetRemoteRequirementInfo(requirement, quality, multiplier, out itemName, out required)) return;
                int total = GetRemoteWiFiDisplayedTotal(itemName);
                SetRemoteRequirementText(root, required.ToString() + "/" + total.ToString());
            }
            catch { }
        }
        /// <summary>
        /// Pairs the HUD requirement rows with the piece's m_resources entries by index, up to the
        /// shorter of the two arrays. Quality and multiplier are fixed at 1 for building, and rows
        /// that are inactive are skipped.
        /// </summary>
        internal static void UpdateRemoteBuildRequirementDisplay(Hud hud, Piece piece)
        {
            if (RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value || RemoteWiFiBuilding == null || !RemoteWiFiBuilding.Value || RemoteWiFiShowRequirementTotals == null || !RemoteWiFiShowRequirementTotals.Value || hud == null || piece == null || Player.m_localPlayer == null) return;
            try
            {
                FieldInfo itemsField = AccessTools.Field(typeof(Hud), "m_requirementItems");
                GameObject[] rows = itemsField != null ? itemsField.GetValue(hud) as GameObject[] : null;
                FieldInfo resourcesField = AccessTools.Field(typeof(Piece), "m_resources");
                Array resources = resourcesField != null ? resourcesField.GetValue(piece) as Array : null;
                if (rows == null || resources == null) return;
                int count = Mathf.Min(rows.Length, resources.Length);
                for (int i = 0; i < count; i++)
                {
                    GameObject row = rows[i]; object requirement = resources.GetValue(i);
                    if (row == null || requirement == null || !row.activeSelf) continue;
                    string itemName; int required;
                    if (!TryGetRemoteRequirementInfo(requirement, 1, 1, out itemName, out required)) continue;
                    int total = GetRemoteWiFiDisplayedTotal(itemName);
                    SetRemoteRequirementText(row.transform, required.ToString() + "/" + total.ToString());
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns false when the gate fails, the arguments cannot be parsed, or the preflight
        /// finds a shortage. In those cases nothing has been consumed. It returns true once the
        /// commit phase has run, and also when nothing was required.
        /// </summary>
        internal bool TryConsumeRemoteWiFiResources(Player player, MethodBase method, object[] args)
        {
            // This is only false when both Building and Crafting are explicitly off. One enabled
            // setting is enough, whichever kind of action this call is for.
            if (!ToolsCoreEnabled() || player == null || player != Player.m_localPlayer || RemoteWiFiEnabled == null || !RemoteWiFiEnabled.Value || (RemoteWiFiBuilding != null && !RemoteWiFiBuilding.Value && RemoteWiFiCrafting != null && !RemoteWiFiCrafting.Value)) return false;
            List<RemoteNeed> needs; int quality; int itemQuality; int multiplier;
            if (!TryParseConsumeResourcesArguments(player, method, args, out needs, out quality, out itemQuality, out multiplier)) return false;
            if (needs == null || needs.Count == 0) return true;
            Inventory inventory = player.GetInventory(); if (inventory == null) return false;
            // Two-phase transaction: first verify the complete requirement, then commit.
            // This prevents consuming carried/chest resources for a craft or build that
            // still does not have enough materials.
            for (int i = 0; i < needs.Count; i++)
            {
                RemoteNeed need = needs[i];
                // The carried count covers any quality (-1), with world-level filtering on. Only
                // the shortfall beyond it has to exist in remote chests.
                int localHave = inventory.CountItems(need.Name, -1, true);
                int needRemote = Math.Max(0, need.Amount - localHave);
                if (needRemote <= 0) continue;
                // Reloads chest data instead of trusting cached totals, and stops once the
                // shortfall is covered.
                int freshRemote = CountFreshRemoteItem(need.Name, needRemote);
                if (freshRemote < needRemote)
                {
                    RemoteWiFiLog("Fresh preflight shortage for " + need.Name + ": " + freshRemote + "/" + needRemote);
                    return false;
                }
            }
            for (int i = 0; i < needs.Count; i++)
            {
                RemoteNeed need = needs[i];
                int remaining = need.Amount;
                // A null InventoryFirst entry is treated as true. For example, needing 30 while
                // carrying 10 takes 10 from the backpack and then 20 from chests.
                if (RemoteWiFiInventoryFirst == null || RemoteWiFiInventoryFirst.Value)
                {
                    int local = inventory.CountItems(need.Name, -1, true);
                    int take = Mathf.Min(local, remaining);
                    // The RemoveItem call is given the itemQuality parsed from the arguments,
                    // which is -1 when the patched method has no such parameter.
                    if (take > 0) { inventory.RemoveItem(need.Name, take, itemQuality, true); remaining -= take; }
                }
                if (remaining > 0)
                {
                    // Every chest touched here is saved and its index record rebuilt inside
                    // RemoveRemoteWiFiItem.
                    remaining -= RemoveRemoteWiFiItem(need.Name, remaining);
                }
                // With InventoryFirst off, chests are drained first and carried items only cover
                // what the chests could not supply.
                if (remaining > 0 && RemoteWiFiInventoryFirst != null && !RemoteWiFiInventoryFirst.Value)
                {
                    int local = inventory.CountItems(need.Name, -1, true);
                    int take = Mathf.Min(local, remaining);
                    if (take > 0) { inventory.RemoveItem(need.Name, take, itemQuality, true); remaining -= take; }
                }
                if (remaining > 0)
                {
                    // The preflight should prevent this, but the remote index is
                    // asynchronous. Keep the change safe rather than corrupting state.
                    Logger.LogWarning("Remote WiFi transaction changed during commit for " + need.Name + "; remaining=" + remaining);
                }
            }
            return true;
        }
        /// <summary>
        /// Reads the patched method's arguments by parameter name and type. The last Array argument
        /// supplies the requirements, and the ints named qualityLevel, itemQuality and multiplier
        /// override the defaults 1, -1 and 1. Requirements naming the same item are summed into one
        /// need.
        /// </summary>
        private bool TryParseConsumeResourcesArguments(Player player, MethodBase method, object[] args, out List<RemoteNeed> needs, out int qualityLevel, out int itemQuality, out int multiplier)
        {
            needs = new List<RemoteNeed>(); qualityLevel = 1; itemQuality = -1; multiplier = 1;
            if (method == null || args == null) return false;
            ParameterInfo[] parameters = method.GetParameters(); Array resources = null;
            for (int i = 0; i < args.Length && i < parameters.Length; i++)
            {
                string name = parameters[i].Name ?? "";
                if (args[i] is Array) resources = (Array)args[i];
                if (args[i] is int)
                {
                    int value = (int)args[i];
                    if (string.Equals(name, "qualityLevel", StringComparison.OrdinalIgnoreCase)) qualityLevel = value;
                    else if (string.Equals(name, "itemQuality", StringComparison.OrdinalIgnoreCase)) itemQuality = value;
                    else if (string.Equals(name, "multiplier", StringComparison.OrdinalIgnoreCase)) multiplier = value;
                }
            }
            // Without a requirements array, parsing fails, and the caller returns false without
            // touching anything.
            if (resources == null) return false;
            CraftingStation station = player.GetCurrentCraftingStation();
            Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (object requirement in resources)
            {
                if (requirement == null) continue;
                Type type = requirement.GetType();
                FieldInfo resItem = AccessTools.Field(type, "m_resItem");
                FieldInfo upgradeField = AccessTools.Field(type, "m_upgraderResource");
                ItemDrop resource = resItem != null ? resItem.GetValue(requirement) as ItemDrop : null;
                if (resource == null || resource.m_itemData == null || resource.m_itemData.m_shared == null || string.IsNullOrEmpty(resource.m_itemData.m_shared.m_name)) continue;
                bool upgraderResource = upgradeField != null && Convert.ToBoolean(upgradeField.GetValue(requirement));
                // Resources marked as upgrader resources count only when the player's current
                // crafting station is an upgrader.
                if (upgraderResource && (station == null || !station.m_upgrader)) continue;
                MethodInfo getAmount = AccessTools.Method(type, "GetAmount", new Type[] { typeof(int) });
                int amount = 0;
                if (getAmount != null) amount = Convert.ToInt32(getAmount.Invoke(requirement, new object[] { qualityLevel }));
                else { FieldInfo amountField = AccessTools.Field(type, "m_amount"); if (amountField != null) amount = Convert.ToInt32(amountField.GetValue(requirement)); }
                // A multiplier below 1 is treated as 1. Requirements that come out at zero or less
                // are then dropped.
                amount *= Mathf.Max(1, multiplier);
                if (amount <= 0) continue;
                string key = resource.m_itemData.m_shared.m_name;
                int old; totals.TryGetValue(key, out old); totals[key] = old + amount;
            }
            foreach (KeyValuePair<string, int> pair in totals) needs.Add(new RemoteNeed { Name = pair.Key, Amount = pair.Value });
            return true;
        }
        /// <summary>
        /// Sums fresh counts from writable chests in the item's cached list, stopping early once
        /// stopAt is reached. For example, needing 20 with chests holding 15 and 10 stops after the
        /// second chest at 25.
        /// </summary>
        private int CountFreshRemoteItem(string itemName, int stopAt)
        {
            List<RemoteChestRecord> records; if (!_remoteByItem.TryGetValue(itemName, out records) || records == null) return 0;
            int total = 0;
            // Iterates a copy of the list, so the count is not affected by changes made to the
            // list during the loop.
            foreach (RemoteChestRecord record in records.ToArray())
            {
                if (!IsRemoteRecordWritable(record)) continue;
                Inventory inventory = LoadRemoteInventory(record.Zdo, record.Width, record.Height); if (inventory == null) continue;
                total += inventory.CountItems(itemName, -1, true); if (total >= stopAt) break;
            }
            return total;
        }
        /// <summary>
        /// Takes items from chests in list order until the amount is met. Each chest that gave
        /// anything is saved back to its ZDO and its record rebuilt. A copy of the list is iterated
        /// because ReplaceRemoteRecord modifies the live one.
        /// </summary>
        private int RemoveRemoteWiFiItem(string itemName, int amount)
        {
            if (amount <= 0) return 0;
            List<RemoteChestRecord> records; if (!_remoteByItem.TryGetValue(itemName, out records) || records == null) return 0;
            int removed = 0;
            RemoteChestRecord[] ordered = records.ToArray();
            for (int i = 0; i < ordered.Length && removed < amount; i++)
            {
                RemoteChestRecord record = ordered[i]; if (!IsRemoteRecordWritable(record)) continue;
                Inventory inventory = LoadRemoteInventory(record.Zdo, record.Width, record.Height); if (inventory == null) continue;
                int wanted = amount - removed; int taken = RemoveItemStacks(inventory, itemName, wanted);
                // The record is rebuilt with the owner id of the current index, so it keeps
                // passing BuildRemoteChestRecord's creator check.
                if (taken > 0) { SaveRemoteInventory(record.Zdo, inventory); removed += taken; RemoteChestRecord rebuilt = BuildRemoteChestRecord(record.Zdo, record.PrefabName, _remotePlayerId); ReplaceRemoteRecord(rebuilt); }
            }
            return removed;
        }
        /// <summary>
        /// A chest counts as writable only when its ZDO is valid, was created by the indexed
        /// player, and does not have its in-use value set to 1.
        /// </summary>
        private bool IsRemoteRecordWritable(RemoteChestRecord record)
        {
            if (record == null || record.Zdo == null || !record.Zdo.IsValid() || record.Zdo.GetLong(ZDOVars.s_creator, 0L) != _remotePlayerId) return false;
            return record.Zdo.GetInt(ZDOVars.s_inUse, 0) != 1;
        }
        /// <summary>
        /// Walks the item list from the end, so RemoveItem(i) cannot shift entries not yet visited.
        /// Whole stacks are removed and a partial stack is reduced in place. For example, stacks of
        /// 50 then 20 with 30 wanted: the 20 is removed, then the 50 drops to 40.
        /// </summary>
        private static int RemoveItemStacks(Inventory inventory, string itemName, int amount)
        {
            if (inventory == null || string.IsNullOrEmpty(itemName) || amount <= 0) return 0;
            int removed = 0;
            for (int i = inventory.GetAllItems()?.Count - 1 ?? -1; i >= 0 && removed < amount; i--)
            {
                ItemDrop.ItemData item = inventory.GetAllItems()[i]; if (item == null || item.m_shared == null || !string.Equals(item.m_shared.m_name, itemName, StringComparison.Ordinal)) continue;
                int take = Mathf.Min(item.m_stack, amount - removed);
                if (take >= item.m_stack) inventory.RemoveItem(i); else item.m_stack -= take;
                removed += take;
            }
            return removed;
        }
        /// <summary>
        /// Strips the "(Clone)" suffix that spawned instances carry and trims spaces. For example,
        /// "Box(Clone)" becomes "Box".
        /// </summary>
        private static string NormalizePrefabName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("(Clone)", "").Trim();
        }
        /// <summary>
        /// Debug diagnostics are written only while the Remote WiFi Debug entry is true.
        /// </summary>
        private void RemoteWiFiLog(string message) { if (RemoteWiFiDebug != null && RemoteWiFiDebug.Value) Logger.LogInfo("[Remote WiFi] " + message); }
        /// <summary>
        /// Walks every patched method in the process and removes prefixes, postfixes, transpilers
        /// and finalizers declared by the listed core classes. The flag is set after the full pass,
        /// even when single unpatch calls only logged warnings.
        /// </summary>
        private void NeutralizeOriginalNearbyStorageCraftBuild()
        {
            if (_nearbyStorageCraftBuildNeutralized || _heimAssembly == null || HarmonyInstance == null) return;
            try
            {
                List<MethodBase> methods = Harmony.GetAllPatchedMethods().ToList();
                foreach (MethodBase method in methods)
                {
                    Patches patches = Harmony.GetPatchInfo(method); if (patches == null) continue;
                    UnpatchOriginalNearbyStorage(method, patches.Prefixes); UnpatchOriginalNearbyStorage(method, patches.Postfixes);
                    UnpatchOriginalNearbyStorage(method, patches.Transpilers); UnpatchOriginalNearbyStorage(method, patches.Finalizers);
                }
                _nearbyStorageCraftBuildNeutralized = true;
                Logger.LogInfo("Nearby Storage craft/build hooks replaced by Remote WiFi hub; AutoStore/station/container features remain active.");
            }
            catch (Exception ex) { Logger.LogError("Could not replace original Nearby Storage craft/build hooks: " + ex); }
        }
        private void UnpatchOriginalNearbyStorage(MethodBase original, IEnumerable<Patch> patches)
        {
            if (patches == null) return;
            // Iterates a copy of the patch list, because unpatching inside the loop changes
            // Harmony's patch info.
            foreach (Patch patch in patches.ToArray())
            {
                MethodInfo patchMethod = patch.PatchMethod;
                Type declaringType = patchMethod != null ? patchMethod.DeclaringType : null;
                if (declaringType == null || declaringType.Assembly != _heimAssembly || !OriginalNearbyStorageCraftBuildPatchTypes.Contains(declaringType.Name)) continue;
                try { HarmonyInstance.Unpatch(original, patchMethod); }
                catch (Exception ex) { Logger.LogWarning("Could not unpatch original Nearby Storage " + declaringType.Name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// The hotkey is polled every frame so a press is not missed. Button upkeep runs at most
        /// once every 0.15 seconds.
        /// </summary>
        private void MaintainChestSortUi()
        {
            InventoryGui gui = InventoryGui.instance;
            bool sortEnabled = ToolsCoreEnabled() && ChestSortEnabled != null && ChestSortEnabled.Value;
            bool open = sortEnabled && gui != null && gui.IsContainerOpen();
            if (open && ChestSortHotkey != null)
            {
                if (ChestSortHotkey.Value.IsDown()) SortCurrentOpenChest();
            }
            if (Time.unscaledTime < _nextChestSortUiTick) return;
            _nextChestSortUiTick = Time.unscaledTime + 0.15f;
            if (!open)
            {
                if (_chestSortButtonObject != null && _chestSortButtonObject.activeSelf) _chestSortButtonObject.SetActive(false);
                return;
            }
            if (ChestSortButtonEnabled != null && ChestSortButtonEnabled.Value)
            {
                EnsureChestSortButton(gui);
                if (_chestSortButtonObject != null)
                {
                    if (!_chestSortButtonObject.activeSelf) _chestSortButtonObject.SetActive(true);
                    PositionChestSortButton();
                }
            }
            else if (_chestSortButtonObject != null && _chestSortButtonObject.activeSelf) _chestSortButtonObject.SetActive(false);
        }
        /// <summary>
        /// Clones the inventory screen's stack-all button into the parent of the container name
        /// label and rewires its click to sorting. If creation fails, the field stays null, so the
        /// next UI tick tries again.
        /// </summary>
        private void EnsureChestSortButton(InventoryGui gui)
        {
            if (_chestSortButtonObject != null || gui == null) return;
            try
            {
                Button source = ChestSortStackButtonField != null ? ChestSortStackButtonField.GetValue(gui) as Button : null;
                Component nameComponent = ChestSortContainerNameField != null ? ChestSortContainerNameField.GetValue(gui) as Component : null;
                if (source == null || nameComponent == null || nameComponent.transform == null || nameComponent.transform.parent == null) return;
                GameObject obj = UnityEngine.Object.Instantiate(source.gameObject, nameComponent.transform.parent);
                if (obj == null) return;
                obj.name = "HeimToolzSortButton";
                obj.transform.localScale = Vector3.one;
                obj.transform.localRotation = Quaternion.identity;
                Button button = obj.GetComponent<Button>();
                if (button == null) { UnityEngine.Object.Destroy(obj); return; }
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OnChestSortButtonClicked);
                // ignoreLayout keeps a parent layout group from moving the clone, because
                // PositionChestSortButton places it by hand.
                LayoutElement layout = obj.GetComponent<LayoutElement>(); if (layout != null) layout.ignoreLayout = true;
                _chestSortButtonObject = obj; _chestSortButtonRect = obj.transform as RectTransform; _chestSortNameRect = nameComponent.transform as RectTransform;
                SetUiTextByReflection(obj, "SORT");
                PositionChestSortButton();
                Logger.LogInfo("Chest SORT button initialized.");
            }
            catch (Exception ex)
            {
                if (!_chestSortUiLoggedFailure) { _chestSortUiLoggedFailure = true; Logger.LogWarning("Could not create Chest SORT button; configurable hotkey sorting remains available. " + ex.Message); }
            }
        }
        /// <summary>
        /// Copies the name label's anchors and puts the button to the right of the label. Its width
        /// is 88, its height is the larger of 28 and the label height, and its x is the label x
        /// plus the larger of 24 and half the label width, plus 8. For example, a 200-wide label at
        /// x 0 puts the button at 108.
        /// </summary>
        private void PositionChestSortButton()
        {
            if (_chestSortButtonRect == null || _chestSortNameRect == null) return;
            try
            {
                _chestSortButtonRect.anchorMin = _chestSortNameRect.anchorMin;
                _chestSortButtonRect.anchorMax = _chestSortNameRect.anchorMax;
                _chestSortButtonRect.pivot = new Vector2(0f, 0.5f);
                // Falls back to sizeDelta when the rect width is not yet laid out.
                float nameWidth = _chestSortNameRect.rect.width; if (nameWidth < 1f) nameWidth = _chestSortNameRect.sizeDelta.x;
                _chestSortButtonRect.sizeDelta = new Vector2(88f, Mathf.Max(28f, _chestSortNameRect.rect.height));
                _chestSortButtonRect.anchoredPosition = new Vector2(_chestSortNameRect.anchoredPosition.x + Mathf.Max(24f, nameWidth * 0.5f) + 8f, _chestSortNameRect.anchoredPosition.y);
            }
            catch { }
        }
        /// <summary>
        /// Writes the value to the first component in the hierarchy that has a public writable
        /// string "text" property, then stops.
        /// </summary>
        private static void SetUiTextByReflection(GameObject root, string value)
        {
            if (root == null) return;
            try
            {
                Component[] components = root.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i]; if (component == null) continue;
                    PropertyInfo property = component.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                    if (property != null && property.CanWrite && property.PropertyType == typeof(string)) { property.SetValue(component, value, null); return; }
                }
            }
            catch { }
        }
        private void OnChestSortButtonClicked() { SortCurrentOpenChest(); }
        /// <summary>
        /// Refuses while an item is being dragged, when this client does not own the container, or
        /// when the chest is empty. After sorting, the chest's Remote WiFi record is rebuilt from
        /// the live container.
        /// </summary>
        private bool SortCurrentOpenChest()
        {
            if (!ToolsCoreEnabled() || ChestSortEnabled == null || !ChestSortEnabled.Value) return false;
            InventoryGui gui = InventoryGui.instance; if (gui == null || !gui.IsContainerOpen()) return false;
            try
            {
                if (ChestSortDragItemField != null && ChestSortDragItemField.GetValue(gui) != null) return false;
                Container container = ChestSortCurrentContainerField != null ? ChestSortCurrentContainerField.GetValue(gui) as Container : null;
                if (container == null || !container.IsOwner()) return false;
                Inventory inventory = container.GetInventory(); if (inventory == null || inventory.NrOfItems() <= 0) return false;
                SortChestInventory(inventory, ChestSortCombineStacks == null || ChestSortCombineStacks.Value);
                RemoteWiFiContainerSaved(container);
                return true;
            }
            catch (Exception ex) { Logger.LogError("Chest SORT failed: " + ex); return false; }
        }
        /// <summary>
        /// First merges compatible partial stacks, then sorts, then assigns row-major grid
        /// positions by inventory width. Finally it rewrites the inventory's private list and
        /// invokes Changed(false, false). For example, with width 8, the eleventh sorted item
        /// (index 10) goes to x 2, y 1.
        /// </summary>
        private static int SortChestInventory(Inventory inventory, bool combineStacks)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems() != null ? new List<ItemDrop.ItemData>(inventory.GetAllItems()) : new List<ItemDrop.ItemData>();
            if (items.Count == 0) return 0;
            List<ItemDrop.ItemData> sorted = new List<ItemDrop.ItemData>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i]; if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                // Each item tops up earlier kept stacks of the same kind. For example, with a max
                // of 50, a kept 30 and an incoming 40 become 50 and 20. An item emptied by merging
                // is not kept, so it leaves the inventory when the list is rewritten.
                if (combineStacks && item.m_shared.m_maxStackSize > 1)
                {
                    for (int j = 0; j < sorted.Count && item.m_stack > 0; j++)
                    {
                        ItemDrop.ItemData target = sorted[j];
                        if (target == null || target.m_shared == null || target.m_shared.m_maxStackSize <= 1 || target.m_stack >= target.m_shared.m_maxStackSize || !ChestSortSameStackKind(target, item)) continue;
                        int moved = Mathf.Min(target.m_shared.m_maxStackSize - target.m_stack, item.m_stack);
                        target.m_stack += moved; item.m_stack -= moved;
                    }
                }
                if (item.m_stack > 0) sorted.Add(item);
            }
            sorted.Sort(CompareChestSortItems);
            int width = Mathf.Max(1, inventory.GetWidth());
            for (int i = 0; i < sorted.Count; i++) SetChestSortGridPosition(sorted[i], i % width, i / width);
            IList backing = ChestSortInventoryListField != null ? ChestSortInventoryListField.GetValue(inventory) as IList : null;
            if (backing == null) throw new InvalidOperationException("Inventory backing list was not available.");
            // Sorted items can outnumber the grid only if the chest already held more than fit.
            // Positions simply continue into further rows.
            backing.Clear(); for (int i = 0; i < sorted.Count; i++) backing.Add(sorted[i]);
            if (ChestSortInventoryChangedMethod != null) ChestSortInventoryChangedMethod.Invoke(inventory, new object[] { false, false });
            return sorted.Count;
        }
        /// <summary>
        /// Sorting order: item type ascending, then display name (culture-aware, ignoring case),
        /// then higher quality, higher world level and larger stack first. Items that are null or
        /// have no shared data sort last.
        /// </summary>
        private static int CompareChestSortItems(ItemDrop.ItemData left, ItemDrop.ItemData right)
        {
            if (ReferenceEquals(left, right)) return 0; if (left == null || left.m_shared == null) return 1; if (right == null || right.m_shared == null) return -1;
            int result = ((int)left.m_shared.m_itemType).CompareTo((int)right.m_shared.m_itemType); if (result != 0) return result;
            result = string.Compare(ChestSortDisplayName(left), ChestSortDisplayName(right), StringComparison.CurrentCultureIgnoreCase); if (result != 0) return result;
            result = right.m_quality.CompareTo(left.m_quality); if (result != 0) return result;
            result = right.m_worldLevel.CompareTo(left.m_worldLevel); if (result != 0) return result;
            return right.m_stack.CompareTo(left.m_stack);
        }
        private static string ChestSortDisplayName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)) return "";
            // Drops a leading "$" so names are compared without that prefix.
            string name = item.m_shared.m_name; return name.Length > 0 && name[0] == '$' ? name.Substring(1) : name;
        }
        /// <summary>
        /// Two items may merge only when name, quality, world level and variant match, and their
        /// custom data has the same keys with exactly equal values. No custom data on both sides
        /// counts as a match.
        /// </summary>
        private static bool ChestSortSameStackKind(ItemDrop.ItemData left, ItemDrop.ItemData right)
        {
            if (left == null || right == null || left.m_shared == null || right.m_shared == null) return false;
            if (!string.Equals(left.m_shared.m_name, right.m_shared.m_name, StringComparison.Ordinal) || left.m_quality != right.m_quality || left.m_worldLevel != right.m_worldLevel || left.m_variant != right.m_variant) return false;
            Dictionary<string, string> leftData = left.m_customData, rightData = right.m_customData;
            int leftCount = leftData != null ? leftData.Count : 0, rightCount = rightData != null ? rightData.Count : 0; if (leftCount != rightCount) return false; if (leftCount == 0) return true;
            foreach (KeyValuePair<string, string> pair in leftData) { string other; if (rightData == null || !rightData.TryGetValue(pair.Key, out other) || !string.Equals(other, pair.Value, StringComparison.Ordinal)) return false; }
            return true;
        }
        /// <summary>
        /// Builds a value of whatever type m_gridPos has, first through an (int, int) constructor
        /// and otherwise by setting x and y fields on a default instance. Errors are swallowed,
        /// which leaves the item's old position.
        /// </summary>
        private static void SetChestSortGridPosition(ItemDrop.ItemData item, int x, int y)
        {
            if (item == null || ChestSortGridPositionField == null) return;
            try
            {
                Type type = ChestSortGridPositionField.FieldType; object pos = null;
                ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int), typeof(int) }, null);
                if (ctor != null) pos = ctor.Invoke(new object[] { x, y });
                else { pos = Activator.CreateInstance(type); FieldInfo xField = AccessTools.Field(type, "x"), yField = AccessTools.Field(type, "y"); if (xField != null) xField.SetValue(pos, x); if (yField != null) yField.SetValue(pos, y); }
                if (pos != null) ChestSortGridPositionField.SetValue(item, pos);
            }
            catch { }
        }

        /// <summary>
        /// Succeeds only when both the core assembly and the core plugin instance were found.
        /// </summary>
        private bool ConnectToHeimToolz()
        {
            LocateHeimToolz();
            if (_heimAssembly == null || _heimPlugin == null) return false;
            Logger.LogInfo("Connected to HeimToolz through normal BepInEx dependency loading.");
            return true;
        }
        /// <summary>
        /// Returns at once when both values are known. Otherwise it looks up the core GUID in the
        /// chainloader, then falls back to an assembly named "HeimToolz" other than this one,
        /// paired with any plugin whose type comes from that assembly.
        /// </summary>
        private void LocateHeimToolz()
        {
            if (_heimAssembly != null && _heimPlugin != null) return;
            try
            {
                Dictionary<string, PluginInfo> plugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
                if (plugins != null)
                    foreach (KeyValuePair<string, PluginInfo> pair in plugins)
                        if (string.Equals(pair.Key, CorePluginGuid, StringComparison.Ordinal) && pair.Value != null && pair.Value.Instance != null) { _heimPlugin = pair.Value.Instance; _heimAssembly = _heimPlugin.GetType().Assembly; return; }
            }
            catch (Exception ex) { Logger.LogWarning("HeimToolz Chainloader lookup failed: " + ex.Message); }
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (assembly != null && assembly != Assembly.GetExecutingAssembly() && string.Equals(assembly.GetName().Name, "HeimToolz", StringComparison.OrdinalIgnoreCase)) { _heimAssembly = assembly; break; }
                // When the assembly is found but no plugin is, only _heimAssembly is set. The
                // check at the top needs both, so the next call searches again.
                if (_heimAssembly != null)
                {
                    Dictionary<string, PluginInfo> plugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
                    if (plugins != null)
                        foreach (KeyValuePair<string, PluginInfo> pair in plugins)
                        {
                            PluginInfo info = pair.Value;
                            if (info != null && info.Instance != null && info.Instance.GetType().Assembly == _heimAssembly) { _heimPlugin = info.Instance; break; }
                        }
                }
            }
            catch { }
        }
        /// <summary>
        /// Removes the core Pathfinder patch, deletes every existing key in the "11 - Pathfinder"
        /// config section, binds the three entries this host uses and saves. All of this needs the
        /// core plugin's ConfigFile.
        /// </summary>
        private void SimplifyPathfinderModule()
        {
            if (_pathfinderNeutralized || _heimAssembly == null || _heimPlugin == null || HarmonyInstance == null) return;
            try
            {
                List<MethodBase> methods = Harmony.GetAllPatchedMethods().ToList();
                foreach (MethodBase method in methods) { Patches patches = Harmony.GetPatchInfo(method); if (patches == null) continue; UnpatchOriginalPathfinder(method, patches.Prefixes); UnpatchOriginalPathfinder(method, patches.Postfixes); UnpatchOriginalPathfinder(method, patches.Transpilers); UnpatchOriginalPathfinder(method, patches.Finalizers); }
                ConfigFile cfg = _heimPlugin.Config;
                if (cfg != null)
                {
                    MethodInfo removeMethod = AccessTools.Method(cfg.GetType(), "Remove", new Type[] { typeof(ConfigDefinition) });
                    // ConfigFile.Remove is found by reflection and applied to a copy of the keys.
                    // Removing first lets Bind create these keys with this code's types and
                    // defaults.
                    foreach (ConfigDefinition definition in cfg.Keys.ToArray()) if (definition != null && string.Equals(definition.Section, "11 - Pathfinder", StringComparison.Ordinal)) { try { if (removeMethod != null) removeMethod.Invoke(cfg, new object[] { definition }); } catch { } }
                    SimplePathfinderEnabled = cfg.Bind("11 - Pathfinder", "Enabled", true, "Enable the simplified Pathfinder fog-of-war reveal multiplier.");
                    SimplePathfinderMultiplier = cfg.Bind("11 - Pathfinder", "Fog Clear Multiplier", 2f, "Multiplies Valheim's normal vanilla map exploration radius. 1 = vanilla, 2 = twice the vanilla radius, 5 = five times the vanilla radius.");
                    PathfinderGrappleUpgrade = cfg.Bind("11 - Pathfinder", "Max Crossbow Grapple Upgrade", true, "When enabled: doubles both Grappling Hook rope and projectile flight range, forces the spawned projectile straight through the crosshair with no gravity/drop, gives a 0.01 second reload with no block delay at Crossbows 100, and auto-reels until right-click cancels/releases.");
                    try { cfg.Save(); } catch { }
                }
                _pathfinderNeutralized = true;
                Logger.LogInfo("Original Pathfinder module neutralized and replaced with the simple vanilla-radius multiplier.");
            }
            catch (Exception ex) { Logger.LogError("Could not simplify the Pathfinder module: " + ex); }
        }
        private void UnpatchOriginalPathfinder(MethodBase original, IEnumerable<Patch> patches)
        {
            if (patches == null) return;
            foreach (Patch patch in patches.ToArray())
            {
                MethodInfo patchMethod = patch.PatchMethod;
                Type declaringType = patchMethod != null ? patchMethod.DeclaringType : null;
                if (declaringType == null || declaringType.Assembly != _heimAssembly || !OriginalPathfinderPatchTypes.Contains(declaringType.Name)) continue;
                try { HarmonyInstance.Unpatch(original, patchMethod); }
                catch (Exception ex) { Logger.LogWarning("Could not unpatch original Pathfinder " + declaringType.Name + " from " + original.Name + ": " + ex.Message); }
            }
        }
        /// <summary>
        /// Runs on the throttled tick. It works out whether a grapple appears attached, updates the
        /// auto-reel state, and retunes ObjectDB attacks when the enabled or instant-reload state
        /// changes.
        /// </summary>
        private void MaintainPathfinderGrappleUpgrade()
        {
            bool enabled = ToolsCoreEnabled() && PathfinderGrappleUpgrade != null && PathfinderGrappleUpgrade.Value;
            Player player = Player.m_localPlayer;
            bool holding = enabled && player != null && IsHoldingGrapplingHook(player);
            bool attached = false;
            if (holding)
            {
                // While a hook is held, the scene-wide attachment scan runs at most every 0.25
                // seconds, and the cached result is used in between.
                if (Time.unscaledTime >= _nextGrappleAttachScan)
                {
                    _nextGrappleAttachScan = Time.unscaledTime + 0.25f;
                    _cachedLocalGrappleAttached = ScanLocalGrappleAttachedAndTune(player, enabled);
                }
                attached = _cachedLocalGrappleAttached;
            }
            else { _cachedLocalGrappleAttached = false; _nextGrappleAttachScan = 0f; }
            try { if (attached && Input.GetMouseButtonDown(1)) _autoReelCancelled = true; } catch { }
            // The cancel latch lasts only while attached, so a new attachment starts auto-reeling
            // again.
            if (!attached) _autoReelCancelled = false;
            _autoReelActive = attached && !_autoReelCancelled;
            // Instant reload needs the upgrade enabled and a Crossbows skill of at least 99.999,
            // which counts a displayed 100 as maxed.
            bool instant = enabled && IsCrossbowMaxed(player);
            if (!_grappleStateInitialized || enabled != _lastGrappleEnabled || instant != _lastGrappleInstantReload)
            {
                _grappleStateInitialized = true; _lastGrappleEnabled = enabled; _lastGrappleInstantReload = instant;
                ApplyGrappleTuning(enabled, instant);
            }
        }
        /// <summary>
        /// ObjectDB attacks are retuned in both directions. Grappling point lengths are only
        /// restored when disabling, because doubling happens in TuneRuntimeGrapplePoint.
        /// </summary>
        private void ApplyGrappleTuning(bool enabled, bool instantReload)
        {
            try { ApplyGrappleObjectDB(ObjectDB.instance, enabled, instantReload); }
            catch (Exception ex) { Logger.LogWarning("Grappling Hook ObjectDB tuning failed: " + ex.Message); }
            if (!enabled) RestoreCachedGrapplePoints();
        }
        private void RestoreCachedGrapplePoints()
        {
            try
            {
                foreach (KeyValuePair<GrapplingPoint, float> pair in _grapplePointDefaults.ToArray())
                {
                    GrapplingPoint point = pair.Key;
                    if (point != null) point.m_maxLength = pair.Value;
                }
            }
            catch { }
        }
        /// <summary>
        /// Each point's original length is stored the first time it is seen, and the doubled value
        /// is always computed from that base. For example, a base of 50 gives 100 on every call,
        /// never 200 after two calls.
        /// </summary>
        internal void TuneRuntimeGrapplePoint(GrapplingPoint point)
        {
            if (point == null || !ToolsCoreEnabled() || PathfinderGrappleUpgrade == null || !PathfinderGrappleUpgrade.Value) return;
            try
            {
                float defaultLength;
                if (!_grapplePointDefaults.TryGetValue(point, out defaultLength)) { defaultLength = point.m_maxLength; _grapplePointDefaults[point] = defaultLength; }
                point.m_maxLength = defaultLength * 2f;
            }
            catch { }
        }
        /// <summary>
        /// Reports attached when any active grappling point in a loaded scene lies within a
        /// horizontal distance of the larger of 220 and m_maxLength + 40 from the player. For
        /// example, a length of 100 allows 220, and 300 allows 340. Matching points are tuned along
        /// the way.
        /// </summary>
        private bool ScanLocalGrappleAttachedAndTune(Player player, bool enabled)
        {
            if (player == null) return false;
            try
            {
                GrapplingPoint[] points = Resources.FindObjectsOfTypeAll<GrapplingPoint>();
                Vector3 playerPosition = player.transform.position;
                bool attached = false;
                for (int i = 0; i < points.Length; i++)
                {
                    // FindObjectsOfTypeAll also returns asset objects, so points whose scene is
                    // not valid or whose object is inactive are skipped.
                    GrapplingPoint point = points[i]; if (point == null || point.gameObject == null || !point.gameObject.scene.IsValid() || !point.gameObject.activeInHierarchy) continue;
                    float limit = Mathf.Max(220f, point.m_maxLength + 40f);
                    Vector3 delta = point.transform.position - playerPosition; delta.y = 0f;
                    if (delta.sqrMagnitude > limit * limit) continue;
                    if (enabled) TuneRuntimeGrapplePoint(point);
                    attached = true;
                }
                return attached;
            }
            catch { return false; }
        }
        /// <summary>
        /// Tunes the primary and secondary attacks of every ObjectDB item prefab whose name
        /// contains "grappling", ignoring case. Only the first match is logged.
        /// </summary>
        internal void ApplyGrappleObjectDB(ObjectDB db, bool enabled, bool instantReload)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null || string.IsNullOrEmpty(prefab.name) || prefab.name.IndexOf("grappling", StringComparison.OrdinalIgnoreCase) < 0) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>(); if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                ApplyKnownGrappleAttack(drop.m_itemData.m_shared.m_attack, enabled, instantReload);
                ApplyKnownGrappleAttack(drop.m_itemData.m_shared.m_secondaryAttack, enabled, instantReload);
                if (!_loggedDirectGrappleTuning) { _loggedDirectGrappleTuning = true; Logger.LogInfo("Direct Grappling Hook tuning found ObjectDB prefab: " + prefab.name + "; upgrade=" + enabled + "; Crossbows100=" + instantReload); }
            }
        }
        /// <summary>
        /// Stores the attack's defaults on first sight, then applies or restores values. Reload
        /// follows instantReload (0.01 and 0 block delay). Launch angle and both accuracy values
        /// are zeroed only while the upgrade is enabled.
        /// </summary>
        private void ApplyKnownGrappleAttack(Attack attack, bool enabled, bool instantReload)
        {
            if (attack == null) return;
            KnownGrappleAttacks.Add(attack);
            GrappleAttackDefaults defaults;
            if (!_grappleAttackDefaults.TryGetValue(attack, out defaults)) { defaults = new GrappleAttackDefaults { ReloadTime = attack.m_reloadTime, BlockReloadTime = attack.m_blockReloadTime, LaunchAngle = attack.m_launchAngle, ProjectileAccuracy = attack.m_projectileAccuracy, ProjectileAccuracyMin = attack.m_projectileAccuracyMin }; _grappleAttackDefaults[attack] = defaults; }
            attack.m_reloadTime = instantReload ? 0.01f : defaults.ReloadTime;
            attack.m_blockReloadTime = instantReload ? 0f : defaults.BlockReloadTime;
            if (enabled) { attack.m_launchAngle = 0f; attack.m_projectileAccuracy = 0f; attack.m_projectileAccuracyMin = 0f; }
            else { attack.m_launchAngle = defaults.LaunchAngle; attack.m_projectileAccuracy = defaults.ProjectileAccuracy; attack.m_projectileAccuracyMin = defaults.ProjectileAccuracyMin; }
            // Records the attack's projectile name so IsKnownGrappleProjectile can recognize
            // spawned instances.
            if (attack.m_attackProjectile != null) KnownGrappleProjectileNames.Add(NormalizeObjectName(attack.m_attackProjectile.name));
        }
        private static string NormalizeObjectName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("(Clone)", "").Trim();
        }
        internal static bool IsKnownGrappleAttack(Attack attack) { return attack != null && KnownGrappleAttacks.Contains(attack); }
        /// <summary>
        /// Returns false while the upgrade is off. Otherwise a projectile counts as a grapple when
        /// its item is a grappling hook, its normalized name was recorded, or its name contains
        /// "grap" in any case.
        /// </summary>
        internal static bool IsKnownGrappleProjectile(Projectile projectile, ItemDrop.ItemData item)
        {
            if (!ToolsCoreEnabledStatic() || PathfinderGrappleUpgrade == null || !PathfinderGrappleUpgrade.Value) return false;
            if (item != null && IsGrapplingHookItem(item)) return true;
            if (projectile == null || projectile.gameObject == null) return false;
            string name = NormalizeObjectName(projectile.gameObject.name);
            if (KnownGrappleProjectileNames.Contains(name)) return true;
            return name.IndexOf("grap", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static bool IsCrossbowMaxed(Player player)
        {
            if (player == null) return false;
            try { Skills skills = player.GetSkills(); return skills != null && skills.GetSkillLevel(Skills.SkillType.Crossbows) >= 99.999f; }
            catch { return false; }
        }
        /// <summary>
        /// Tests in order: an attack recorded in KnownGrappleAttacks, a drop prefab name containing
        /// "grappling", a shared name containing "grap", and a primary projectile name containing
        /// "grap".
        /// </summary>
        internal static bool IsGrapplingHookItem(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (item.m_shared != null && (KnownGrappleAttacks.Contains(item.m_shared.m_attack) || KnownGrappleAttacks.Contains(item.m_shared.m_secondaryAttack))) return true;
                if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name) && item.m_dropPrefab.name.IndexOf("grappling", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (item.m_shared != null)
                {
                    if (!string.IsNullOrEmpty(item.m_shared.m_name) && item.m_shared.m_name.IndexOf("grap", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    Attack primaryAttack = item.m_shared.m_attack;
                    if (primaryAttack != null && primaryAttack.m_attackProjectile != null && !string.IsNullOrEmpty(primaryAttack.m_attackProjectile.name) && primaryAttack.m_attackProjectile.name.IndexOf("grap", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Requires the main switch, the upgrade, a grappling hook item and a maxed Crossbows skill
        /// for the local player.
        /// </summary>
        internal static bool ShouldInstantGrappleReload(ItemDrop.ItemData item) { return ToolsCoreEnabledStatic() && PathfinderGrappleUpgrade != null && PathfinderGrappleUpgrade.Value && IsGrapplingHookItem(item) && IsCrossbowMaxed(Player.m_localPlayer); }
        /// <summary>
        /// The passed attack is only null-checked. The decision rests on whether the local player's
        /// current weapon is a grappling hook.
        /// </summary>
        internal static bool ShouldStraightenGrappleShot(Attack attack)
        {
            if (!ToolsCoreEnabledStatic() || PathfinderGrappleUpgrade == null || !PathfinderGrappleUpgrade.Value || attack == null) return false;
            try { Player player = Player.m_localPlayer; return player != null && IsGrapplingHookItem(player.GetCurrentWeapon()); }
            catch { return false; }
        }
        private static bool IsHoldingGrapplingHook(Player player)
        {
            if (player == null) return false;
            try { return IsGrapplingHookItem(player.GetCurrentWeapon()); }
            catch { return false; }
        }
        /// <summary>
        /// Only the local player is forced to reel, and only while the auto-reel state set by the
        /// throttled upkeep is active.
        /// </summary>
        internal static bool ShouldForceGrappleReel(Player player) { return Instance != null && Instance._autoReelActive && player != null && ReferenceEquals(player, Player.m_localPlayer); }

        /// <summary>
        /// Removes the core's listed boss patches, then puts a prefix that returns false on
        /// BossPowerRuntime's upkeep methods. A bool prefix returning false makes Harmony skip the
        /// original body. Those prefixes use this host's Harmony id, so UnpatchAll(Id) removes them.
        /// </summary>
        private void NeutralizeOriginalBossModule()
        {
            // Returns early once done, or while the core assembly or Harmony instance is missing,
            // so Update can retry later.
            if (_bossModuleNeutralized || _heimAssembly == null || HarmonyInstance == null) return;
            try
            {
                List<MethodBase> methods = Harmony.GetAllPatchedMethods().ToList();
                foreach (MethodBase method in methods)
                {
                    Patches patches = Harmony.GetPatchInfo(method);
                    if (patches == null) continue;
                    UnpatchOriginalBoss(method, patches.Prefixes); UnpatchOriginalBoss(method, patches.Postfixes); UnpatchOriginalBoss(method, patches.Transpilers); UnpatchOriginalBoss(method, patches.Finalizers);
                }
                // Scans the core assembly for a type named BossPowerRuntime and blocks three of
                // its upkeep methods, so the core's own power logic does not run alongside
                // MaintainPassivePowers.
                foreach (Type type in SafeGetTypes(_heimAssembly))
                {
                    if (type == null) continue;
                    if (string.Equals(type.Name, "BossPowerRuntime", StringComparison.Ordinal)) { PatchOriginalBossRuntimeMethod(type, "MaintainBossPowers"); PatchOriginalBossRuntimeMethod(type, "EnsureBossPower"); PatchOriginalBossRuntimeMethod(type, "RemoveManagedBossPowers"); }
                }
                _bossModuleNeutralized = true;
                Logger.LogInfo("Original HeimToolz BossPowers Harmony patches/runtime neutralized; other modules left untouched.");
            }
            catch (Exception ex) { Logger.LogError("Could not fully neutralize the original BossPowers module: " + ex); }
        }
        private void UnpatchOriginalBoss(MethodBase original, IEnumerable<Patch> patches)
        {
            if (patches == null) return;
            foreach (Patch patch in patches.ToArray())
            {
                MethodInfo patchMethod = patch.PatchMethod;
                Type declaringType = patchMethod != null ? patchMethod.DeclaringType : null;
                if (declaringType == null || declaringType.Assembly != _heimAssembly || !OriginalBossPatchTypes.Contains(declaringType.Name)) continue;
                try { HarmonyInstance.Unpatch(original, patchMethod); }
                catch (Exception ex) { Logger.LogWarning("Could not unpatch " + declaringType.Name + " from " + original.Name + ": " + ex.Message); }
            }
        }
        /// <summary>
        /// Attaches the skip prefix to every method of that name, static or instance, public or
        /// not, so every overload is blocked.
        /// </summary>
        private void PatchOriginalBossRuntimeMethod(Type runtimeType, string methodName)
        {
            MethodInfo prefix = AccessTools.Method(typeof(RuntimeHost), "SkipOriginalBossRuntime");
            if (prefix == null) return;
            MethodInfo[] methods = runtimeType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            for (int i = 0; i < methods.Length; i++)
                if (string.Equals(methods[i].Name, methodName, StringComparison.Ordinal))
                    HarmonyInstance.Patch(methods[i], new HarmonyMethod(prefix));
        }
        /// <summary>
        /// The prefix used by PatchOriginalBossRuntimeMethod. Its constant false return is what
        /// skips the original body.
        /// </summary>
        private static bool SkipOriginalBossRuntime() { return false; }
        /// <summary>
        /// When some types fail to load, returns the ones that did load, so callers can still scan
        /// a partly loadable assembly.
        /// </summary>
        private static Type[] SafeGetTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
        }
        /// <summary>
        /// Keeps one permanent passive effect per boss, in place of the vanilla timed guardian
        /// powers. Each passive is added or removed according to its enable setting and defeat key,
        /// and the vanilla timed effects are removed on every pass.
        /// </summary>
        private void MaintainPassivePowers()
        {
            if (!ToolsCoreEnabled()) { RemoveAllPassiveEffects(); return; }
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null) return;
            SEMan seman = player.GetSEMan();
            if (seman == null) return;
            // Turning the whole module off removes the passives but leaves vanilla timed powers
            // alone, since RemoveVanillaTimedPowers is not reached.
            if (!GetBool("BossPowersEnabled", true)) { RemoveAllPassiveEffects(); return; }
            EnsurePower(seman, "GP_Eikthyr", IsPowerActive("BossEikthyrEnabled", "defeated_eikthyr"));
            EnsurePower(seman, "GP_TheElder", IsPowerActive("BossElderEnabled", "defeated_gdking"));
            EnsurePower(seman, "GP_Bonemass", IsPowerActive("BossBonemassEnabled", "defeated_bonemass"));
            EnsurePower(seman, "GP_Moder", IsPowerActive("BossModerEnabled", "defeated_dragon"));
            EnsurePower(seman, "GP_Yagluth", IsPowerActive("BossYagluthEnabled", "defeated_goblinking"));
            EnsurePower(seman, "GP_Queen", IsPowerActive("BossQueenEnabled", "defeated_queen"));
            EnsurePower(seman, "GP_Fader", IsPowerActive("BossFaderEnabled", "defeated_fader"));
            RemoveVanillaTimedPowers(seman);
        }
        /// <summary>
        /// The lookup hash comes from the same "HeimPassive_" name that GetOrCreatePassiveEffect
        /// gives the effect object. An inactive power is removed. An active one is added when
        /// missing, and both the template and the active instance are reconfigured, so config
        /// changes apply without re-adding.
        /// </summary>
        private void EnsurePower(SEMan seman, string vanillaName, bool shouldBeActive)
        {
            string passiveName = "HeimPassive_" + vanillaName;
            int hash = StableHash(passiveName);
            if (!shouldBeActive) { if (seman.GetStatusEffect(hash) != null) seman.RemoveStatusEffect(hash, true); return; }
            SE_Stats template = GetOrCreatePassiveEffect(vanillaName); if (template == null) return;
            ConfigurePassiveEffect(template, vanillaName);
            StatusEffect active = seman.GetStatusEffect(hash);
            // Passes 0 for the ttl argument, and ttl and cooldown are zeroed again below, so the
            // effect is not given a timed duration.
            if (active == null) active = seman.AddStatusEffect(template, false, 0, 0f, -1);
            SE_Stats activeStats = active as SE_Stats; if (activeStats != null) ConfigurePassiveEffect(activeStats, vanillaName);
            if (active != null) { active.m_ttl = 0f; active.m_cooldown = 0f; }
        }
        /// <summary>
        /// Builds an SE_Stats that copies the vanilla effect's name, tooltip and icon, with no
        /// timer and no start or stop messages. When the vanilla effect is missing it returns null,
        /// and the next upkeep tick tries again.
        /// </summary>
        private SE_Stats GetOrCreatePassiveEffect(string vanillaName)
        {
            SE_Stats existing; if (_passiveEffects.TryGetValue(vanillaName, out existing) && existing != null) return existing;
            StatusEffect vanilla = FindVanillaEffect(vanillaName);
            if (vanilla == null) { Logger.LogWarning("Could not find vanilla status effect " + vanillaName + ". Its passive HUD icon will be retried."); return null; }
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = "HeimPassive_" + vanillaName;
            effect.m_name = vanilla.m_name; effect.m_tooltip = vanilla.m_tooltip; effect.m_icon = vanilla.m_icon;
            effect.m_ttl = 0f; effect.m_cooldown = 0f; effect.m_startMessage = string.Empty; effect.m_stopMessage = string.Empty;
            _passiveEffects[vanillaName] = effect;
            return effect;
        }
        /// <summary>
        /// Matches ObjectDB status effects by exact object name. A request for GP_Fader also
        /// accepts an effect named GP_Ashlands. Only found effects are cached.
        /// </summary>
        private StatusEffect FindVanillaEffect(string vanillaName)
        {
            StatusEffect cached; if (_vanillaEffects.TryGetValue(vanillaName, out cached) && cached != null) return cached;
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null) return null;
            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            {
                if (effect == null) continue;
                bool exact = string.Equals(effect.name, vanillaName, StringComparison.Ordinal);
                bool ashlands = string.Equals(vanillaName, "GP_Fader", StringComparison.Ordinal) && string.Equals(effect.name, "GP_Ashlands", StringComparison.Ordinal);
                if (!exact && !ashlands) continue;
                _vanillaEffects[vanillaName] = effect; return effect;
            }
            return null;
        }
        /// <summary>
        /// First resets every changed stat to neutral (0 for modifiers, 1 for multipliers), then
        /// sets only the named power's values. For example, an Eikthyr reduction of 60 gives -0.6,
        /// Elder regen 30 gives 1.3, and Moder speed 10 gives 0.1. GP_Fader keeps only neutral
        /// values.
        /// </summary>
        private void ConfigurePassiveEffect(SE_Stats effect, string vanillaName)
        {
            if (effect == null) return;
            effect.m_ttl = 0f; effect.m_cooldown = 0f;
            effect.m_runStaminaDrainModifier = 0f; effect.m_jumpStaminaUseModifier = 0f; effect.m_swimStaminaUseModifier = 0f;
            effect.m_healthRegenMultiplier = 1f; effect.m_blockStaminaUseModifier = 0f; effect.m_addMaxCarryWeight = 0f;
            effect.m_speedModifier = 0f; effect.m_skillLevel = 0; effect.m_skillLevelModifier = 0f; effect.m_eitrRegenMultiplier = 1f;
            effect.m_sneakStaminaUseModifier = 0f; effect.m_damageModifier = 1f;
            if (vanillaName == "GP_Eikthyr") { effect.m_runStaminaDrainModifier = -ReductionPercent(GetFloat("EikthyrRunStaminaReduction", 60f)); effect.m_jumpStaminaUseModifier = -ReductionPercent(GetFloat("EikthyrJumpStaminaReduction", 60f)); effect.m_swimStaminaUseModifier = -ReductionPercent(GetFloat("EikthyrSwimStaminaReduction", 60f)); }
            else if (vanillaName == "GP_TheElder") { effect.m_healthRegenMultiplier = 1f + Percent(GetFloat("ElderHealthRegen", 30f)); }
            else if (vanillaName == "GP_Bonemass") { effect.m_blockStaminaUseModifier = -ReductionPercent(GetFloat("BonemassBlockStaminaReduction", 100f)); }
            else if (vanillaName == "GP_Moder") { effect.m_addMaxCarryWeight = GetFloat("ModerCarryWeight", 300f); effect.m_speedModifier = Percent(GetFloat("ModerMovementSpeed", 10f)); }
            else if (vanillaName == "GP_Yagluth") { effect.m_skillLevel = Skills.SkillType.Farming; effect.m_skillLevelModifier = GetFloat("YagluthFarmingSkill", 25f); }
            else if (vanillaName == "GP_Queen") { effect.m_eitrRegenMultiplier = 1f + Percent(GetFloat("QueenEitrRegen", 100f)); effect.m_sneakStaminaUseModifier = -ReductionPercent(GetFloat("QueenSneakStaminaReduction", 100f)); }
        }
        /// <summary>
        /// Removes each vanilla power by the hash of its own effect, which is separate from the
        /// passive effects' hashes.
        /// </summary>
        private void RemoveVanillaTimedPowers(SEMan seman)
        {
            for (int i = 0; i < ManagedPowerNames.Length; i++)
            {
                StatusEffect vanilla = FindVanillaEffect(ManagedPowerNames[i]); if (vanilla == null) continue;
                int hash = vanilla.NameHash(); if (seman.GetStatusEffect(hash) != null) seman.RemoveStatusEffect(hash, true);
            }
        }
        /// <summary>
        /// Removes the passives by hashing the same prefixed names EnsurePower uses, so it works
        /// even when no effect object has been created.
        /// </summary>
        private void RemoveAllPassiveEffects()
        {
            Player player = Player.m_localPlayer; if (player == null) return;
            SEMan seman = player.GetSEMan(); if (seman == null) return;
            for (int i = 0; i < ManagedPowerNames.Length; i++)
            {
                int hash = StableHash("HeimPassive_" + ManagedPowerNames[i]);
                if (seman.GetStatusEffect(hash) != null) seman.RemoveStatusEffect(hash, true);
            }
        }
        /// <summary>
        /// Needs the main switch, the boss module and the per-boss setting, all defaulting to true.
        /// Unless BossPowersRequireDefeat is false, the world's global defeat key must also be set.
        /// </summary>
        internal bool IsPowerActive(string enabledField, string defeatKey)
        {
            if (!ToolsCoreEnabled() || !GetBool("BossPowersEnabled", true) || !GetBool(enabledField, true)) return false;
            if (!GetBool("BossPowersRequireDefeat", true)) return true;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(defeatKey);
        }
        internal bool IsEikthyrActive() { return IsPowerActive("BossEikthyrEnabled", "defeated_eikthyr"); }
        internal bool IsElderActive() { return IsPowerActive("BossElderEnabled", "defeated_gdking"); }
        internal bool IsBonemassActive() { return IsPowerActive("BossBonemassEnabled", "defeated_bonemass"); }
        internal bool IsModerActive() { return IsPowerActive("BossModerEnabled", "defeated_dragon"); }
        internal bool IsYagluthActive() { return IsPowerActive("BossYagluthEnabled", "defeated_goblinking"); }
        internal bool IsQueenActive() { return IsPowerActive("BossQueenEnabled", "defeated_queen"); }
        internal bool IsFaderActive() { return IsPowerActive("BossFaderEnabled", "defeated_fader"); }
        internal bool BossModuleEnabled() { return ToolsCoreEnabled() && GetBool("BossPowersEnabled", true); }
        internal bool ModerTailwindEnabled() { return IsModerActive() && GetBool("ModerTailwind", true); }
        internal float GetConfiguredFloat(string fieldName, float fallback) { return GetFloat(fieldName, fallback); }
        internal bool GetConfiguredBool(string fieldName, bool fallback) { return GetBool(fieldName, fallback); }
        internal ConfigFile GetToolsConfigFile() { return _heimPlugin != null ? _heimPlugin.Config : null; }
        internal void ToolsLogInfo(string message) { Logger.LogInfo(message); }
        internal void ToolsLogWarning(string message) { Logger.LogWarning(message); }
        internal void ToolsLogError(string message) { Logger.LogError(message); }
        /// <summary>
        /// Reads the core's MasterEnabled field. When the field or the core is missing, the
        /// fallback keeps everything on.
        /// </summary>
        internal bool ToolsCoreEnabled() { return GetBool("MasterEnabled", true); }
        internal static bool ToolsCoreEnabledStatic() { return Instance != null && Instance.ToolsCoreEnabled(); }
        /// <summary>
        /// A missing field or a value that cannot be converted falls back to the given default.
        /// </summary>
        private bool GetBool(string fieldName, bool fallback) { object value = GetConfigValue(fieldName); if (value == null) return fallback; try { return Convert.ToBoolean(value); } catch { return fallback; } }
        private float GetFloat(string fieldName, float fallback) { object value = GetConfigValue(fieldName); if (value == null) return fallback; try { return Convert.ToSingle(value); } catch { return fallback; } }
        /// <summary>
        /// Finds the first field with this name in any core type, with any visibility, static or
        /// instance. Instance fields are read only from the core plugin, and only if that field's
        /// declaring type matches it. The value comes from the entry's Value property, or else
        /// BoxedValue.
        /// </summary>
        private object GetConfigValue(string fieldName)
        {
            if (_heimAssembly == null) LocateHeimToolz();
            if (_heimAssembly == null) return null;
            FieldInfo field;
            if (!_configFields.TryGetValue(fieldName, out field))
            {
                foreach (Type type in SafeGetTypes(_heimAssembly))
                {
                    if (type == null) continue;
                    field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    if (field != null) { _configFields[fieldName] = field; break; }
                }
            }
            if (field == null) return null;
            try
            {
                object target = null;
                if (!field.IsStatic)
                {
                    target = _heimPlugin;
                    if (target == null || !field.DeclaringType.IsInstanceOfType(target)) return null;
                }
                object entry = field.GetValue(target);
                if (entry == null) return null;
                PropertyInfo valueProperty = entry.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                if (valueProperty != null) return valueProperty.GetValue(entry, null);
                PropertyInfo boxedProperty = entry.GetType().GetProperty("BoxedValue", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (boxedProperty != null) return boxedProperty.GetValue(entry, null);
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Converts a percent to a fraction with no upper limit. For example, 150 gives 1.5 and -20
        /// gives 0.
        /// </summary>
        internal static float Percent(float value) { return Mathf.Max(0f, value) / 100f; }
        /// <summary>
        /// Clamps to the range 0 to 100 before converting. For example, 150 gives 1 and -5 gives 0.
        /// </summary>
        internal static float ReductionPercent(float value) { return Mathf.Clamp(value, 0f, 100f) / 100f; }
        /// <summary>
        /// Two accumulators, both seeded with 5381, take characters in turn: even positions feed
        /// hash1 and odd positions feed hash2. A '\0' ends the input early. The result is hash1
        /// plus hash2 times 1566083941, with overflow wrapping in the unchecked block.
        /// </summary>
        private static int StableHash(string text)
        {
            unchecked
            {
                int hash1 = 5381;
                int hash2 = hash1;
                for (int i = 0; i < text.Length && text[i] != '\0'; i++)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ text[i];
                    i++;
                    if (i >= text.Length || text[i] == '\0') break;
                    hash2 = ((hash2 << 5) + hash2) ^ text[i];
                }
                return hash1 + (hash2 * 1566083941);
            }
        }

        /// <summary>
        /// Returns true when the local player appears in the ship's private m_players collection,
        /// or when GetControlledShip on the local player returns this ship. Each check is read by
        /// reflection and ignores its own failures.
        /// </summary>
        internal static bool IsLocalPlayerAboard(Ship ship)
        {
            if (ship == null || Player.m_localPlayer == null) return false;
            try
            {
                FieldInfo playersField = AccessTools.Field(typeof(Ship), "m_players");
                if (playersField != null)
                {
                    IEnumerable players = playersField.GetValue(ship) as IEnumerable;
                    if (players != null)
                        foreach (object player in players)
                            if (ReferenceEquals(player, Player.m_localPlayer)) return true;
                }
            }
            catch { }
            try
            {
                MethodInfo controlled = AccessTools.Method(typeof(Player), "GetControlledShip");
                if (controlled != null)
                {
                    object controlledShip = controlled.Invoke(Player.m_localPlayer, null);
                    if (ReferenceEquals(controlledShip, ship)) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
