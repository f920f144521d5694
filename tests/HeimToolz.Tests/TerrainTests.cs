/*
 * Drives the plug-in's terrain module through a simulated game loop and checks its effects on
 * heightmaps, placed pieces, config entries and Harmony patches. Each fact builds a disposable
 * World, shapes a 64 m heightmap and equips a pickaxe or a hoe. It then holds buttons, presses
 * keys or calls TryPlacePiece while EngineLoop advances frames. Assertions read vertex heights and
 * the terrain component's level deltas and modified flags through helpers that shift grid
 * coordinates by 32, so vertex (0,0) is the centre. Game.Set scopes each config override, and the
 * Game collection keeps these facts from running in parallel with others that share the game.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using HeimToolzUnified;
using UnityEngine;
using Xunit;

namespace HeimToolz.Tests
{
    /// <summary>The terrain tools (pickaxe flatten, grid movement, hoe radius, ramp and revert pieces).</summary>
    [Collection("Game")]
    public class TerrainTests
    {
        /// <summary>
        /// Every terrain setting lives in this section under keys prefixed "Terrain Tools - ",
        /// which Entry and the key count in the first fact both rely on.
        /// </summary>
        private const string Section = "14 - Dig Deeper";

        /// <summary>
        /// Binds through the shared ConfigFile, so it hands back the entry the module already bound
        /// under that key; the fallback only matters for a key not yet bound.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(string key, T fallback) { return Game.Config.Bind(Section, "Terrain Tools - " + key, fallback); }

        /// <summary>A 64 m heightmap centred on the origin, every vertex at the given height.</summary>
        private static Heightmap Ground(World w, float height)
        {
            Heightmap hm = w.Make("Heightmap").AddComponent<Heightmap>();
            hm.SetBaseHeight(height);
            return hm;
        }

        /// <summary>Ground at 32 with a dip at 30 under the cell (0..1, 0..1) where the player stands.</summary>
        private static Heightmap HillsideWithDip(World w)
        {
            Heightmap hm = Ground(w, 32f);
            // Grid vertices 32..33 on both axes are the corners of the cell at the origin, so
            // lowering them to 30 makes a 2 m dip there.
            foreach (var (x, z) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) }) hm.SetBaseHeight(x + 32, z + 32, 30f);
            // The collider is rebuilt after the edit so that ground queries and raycasts see the
            // dip.
            hm.UpdateCollider();
            return hm;
        }

        /// <summary>
        /// The heightmap has 65 vertices per row, and the shift by 32 puts (0,0) at the centre:
        /// Index(0,0) = 32*65 + 32 = 2112, and Index(4,0) = 2116.
        /// </summary>
        private static int Index(int x, int z) { return (z + 32) * 65 + x + 32; }
        private static float Height(Heightmap hm, int x, int z) { return hm.GetHeight(x + 32, z + 32); }
        /// <summary>
        /// GetTerrainComp is still null before the first edit (the flatten fact asserts this), so
        /// Level and Modified only work after something has changed the ground.
        /// </summary>
        private static float Level(Heightmap hm, int x, int z) { return hm.GetTerrainComp().m_levelDelta[Index(x, z)]; }
        private static bool Modified(Heightmap hm, int x, int z) { return hm.GetTerrainComp().m_modifiedHeight[Index(x, z)]; }

        /// <summary>A hand tool known to ObjectDB; with pieces it gets a build table named like the tool.</summary>
        private static ItemDrop.ItemData Tool(World w, string name, Skills.SkillType skill = Skills.SkillType.None, params GameObject[] pieces)
        {
            ItemDrop drop = w.Item(name);
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            drop.m_itemData.m_shared.m_skillType = skill;
            // Only tools given pieces get a PieceTable, so the pickaxe ends up with no build table
            // at all.
            if (pieces.Length > 0)
            {
                PieceTable table = drop.gameObject.AddComponent<PieceTable>();
                table.m_pieces.AddRange(pieces);
                drop.m_itemData.m_shared.m_buildPieces = table;
            }
            return drop.m_itemData.Clone();
        }

        private static ItemDrop.ItemData Pickaxe(World w) { return Tool(w, "PickaxeIron", Skills.SkillType.Pickaxes); }

        /// <summary>The hoe's "level ground" piece: level radius 2, smooth radius 3, paint radius 2.</summary>
        private static GameObject MudRoad(World w)
        {
            GameObject prefab = w.Track(GameObject.CreatePrefab("mud_road"));
            prefab.AddComponent<Piece>().m_name = "$piece_mud_road";
            TerrainOp op = prefab.AddComponent<TerrainOp>();
            // Only the flags are set; the radii in the summary are TerrainOp's own settings, which
            // the radius facts read back as level 2 and smooth 3.
            op.m_settings.m_level = true;
            op.m_settings.m_smooth = true;
            return prefab;
        }

        /// <summary>The player with a hoe whose table has the level piece; one frame adds the tool pieces.</summary>
        private static Player HoePlayer(World w, Vector3 position, out PieceTable table)
        {
            Player p = w.Player(position);
            p.EquipItem(Tool(w, "Hoe", Skills.SkillType.None, MudRoad(w)));
            table = p.m_buildPieces;
            // This frame lets the module append its Terrain Ramp and Revert pieces to the hoe's
            // table, after the level piece.
            EngineLoop.RunFrame();
            return p;
        }

        private static Piece Select(Player p, string name)
        {
            // First throws when no piece has the name, so a missing tool piece fails the fact
            // right here.
            Piece piece = p.m_buildPieces.m_pieces.Select(g => g.GetComponent<Piece>()).First(x => x.m_name == name);
            p.m_buildPieces.SetSelected(piece);
            return piece;
        }

        /// <summary>A camera above the point, looking straight down at it.</summary>
        private static Camera Aim(World w, float x, float z, float height = 100f)
        {
            Camera cam = w.Make("Camera", new Vector3(x, height, z)).AddComponent<Camera>();
            // A pitch of 90 degrees turns the camera's forward axis straight down, so the aim ray
            // lands right below (x, z).
            cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            return cam;
        }

        /// <summary>Holds the flatten button (mouse 1) for the given frames, then lets go for one frame.</summary>
        private static void HoldFlatten(int frames = 1)
        {
            // The finally block releases the button even if a frame throws, so no later fact
            // starts with it held. The frame after the release lets the module see the button go
            // up.
            Input.SetMouseButton(1, true);
            try { EngineLoop.RunFrames(frames); }
            finally { Input.SetMouseButton(1, false); EngineLoop.RunFrame(); }
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // A tolerance of 1 mm absorbs float error in outline and circle points.
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, "expected " + expected + " but was " + actual);
        }

        private static void Press(KeyCode key)
        {
            // The key is down for exactly one frame and is released without running another, so it
            // registers as one press.
            Input.SetKey(key, true);
            EngineLoop.RunFrame();
            Input.SetKey(key, false);
        }

        [Fact]
        public void TerrainModuleBindsItsSettingsAndAddsRampAndRevertToTheHoe()
        {
            Assert.True(Game.Logged("Terrain Tools loaded natively inside HeimToolz."));
            // Seventeen terrain keys must be bound in the section, so adding or removing a setting
            // changes this count.
            Assert.Equal(17, Game.Config.Keys.Count(k => k.Section == Section && k.Key.StartsWith("Terrain Tools - ")));
            Assert.Contains("Terrain Tools - Flatten Hold = Mouse1", File.ReadAllText(Game.Config.ConfigFilePath));
            Patches placement = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TryPlacePiece"));
            // The placement prefix must come first among prefixes, and a finalizer from the same
            // class must sit on the same method.
            Assert.Contains(placement.Prefixes, x => x.PatchMethod.DeclaringType == typeof(TerrainToolsNative) && x.priority == Priority.First);
            Assert.Contains(placement.Finalizers, x => x.PatchMethod.DeclaringType == typeof(TerrainToolsNative));
            using (var w = new World())
            {
                Player p = HoePlayer(w, Vector3.zero, out PieceTable table);
                // The level piece from MudRoad comes first, then the two pieces the module adds,
                // in this order, both in the table and in the player's available pieces.
                string[] names = { "$piece_mud_road", "Terrain Ramp", "Revert Original Terrain" };
                Assert.Equal(names, table.m_pieces.Select(g => g.GetComponent<Piece>().m_name));
                Assert.Equal(names, p.m_availablePieces.Select(x => x.m_name));
                // A further frame must not append the pieces again, so the count stays at 3.
                EngineLoop.RunFrame();
                Assert.Equal(3, table.m_pieces.Count);
            }
        }

        [Fact]
        public void WithoutTheCoreConfigFileTheTerrainModuleStaysOff()
        {
            RuntimeHost host = RuntimeHost.Instance;
            // The running module is shut down, then the private field that holds the core plugin
            // is nulled, so the restart cannot reach the core ConfigFile.
            FieldInfo coreField = AccessTools.Field(typeof(RuntimeHost), "_heimPlugin");
            object core = coreField.GetValue(host);
            TerrainToolsNative.Shutdown();
            coreField.SetValue(host, null);
            try
            {
                // Starting without the core config logs the failure and adds no pieces, so the hoe
                // keeps only its own level piece.
                TerrainToolsNative.Initialize(host);
                Assert.True(Game.Logged("Terrain Tools could not access the HeimToolz core ConfigFile."));
                using (var w = new World())
                {
                    HoePlayer(w, Vector3.zero, out PieceTable table);
                    Assert.Single(table.m_pieces);
                }
            }
            finally
            {
                // The field is restored before the final Initialize, so the restart binds settings
                // and adds pieces as usual for the facts that follow.
                coreField.SetValue(host, core);
                // The first start's hooks are still in place; take them off so the restart installs them once.
                foreach (string name in new[] { "TryPlacePiece", "SetControls" })
                {
                    MethodBase method = AccessTools.Method(typeof(Player), name);
                    Patches info = Harmony.GetPatchInfo(method);
                    foreach (Patch patch in info.Prefixes.Concat(info.Finalizers).Where(x => x.PatchMethod.DeclaringType == typeof(TerrainToolsNative)).ToList())
                        RuntimeHost.HarmonyInstance.Unpatch(method, patch.PatchMethod);
                }
                TerrainToolsNative.Initialize(host);
            }
        }

        [Fact]
        public void HoldingFlattenWithAPickaxeLevelsTheSquareToTheGroundUnderThePlayer()
        {
            using (var w = new World())
            using (Game.Set(HeimToolzPlugin.DigDepth, 10f))
            {
                ClutterSystem clutter = w.Make("Clutter").AddComponent<ClutterSystem>();
                Heightmap hm = HillsideWithDip(w);
                // A 45 m bump and a 15 m pit inside the square check the caps on digging and on
                // raising.
                hm.SetBaseHeight(-3 + 32, 2 + 32, 45f);
                hm.SetBaseHeight(2 + 32, -3 + 32, 15f);
                hm.UpdateCollider();
                // The player stands in the dip at height 30, which becomes the target height of
                // the flatten.
                Player p = w.Player(new Vector3(0.3f, 30f, 0.2f));

                // Empty hands: no outline and the button changes nothing.
                HoldFlatten();
                Assert.Null(GameObject.Find("HeimToolz_TerrainFlattenPreview"));
                Assert.Null(hm.GetTerrainComp());

                p.EquipItem(Pickaxe(w));
                EngineLoop.RunFrame();
                LineRenderer outline = GameObject.Find("HeimToolz_TerrainFlattenPreview").GetComponent<LineRenderer>();
                Assert.Equal(new Color(1f, 0.95f, 0.6f, 0.95f), outline.startColor);
                // The outline corners lie 5 m out from the player's cell, at ground height 32 plus
                // a 0.08 lift, so the square spans vertices -5..5.
                Near(new Vector3(-5f, 32.08f, -5f), outline.GetPosition(0));
                Near(new Vector3(5f, 32.08f, 5f), outline.GetPosition(2));
                Assert.Null(hm.GetTerrainComp());

                // Held for ten frames without moving: applied once.
                HoldFlatten(10);
                // A save count of 1 means that ten held frames without moving apply the flatten
                // only once.
                Assert.Equal(1, hm.GetTerrainComp().m_saveCount);
                Assert.Equal(30f, Height(hm, 0, 0), 3);
                Assert.Equal(30f, Height(hm, 4, 0), 3);
                // Vertex (4,0) went from 32 to 30, which is a level delta of -2.
                Assert.Equal(-2f, Level(hm, 4, 0), 3);
                // The edge vertex at 5 keeps its height of 32 but is still marked as modified;
                // vertex 6 lies outside the square.
                Assert.Equal(32f, Height(hm, 5, 0), 3);
                Assert.True(Modified(hm, 5, 0));
                Assert.False(Modified(hm, 6, 0));
                Assert.Equal(35f, Height(hm, -3, 2), 3);   // 45 m bump: dig depth 10
                Assert.Equal(23f, Height(hm, 2, -3), 3);   // 15 m pit: raise height 8
                // The centre vertex is painted with dirt.
                Assert.Equal(Heightmap.m_paintMaskDirt, hm.GetPaintMask(32, 32));
                // The clutter is reset around the target point at height 30, with a radius of 7.
                Assert.Equal(new Vector3(0f, 30f, 0f), clutter.m_lastResetCenter);
                Assert.Equal(7f, clutter.m_lastResetRadius);
                // The edit is written into the terrain data byte array on the ZDO, not only into
                // the local component.
                Assert.NotNull(hm.GetTerrainComp().m_nview.GetZDO().GetByteArray(ZDOVars.s_tcData, null));
            }
        }

        [Fact]
        public void WhileFlatteningWalkingSnapsToEightDirections()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                p.m_lookDir = Vector3.forward;
                p.EquipItem(Pickaxe(w));
                Input.SetMouseButton(1, true);
                try
                {
                    // This input is 30 degrees right of forward, nearer 45 than 0, so it snaps to
                    // the diagonal (0.7071, 0.7071).
                    p.SetControls(new Vector3(0.5f, 0f, 0.866f), false, false, false, false, false, false, false, false, false, false, false);
                    Assert.Equal(0.7071f, p.m_lastMoveDir.x, 3);
                    Assert.Equal(0.7071f, p.m_lastMoveDir.z, 3);
                    // At 20 degrees, the nearest of the eight directions is straight forward.
                    p.SetControls(new Vector3(0.342f, 0f, 0.94f), false, false, false, false, false, false, false, false, false, false, false);
                    Assert.Equal(0f, p.m_lastMoveDir.x, 3);
                    Assert.Equal(1f, p.m_lastMoveDir.z, 3);
                }
                finally { Input.SetMouseButton(1, false); }
                // Once the button is released, the same input passes through unchanged.
                p.SetControls(new Vector3(0.5f, 0f, 0.866f), false, false, false, false, false, false, false, false, false, false, false);
                Assert.Equal(new Vector3(0.5f, 0f, 0.866f), p.m_lastMoveDir);
            }
        }

        [Fact]
        public void HoeRadiusHotkeysWidenThePlacedLevelGround()
        {
            ConfigEntry<float> hoeRadius = Entry("Hoe Radius (m)", 2f);
            using (var w = new World())
            using (Game.Set(hoeRadius, 2f))
            {
                Player p = HoePlayer(w, Vector3.zero, out PieceTable table);
                Piece road = Select(p, "$piece_mud_road");
                GameObject ghost = w.Track(UnityEngine.Object.Instantiate(road.gameObject, new Vector3(3f, 0f, 4f), Quaternion.identity));
                p.m_placementGhost = ghost;

                // PageUp adds 1 m, so 2 becomes 3; the value shows in a message and is stored in
                // the config.
                Press(KeyCode.PageUp);
                Assert.Equal("Hoe Radius: 3 m", p.m_lastMessage);
                Assert.Equal(3f, hoeRadius.Value);

                hoeRadius.Value = 6f;
                EngineLoop.RunFrame();
                LineRenderer circle = GameObject.Find("HeimToolz_TerrainRadiusPreview").GetComponent<LineRenderer>();
                // The preview circle is centred on the ghost at (3, 4) with the configured 6 m
                // radius; its first point lies on +x, 0.08 above the ghost.
                Near(new Vector3(3f + 6f, 0.08f, 4f), circle.GetPosition(0));
                Assert.True(p.TryPlacePiece(road));
                TerrainOp placed = p.m_lastPlacedObject.GetComponent<TerrainOp>();
                w.Track(p.m_lastPlacedObject);
                // The placed copy's radii match a scale of 6 / 3 = 2 from the piece's smooth
                // radius of 3: level 2 becomes 4, and smooth 3 becomes 6.
                Assert.Equal(4f, placed.m_settings.m_levelRadius);
                Assert.Equal(6f, placed.m_settings.m_smoothRadius);
                // The prefab and the ghost keep 2 and 3; only the placed instance is changed.
                foreach (TerrainOp op in new[] { road.GetComponent<TerrainOp>(), ghost.GetComponent<TerrainOp>() })
                {
                    Assert.Equal(2f, op.m_settings.m_levelRadius);
                    Assert.Equal(3f, op.m_settings.m_smoothRadius);
                }
            }
        }

        [Fact]
        public void RadiusStaysUnscaledWithoutTerrainOpOrWithAnotherTool()
        {
            ConfigEntry<float> hoeRadius = Entry("Hoe Radius (m)", 2f);
            using (var w = new World())
            using (Game.Set(hoeRadius, 6f))
            {
                Player p = HoePlayer(w, Vector3.zero, out PieceTable table);
                GameObject stake = w.Track(GameObject.CreatePrefab("piece_stake"));
                stake.AddComponent<Piece>().m_name = "$piece_stake";
                // The stake has no TerrainOp, so with it selected PageUp changes nothing and shows
                // no message.
                table.m_pieces.Add(stake);
                Select(p, "$piece_stake");
                Press(KeyCode.PageUp);
                Assert.Null(p.m_lastMessage);

                // The same level piece on a hammer.
                GameObject road = table.m_pieces[0];
                // With the same level piece on a hammer, the radius key does nothing: the config
                // stays 6 and the placed copy keeps 2 and 3.
                p.EquipItem(Tool(w, "Hammer", Skills.SkillType.None, road));
                Press(KeyCode.PageUp);
                Assert.Null(p.m_lastMessage);
                Assert.Equal(6f, hoeRadius.Value);
                Assert.True(p.TryPlacePiece(road.GetComponent<Piece>()));
                TerrainOp placed = w.Track(p.m_lastPlacedObject).GetComponent<TerrainOp>();
                Assert.Equal(2f, placed.m_settings.m_levelRadius);
                Assert.Equal(3f, placed.m_settings.m_smoothRadius);
            }
        }

        [Fact]
        public void TerrainRampSlopesTheGroundFromTheFeetToTheAimedPoint()
        {
            using (var w = new World())
            {
                Heightmap hm = Ground(w, 30f);
                // A default 1 m box centred at 34.5 has its top at 35, 5 m above the ground, and
                // sits on the terrain layer, so the aim lands 10 m out and 5 m up.
                GameObject ledge = w.Make("Ledge", new Vector3(10f, 34.5f, 0f));
                ledge.layer = LayerMask.NameToLayer("terrain");
                ledge.AddComponent<BoxCollider>();
                Player p = HoePlayer(w, new Vector3(0f, 30f, 0f), out PieceTable table);
                Piece ramp = Select(p, "Terrain Ramp");
                Aim(w, 10f, 0f);
                EngineLoop.RunFrame();
                LineRenderer outline = GameObject.Find("HeimToolz_TerrainRampPreview").GetComponent<LineRenderer>();
                // The preview edge runs 2 m to the side, from the feet at 30 to the aim at 35,
                // with each end lifted 0.1.
                Near(new Vector3(0f, 30.1f, 2f), outline.GetPosition(0));
                Near(new Vector3(10f, 35.1f, 2f), outline.GetPosition(1));

                Assert.True(p.TryPlacePiece(ramp));
                // A rise of 5 m over 10 m gives 2.5 m at the midpoint: the ground at x 5 reads
                // 32.5, and the level deltas are 2.5 at x 5 and 5 at x 10.
                Assert.Equal("Ramp: 10.0 m | rise +5.0 m", p.m_lastMessage);
                Assert.Equal(32.5f, ZoneSystem.instance.GetGroundHeight(new Vector3(5f, 0f, 0f)), 3);
                Assert.Equal(2.5f, Level(hm, 5, 0), 3);
                Assert.Equal(5f, Level(hm, 10, 0), 3);
                // Vertex (5,3) lies outside the ramp's width, so it stays untouched.
                Assert.False(Modified(hm, 5, 3));
                // The ramp only edits the terrain and leaves no placed object behind.
                Assert.Null(p.m_lastPlacedObject);

                // A 30 degree lock replaces the aimed height with rise = 10 * tan 30, about 5.774,
                // which the message rounds to 5.8.
                using (Game.Set(Entry("Ramp Angle Lock (degrees)", 0f), 30f))
                    Assert.True(p.TryPlacePiece(ramp));
                Assert.Equal("Ramp: 10.0 m | rise +5.8 m", p.m_lastMessage);
                Assert.Equal(5.774f, Level(hm, 10, 0), 3);
            }
        }

        [Fact]
        public void RampNeedsGroundUnderTheAimAndSomeDistance()
        {
            using (var w = new World())
            using (Game.Set(Entry("Ramp World Grid Snap", true), false))
            {
                Ground(w, 30f);
                Player p = HoePlayer(w, new Vector3(0f, 30f, 0f), out PieceTable table);
                Piece ramp = Select(p, "Terrain Ramp");
                // Aiming at x 100 is past the heightmap's edge at 32, so there is no ground for
                // the ramp to end on.
                Camera cam = Aim(w, 100f, 0f);
                Assert.False(p.TryPlacePiece(ramp));
                Assert.Equal("Ramp: no valid trajectory.", p.m_lastMessage);
                // With grid snap off, the aim stays 0.4 m from the feet, which is too short for a
                // ramp.
                cam.transform.position = new Vector3(0.4f, 100f, 0f);
                Assert.False(p.TryPlacePiece(ramp));
                Assert.Equal("Ramp: aim farther away.", p.m_lastMessage);
            }
        }

        [Fact]
        public void RevertOriginalTerrainClearsEditsAroundTheAim()
        {
            using (var w = new World())
            {
                Heightmap hm = HillsideWithDip(w);
                Player p = HoePlayer(w, new Vector3(0.3f, 30f, 0.2f), out PieceTable table);
                ItemDrop.ItemData hoe = p.m_rightItem;
                p.EquipItem(Pickaxe(w));
                // The pickaxe flatten first lowers the square around the player, which gives the
                // revert edits to undo.
                HoldFlatten();
                Assert.Equal(30f, Height(hm, 4, 0), 3);
                p.EquipItem(hoe);
                Piece revert = Select(p, "Revert Original Terrain");
                // Low over the ground, so the aim lands on (0,0) to the float and the vertices 5 m away count.
                Camera cam = Aim(w, 100f, 0f, 33f);
                // Aiming at x 100 misses the heightmap, so the revert reports that it has no
                // target.
                Assert.False(p.TryPlacePiece(revert));
                Assert.Equal("Revert: no valid target.", p.m_lastMessage);

                cam.transform.position = new Vector3(0f, 33f, 0f);
                Assert.True(p.TryPlacePiece(revert));
                // 81 is the count of grid vertices within 5 m of (0,0): (4,3) sits exactly 5 m
                // away and is reset, while (5,5), about 7.07 m away, keeps its edit.
                Assert.Equal("Reverted terrain: 81 vertices", p.m_lastMessage);
                Assert.Equal(32f, Height(hm, 4, 0), 3);
                Assert.Equal(0f, Level(hm, 4, 3), 3);
                Assert.False(Modified(hm, 4, 3));
                // The paint on the centre vertex is cleared as well.
                Assert.Equal(Heightmap.m_paintMaskNothing, hm.GetPaintMask(32, 32));
                Assert.True(Modified(hm, 5, 5));

                // A second revert finds nothing modified within reach, so it reports 0 and returns
                // false.
                Assert.False(p.TryPlacePiece(revert));
                Assert.Equal("Reverted terrain: 0 vertices", p.m_lastMessage);
            }
        }
    }
}
