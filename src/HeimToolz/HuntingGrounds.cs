/*
 * Keeps wild creature populations topped up around buildable spawner markers. EnsureRegistered
 * builds inactive chest-based templates for deer, boar, neck and for creatures found in
 * SpawnSystem data, then adds them to the hammer's piece table with trophy, wood and stone
 * recipes. After placement, the placement code finds the chest-named network object that results
 * and writes the species into its ZDO under "HeimHuntingSpecies". It then adds barrel and trophy
 * visuals and records the marker in Markers. Tick prunes dead markers, rescans for stamped ZDOs
 * every 5 seconds, and lets each owned marker near the local player spawn one animal per interval
 * while the nearby count is below the species cap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz
{
    internal static class HuntingGrounds
    {
        /// <summary>
        /// Describes one discovered creature spawner. Species is the creature prefab name, used
        /// both as the MobDefinitions key and as the name passed to SpawnAnimal. Biome is the text
        /// shown in brackets in the piece name, or "Unknown" when none was found. TrophyPrefab may
        /// be empty. Template is the inactive build-piece clone made by CreateSpawnerPrefab.
        /// </summary>
        private sealed class MobSpawnerDefinition
        {
            internal string Species;
            internal string Biome;
            internal string DisplayName;
            internal string TrophyPrefab;
            internal GameObject Template;
        }

        /// <summary>
        /// Names given to the three fixed templates. EnsureNetworkPrefabs maps each name back to
        /// its species in SpeciesByTemplateName, so GetSpeciesForPiece can resolve a selected build
        /// piece.
        /// </summary>
        internal const string DeerSpawnerPrefabName = "heim_hunting_deer_spawner";
        internal const string BoarSpawnerPrefabName = "heim_hunting_boar_spawner";
        internal const string NeckSpawnerPrefabName = "heim_hunting_neck_spawner";

        /// <summary>
        /// Runtime record for one marker. View identifies the placed network object, Species is the
        /// creature prefab name to spawn, and NextSpawn is a Time.time deadline that Tick compares
        /// against.
        /// </summary>
        private sealed class MarkerState
        {
            internal ZNetView View;
            internal string Species;
            internal float NextSpawn;
        }

        /// <summary>
        /// The three fixed templates. Each stays null until EnsureNetworkPrefabs manages to clone a
        /// chest prefab, and is rebuilt, with the hammer flag reset, whenever Unity reports it
        /// destroyed.
        /// </summary>
        private static GameObject _deerSpawnerPrefab;
        private static GameObject _boarSpawnerPrefab;
        private static GameObject _neckSpawnerPrefab;
        /// <summary>
        /// Discovered creatures keyed by creature prefab name, ignoring case, so "leech" and
        /// "Leech" are one entry; the first registration of a species is kept.
        /// </summary>
        private static readonly Dictionary<string, MobSpawnerDefinition> MobDefinitions =
            new Dictionary<string, MobSpawnerDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps template GameObject names to species for both fixed and discovered templates,
        /// ignoring case; GetSpeciesForPiece and EnsureHammerPieces read it.
        /// </summary>
        private static readonly Dictionary<string, string> SpeciesByTemplateName =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Discovered templates in registration order. EnsureHammerPieces adds each one to the
        /// hammer table and later checks that each is still there.
        /// </summary>
        private static readonly List<GameObject> BiomeSpawnerPrefabs =
            new List<GameObject>();
        /// <summary>
        /// Unscaled-time deadline that limits DiscoverBiomeSpawnerDefinitions to one scene scan per
        /// 10 seconds.
        /// </summary>
        private static float _nextMobDiscovery;
        /// <summary>
        /// Live markers keyed by the ZNetView's Unity instance ID. The ID stays fixed for the life
        /// of the object, so registering the same view again updates its record instead of adding a
        /// second one.
        /// </summary>
        private static readonly Dictionary<int, MarkerState> Markers = new Dictionary<int, MarkerState>();
        /// <summary>
        /// Scratch list reused by Tick. Dead keys are gathered first and removed after the loop,
        /// because a Dictionary cannot be modified while it is being enumerated.
        /// </summary>
        private static readonly List<int> DeadMarkerIds = new List<int>();
        /// <summary>
        /// True once the templates have been added to the hammer table. It is cleared whenever a
        /// template is created, so the next EnsureHammerPieces pass adds the new template.
        /// </summary>
        private static bool _hammerRegistered;
        /// <summary>
        /// Unscaled-time deadline: EnsureRegistered does its work at most once every 2 seconds.
        /// </summary>
        private static float _nextRegisterAttempt;
        /// <summary>
        /// Game-time deadline for Tick's scene-wide marker rescan, moved 5 seconds ahead on each
        /// rescan.
        /// </summary>
        private static float _nextMarkerSweep;
        /// <summary>
        /// Pending-placement state set by BeginPlacement and read by CompletePendingPlacement and
        /// TryStampPendingPlacement. ThreadStatic gives each thread its own copy, starting at null
        /// or default, so begin, stamp and end must run on the same thread.
        /// </summary>
        [ThreadStatic] private static string _pendingPlacementSpecies;
        [ThreadStatic] private static string _pendingTemplateOriginalName;
        [ThreadStatic] private static GameObject _pendingTemplate;
        [ThreadStatic] private static GameObject _pendingGhost;
        [ThreadStatic] private static Vector3 _pendingPlacementPosition;
        [ThreadStatic] private static bool _hasPendingPlacementPosition;

        /// <summary>
        /// Never null: it is an empty string when nothing is pending, so callers can test it
        /// without a null check.
        /// </summary>
        internal static string PendingPlacementSpecies { get { return _pendingPlacementSpecies ?? ""; } }

        /// <summary>
        /// Feature gate checked first by the public entry points. It is false when the plugin
        /// instance is missing or when either the master setting or the hunting-grounds setting is
        /// off.
        /// </summary>
        internal static bool Active
        {
            get
            {
                return HeimToolzPlugin.Instance != null &&
                       HeimToolzPlugin.MasterEnabled.Value &&
                       HeimToolzPlugin.HuntingGroundsEnabled.Value;
            }
        }


        /// <summary>
        /// Throttled setup entry point. The templates must exist before EnsureHammerPieces can add
        /// them, which is why the two calls run in this order.
        /// </summary>
        internal static void EnsureRegistered()
        {
            if (!Active)
                return;

            if (Time.unscaledTime < _nextRegisterAttempt)
                return;

            // The deadline moves before the work is done, so a call that fails still blocks
            // retries. For example, a call at unscaled time 10.5 blocks further attempts until
            // 12.5.
            _nextRegisterAttempt = Time.unscaledTime + 2f;

            EnsureNetworkPrefabs();
            EnsureHammerPieces();
        }

        /// <summary>
        /// Adds or updates the record for a placed marker, ignoring null views and empty species.
        /// An existing record keeps its spawn schedule and only has its species replaced, so the
        /// several stamping paths and the periodic rescan can all call this without resetting
        /// timers.
        /// </summary>
        internal static void RegisterMarker(ZNetView view, string species)
        {
            if (view == null || string.IsNullOrEmpty(species))
                return;

            int key = view.GetInstanceID();
            MarkerState state;
            if (!Markers.TryGetValue(key, out state))
            {
                state = new MarkerState();
                state.View = view;
                // A new marker's first spawn falls at a random point 1 to 3 seconds ahead, which
                // spreads out markers registered in the same sweep.
                state.NextSpawn = Time.time + UnityEngine.Random.Range(1f, 3f);
                Markers[key] = state;
            }

            state.Species = species;
        }

        /// <summary>
        /// Each call runs three phases in order. First it drops records whose view or GameObject is
        /// gone. Next, on a 5-second timer, it rediscovers stamped markers, such as ones loaded
        /// with the world, by reading every ZNetView's ZDO. Last it runs the spawn check for each
        /// remaining record, which needs a local player.
        /// </summary>
        internal static void Tick()
        {
            if (!Active)
                return;

            DeadMarkerIds.Clear();

            foreach (KeyValuePair<int, MarkerState> pair in Markers)
            {
                MarkerState state = pair.Value;
                // Unity's overloaded == makes destroyed views and objects compare equal to null;
                // this is how markers removed from the world are detected.
                if (state == null || state.View == null || state.View.gameObject == null)
                {
                    DeadMarkerIds.Add(pair.Key);
                }
            }

            for (int i = 0; i < DeadMarkerIds.Count; i++)
            {
                Markers.Remove(DeadMarkerIds[i]);
            }

            // The FindObjectsOfType scan covers the whole scene, so it runs once per 5 seconds of
            // game time. An exception ends that scan quietly, and the next sweep tries again.
            if (Time.time >= _nextMarkerSweep)
            {
                _nextMarkerSweep = Time.time + 5f;
                try
                {
                    ZNetView[] views = UnityEngine.Object.FindObjectsOfType<ZNetView>();
                    for (int v = 0; v < views.Length; v++)
                    {
                        ZNetView view = views[v];
                        if (view == null || !view.IsValid())
                            continue;

                        string species = ReadMarkerSpecies(view.gameObject);
                        if (!string.IsNullOrEmpty(species))
                        {
                            RegisterMarker(view, species);
                            // ConfigurePlacedMarker is reapplied on every sweep, because a marker
                            // loaded from the world starts as a plain chest. Repeated calls find
                            // the existing component and visual children and do not add them
                            // twice.
                            ConfigurePlacedMarker(view.gameObject, species);
                        }
                    }
                }
                catch
                {
                }
            }

            // Spawning is tied to the local player: without one nothing spawns, and the range test
            // measures only this player's distance.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            foreach (KeyValuePair<int, MarkerState> pair in Markers)
            {
                MarkerState state = pair.Value;
                if (state == null || state.View == null || state.View.gameObject == null)
                    continue;

                if (string.IsNullOrEmpty(state.Species))
                    continue;

                if (Time.time < state.NextSpawn)
                    continue;

                // The next attempt is scheduled before the ownership, range and cap checks, so a
                // skipped marker still waits a full interval. The interval setting has a floor of
                // 5 seconds: a setting of 2 gives 5, and a setting of 30 gives 30.
                state.NextSpawn = Time.time + Mathf.Max(5f, HeimToolzPlugin.HuntingSpawnInterval.Value);

                GameObject markerObject = state.View.gameObject;
                // Only the client that owns the marker's ZNetView spawns animals, so several
                // clients standing near one marker do not each add animals.
                if (!IsOwner(markerObject))
                    continue;

                float range = HeimToolzPlugin.HuntingPlayerRange.Value;
                float distSqr = (player.transform.position - markerObject.transform.position).sqrMagnitude;
                // Squared distances avoid a square root. With a range of 40, the squared distance
                // must be at most 1600.
                if (distSqr > range * range)
                    continue;

                float spawnRadius = HeimToolzPlugin.HuntingSpawnRadius.Value;
                // Cap and count belong to each marker separately. When two markers of one species
                // have overlapping radii, animals inside both radii count against both caps.
                int cap = GetPopulationCap(state.Species);
                // Animals are counted out to at least 5, where TryFindSpawnPoint puts the nearest.
                int current = CountNearbySpecies(markerObject.transform.position, Mathf.Max(spawnRadius, 5f), state.Species);
                // At or above the cap nothing spawns this interval. For example, a cap of 4 with 4
                // matching animals nearby is skipped.
                if (current >= cap)
                    continue;

                // Up to 8 point searches run, each making up to 12 random tries in
                // TryFindSpawnPoint, for at most 96 candidates. The loop stops after the first
                // animal is created, so a marker adds at most one animal per interval. A failed
                // SpawnAnimal uses up one attempt, and the loop tries another point.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point;
                    if (!TryFindSpawnPoint(markerObject.transform.position, spawnRadius, out point))
                        continue;

                    GameObject spawned = SpawnAnimal(state.Species, point);
                    if (spawned != null)
                        break;
                }
            }
        }

        /// <summary>
        /// Stamps a marker after the game's own placement has already run, near a position the
        /// caller supplies. It scans every valid ZNetView for a prefab name containing "chest"
        /// within 2 units and takes the nearest; unlike CompletePendingPlacement, it does not
        /// require a Piece component. A missing marker or ZDO only logs a warning.
        /// </summary>
        internal static void FinalizeNativePlacement(string species, Vector3 position)
        {
            if (string.IsNullOrEmpty(species))
                return;

            ZNetView best = null;
            float bestDist = float.MaxValue;
            try
            {
                ZNetView[] views = UnityEngine.Object.FindObjectsOfType<ZNetView>();
                for (int i = 0; i < views.Length; i++)
                {
                    ZNetView view = views[i];
                    if (view == null || view.gameObject == null || !view.IsValid())
                        continue;

                    GameObject go = view.gameObject;
                    string prefabName = GetPrefabName(go);
                    if (prefabName.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    float dist = (go.transform.position - position).sqrMagnitude;
                    // The limit is a squared distance: 4 means 2 units. A chest 1.5 units away
                    // (2.25) qualifies; one 2.5 units away (6.25) does not.
                    if (dist > 4f)
                        continue;

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = view;
                    }
                }
            }
            catch
            {
            }

            if (best == null)
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: vanilla placement completed but marker could not be found.");
                return;
            }

            try
            {
                ZDO zdo = best.GetZDO();
                if (zdo == null)
                {
                    Debug.LogWarning("HeimToolz Hunting Grounds: placed marker has no ZDO.");
                    return;
                }

                zdo.Set("HeimHuntingSpecies", species);
                ConfigurePlacedMarker(best.gameObject, species);
                RegisterMarker(best, species);
                Debug.Log("HeimToolz Hunting Grounds: finalized " + species + " marker at " + best.gameObject.transform.position + ".");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: failed finalizing native marker: " + ex.Message);
            }
        }

        /// <summary>
        /// Places a spawner directly instead of letting the game build the template. It returns
        /// false when the feature is off, the piece is not a spawner, or resources are short
        /// (unless cheated). It also returns false when the chest cannot be created or stamped, in
        /// which case the chest is passed to ZNetScene.Destroy. Resources are taken only after the
        /// ZDO stamp succeeds, so no failure path costs the player items.
        /// </summary>
        internal static bool TryDirectPlace(Player player, Piece piece, Vector3 position, Quaternion rotation, bool cheated)
        {
            if (!Active || player == null || piece == null)
                return false;

            string species = GetSpeciesForPiece(piece);
            if (string.IsNullOrEmpty(species))
                return false;

            if (!cheated && !HasSpawnerResources(player, species))
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: missing resources for " + species + " spawner.");
                return false;
            }

            // The marker is a real chest instance, so it carries the chest's ZNetView and ZDO. The
            // hunting template itself has had its ZNetView removed.
            GameObject markerObject = SpawnNativeMarker(position, rotation);
            if (markerObject == null)
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: failed to directly place native marker.");
                return false;
            }

            ZNetView view = markerObject.GetComponent<ZNetView>();
            // Without a valid view there is no ZDO to hold the species, so the object is destroyed
            // rather than left behind as an ordinary chest.
            if (view == null || !view.IsValid())
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: direct marker has no valid ZNetView.");
                try
                {
                    if (ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(markerObject);
                }
                catch
                {
                }
                return false;
            }

            try
            {
                ZDO zdo = view.GetZDO();
                if (zdo == null)
                    throw new Exception("No ZDO on placed marker.");
                zdo.Set("HeimHuntingSpecies", species);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: failed to stamp direct marker: " + ex.Message);
                try
                {
                    if (ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(markerObject);
                }
                catch
                {
                }
                return false;
            }

            if (!cheated)
                ConsumeSpawnerResources(player, species);

            ConfigurePlacedMarker(markerObject, species);
            RegisterMarker(view, species);
            Debug.Log("HeimToolz Hunting Grounds: directly placed " + species + " marker at " + markerObject.transform.position + ".");
            return true;
        }

        /// <summary>
        /// Creates a wooden chest at the given pose. It first looks up ZNetScene's
        /// Instantiate(string, Vector3, Quaternion) by reflection and calls it. If that method is
        /// absent, throws or returns nothing, it fetches "piece_chest_wood", then "piece_chest", by
        /// name and clones it with Object.Instantiate. Returns null when both ways fail or there is
        /// no ZNetScene.
        /// </summary>
        private static GameObject SpawnNativeMarker(Vector3 position, Quaternion rotation)
        {
            if (ZNetScene.instance == null)
                return null;

            GameObject markerObject = null;

            try
            {
                MethodInfo instantiate = AccessTools.Method(
                    typeof(ZNetScene),
                    "Instantiate",
                    new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion) });

                if (instantiate != null)
                {
                    markerObject = instantiate.Invoke(ZNetScene.instance, new object[] { "piece_chest_wood", position, rotation }) as GameObject;
                }
            }
            catch
            {
            }

            if (markerObject != null)
                return markerObject;

            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                if (prefab == null)
                    prefab = ZNetScene.instance.GetPrefab("piece_chest");

                if (prefab != null)
                    markerObject = UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            catch
            {
            }

            return markerObject;
        }

        /// <summary>
        /// Checks the recipe that ConfigurePiece sets: 10 wood, 10 stone and one trophy, counted by
        /// the items' shared names. If the species' trophy cannot be resolved to a shared name,
        /// only wood and stone are required.
        /// </summary>
        private static bool HasSpawnerResources(Player player, string species)
        {
            if (player == null)
                return false;

            try
            {
                FieldInfo noCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
                // The player's private m_noPlacementCost field, read by reflection, waives every
                // cost when true. If reading it fails, the normal inventory checks apply.
                if (noCost != null && Convert.ToBoolean(noCost.GetValue(player)))
                    return true;
            }
            catch
            {
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return false;

            if (inventory.CountItems("$item_wood", -1, true) < 10)
                return false;
            if (inventory.CountItems("$item_stone", -1, true) < 10)
                return false;

            string trophyShared = GetTrophySharedName(species);
            if (!string.IsNullOrEmpty(trophyShared))
            {
                if (inventory.CountItems(trophyShared, -1, true) < 1)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the same amounts that HasSpawnerResources checks and honours the same no-cost
        /// flag. It does not check counts itself, so callers check first, as TryDirectPlace does.
        /// </summary>
        private static void ConsumeSpawnerResources(Player player, string species)
        {
            if (player == null)
                return;

            try
            {
                FieldInfo noCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
                if (noCost != null && Convert.ToBoolean(noCost.GetValue(player)))
                    return;
            }
            catch
            {
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return;

            inventory.RemoveItem("$item_wood", 10, -1, true);
            inventory.RemoveItem("$item_stone", 10, -1, true);

            string trophyShared = GetTrophySharedName(species);
            if (!string.IsNullOrEmpty(trophyShared))
                inventory.RemoveItem(trophyShared, 1, -1, true);
        }

        /// <summary>
        /// Prepares for the game's own placement of a spawner. If the selected build piece maps to
        /// a species, it records the species and renames both the template and the current
        /// placement ghost to "piece_chest_wood". It keeps the ghost's position at this moment for
        /// CompletePendingPlacement. When the feature is off or the selection is not a spawner, it
        /// returns false with nothing pending. EndPlacement must follow to restore the template's
        /// name.
        /// </summary>
        internal static bool BeginPlacement(Player player)
        {
            // Restores any template still renamed by an earlier call before renaming a new one.
            // Without this, a second call would save "piece_chest_wood" as the original name, and
            // the real name would be lost.
            EndPlacement();

            if (!Active || player == null)
                return false;

            Piece selected = GetSelectedBuildPiece(player);
            if (selected == null)
                return false;

            string species = GetSpeciesForPiece(selected);
            if (string.IsNullOrEmpty(species))
                return false;

            _pendingPlacementSpecies = species;
            _pendingTemplate = selected.gameObject;

            if (_pendingTemplate != null)
            {
                _pendingTemplateOriginalName = _pendingTemplate.name;
                _pendingTemplate.name = "piece_chest_wood";
            }

            _pendingGhost = FindPlacementGhost(player);
            if (_pendingGhost != null)
            {
                _pendingPlacementPosition = _pendingGhost.transform.position;
                _hasPendingPlacementPosition = true;
                _pendingGhost.name = "piece_chest_wood";
            }

            return true;
        }

        /// <summary>
        /// Undoes BeginPlacement's template rename and clears every pending field, leaving
        /// PendingPlacementSpecies empty. When nothing is pending the rename is skipped, so calling
        /// it twice is harmless.
        /// </summary>
        internal static void EndPlacement()
        {
            try
            {
                if (_pendingTemplate != null && !string.IsNullOrEmpty(_pendingTemplateOriginalName))
                    _pendingTemplate.name = _pendingTemplateOriginalName;
            }
            catch
            {
            }

            _pendingPlacementSpecies = "";
            _pendingTemplateOriginalName = "";
            _pendingTemplate = null;
            _pendingGhost = null;
            _pendingPlacementPosition = Vector3.zero;
            _hasPendingPlacementPosition = false;
        }

        /// <summary>
        /// Finds the selected build piece without knowing the name of the player's field. It reads
        /// every Player instance field whose type is PieceTable or derived from it, and invokes
        /// that table's GetSelectedPiece by reflection. The result may be a GameObject, whose Piece
        /// component is returned even if null, or a Piece. The first table that yields either wins,
        /// and any reflection error ends the search with null.
        /// </summary>
        private static Piece GetSelectedBuildPiece(Player player)
        {
            if (player == null)
                return null;

            try
            {
                FieldInfo[] fields = typeof(Player).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (!typeof(PieceTable).IsAssignableFrom(fields[i].FieldType))
                        continue;

                    PieceTable table = fields[i].GetValue(player) as PieceTable;
                    if (table == null)
                        continue;

                    MethodInfo method = AccessTools.Method(table.GetType(), "GetSelectedPiece");
                    if (method == null)
                        continue;

                    object result = method.Invoke(table, null);
                    GameObject go = result as GameObject;
                    if (go != null)
                        return go.GetComponent<Piece>();

                    Piece piece = result as Piece;
                    if (piece != null)
                        return piece;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the first non-null GameObject field on Player whose field name contains "ghost",
        /// ignoring case. Returns null when no such field is set or reflection fails.
        /// </summary>
        private static GameObject FindPlacementGhost(Player player)
        {
            if (player == null)
                return null;

            try
            {
                FieldInfo[] fields = typeof(Player).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType != typeof(GameObject))
                        continue;

                    string name = fields[i].Name ?? "";
                    if (name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    GameObject go = fields[i].GetValue(player) as GameObject;
                    if (go != null)
                        return go;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Finishes a placement begun with BeginPlacement by finding the new marker; it needs both
        /// a pending species and the saved ghost position. Candidates are valid ZNetViews that have
        /// a Piece component and a prefab name containing "chest". The nearest one is stamped,
        /// configured and registered. The pending state is not cleared here; EndPlacement does
        /// that.
        /// </summary>
        internal static bool CompletePendingPlacement()
        {
            if (string.IsNullOrEmpty(PendingPlacementSpecies) || !_hasPendingPlacementPosition)
                return false;

            ZNetView best = null;
            float bestDist = float.MaxValue;
            try
            {
                ZNetView[] views = UnityEngine.Object.FindObjectsOfType<ZNetView>();
                for (int i = 0; i < views.Length; i++)
                {
                    ZNetView view = views[i];
                    if (view == null || view.gameObject == null || !view.IsValid())
                        continue;

                    GameObject go = view.gameObject;
                    if (go.GetComponent<Piece>() == null)
                        continue;

                    string prefabName = GetPrefabName(go);
                    if (prefabName.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    float dist = (go.transform.position - _pendingPlacementPosition).sqrMagnitude;
                    // 9 is 3 units squared, measured from the ghost position saved by
                    // BeginPlacement rather than from the final placement point.
                    if (dist > 9f)
                        continue;

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = view;
                    }
                }
            }
            catch
            {
            }

            if (best == null)
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: placed native marker was not found after PlacePiece.");
                return false;
            }

            try
            {
                ZDO zdo = best.GetZDO();
                if (zdo == null)
                    return false;

                zdo.Set("HeimHuntingSpecies", PendingPlacementSpecies);
                ConfigurePlacedMarker(best.gameObject, PendingPlacementSpecies);
                RegisterMarker(best, PendingPlacementSpecies);
                Debug.Log("HeimToolz Hunting Grounds: registered " + PendingPlacementSpecies + " marker at " + best.gameObject.transform.position + ".");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimToolz Hunting Grounds: failed to finalize placed marker: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stamps one given view during a pending placement, for a caller that already holds the
        /// new object's ZNetView. It applies the same Piece and "chest" prefab-name tests as
        /// CompletePendingPlacement but no distance test. An invalid view, a missing ZDO or any
        /// exception returns false.
        /// </summary>
        internal static bool TryStampPendingPlacement(ZNetView view)
        {
            if (view == null || string.IsNullOrEmpty(PendingPlacementSpecies))
                return false;

            GameObject go = view.gameObject;
            if (go == null || go.GetComponent<Piece>() == null)
                return false;

            string prefabName = GetPrefabName(go);
            if (prefabName.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            try
            {
                if (!view.IsValid())
                    return false;

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                    return false;

                zdo.Set("HeimHuntingSpecies", PendingPlacementSpecies);
                ConfigurePlacedMarker(go, PendingPlacementSpecies);
                RegisterMarker(view, PendingPlacementSpecies);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a build piece to a species, returning "" for pieces that are not spawners. It
        /// first looks up the template's GameObject name, which covers fixed and discovered
        /// templates. Failing that, it searches the piece's display name for the three fixed
        /// labels, so "[Meadows] Boar Spawner" gives "Boar". Discovered templates have no such
        /// display-name fallback.
        /// </summary>
        internal static string GetSpeciesForPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null)
                return "";

            string templateName = piece.gameObject.name ?? "";
            string species;
            if (SpeciesByTemplateName.TryGetValue(templateName, out species))
                return species;

            string pieceName = piece.m_name ?? "";
            if (pieceName.IndexOf("Deer Spawner", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Deer";
            if (pieceName.IndexOf("Boar Spawner", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Boar";
            if (pieceName.IndexOf("Neck Spawner", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Neck";

            return "";
        }

        /// <summary>
        /// Builds a name fragment for template names. Each character that is not a letter or digit
        /// becomes '_', outer underscores are trimmed, and the result is lowercased. For example,
        /// "Black Forest" becomes "black_forest" and "Troll (Big)" becomes "troll__big"; null or
        /// empty input gives "mob".
        /// </summary>
        private static string SanitizeSpawnerName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "mob";

            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (!char.IsLetterOrDigit(c))
                    chars[i] = '_';
            }

            return new string(chars).Trim('_').ToLowerInvariant();
        }

        /// <summary>
        /// Registers two creatures by prefab name with fixed biome labels, whether or not
        /// SpawnSystem discovery finds them. A species that is already registered keeps its
        /// existing definition.
        /// </summary>
        private static void EnsureExplicitSpecialMobSpawners()
        {
            if (ZNetScene.instance == null)
                return;

            TryRegisterExplicitMob("Leech", "Swamp");

            TryRegisterExplicitMob("Ghost", "BlackForest");
        }

        /// <summary>
        /// Skips names missing from ZNetScene and prefabs with no Character or with a Player, then
        /// hands off to RegisterMobDefinition.
        /// </summary>
        private static void TryRegisterExplicitMob(string prefabName, string biome)
        {
            if (string.IsNullOrEmpty(prefabName) || string.IsNullOrEmpty(biome) || ZNetScene.instance == null)
                return;

            GameObject prefab = null;
            try
            {
                prefab = ZNetScene.instance.GetPrefab(prefabName);
            }
            catch
            {
            }

            if (prefab == null)
                return;

            Character character = prefab.GetComponent<Character>();
            if (character == null || character is Player)
                return;

            RegisterMobDefinition(prefab, biome);
        }

        /// <summary>
        /// Scans every SpawnSystem in the scene for creature entries, at most once per 10 seconds
        /// of unscaled time. The deadline moves before the ZNetScene check, so a call made with no
        /// scene still waits the full 10 seconds.
        /// </summary>
        private static void DiscoverBiomeSpawnerDefinitions()
        {
            if (Time.unscaledTime < _nextMobDiscovery)
                return;

            _nextMobDiscovery = Time.unscaledTime + 10f;

            if (ZNetScene.instance == null)
                return;

            try
            {
                SpawnSystem[] systems = UnityEngine.Object.FindObjectsOfType<SpawnSystem>();
                if (systems == null || systems.Length == 0)
                    return;

                for (int i = 0; i < systems.Length; i++)
                {
                    SpawnSystem system = systems[i];
                    if (system == null)
                        continue;

                    ExtractSpawnDefinitionsFromObject(system, 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks an object graph by reflection, looking for spawn entries. An object counts as an
        /// entry when a field whose name contains "prefab" holds a GameObject and a field whose
        /// name contains "biome" holds a value; that value's ToString becomes the biome text. Only
        /// prefabs with a non-Player Character are registered. The walk then recurses into the
        /// items of each enumerable field value; objects that are not enumerable are not entered.
        /// </summary>
        private static void ExtractSpawnDefinitionsFromObject(object root, int depth)
        {
            // The SpawnSystem itself is depth 0, so at most four levels are examined. This bounds
            // the walk through deep or cyclic graphs.
            if (root == null || depth > 3)
                return;

            Type type = root.GetType();
            GameObject prefab = null;
            string biome = "";

            try
            {
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    object value = null;
                    try
                    {
                        value = field.GetValue(root);
                    }
                    catch
                    {
                    }

                    if (value == null)
                        continue;

                    string fieldName = (field.Name ?? "").ToLowerInvariant();

                    // Field names are lowercased before matching. Only the first matching prefab
                    // is used, and only the first biome field whose text is not empty.
                    if (prefab == null && value is GameObject && fieldName.IndexOf("prefab") >= 0)
                        prefab = value as GameObject;

                    if (string.IsNullOrEmpty(biome) && fieldName.IndexOf("biome") >= 0)
                        biome = value.ToString();
                }

                if (prefab != null && !string.IsNullOrEmpty(biome))
                {
                    Character character = prefab.GetComponent<Character>();
                    if (character != null && !(character is Player))
                        RegisterMobDefinition(prefab, biome);
                }

                for (int i = 0; i < fields.Length; i++)
                {
                    object value = null;
                    try
                    {
                        value = fields[i].GetValue(root);
                    }
                    catch
                    {
                    }

                    // Strings are skipped because a string is enumerable and would otherwise be
                    // walked character by character. GameObjects and components are skipped so the
                    // walk does not enter Unity scene objects.
                    if (value == null || value is string || value is GameObject || value is Component || value.GetType().IsPrimitive || value.GetType().IsEnum)
                        continue;

                    System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
                    if (enumerable != null)
                    {
                        int count = 0;
                        foreach (object item in enumerable)
                        {
                            ExtractSpawnDefinitionsFromObject(item, depth + 1);
                            count++;
                            // The walk stops once the count passes 512, so at most 513 items of
                            // one collection are visited.
                            if (count > 512)
                                break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a creature prefab into a spawner template. The prefab name is the species key.
        /// Empty names, "Player" and the three fixed species are skipped, since those are handled
        /// elsewhere. For a new species it looks up the display name and trophy and builds a
        /// template named from biome and species; for example, biome "Swamp" and species "Leech"
        /// give "heim_hunting_swamp_leech_spawner".
        /// </summary>
        private static void RegisterMobDefinition(GameObject creaturePrefab, string biome)
        {
            if (creaturePrefab == null)
                return;

            string species = creaturePrefab.name ?? "";
            if (string.IsNullOrEmpty(species) || string.Equals(species, "Player", StringComparison.OrdinalIgnoreCase))
                return;

            if (string.Equals(species, "Deer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(species, "Boar", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(species, "Neck", StringComparison.OrdinalIgnoreCase))
                return;

            MobSpawnerDefinition existing;
            if (MobDefinitions.TryGetValue(species, out existing))
            {
                if (existing != null && string.IsNullOrEmpty(existing.Biome))
                    existing.Biome = biome;
                return;
            }

            string displayName = GetMobDisplayName(creaturePrefab);
            string trophyPrefab = FindTrophyPrefabForSpecies(species, displayName);

            MobSpawnerDefinition def = new MobSpawnerDefinition
            {
                Species = species,
                Biome = string.IsNullOrEmpty(biome) ? "Unknown" : biome,
                DisplayName = displayName,
                TrophyPrefab = trophyPrefab
            };

            string prefabName = "heim_hunting_" + SanitizeSpawnerName(def.Biome) + "_" + SanitizeSpawnerName(species) + "_spawner";
            string pieceName = "[" + def.Biome + "] " + def.DisplayName + " Spawner";
            def.Template = CreateSpawnerPrefab(prefabName, species, trophyPrefab, pieceName,
                "Maintains a " + def.DisplayName + " population. Biome: " + def.Biome + ".");

            // When the chest clone fails nothing is recorded, so a later discovery pass tries this
            // species again.
            if (def.Template == null)
                return;

            MobDefinitions[species] = def;
            SpeciesByTemplateName[def.Template.name] = species;
            BiomeSpawnerPrefabs.Add(def.Template);
            // Clearing the flag makes the next EnsureHammerPieces pass add the new template to the
            // hammer table.
            _hammerRegistered = false;
        }

        /// <summary>
        /// Prefers the creature's m_name, read by reflection from its runtime type and then from
        /// Character, with any leading '$' removed, so "$foo" shows as "foo". Without it, the
        /// prefab name is used with underscores turned into spaces. A null prefab ends in the catch
        /// and yields "Mob".
        /// </summary>
        private static string GetMobDisplayName(GameObject prefab)
        {
            string name = prefab != null ? (prefab.name ?? "Mob") : "Mob";
            try
            {
                Character character = prefab.GetComponent<Character>();
                if (character != null)
                {
                    FieldInfo nameField = AccessTools.Field(character.GetType(), "m_name");
                    if (nameField == null)
                        nameField = AccessTools.Field(typeof(Character), "m_name");
                    string value = nameField == null ? "" : nameField.GetValue(character) as string;
                    if (!string.IsNullOrEmpty(value))
                        return value.TrimStart('$');
                }
            }
            catch
            {
            }

            return name.Replace("_", " ");
        }

        /// <summary>
        /// Guesses a trophy item for a discovered species by trying two names in ObjectDB. One is
        /// "Trophy" plus the species without underscores; the other is "Trophy" plus the display
        /// name without spaces, hyphens or apostrophes. A name counts only if its prefab has an
        /// ItemDrop. Returns "" when ObjectDB is missing or nothing matches; the spawner is then
        /// built with no trophy cost or visual.
        /// </summary>
        private static string FindTrophyPrefabForSpecies(string species, string displayName)
        {
            if (ObjectDB.instance == null)
                return "";

            List<string> candidates = new List<string>();
            candidates.Add("Trophy" + species.Replace("_", ""));
            if (!string.IsNullOrEmpty(displayName))
                candidates.Add("Trophy" + displayName.Replace(" ", "").Replace("-", "").Replace("'", ""));

            for (int i = 0; i < candidates.Count; i++)
            {
                try
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(candidates[i]);
                    if (item != null && item.GetComponent<ItemDrop>() != null)
                        return candidates[i];
                }
                catch
                {
                }
            }

            // Last-resort scan over ObjectDB item entries only.
            try
            {
                FieldInfo items = AccessTools.Field(typeof(ObjectDB), "m_items");
                List<GameObject> list = items == null ? null : items.GetValue(ObjectDB.instance) as List<GameObject>;
                if (list != null)
                {
                    // Both names are compacted the same way: lowercase with separators removed. A
                    // match means the item name contains the species, or the species contains the
                    // item name with "trophy" removed. For species "Leech", the item "TrophyLeech"
                    // compacts to "trophyleech", which contains "leech".
                    string wanted = SanitizeSpawnerName(species).Replace("_", "");
                    for (int i = 0; i < list.Count; i++)
                    {
                        GameObject prefab = list[i];
                        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                            continue;

                        string name = prefab.name ?? "";
                        if (name.IndexOf("Trophy", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        string compact = SanitizeSpawnerName(name).Replace("_", "");
                        if (compact.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            wanted.IndexOf(compact.Replace("trophy", ""), StringComparison.OrdinalIgnoreCase) >= 0)
                            return name;
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Returns fixed trophy names for the three fixed species and the two explicit extras. Any
        /// other species falls back to its discovered definition, and an unknown species gives "".
        /// </summary>
        private static string GetTrophyPrefabForSpecies(string species)
        {
            if (string.Equals(species, "Deer", StringComparison.OrdinalIgnoreCase))
                return "TrophyDeer";
            if (string.Equals(species, "Boar", StringComparison.OrdinalIgnoreCase))
                return "TrophyBoar";
            if (string.Equals(species, "Neck", StringComparison.OrdinalIgnoreCase))
                return "TrophyNeck";
            if (string.Equals(species, "Leech", StringComparison.OrdinalIgnoreCase))
                return "TrophyLeech";
            if (string.Equals(species, "Ghost", StringComparison.OrdinalIgnoreCase))
                return "TrophyGhost";

            MobSpawnerDefinition def;
            if (MobDefinitions.TryGetValue(species, out def) && def != null)
                return def.TrophyPrefab ?? "";

            return "";
        }

        /// <summary>
        /// Converts a trophy prefab name to the item's shared name, which is the name the inventory
        /// counts and removals here match on. Returns "" when the species has no trophy, ObjectDB
        /// is missing, or the item lacks ItemDrop data.
        /// </summary>
        private static string GetTrophySharedName(string species)
        {
            string prefabName = GetTrophyPrefabForSpecies(species);
            if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null)
                return "";

            try
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    return drop.m_itemData.m_shared.m_name ?? "";
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Builds the three fixed templates on first use, and again whenever Unity reports one
        /// destroyed, resetting _hammerRegistered each time. A failed clone leaves the field null
        /// and is retried on a later call. The name-to-species mappings are rewritten on every
        /// call. After that, the explicit extras and the throttled SpawnSystem discovery run.
        /// </summary>
        internal static void EnsureNetworkPrefabs()
        {
            if (!Active || ZNetScene.instance == null)
                return;

            if (_deerSpawnerPrefab == null)
            {
                _hammerRegistered = false;
                _deerSpawnerPrefab = CreateSpawnerPrefab(
                    DeerSpawnerPrefabName,
                    "Deer",
                    "TrophyDeer",
                    "[Meadows] Deer Spawner",
                    "Maintains a wild deer population for a hunting ground.");
            }

            if (_boarSpawnerPrefab == null)
            {
                _hammerRegistered = false;
                _boarSpawnerPrefab = CreateSpawnerPrefab(
                    BoarSpawnerPrefabName,
                    "Boar",
                    "TrophyBoar",
                    "[Meadows] Boar Spawner",
                    "Maintains a wild boar population for a hunting ground.");
            }

            if (_neckSpawnerPrefab == null)
            {
                _hammerRegistered = false;
                _neckSpawnerPrefab = CreateSpawnerPrefab(
                    NeckSpawnerPrefabName,
                    "Neck",
                    "TrophyNeck",
                    "[Meadows] Neck Spawner",
                    "Maintains a wild neck population for a hunting ground.");
            }

            if (_deerSpawnerPrefab != null)
                SpeciesByTemplateName[_deerSpawnerPrefab.name] = "Deer";
            if (_boarSpawnerPrefab != null)
                SpeciesByTemplateName[_boarSpawnerPrefab.name] = "Boar";
            if (_neckSpawnerPrefab != null)
                SpeciesByTemplateName[_neckSpawnerPrefab.name] = "Neck";

            EnsureExplicitSpecialMobSpawners();
            DiscoverBiomeSpawnerDefinitions();
        }

        /// <summary>
        /// Builds an inactive build-piece template by cloning the wooden chest, or the plain chest
        /// if that is missing. The clone keeps the chest's model but loses its Container, WearNTear
        /// and ZNetView, so the template has no inventory, damage handling or network identity of
        /// its own. A Piece is added if missing, then given the supplied name and description and
        /// the Misc category. Returns null when there is no ZNetScene or neither chest prefab
        /// exists.
        /// </summary>
        private static GameObject CreateSpawnerPrefab(string prefabName, string species, string trophyPrefabName, string displayName, string description)
        {
            if (ZNetScene.instance == null)
                return null;

            GameObject sourcePrefab = null;
            string[] sources = new string[] { "piece_chest_wood", "piece_chest" };
            for (int i = 0; i < sources.Length && sourcePrefab == null; i++)
            {
                try
                {
                    sourcePrefab = ZNetScene.instance.GetPrefab(sources[i]);
                }
                catch
                {
                }
            }

            if (sourcePrefab == null)
                return null;

            // The static flag is raised only around Instantiate and lowered right after, so the
            // copied ZNetView is not initialized during cloning and other instantiations are
            // unaffected.
            ZNetView.m_forceDisableInit = true;
            GameObject prefab = UnityEngine.Object.Instantiate(sourcePrefab);
            ZNetView.m_forceDisableInit = false;

            prefab.name = prefabName;
            // Deactivated right away, so the clone stays inert in the scene while it serves as the
            // piece prefab.
            prefab.SetActive(false);

            Container container = prefab.GetComponent<Container>();
            if (container != null)
                UnityEngine.Object.DestroyImmediate(container);

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
                UnityEngine.Object.DestroyImmediate(wear);

            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null)
                UnityEngine.Object.DestroyImmediate(view);

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
                piece = prefab.AddComponent<Piece>();

            piece.m_name = displayName;
            piece.m_description = description;
            piece.m_category = Piece.PieceCategory.Misc;

            AddBarrelVisual(prefab);
            if (!string.IsNullOrEmpty(trophyPrefabName))
                AddTrophyVisual(prefab, trophyPrefabName);

            return prefab;
        }

        /// <summary>
        /// Picks a model to stand in for the spawner's body. It checks hammer build pieces whose
        /// object name or display name contains "barrel", then ZNetScene prefabs whose name does.
        /// The first match in list order wins, and the result is null when neither list has one.
        /// </summary>
        private static GameObject FindBarrelVisualPrefab()
        {
            try
            {
                if (ObjectDB.instance != null)
                {
                    GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
                    ItemDrop hammerDrop = hammer == null ? null : hammer.GetComponent<ItemDrop>();
                    PieceTable table = hammerDrop == null || hammerDrop.m_itemData == null || hammerDrop.m_itemData.m_shared == null
                        ? null
                        : hammerDrop.m_itemData.m_shared.m_buildPieces;

                    if (table != null && table.m_pieces != null)
                    {
                        for (int i = 0; i < table.m_pieces.Count; i++)
                        {
                            GameObject candidate = table.m_pieces[i];
                            if (candidate == null)
                                continue;

                            string candidateName = candidate.name ?? "";
                            Piece piece = candidate.GetComponent<Piece>();
                            string displayName = piece == null ? "" : (piece.m_name ?? "");

                            if (candidateName.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                displayName.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0)
                                return candidate;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo prefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
                List<GameObject> prefabs = prefabsField == null || ZNetScene.instance == null
                    ? null
                    : prefabsField.GetValue(ZNetScene.instance) as List<GameObject>;

                if (prefabs != null)
                {
                    for (int i = 0; i < prefabs.Count; i++)
                    {
                        GameObject candidate = prefabs[i];
                        if (candidate == null)
                            continue;

                        string candidateName = candidate.name ?? "";
                        if (candidateName.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0)
                            return candidate;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Adds a render-only copy of the barrel as a child named "HeimHuntingBarrelVisual" at the
        /// root's origin. The named-child check makes repeated calls do nothing, which matters
        /// because ConfigurePlacedMarker calls this for markers on every sweep.
        /// </summary>
        private static void AddBarrelVisual(GameObject root)
        {
            if (root == null)
                return;

            if (root.transform.Find("HeimHuntingBarrelVisual") != null)
                return;

            GameObject barrelPrefab = FindBarrelVisualPrefab();
            if (barrelPrefab == null)
                return;

            ZNetView.m_forceDisableInit = true;
            GameObject visual = UnityEngine.Object.Instantiate(barrelPrefab);
            ZNetView.m_forceDisableInit = false;

            visual.name = "HeimHuntingBarrelVisual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;

            // Every component except transforms, mesh filters and renderers is destroyed,
            // colliders and scripts included, so the copy adds no physics, networking or
            // interaction of its own.
            Component[] components = visual.GetComponentsInChildren<Component>(true);
            for (int i = components.Length - 1; i >= 0; i--)
            {
                Component component = components[i];
                if (component == null)
                    continue;
                if (component is Transform)
                    continue;
                if (component is MeshFilter || component is MeshRenderer || component is SkinnedMeshRenderer || component is Renderer)
                    continue;

                UnityEngine.Object.DestroyImmediate(component);
            }

            // Renderers are switched on explicitly. ConfigurePlacedMarker later hides every
            // renderer that is not under this child or the trophy child.
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                if (renderers[r] != null)
                    renderers[r].enabled = true;
            }

            // NameToLayer returns -1 when no layer has that name; in that case the copy keeps the
            // barrel's own layers.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
            {
                Transform[] transforms = visual.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                    transforms[i].gameObject.layer = pieceLayer;
            }
        }

        /// <summary>
        /// Destroys every MonoBehaviour on the root or its children, inactive ones included, whose
        /// runtime type's short name equals typeName. The comparison is case-sensitive and ignores
        /// namespaces.
        /// </summary>
        private static void RemoveComponentByName(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrEmpty(typeName))
                return;

            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null)
                    continue;

                if (behaviour.GetType().Name == typeName)
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }

        /// <summary>
        /// Adds a render-only trophy copy as a child named "&lt;trophy&gt;_HuntingGroundVisual",
        /// placed 1.05 units up, turned 180 degrees and scaled to 0.65. The trophy prefab is looked
        /// up in ObjectDB first, then in ZNetScene, and nothing is added if neither has it.
        /// </summary>
        private static void AddTrophyVisual(GameObject root, string trophyPrefabName)
        {
            if (root == null || ZNetScene.instance == null)
                return;

            // Visuals of the other fixed trophies (deer, boar, neck) are removed first, so a
            // marker switched among those species shows one trophy. Trophies of discovered species
            // are not removed by this pass.
            string[] oldTrophyNames = new string[] { "TrophyDeer", "TrophyBoar", "TrophyNeck" };
            for (int i = 0; i < oldTrophyNames.Length; i++)
            {
                if (oldTrophyNames[i] == trophyPrefabName)
                    continue;

                Transform oldTransform = root.transform.Find(oldTrophyNames[i] + "_HuntingGroundVisual");
                if (oldTransform != null)
                    UnityEngine.Object.DestroyImmediate(oldTransform.gameObject);
            }

            if (root.transform.Find(trophyPrefabName + "_HuntingGroundVisual") != null)
                return;

            GameObject trophyPrefab = null;
            try
            {
                if (ObjectDB.instance != null)
                    trophyPrefab = ObjectDB.instance.GetItemPrefab(trophyPrefabName);
            }
            catch
            {
            }

            if (trophyPrefab == null)
            {
                try
                {
                    trophyPrefab = ZNetScene.instance.GetPrefab(trophyPrefabName);
                }
                catch
                {
                }
            }

            if (trophyPrefab == null)
                return;

            ZNetView.m_forceDisableInit = true;
            GameObject visual = UnityEngine.Object.Instantiate(trophyPrefab);
            ZNetView.m_forceDisableInit = false;

            visual.name = trophyPrefabName + "_HuntingGroundVisual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            visual.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            visual.transform.localScale = Vector3.one * 0.65f;

            // As with the barrel, only transforms and rendering components survive, so the trophy
            // copy cannot be picked up and has no physics.
            Component[] components = visual.GetComponentsInChildren<Component>(true);
            for (int i = components.Length - 1; i >= 0; i--)
            {
                Component component = components[i];
                if (component == null)
                    continue;
                if (component is Transform)
                    continue;
                if (component is MeshFilter || component is MeshRenderer || component is SkinnedMeshRenderer || component is Renderer)
                    continue;

                UnityEngine.Object.DestroyImmediate(component);
            }

            Transform[] transforms = visual.GetComponentsInChildren<Transform>(true);
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
            {
                for (int i = 0; i < transforms.Length; i++)
                    transforms[i].gameObject.layer = pieceLayer;
            }
        }

        /// <summary>
        /// Turns a placed chest into a spawner marker. It attaches or reuses a HuntingGroundSpawner
        /// set to the species, makes sure the barrel and trophy children exist, disables the
        /// chest's Container, and hides the chest's other renderers. Repeated calls reuse the
        /// existing component and children.
        /// </summary>
        internal static void ConfigurePlacedMarker(GameObject root, string species)
        {
            if (root == null || string.IsNullOrEmpty(species))
                return;

            HuntingGroundSpawner spawner = root.GetComponent<HuntingGroundSpawner>();
            if (spawner == null)
                spawner = root.AddComponent<HuntingGroundSpawner>();

            spawner.Species = species;

            Container container = root.GetComponent<Container>();

            // Keep a plain storage barrel around, not a vanilla chest. Placed markers
            // are cloned from piece_chest_wood, so the chest container inventory still
            // exists; disable its interaction hook so it behaves as our display barrel
            // instead of a chest.
            Transform barrelVisual = root.transform.Find("HeimHuntingBarrelVisual");
            // A marker found in the world may lack this child, so the child is built here when
            // missing.
            if (barrelVisual == null)
            {
                AddBarrelVisual(root);
                barrelVisual = root.transform.Find("HeimHuntingBarrelVisual");
            }

            string trophyName = GetTrophyPrefabForSpecies(species);
            Transform trophyVisual = null;
            if (!string.IsNullOrEmpty(trophyName))
            {
                trophyVisual = root.transform.Find(trophyName + "_HuntingGroundVisual");
                if (trophyVisual == null)
                {
                    AddTrophyVisual(root, trophyName);
                    trophyVisual = root.transform.Find(trophyName + "_HuntingGroundVisual");
                }
            }

            if (container != null)
                container.enabled = false;

            // Renderers are hidden only when the barrel child exists. If no barrel model could be
            // found, the chest's own mesh stays visible instead of the marker showing only a
            // trophy or nothing at all.
            if (barrelVisual != null)
            {
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null)
                        continue;
                    if (barrelVisual != null && renderer.transform.IsChildOf(barrelVisual))
                        continue;
                    if (trophyVisual != null && renderer.transform.IsChildOf(trophyVisual))
                        continue;

                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Returns the species stamped in the object's ZDO under "HeimHuntingSpecies". It returns
        /// "" for objects without a valid view or ZDO, for unstamped objects, and on any exception.
        /// Tick treats a non-empty result as a marker.
        /// </summary>
        internal static string ReadMarkerSpecies(GameObject root)
        {
            if (root == null)
                return "";

            try
            {
                ZNetView view = root.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    return "";

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                    return "";

                return zdo.GetString("HeimHuntingSpecies", "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Registers a prefab with ZNetScene through its private collections. It sets the view's
        /// m_persistent, removes other prefabs with the same name from m_prefabs, and adds this
        /// one. It also stores the prefab in m_namedPrefabs under the name's stable hash, replacing
        /// any entry there. Errors are logged, not thrown.
        /// </summary>
        private static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || ZNetScene.instance == null)
                return;

            try
            {
                ZNetView view = prefab.GetComponent<ZNetView>();
                if (view != null)
                {
                    FieldInfo persistentField = AccessTools.Field(typeof(ZNetView), "m_persistent");
                    if (persistentField != null)
                        persistentField.SetValue(view, true);
                }

                FieldInfo prefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
                List<GameObject> prefabs = prefabsField == null ? null : prefabsField.GetValue(ZNetScene.instance) as List<GameObject>;
                if (prefabs != null)
                {
                    for (int i = prefabs.Count - 1; i >= 0; i--)
                    {
                        GameObject existing = prefabs[i];
                        if (existing != null && existing != prefab && existing.name == prefab.name)
                            prefabs.RemoveAt(i);
                    }

                    if (!prefabs.Contains(prefab))
                        prefabs.Add(prefab);
                }

                FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                Dictionary<int, GameObject> named = namedField == null ? null : namedField.GetValue(ZNetScene.instance) as Dictionary<int, GameObject>;
                if (named != null)
                {
                    int hash = prefab.name.GetStableHashCode();
                    named[hash] = prefab;
                }

                prefab.SetActive(false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimToolz Hunting Grounds prefab registration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds every spawner template to the hammer's piece table, with visuals, recipe and icon.
        /// If registration already ran, it first checks that the three fixed templates and each
        /// discovered one are still in the table, and returns if they are; otherwise the flag is
        /// cleared and registration runs again. Nothing is added until all three fixed templates
        /// exist.
        /// </summary>
        private static void EnsureHammerPieces()
        {
            if (ObjectDB.instance == null)
                return;

            if (_hammerRegistered)
            {
                GameObject existingHammer = ObjectDB.instance.GetItemPrefab("Hammer");
                ItemDrop existingDrop = existingHammer == null ? null : existingHammer.GetComponent<ItemDrop>();
                PieceTable existingTable = existingDrop == null || existingDrop.m_itemData == null || existingDrop.m_itemData.m_shared == null
                    ? null
                    : existingDrop.m_itemData.m_shared.m_buildPieces;

                bool deerPresent = existingTable != null && _deerSpawnerPrefab != null && existingTable.m_pieces.Contains(_deerSpawnerPrefab);
                bool boarPresent = existingTable != null && _boarSpawnerPrefab != null && existingTable.m_pieces.Contains(_boarSpawnerPrefab);
                bool neckPresent = existingTable != null && _neckSpawnerPrefab != null && existingTable.m_pieces.Contains(_neckSpawnerPrefab);
                // biomePresent starts true, so an empty discovery list does not on its own force
                // re-registration. A missing table already makes the three fixed checks fail.
                bool biomePresent = true;
                if (existingTable != null)
                {
                    for (int i = 0; i < BiomeSpawnerPrefabs.Count; i++)
                    {
                        GameObject biomePrefab = BiomeSpawnerPrefabs[i];
                        if (biomePrefab != null && !existingTable.m_pieces.Contains(biomePrefab))
                        {
                            biomePresent = false;
                            break;
                        }
                    }
                }
                if (deerPresent && boarPresent && neckPresent && biomePresent)
                    return;

                _hammerRegistered = false;
            }

            if (_deerSpawnerPrefab == null || _boarSpawnerPrefab == null || _neckSpawnerPrefab == null)
                return;

            GameObject hammerPrefab = null;
            try
            {
                hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            }
            catch
            {
            }

            if (hammerPrefab == null)
                return;

            ItemDrop drop = hammerPrefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || drop.m_itemData.m_shared.m_buildPieces == null)
                return;

            // Visuals and recipes are reapplied on each registration run; the child-name checks in
            // the visual helpers keep the children from doubling.
            AddBarrelVisual(_deerSpawnerPrefab);
            AddTrophyVisual(_deerSpawnerPrefab, "TrophyDeer");
            AddBarrelVisual(_boarSpawnerPrefab);
            AddTrophyVisual(_boarSpawnerPrefab, "TrophyBoar");
            AddBarrelVisual(_neckSpawnerPrefab);
            AddTrophyVisual(_neckSpawnerPrefab, "TrophyNeck");

            ConfigurePiece(_deerSpawnerPrefab, "TrophyDeer");
            ConfigurePiece(_boarSpawnerPrefab, "TrophyBoar");
            ConfigurePiece(_neckSpawnerPrefab, "TrophyNeck");

            PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
            if (!table.m_pieces.Contains(_deerSpawnerPrefab))
                table.m_pieces.Add(_deerSpawnerPrefab);
            if (!table.m_pieces.Contains(_boarSpawnerPrefab))
                table.m_pieces.Add(_boarSpawnerPrefab);
            if (!table.m_pieces.Contains(_neckSpawnerPrefab))
                table.m_pieces.Add(_neckSpawnerPrefab);

            for (int i = 0; i < BiomeSpawnerPrefabs.Count; i++)
            {
                GameObject biomePrefab = BiomeSpawnerPrefabs[i];
                if (biomePrefab == null)
                    continue;

                string species;
                // Templates with no species mapping are skipped. RegisterMobDefinition writes the
                // mapping right after it builds a template.
                if (!SpeciesByTemplateName.TryGetValue(biomePrefab.name, out species))
                    continue;

                string trophyName = GetTrophyPrefabForSpecies(species);
                AddBarrelVisual(biomePrefab);
                if (!string.IsNullOrEmpty(trophyName))
                    AddTrophyVisual(biomePrefab, trophyName);

                ConfigurePiece(biomePrefab, trophyName);
                if (!table.m_pieces.Contains(biomePrefab))
                    table.m_pieces.Add(biomePrefab);
            }

            // Set only after every template has been added, so an early return above leaves the
            // flag false and the next call tries again.
            _hammerRegistered = true;
        }

        /// <summary>
        /// Sets the build recipe to 1 trophy (when the trophy item exists), 10 Wood and 10 Stone,
        /// in that order, and uses the trophy's first icon as the piece icon. If Wood or Stone
        /// cannot be found, the piece is left untouched rather than given a partial recipe.
        /// </summary>
        private static void ConfigurePiece(GameObject prefab, string trophyPrefabName)
        {
            if (prefab == null || ObjectDB.instance == null)
                return;

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
                return;

            GameObject trophy = string.IsNullOrEmpty(trophyPrefabName) ? null : ObjectDB.instance.GetItemPrefab(trophyPrefabName);
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");

            ItemDrop trophyItem = trophy == null ? null : trophy.GetComponent<ItemDrop>();
            ItemDrop woodItem = wood == null ? null : wood.GetComponent<ItemDrop>();
            ItemDrop stoneItem = stone == null ? null : stone.GetComponent<ItemDrop>();
            if (woodItem == null || stoneItem == null)
                return;

            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            if (trophyItem != null)
                reqs.Add(MakeRequirement(trophyItem, 1));
            reqs.Add(MakeRequirement(woodItem, 10));
            reqs.Add(MakeRequirement(stoneItem, 10));

            piece.m_resources = reqs.ToArray();

            if (trophyItem != null)
            {
                try
                {
                    if (trophyItem.m_itemData != null && trophyItem.m_itemData.m_shared != null &&
                        trophyItem.m_itemData.m_shared.m_icons != null && trophyItem.m_itemData.m_shared.m_icons.Length > 0)
                        piece.m_icon = trophyItem.m_itemData.m_shared.m_icons[0];
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Flat cost: m_amountPerLevel is 0, so the amount does not grow with level, and the
        /// requirement is marked recoverable.
        /// </summary>
        private static Piece.Requirement MakeRequirement(ItemDrop item, int amount)
        {
            return new Piece.Requirement
            {
                m_resItem = item,
                m_amount = amount,
                m_amountPerLevel = 0,
                m_recover = true
            };
        }

        /// <summary>
        /// Deer, Neck and Boar each have their own cap setting. Every other species, discovered
        /// ones included, shares HuntingOtherCap.
        /// </summary>
        internal static int GetPopulationCap(string species)
        {
            if (string.Equals(species, "Deer", StringComparison.OrdinalIgnoreCase))
                return HeimToolzPlugin.HuntingDeerCap.Value;
            if (string.Equals(species, "Neck", StringComparison.OrdinalIgnoreCase))
                return HeimToolzPlugin.HuntingNeckCap.Value;
            if (string.Equals(species, "Boar", StringComparison.OrdinalIgnoreCase))
                return HeimToolzPlugin.HuntingBoarCap.Value;
            return HeimToolzPlugin.HuntingOtherCap.Value;
        }

        /// <summary>
        /// Asks the ZNetView for its prefab name by reflection. If there is no view, or the call
        /// fails or returns null, it strips "(Clone)" from the GameObject name instead, so
        /// "Boar(Clone)" gives "Boar".
        /// </summary>
        internal static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null)
                return "";

            try
            {
                ZNetView view = gameObject.GetComponent<ZNetView>();
                if (view != null)
                {
                    MethodInfo getPrefabName = AccessTools.Method(typeof(ZNetView), "GetPrefabName");
                    if (getPrefabName != null)
                    {
                        object value = getPrefabName.Invoke(view, null);
                        if (value != null)
                            return value.ToString();
                    }
                }
            }
            catch
            {
            }

            return (gameObject.name ?? "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// An object with no ZNetView counts as owned, and so does any reflection failure. An
        /// invalid view counts as not owned. Otherwise the view's IsOwner result decides.
        /// </summary>
        internal static bool IsOwner(GameObject gameObject)
        {
            if (gameObject == null)
                return false;

            try
            {
                ZNetView view = gameObject.GetComponent<ZNetView>();
                if (view == null)
                    return true;

                MethodInfo isValid = AccessTools.Method(typeof(ZNetView), "IsValid");
                if (isValid != null && !Convert.ToBoolean(isValid.Invoke(view, null)))
                    return false;

                MethodInfo isOwner = AccessTools.Method(typeof(ZNetView), "IsOwner");
                if (isOwner != null)
                    return Convert.ToBoolean(isOwner.Invoke(view, null));
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Counts distinct non-player characters within the radius whose prefab name matches the
        /// species, ignoring case. The search covers all layers and includes trigger colliders. The
        /// HashSet stops a creature with several colliders from being counted more than once. Any
        /// creature of that prefab counts, whatever spawned it.
        /// </summary>
        internal static int CountNearbySpecies(Vector3 center, float radius, string species)
        {
            int count = 0;
            Collider[] colliders = Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide);
            HashSet<Character> unique = new HashSet<Character>();

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider col = colliders[i];
                if (col == null)
                    continue;

                Character character = col.GetComponentInParent<Character>();
                if (character == null || character is Player)
                    continue;

                if (!unique.Add(character))
                    continue;

                string prefabName = GetPrefabName(character.gameObject);
                if (string.Equals(prefabName, species, StringComparison.OrdinalIgnoreCase))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Picks a random point around the marker in up to 12 tries. Each try uses a random angle
        /// and a distance between 5 units and the radius clamped to 5..50. With radius 3 the clamp
        /// gives 5, so every try lands exactly 5 units out; with radius 80, tries fall between 5
        /// and 50. On failure, point is the center and the result is false.
        /// </summary>
        internal static bool TryFindSpawnPoint(Vector3 center, float radius, out Vector3 point)
        {
            point = center;
            float safeRadius = Mathf.Clamp(radius, 5f, 50f);

            for (int i = 0; i < 12; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(5f, safeRadius);
                Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);

                try
                {
                    // The height comes from the zone system's ground height. An exception skips
                    // that try, and with no zone system the marker's height is kept.
                    if (ZoneSystem.instance != null)
                        candidate.y = ZoneSystem.instance.GetGroundHeight(candidate);
                }
                catch
                {
                    continue;
                }

                if (IsSpawnPointClear(candidate))
                {
                    point = candidate + Vector3.up * 0.1f;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects a point if a 1.25-unit sphere centred 0.75 above it touches any non-trigger
        /// collider belonging to a Character or a Piece. This keeps animals off buildings, the
        /// marker included, and out of other creatures. It also rejects points less than 0.2 above
        /// the water level. With no zone system the water level is taken as -10000, so the water
        /// test passes.
        /// </summary>
        private static bool IsSpawnPointClear(Vector3 point)
        {
            Collider[] colliders = Physics.OverlapSphere(point + Vector3.up * 0.75f, 1.25f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider col = colliders[i];
                if (col == null)
                    continue;

                Character otherCharacter = col.GetComponentInParent<Character>();
                if (otherCharacter != null)
                    return false;

                Piece otherPiece = col.GetComponentInParent<Piece>();
                if (otherPiece != null)
                    return false;
            }

            try
            {
                float waterLevel = ZoneSystem.instance == null ? -10000f : ZoneSystem.instance.m_waterLevel;
                if (point.y < waterLevel + 0.2f)
                    return false;
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Creates the creature by prefab name with a random yaw. It tries ZNetScene's
        /// Instantiate(string, Vector3, Quaternion) by reflection first, then a plain
        /// Object.Instantiate of the named prefab. The species string must therefore be a ZNetScene
        /// prefab name. Returns null if both ways fail; otherwise the creature gets a level and is
        /// set untamed.
        /// </summary>
        internal static GameObject SpawnAnimal(string species, Vector3 point)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(species))
                return null;

            GameObject spawned = null;
            try
            {
                MethodInfo instantiate = AccessTools.Method(
                    typeof(ZNetScene),
                    "Instantiate",
                    new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion) });

                if (instantiate != null)
                {
                    spawned = instantiate.Invoke(ZNetScene.instance, new object[]
                    {
                        species,
                        point,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                    }) as GameObject;
                }
            }
            catch
            {
            }

            if (spawned == null)
            {
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(species);
                    if (prefab != null)
                        spawned = UnityEngine.Object.Instantiate(prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                }
                catch
                {
                }
            }

            if (spawned == null)
                return null;

            ConfigureAnimal(spawned);
            return spawned;
        }

        /// <summary>
        /// Rolls the creature's level from one random value: below 0.02 gives level 3, below 0.12
        /// gives level 2, and anything else level 1, so about 2%, 10% and 88%. SetLevel and
        /// SetTamed are found by reflection on the runtime type and skipped when absent or failing.
        /// </summary>
        private static void ConfigureAnimal(GameObject animal)
        {
            if (animal == null)
                return;

            Character character = animal.GetComponent<Character>();
            if (character != null)
            {
                int level = 1;
                float roll = UnityEngine.Random.value;
                if (roll < 0.02f)
                    level = 3;
                else if (roll < 0.12f)
                    level = 2;

                try
                {
                    MethodInfo setLevel = AccessTools.Method(character.GetType(), "SetLevel", new Type[] { typeof(int) });
                    if (setLevel != null)
                        setLevel.Invoke(character, new object[] { level });
                }
                catch
                {
                }

                try
                {
                    MethodInfo setTamed = AccessTools.Method(character.GetType(), "SetTamed", new Type[] { typeof(bool) });
                    if (setTamed != null)
                        setTamed.Invoke(character, new object[] { false });
                }
                catch
                {
                }
            }
        }
    }
}
