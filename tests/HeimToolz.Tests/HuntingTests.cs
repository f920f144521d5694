/*
 * Drives the mod's hunting-grounds feature in a simulated world. Hunting builds a Meadows scene
 * with a wood chest prefab, a Hammer whose piece table holds a barrel, building materials and
 * three trophies. The tests then wake the scene or run timed frames. They check that the mod
 * builds hidden spawner templates, lists them in the Hammer menu, turns placed or reloaded wood
 * chests that carry a species key into markers, and spawns animals near the player. Templates are
 * found by their heim_hunting_ name prefix and destroyed after each test, and the marker registry
 * is read by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace HeimToolz.Tests
{
    /// <summary>Hunting grounds and the per-frame driver, run from the started plug-in.</summary>
    [Collection("Game")]
    public class HuntingTests : IDisposable
    {
        /// <summary>
        /// ZDO key that stamps a chest with the species it spawns; Load writes it, and placing a
        /// spawner is expected to write it too.
        /// </summary>
        private const string Species = "HeimHuntingSpecies";
        /// <summary>
        /// The three base spawner names in alphabetical order, matching what Names and Templates
        /// return.
        /// </summary>
        private static readonly string[] Base = { "heim_hunting_boar_spawner", "heim_hunting_deer_spawner", "heim_hunting_neck_spawner" };

        /// <summary>Templates are scene objects the mod keeps statically; a new world is a new scene, so they go.</summary>
        public void Dispose() { foreach (Piece t in Templates()) UnityEngine.Object.Destroy(t.gameObject); }

        private static Piece[] Templates()
        {
            // Passing true includes inactive objects, which is needed because templates are kept
            // hidden. Sorting by name puts the deer template at index 1.
            return UnityEngine.Object.FindObjectsOfType<Piece>(true).Where(p => p.name.StartsWith("heim_hunting_"))
                .OrderBy(p => p.name).ToArray();
        }

        private static Piece DeerTemplate() { return Templates().Single(t => t.name == "heim_hunting_deer_spawner"); }

        private static string[] Names(PieceTable table)
        {
            // Keeps only the mod's entries, sorted, so the barrel and the order of insertion do
            // not affect comparisons.
            return table.m_pieces.Select(p => p.name).Where(n => n.StartsWith("heim_hunting_")).OrderBy(n => n).ToArray();
        }

        private static string[] Cost(Piece piece)
        {
            // Renders each requirement as "item amount", adding " lost" when it is not recovered;
            // for example "Wood 10".
            return piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + (r.m_recover ? "" : " lost")).ToArray();
        }

        /// <summary>
        /// A Meadows world on dry ground: a wood chest (renderer, collider, wear), the Hammer whose table holds a barrel,
        /// Wood, Stone and the three trophies with icons. Leftover templates of an earlier scene are gone first.
        /// </summary>
        private PieceTable Hunting(World w, bool chest = true, bool wood = true)
        {
            // Removes templates left from an earlier scene before this one is built.
            Dispose();
            // A water level below the ground at y = 0 keeps every test position on dry land.
            w.Zone.m_waterLevel = -10f;
            // Without the chest prefab the mod has no base for spawners, which one test relies on.
            if (chest)
            {
                GameObject prefab = GameObject.CreatePrefab("piece_chest_wood");
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Piece>().m_name = "$piece_chest";
                prefab.AddComponent<Container>();
                prefab.AddComponent<WearNTear>();
                prefab.AddComponent<MeshRenderer>();
                prefab.AddComponent<BoxCollider>();
                w.Register(prefab);
            }
            GameObject barrel = GameObject.CreatePrefab("piece_barrel");
            barrel.AddComponent<Piece>().m_name = "$piece_barrel";
            barrel.AddComponent<MeshRenderer>();
            barrel.AddComponent<BoxCollider>();
            w.Register(barrel);
            ItemDrop hammer = w.Item("Hammer");
            PieceTable table = hammer.gameObject.AddComponent<PieceTable>();
            table.m_pieces.Add(barrel);
            hammer.m_itemData.m_shared.m_buildPieces = table;
            // Wood is optional, so a test can check that spawners fall back to the chest's own
            // cost.
            if (wood) w.Item("Wood");
            w.Item("Stone");
            foreach (string name in new[] { "TrophyDeer", "TrophyBoar", "TrophyNeck" })
            {
                ItemDrop trophy = w.Item(name);
                trophy.gameObject.AddComponent<MeshRenderer>();
                // Each trophy gets a renderer and an 8×8 icon sprite; the matching spawner is
                // expected to reuse that exact sprite as its menu icon.
                trophy.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), Vector2.zero) };
            }
            return table;
        }

        /// <summary>A creature prefab (network view, character, collider) known to ZNetScene.</summary>
        private static GameObject Creature(World w, string name)
        {
            GameObject prefab = GameObject.CreatePrefab(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Character>().m_name = name;
            prefab.AddComponent<CapsuleCollider>();
            return w.Register(prefab);
        }

        /// <summary>A wood chest loaded from a saved ZDO, stamped with a species unless null.</summary>
        private static GameObject Load(World w, string species, Vector3 position)
        {
            // The ZDO is created first and the object is then instantiated from it through the
            // scene, as on world load, so the species stamp is already present when the mod
            // handles the new chest.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "piece_chest_wood".GetStableHashCode());
            if (species != null) zdo.Set(Species, species);
            return w.Track(w.Scene.CreateObject(zdo));
        }

        private static List<Character> Spawned(World w, string species)
        {
            // Spawned animals are passed to w.Track so the world cleans them up; they are matched
            // by their clone name.
            return UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c.name == species + "(Clone)").Select(w.Track).ToList();
        }

        private static bool Registered(GameObject marker)
        {
            // Markers is a private static dictionary on HuntingGrounds, keyed by the marker's
            // ZNetView instance id.
            var markers = (IDictionary)AccessTools.Field(typeof(HuntingGrounds), "Markers").GetValue(null);
            return markers.Contains(marker.GetComponent<ZNetView>().GetInstanceID());
        }

        [Fact]
        public void SwitchingHuntingGroundsOnPutsTheBuiltSpawnersInTheHammerMenuWithinOneFrame()
        {
            using (var w = new World())
            {
                PieceTable table = Hunting(w);
                // While the feature is off, 2.1 s of frames add nothing to the menu.
                using (Game.Set(HeimToolzPlugin.HuntingGroundsEnabled, false)) Game.Frames(2.1f);
                Assert.Empty(Names(table));
                // Waking the scene with the feature on builds the three templates, and one 0.05 s
                // frame is then enough to put them in the menu.
                w.Scene.Awake();
                Assert.Equal(3, Templates().Length);
                Game.Frames(0.05f);
                Assert.Equal(Base, Names(table));
            }
        }

        [Fact]
        public void SceneWakeBuildsThreeHiddenSpawnerTemplatesOnlyWhileEnabled()
        {
            using (var w = new World())
            {
                Hunting(w);
                // A wake while the feature is off builds no templates.
                using (Game.Set(HeimToolzPlugin.HuntingGroundsEnabled, false)) w.Scene.Awake();
                Assert.Empty(Templates());
                w.Scene.Awake();
                Piece[] templates = Templates();
                Assert.Equal(Base, templates.Select(t => t.name));
                // Templates are inactive and carry no Container, WearNTear or ZNetView, so they
                // exist only as menu pieces.
                Assert.All(templates, t => Assert.False(t.gameObject.activeSelf));
                Assert.All(templates, t => Assert.Null(t.GetComponent<Container>()));
                Assert.All(templates, t => Assert.Null(t.GetComponent<WearNTear>()));
                Assert.All(templates, t => Assert.Null(t.GetComponent<ZNetView>()));
                // Display names follow "[Biome] Species Spawner"; index 1 is the deer because of
                // the name sort.
                Assert.Equal("[Meadows] Deer Spawner", templates[1].m_name);
            }
        }

        [Fact]
        public void HammerMenuOffersSpawnersForTrophyWoodAndStoneWithTheTrophyIcon()
        {
            using (var w = new World())
            {
                PieceTable table = Hunting(w);
                // With no explicit wake, 2.1 s of frames are enough for the per-frame driver to
                // build the templates and list them.
                Game.Frames(2.1f);
                Assert.Equal(Base, Names(table));
                Piece deer = table.m_pieces.Single(p => p.name == "heim_hunting_deer_spawner").GetComponent<Piece>();
                // A trophy spawner costs its trophy plus the Wood 10 and Stone 10 it is shown
                // with, all recoverable.
                Assert.Equal(new[] { "TrophyDeer 1", "Wood 10", "Stone 10" }, Cost(deer));
                Assert.Same(w.Item("TrophyDeer").m_itemData.m_shared.m_icons[0], deer.m_icon);
            }
        }

        [Fact]
        public void HammerMenuGetsNoSpawnersWithoutAChestAndKeepsTheChestCostWithoutWood()
        {
            using (var w = new World())
            {
                // Without a wood chest prefab, no spawners are offered at all.
                PieceTable table = Hunting(w, chest: false);
                Game.Frames(2.1f);
                Assert.Empty(Names(table));
            }
            using (var w = new World())
            {
                PieceTable table = Hunting(w, wood: false);
                // Without Wood, the spawners take the chest's own requirements instead; the chest
                // is set to cost 2 Stone here, and the spawner cost is exactly that with no
                // trophy.
                w.Scene.GetPrefab("piece_chest_wood").GetComponent<Piece>().m_resources =
                    new[] { new Piece.Requirement { m_resItem = w.Item("Stone"), m_amount = 2 } };
                Game.Frames(2.1f);
                Assert.Equal(Base, Names(table));
                Assert.Equal(new[] { "Stone 2" }, Cost(table.m_pieces.Single(p => p.name == "heim_hunting_deer_spawner").GetComponent<Piece>()));
            }
        }

        [Fact]
        public void SpawnListsAddOtherSpeciesAsBiomeSpawnersButNotBaseAnimalsOrPlayers()
        {
            using (var w = new World())
            {
                PieceTable table = Hunting(w);
                GameObject player = w.Register(GameObject.CreatePrefab("Player"));
                player.AddComponent<Player>();
                var list = new SpawnSystemList();
                // Greydwarf should get a spawner. Deer is already a base animal and Player is not
                // a creature to hunt, so neither should.
                foreach (GameObject prefab in new[] { Creature(w, "Greydwarf"), Creature(w, "Deer"), player })
                    list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefab, m_biome = Heightmap.Biome.BlackForest });
                w.Make("_SpawnSystem").AddComponent<SpawnSystem>().m_spawnLists.Add(list);
                // A longer run of frames gives the driver time to scan the SpawnSystem's lists.
                Game.Frames(12.2f, 0.2f);
                // Only the Black Forest Greydwarf is added, named with its biome.
                Assert.Equal(Base.Append("heim_hunting_blackforest_greydwarf_spawner").OrderBy(n => n), Names(table));
                Piece greydwarf = table.m_pieces.Single(p => p.name == "heim_hunting_blackforest_greydwarf_spawner").GetComponent<Piece>();
                Assert.Equal("[BlackForest] Greydwarf Spawner", greydwarf.m_name);
                // Spawners for non-trophy species cost only Wood and Stone.
                Assert.Equal(new[] { "Wood 10", "Stone 10" }, Cost(greydwarf));
            }
        }

        [Fact]
        public void PlacingASpawnerPutsAStampedWoodChestDressedAsAMarker()
        {
            using (var w = new World())
            {
                Hunting(w);
                w.Scene.Awake();
                Player player = w.Player(new Vector3(3f, 0f, 0f));
                Piece deer = DeerTemplate();
                // The player places the hidden deer template as if chosen from the menu.
                Assert.True(player.PlacePiece(deer, Vector3.zero, Quaternion.identity, false, false));
                GameObject placed = w.Track(player.m_lastPlacedObject);
                // What lands in the world is the native wood chest, not the template. It carries
                // the species in its ZDO and in a HuntingGroundSpawner, has its container disabled
                // and is registered as a marker.
                Assert.Equal("piece_chest_wood(Clone)", placed.name);
                Assert.Equal("Deer", placed.GetComponent<ZNetView>().GetZDO().GetString(Species));
                Assert.Equal("Deer", placed.GetComponent<HuntingGroundSpawner>().Species);
                Assert.False(placed.GetComponent<Container>().enabled);
                Assert.True(Registered(placed));
            }
        }

        [Fact]
        public void OtherPiecesAndSpawnersWithoutAChestPrefabArePlacedAsGiven()
        {
            using (var w = new World())
            {
                Hunting(w);
                w.Scene.Awake();
                Player player = w.Player();
                Assert.True(player.PlacePiece(w.Scene.GetPrefab("piece_barrel").GetComponent<Piece>(), Vector3.zero, Quaternion.identity, false, false));
                GameObject barrel = w.Track(player.m_lastPlacedObject);
                Assert.Equal("piece_barrel(Clone)", barrel.name);
                Assert.Null(barrel.GetComponent<HuntingGroundSpawner>());

                // With the chest prefab removed from the scene, the barrel was already placed
                // unchanged above, and now the template itself is placed and a message is logged.
                w.Scene.m_namedPrefabs.Remove("piece_chest_wood".GetStableHashCode());
                player.PlacePiece(DeerTemplate(), new Vector3(10f, 0f, 0f), Quaternion.identity, false, false);
                Assert.Equal("heim_hunting_deer_spawner(Clone)", w.Track(player.m_lastPlacedObject).name);
                Assert.True(Game.Logged("HeimToolz Hunting Grounds: native chest prefab was not found."));
            }
        }

        [Fact]
        public void MarkerShowsABarrelWithItsTrophyOverAHiddenDisabledChestOnce()
        {
            using (var w = new World())
            {
                Hunting(w);
                GameObject chest = w.Chest(Vector3.zero).gameObject;
                // Dresses an ordinary chest as a Boar marker directly, without placement or
                // loading.
                HuntingGrounds.ConfigurePlacedMarker(chest, "Boar");
                // The chest's own mesh is hidden and its container disabled. A barrel child is
                // shown with no colliders, and a trophy child sits 1.05 above, scaled to 0.65 and
                // turned 180°.
                Assert.False(chest.GetComponent<MeshRenderer>().enabled);
                Assert.False(chest.GetComponent<Container>().enabled);
                Transform barrel = chest.transform.Find("HeimHuntingBarrelVisual");
                Assert.True(barrel.GetComponent<MeshRenderer>().enabled);
                Assert.Empty(barrel.GetComponentsInChildren<Collider>(true));
                Transform trophy = chest.transform.Find("TrophyBoar_HuntingGroundVisual");
                Assert.True(trophy.GetComponent<MeshRenderer>().enabled);
                Assert.True(trophy.localPosition == new Vector3(0f, 1.05f, 0f));
                Assert.True(trophy.localScale == Vector3.one * 0.65f);
                Assert.True(trophy.localRotation == Quaternion.Euler(0f, 180f, 0f));
                Assert.Equal(2, chest.transform.childCount);
                // A second call adds no more visuals, and the chest still has exactly two
                // children.
                HuntingGrounds.ConfigurePlacedMarker(chest, "Boar");
                Assert.Equal(2, chest.transform.childCount);
            }
        }

        [Fact]
        public void ReloadedChestWithASpeciesComesBackAsAMarkerAndOneWithoutStaysAChest()
        {
            using (var w = new World())
            {
                Hunting(w);
                // A reloaded chest stamped "Neck" comes back with its spawner, its trophy visual
                // and a registry entry.
                GameObject neck = Load(w, "Neck", Vector3.zero);
                Assert.Equal("Neck", neck.GetComponent<HuntingGroundSpawner>().Species);
                Assert.NotNull(neck.transform.Find("TrophyNeck_HuntingGroundVisual"));
                Assert.True(Registered(neck));

                // An unstamped chest gets no spawner and no children, keeps its mesh visible and
                // is not registered.
                GameObject plain = Load(w, null, new Vector3(10f, 0f, 0f));
                Assert.Null(plain.GetComponent<HuntingGroundSpawner>());
                Assert.Equal(0, plain.transform.childCount);
                Assert.True(plain.GetComponent<MeshRenderer>().enabled);
                Assert.False(Registered(plain));
            }
        }

        [Fact]
        public void MarkersDoNotOpenButPlainChestsDo()
        {
            using (var w = new World())
            {
                Hunting(w);
                Player player = w.Player();
                Container marker = Load(w, "Deer", Vector3.zero).GetComponent<Container>();
                // Interacting with a marker returns false and leaves it closed, while a plain
                // chest opens.
                Assert.False(marker.Interact(player, false, false));
                Assert.False(marker.m_opened);
                Container chest = w.Chest(new Vector3(5f, 0f, 0f));
                Assert.True(chest.Interact(player, false, false));
                Assert.True(chest.m_opened);
            }
        }

        private static IDisposable Spawning()
        {
            // Fixes the spawn settings: a 10 s interval, 30 m player range, 20 m spawn radius and
            // a cap of 2 deer.
            return new Settings(Game.Set(HeimToolzPlugin.HuntingSpawnInterval, 10f), Game.Set(HeimToolzPlugin.HuntingPlayerRange, 30f),
                Game.Set(HeimToolzPlugin.HuntingSpawnRadius, 20f), Game.Set(HeimToolzPlugin.HuntingDeerCap, 2));
        }

        /// <summary>
        /// Each Game.Set returns a restorer, and Settings disposes them in reverse order so stacked
        /// changes unwind back to the original values.
        /// </summary>
        private sealed class Settings : IDisposable
        {
            private readonly IDisposable[] _all;
            public Settings(params IDisposable[] all) { _all = all; }
            public void Dispose() { foreach (IDisposable d in _all.Reverse()) d.Dispose(); }
        }

        [Fact]
        public void MarkerNearThePlayerSpawnsOneAnimalPerInterval()
        {
            using (var w = new World())
            using (Spawning())
            {
                Hunting(w);
                Creature(w, "Deer");
                // The player stands 10 m from the marker at the origin, inside the 30 m range.
                w.Player(new Vector3(10f, 0f, 0f));
                Load(w, "Deer", Vector3.zero);
                Game.Frames(3.1f);
                Character deer = Assert.Single(Spawned(w, "Deer"));
                Vector3 p = deer.transform.position;
                // The deer lands between 5 and 20 m from the marker horizontally, with a small
                // tolerance, at a height of 0.1.
                Assert.InRange(new Vector2(p.x, p.z).magnitude, 4.999f, 20.001f);
                Assert.Equal(0.1f, p.y, 3);
                // Spawned animals are level 1 to 3 and untamed.
                Assert.InRange(deer.GetLevel(), 1, 3);
                Assert.False(deer.IsTamed());
                // The following 7 s bring no second deer.
                Game.Frames(7f);
                Assert.Single(Spawned(w, "Deer"));
            }
        }

        [Fact]
        public void MarkersOutOfPlayerRangeOrAtTheirCapSpawnNothing()
        {
            using (var w = new World())
            using (Spawning())
            {
                Hunting(w);
                GameObject deer = Creature(w, "Deer");
                // The player is 40 m from the marker at the origin, beyond the 30 m range. The
                // marker at x = 60 is 20 m away and in range, but two deer already stand 8 m from
                // it and meet the cap of 2. Only those two deer should exist.
                w.Player(new Vector3(40f, 0f, 0f));
                Load(w, "Deer", Vector3.zero);
                Load(w, "Deer", new Vector3(60f, 0f, 0f));
                w.Track(UnityEngine.Object.Instantiate(deer, new Vector3(60f, 0f, 8f), Quaternion.identity));
                w.Track(UnityEngine.Object.Instantiate(deer, new Vector3(60f, 0f, -8f), Quaternion.identity));
                Game.Frames(3.1f);
                Assert.Equal(2, Spawned(w, "Deer").Count);
            }
            // A radius below 5 still spawns 5 out, and those animals count toward the cap.
            using (var w = new World())
            using (Spawning())
            using (Game.Set(HeimToolzPlugin.HuntingSpawnRadius, 3f))
            {
                Hunting(w);
                Creature(w, "Deer");
                w.Player(new Vector3(10f, 0f, 0f));
                Load(w, "Deer", Vector3.zero);
                // 35 s of frames cover several 10 s intervals, yet the count stops at the cap of
                // 2.
                Game.Frames(35f);
                Assert.Equal(2, Spawned(w, "Deer").Count);
            }
        }
    }
}
