/*
 * Exercises, in throwaway worlds, how the plug-in lets a player use chest contents: nearby chests
 * for build checks, costs, crafting, requirement rows, smelter switches and fires; Remote WiFi's
 * index of the player's own chests far away; the auto-sort hotkey; and the SORT control of an open
 * chest. Remote WiFi is on in the started plug-in and has replaced the core craft and build hooks,
 * so nearby-chest tests wrap themselves in RemoteWiFiOff, which reinstalls those hooks until
 * disposed. Chest contents are read through Stock, and setting changes last only for their using
 * scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HeimToolzUnified;
using TMPro;
using UnityEngine;
using Xunit;

namespace HeimToolz.Tests
{
    /// <summary>Nearby chests, Remote WiFi chests and chest SORT.</summary>
    [Collection("Game")]
    public class StorageTests
    {
        // The core's craft/build hooks that RuntimeHost unpatches when Remote WiFi starts on.
        private static readonly Type[] CoreCraftBuildHooks =
        {
            typeof(NearbyStorageBuildCheckContextPatch), typeof(NearbyStorageCraftCheckContextPatch),
            typeof(NearbyStorageBuildActionContextPatch), typeof(NearbyStorageCraftActionContextPatch),
            typeof(NearbyStorageCountItemsPatch), typeof(NearbyStorageHaveItemPatch),
            typeof(NearbyStorageConsumeResourcesPatch), typeof(NearbyStorageRequirementUiPatch)
        };

        /// <summary>
        /// Remote WiFi off, as a player who started with it off has it. The started plug-in had it on, so RuntimeHost
        /// unpatched the core hooks and nothing puts them back when the setting goes off: they are installed here
        /// as PatchOwnHarmonyTypesSafely does, and removed again on Dispose.
        /// </summary>
        private static IDisposable RemoteWiFiOff()
        {
            // Turning the setting off first and restoring it last keeps the core hooks present
            // exactly while the setting is off.
            IDisposable setting = Game.Set(RuntimeHost.RemoteWiFiEnabled, false);
            foreach (Type type in CoreCraftBuildHooks) RuntimeHost.HarmonyInstance.CreateClassProcessor(type).Patch();
            return new Undo(() =>
            {
                // The patched-method list and each method's patches are copied with ToList,
                // because Unpatch changes them while they are walked.
                foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
                {
                    Patches info = Harmony.GetPatchInfo(method);
                    // Only patches whose class is one of the reinstalled hooks are removed, so
                    // Remote WiFi's own patches on the same methods stay.
                    foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).ToList())
                        if (CoreCraftBuildHooks.Contains(patch.PatchMethod.DeclaringType)) RuntimeHost.HarmonyInstance.Unpatch(method, patch.PatchMethod);
                }
                setting.Dispose();
            });
        }

        /// <summary>
        /// Runs the given action on each Dispose, letting a lambda serve as the end of a using
        /// block.
        /// </summary>
        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() { _undo(); }
        }

        /// <summary>
        /// Builds the name token the inventory counts by; for example, Wood gives $item_wood.
        /// </summary>
        private static string Name(string item) { return "$item_" + item.ToLowerInvariant(); }
        private static void Carry(World w, Player p, string item, int n) { p.GetInventory().AddItem(w.Item(item).gameObject, n); }
        private static int Carried(Player p, string item) { return p.GetInventory().CountItems(Name(item)); }

        /// <summary>What the chest holds once it has run a frame (it reloads items changed in its ZDO).</summary>
        private static int Stock(Container chest, string item)
        {
            EngineLoop.RunFrame();
            return chest.GetInventory().CountItems(Name(item));
        }

        /// <summary>
        /// Wood chest at (x, 0, 0) with owner 42, which the Remote WiFi tests show is counted as
        /// the local player's own chest, plus any starting items.
        /// </summary>
        private static Container Chest(World w, float x, params (string, int)[] items)
        {
            return w.Chest(new Vector3(x, 0f, 0f), "piece_chest_wood", 42L, items);
        }

        private static Piece.Requirement Req(World w, string item, int amount)
        {
            return new Piece.Requirement { m_resItem = w.Item(item), m_amount = amount };
        }

        /// <summary>
        /// A registered wall prefab whose only cost is the given amount of wood.
        /// </summary>
        private static Piece Wall(World w, int wood)
        {
            Piece piece = w.Register(GameObject.CreatePrefab("piece_wall")).AddComponent<Piece>();
            piece.m_resources = new[] { Req(w, "Wood", wood) };
            return piece;
        }

        /// <summary>
        /// A crafting GUI with a club recipe costing the given wood per craft; amount multiplies
        /// it, so 4 wood at amount 3 needs 12.
        /// </summary>
        private static InventoryGui Crafting(World w, int wood, int amount = 1)
        {
            InventoryGui gui = w.Make("InventoryGui").AddComponent<InventoryGui>();
            gui.m_selectedRecipe = ScriptableObject.CreateInstance<Recipe>();
            gui.m_selectedRecipe.m_item = w.Item("Club");
            gui.m_selectedRecipe.m_resources = new[] { Req(w, "Wood", wood) };
            gui.m_craftAmount = amount;
            return gui;
        }

        private static bool Place(World w, Player p, Piece piece)
        {
            bool placed = p.TryPlacePiece(piece);
            // Whatever got placed is handed to the world to track, whether or not placement
            // reported success.
            if (p.m_lastPlacedObject != null) w.Track(p.m_lastPlacedObject);
            return placed;
        }

        private static string AmountText(GameObject row) { return row.transform.Find("res_amount").GetComponent<TMP_Text>().text; }

        private static void Press(KeyCode key, KeyCode modifier = KeyCode.None)
        {
            // The modifier is held before the key, both stay down for one frame, and ReleaseAll
            // makes the next press start with no keys down.
            if (modifier != KeyCode.None) Input.SetKey(modifier, true);
            Input.SetKey(key, true);
            EngineLoop.RunFrame();
            Input.ReleaseAll();
        }

        private static Smelter CopperSmelter(World w)
        {
            Smelter smelter = w.Make("smelter").AddComponent<Smelter>();
            smelter.m_fuelItem = w.Item("Coal");
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = w.Item("CopperOre"), m_to = w.Item("Copper") });
            smelter.m_addOreSwitch = new GameObject("add_ore").AddComponent<Switch>();
            smelter.m_addWoodSwitch = new GameObject("add_fuel").AddComponent<Switch>();
            smelter.m_addOreSwitch.transform.SetParent(smelter.transform);
            smelter.m_addWoodSwitch.transform.SetParent(smelter.transform);
            // Both switches are created and parented under the smelter before SetupSwitches is
            // called.
            smelter.SetupSwitches();
            return smelter;
        }

        private static IEnumerable<string> PatchClasses(Type type, string method, params Type[] args)
        {
            // With no argument types AccessTools finds the method by name alone; given types pick
            // one overload, as for CountItems. Only prefixes and postfixes are listed.
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, method, args.Length == 0 ? null : args));
            return info.Prefixes.Concat(info.Postfixes).Select(p => p.PatchMethod.DeclaringType.Name);
        }

        [Fact]
        public void EveryChestThatWakesIsASourceAndADestroyedOneIsSkipped()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // Ten stone sit in the backpack at (2,1), outside the first row.
                p.GetInventory().AddItem(w.Item("Stone").m_itemData, 10, 2, 1);
                Container chest = Chest(w, 3f, ("Stone", 1));
                // The chest joins the registry as it wakes.
                Assert.Contains(chest, NearbyStorage.RegisteredContainers);

                UnityEngine.Object.Destroy(chest.gameObject);
                // After Destroy the registry still lists the chest, so F6 must skip it on its own:
                // it finds no container and the 10 stone stay carried.
                Assert.Contains(chest, NearbyStorage.RegisteredContainers);
                Press(KeyCode.F6);
                Assert.Equal("Auto Sort: no nearby containers", p.m_lastMessage);
                Assert.Equal(10, Carried(p, "Stone"));
            }
        }

        [Fact]
        public void BuildCheckCountsWoodInANearbyChestButNotWithBuildFromChestsOffOrTheChestInUse()
        {
            using (RemoteWiFiOff())
            using (var w = new World())
            {
                Player p = w.Player();
                Carry(w, p, "Wood", 3);
                Container chest = Chest(w, 5f, ("Wood", 10));
                Piece wall = Wall(w, 13);
                // 3 carried plus 10 in the chest 5 units away cover the 13-wood wall, and the
                // recorded count shows the sum. A plain CountItems afterwards still sees only the
                // backpack's 3, so chests are added only during the check.
                Assert.True(p.HaveRequirements(wall, Player.RequirementMode.CanBuild));
                Assert.Equal(13, p.m_lastRequirementCounts["$item_wood"]);
                Assert.Equal(3, p.GetInventory().CountItems("$item_wood", -1, true));

                // With build-from-chests off the check fails, and the recorded count drops to the
                // 3 carried.
                using (Game.Set(HeimToolzPlugin.BuildFromChestsEnabled, false))
                    Assert.False(p.HaveRequirements(wall, Player.RequirementMode.CanBuild));
                Assert.Equal(3, p.m_lastRequirementCounts["$item_wood"]);

                // A chest in use stops counting once 0.6 seconds of frames have run.
                chest.SetInUse(true);
                Game.Frames(0.6f);
                Assert.False(p.HaveRequirements(wall, Player.RequirementMode.CanBuild));
                Assert.Equal(3, p.m_lastRequirementCounts["$item_wood"]);
            }
        }

        [Fact]
        public void CostsComeFromTheBackpackThenTheNearestChestUnlessBothChestSwitchesAreOff()
        {
            using (RemoteWiFiOff())
            using (var w = new World())
            {
                Player p = w.Player();
                Carry(w, p, "Wood", 4);
                Container near = Chest(w, 5f, ("Wood", 10));
                Container far = Chest(w, 15f, ("Wood", 10));
                Piece.Requirement[] cost = { Req(w, "Wood", 3) };
                // The final argument 2 doubles the 3-wood cost to 6: the 4 carried go first, the
                // nearest chest gives 2 (10 to 8), and the chest 15 units away is untouched.
                p.ConsumeResources(cost, 1, -1, 2);
                Assert.Equal(0, Carried(p, "Wood"));
                Assert.Equal(8, Stock(near, "Wood"));
                Assert.Equal(10, Stock(far, "Wood"));

                Carry(w, p, "Wood", 4);
                // With both chest switches off, the same 6-wood cost takes only the 4 carried, and
                // the near chest keeps 8.
                using (Game.Set(HeimToolzPlugin.BuildFromChestsEnabled, false))
                using (Game.Set(HeimToolzPlugin.CraftFromChestsEnabled, false))
                    p.ConsumeResources(cost, 1, -1, 2);
                Assert.Equal(0, Carried(p, "Wood"));
                Assert.Equal(8, Stock(near, "Wood"));
            }
        }

        [Fact]
        public void CraftingPullsTheMissingWoodIntoTheBackpackAndPutsBackWhatTheBackpackRefuses()
        {
            using (RemoteWiFiOff())
            using (var w = new World())
            {
                Player p = w.Player();
                Carry(w, p, "Wood", 7);
                // The backpack's other 31 slots are full, so the game finds no room for the club and crafts
                // nothing: what the backpack holds is what the game's own DoCrafting found when it started.
                w.Item("Rock", null, 1);
                Carry(w, p, "Rock", 31);
                Container chest = Chest(w, 5f, ("Wood", 10));
                InventoryGui gui = Crafting(w, 10);
                // The recipe needs 10 and 7 are carried, so 3 move from the chest (10 to 7) into
                // the backpack's wood stack.
                gui.DoCrafting(p);
                Assert.Equal(10, Carried(p, "Wood"));
                Assert.Equal(7, Stock(chest, "Wood"));

                // Now all 32 slots hold rock and no wood is carried; the 7 pulled for the 10-wood
                // recipe find no room and go back, leaving the chest at 7.
                p.GetInventory().RemoveItem("$item_wood", 10);
                Carry(w, p, "Rock", 1);
                gui.DoCrafting(p);
                Assert.Equal(0, Carried(p, "Wood"));
                Assert.Equal(7, Stock(chest, "Wood"));
            }
        }

        [Fact]
        public void RequirementRowShowsHaveAndNeedWithNearbyChestsUnlessTheCountSettingIsOff()
        {
            using (RemoteWiFiOff())
            using (var w = new World())
            {
                Player p = w.Player();
                Carry(w, p, "Wood", 5);
                Chest(w, 5f, ("Wood", 10));
                InventoryGui gui = Crafting(w, 4, 3);
                // 5 carried plus 10 in the chest make 15 against 4 wood times 3 crafts, shown as
                // 15 / 12.
                gui.UpdateRecipeRequirements(p);
                Assert.Equal("15 / 12", AmountText(gui.m_recipeRequirementList[0]));

                // With counts off, the row falls back to the game's own text, which sees only the
                // 5 carried.
                using (Game.Set(HeimToolzPlugin.ShowHaveNeedCounts, false)) gui.UpdateRecipeRequirements(p);
                Assert.Equal("5/12", AmountText(gui.m_recipeRequirementList[0]));
            }
        }

        [Fact]
        public void SmelterSwitchesPullOneOreOrCoalFromANearbyChestOnlyForAPlainPressWithNoneCarried()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                Smelter smelter = CopperSmelter(w);
                Container chest = Chest(w, 3f, ("CopperOre", 5), ("Coal", 5));
                // A plain press with no ore carried takes one from the chest (5 to 4) straight
                // into the queue; the fuel switch does the same with coal.
                Assert.True(smelter.m_addOreSwitch.Interact(p, false, false));
                Assert.Equal(4, Stock(chest, "CopperOre"));
                Assert.Equal(0, Carried(p, "CopperOre"));
                Assert.Equal(1, smelter.GetQueueSize());
                Assert.True(smelter.m_addWoodSwitch.Interact(p, false, false));
                Assert.Equal(4, Stock(chest, "Coal"));
                Assert.Equal(1f, smelter.GetFuel());

                // A hold press is refused and takes nothing.
                Assert.False(smelter.m_addOreSwitch.Interact(p, true, false));
                Carry(w, p, "CopperOre", 1);
                // With one ore carried the game's own path uses it, so the chest stays at 4 and
                // the queue grows to 2.
                Assert.True(smelter.m_addOreSwitch.Interact(p, false, false));
                Assert.Equal(4, Stock(chest, "CopperOre"));
                Assert.Equal(0, Carried(p, "CopperOre"));
                Assert.Equal(2, smelter.GetQueueSize());
            }
        }

        [Fact]
        public void FireTakesOneWoodFromANearbyChestOnlyWhenNoneIsCarried()
        {
            // Remote WiFi machine interactions are off for this test, leaving the chest 2 units
            // away to supply the fire.
            using (Game.Set(RuntimeHost.RemoteWiFiMachineInteractions, false))
            using (var w = new World())
            {
                Player p = w.Player();
                Fireplace fire = w.Make("fire").AddComponent<Fireplace>();
                fire.m_fuelItem = w.Item("Wood");
                float fuel = fire.GetFuel();
                Container chest = Chest(w, 2f, ("Wood", 10));
                // With no wood carried, one comes from the chest (10 to 9) and the fuel rises by
                // one.
                Assert.True(fire.Interact(p, false, false));
                Assert.Equal(9, Stock(chest, "Wood"));
                Assert.Equal(0, Carried(p, "Wood"));
                Assert.Equal(fuel + 1f, fire.GetFuel());

                Carry(w, p, "Wood", 1);
                // One carried wood is used instead, so the chest stays at 9.
                Assert.True(fire.Interact(p, false, false));
                Assert.Equal(9, Stock(chest, "Wood"));
                Assert.Equal(0, Carried(p, "Wood"));
                Assert.Equal(fuel + 2f, fire.GetFuel());
            }
        }

        [Fact]
        public void AutoSortHotkeyMovesBackpackStoneIntoTheChestHoldingStoneButKeepsTheHotbar()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                ItemDrop.ItemData stone = w.Item("Stone").m_itemData;
                // 10 stone at (2,1) are in the backpack and 5 at (0,0) in the hotbar row, which
                // the sort leaves alone.
                p.GetInventory().AddItem(stone, 10, 2, 1);
                p.GetInventory().AddItem(stone, 5, 0, 0);
                Container chest = Chest(w, 3f, ("Stone", 1));
                // F6 moves the 10 into the chest that already holds stone (1 to 11) and reports
                // how many moved.
                Press(KeyCode.F6);
                Assert.Equal(11, Stock(chest, "Stone"));
                Assert.Equal(5, p.GetInventory().GetItemAt(0, 0).m_stack);
                Assert.Equal(5, Carried(p, "Stone"));
                Assert.Equal("Auto Sort: moved 10 items", p.m_lastMessage);
            }
        }

        [Fact]
        public void RemoteWiFiIndexesOnlyTheLocalPlayersOwnChestsAnywhere()
        {
            using (var w = new World())
            {
                w.Player();
                Container mine = Chest(w, 1000f, ("Wood", 10));
                // This chest has owner 7 instead of 42; after two seconds of frames the index
                // counts only the 10 wood in the owner-42 chest, however far away it is.
                w.Chest(new Vector3(-1000f, 0f, 0f), "piece_chest_wood", 7L, ("Wood", 5));
                Game.Frames(2f);
                Assert.Equal(10, RuntimeHost.GetRemoteWiFiCount("$item_wood"));
                Assert.True(Game.Logged("[Remote WiFi] Index ready: owned player-built chests=1, resource types=1"));

                // Container.Save refreshes the one chest at once.
                mine.GetInventory().AddItem(w.Item("Wood").gameObject, 5);
                // The 5 added wood show in the count at once, 10 to 15; with Remote WiFi off the
                // count is 0.
                Assert.Equal(15, RuntimeHost.GetRemoteWiFiCount("$item_wood"));
                using (Game.Set(RuntimeHost.RemoteWiFiEnabled, false))
                    Assert.Equal(0, RuntimeHost.GetRemoteWiFiCount("$item_wood"));
            }
        }

        [Fact]
        public void BuildCheckCountsWoodInAnOwnChestFarAwayUnlessRemoteBuildingIsOff()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                Carry(w, p, "Wood", 3);
                Chest(w, 500f, ("Wood", 10));
                Game.Frames(2f);
                Piece wall = Wall(w, 13);
                // 3 carried plus 10 in the own chest 500 units away cover the 13; with remote
                // building off only the 3 count.
                Assert.True(p.HaveRequirements(wall, Player.RequirementMode.CanBuild));
                Assert.Equal(13, p.m_lastRequirementCounts["$item_wood"]);
                Assert.Equal(3, p.GetInventory().CountItems("$item_wood", -1, true));

                using (Game.Set(RuntimeHost.RemoteWiFiBuilding, false))
                    Assert.False(p.HaveRequirements(wall, Player.RequirementMode.CanBuild));
                Assert.Equal(3, p.m_lastRequirementCounts["$item_wood"]);
            }
        }

        [Fact]
        public void BuildingTakesTheCostFromTheBackpackAndAnOwnChestButNotFromAChestInUse()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                Carry(w, p, "Wood", 3);
                Container chest = Chest(w, 500f, ("Wood", 10));
                Game.Frames(2f);
                Piece wall = Wall(w, 5);
                // With inventory first, the 3 carried go, then 2 from the chest (10 to 8), and the
                // index count follows to 8.
                Assert.True(Place(w, p, wall));
                Assert.Equal(0, Carried(p, "Wood"));
                Assert.Equal(8, Stock(chest, "Wood"));
                Assert.Equal(8, RuntimeHost.GetRemoteWiFiCount("$item_wood"));

                chest.GetInventory().AddItem(w.Item("Wood").gameObject, 2);
                Carry(w, p, "Wood", 3);
                // With inventory first off, the chest pays all 5 (10 to 5) and the 3 carried stay.
                using (Game.Set(RuntimeHost.RemoteWiFiInventoryFirst, false))
                    Assert.True(Place(w, p, wall));
                Assert.Equal(3, Carried(p, "Wood"));
                Assert.Equal(5, Stock(chest, "Wood"));

                // An open chest fails the check before anything is taken; the game's own cost takes the 3 carried.
                chest.SetInUse(true);
                Assert.True(Place(w, p, wall));
                Assert.Equal(0, Carried(p, "Wood"));
                Assert.Equal(5, Stock(chest, "Wood"));
            }
        }

        [Fact]
        public void SmelterFuelSwitchDrawsCoalFromAnOwnChestFarAwayUnlessMachineInteractionsAreOff()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                Smelter smelter = CopperSmelter(w);
                Container chest = Chest(w, 500f, ("Coal", 10));
                Game.Frames(2f);
                // With none carried, the coal comes from the chest 500 units away (10 to 9) and
                // the fuel becomes 1; with machine interactions off the press fails and nothing
                // changes.
                Assert.True(smelter.m_addWoodSwitch.Interact(p, false, false));
                Assert.Equal(1f, smelter.GetFuel());
                Assert.Equal(9, Stock(chest, "Coal"));
                Assert.Equal(0, Carried(p, "Coal"));

                using (Game.Set(RuntimeHost.RemoteWiFiMachineInteractions, false))
                    Assert.False(smelter.m_addWoodSwitch.Interact(p, false, false));
                Assert.Equal(1f, smelter.GetFuel());
                Assert.Equal(9, Stock(chest, "Coal"));
            }
        }

        [Fact]
        public void RequirementRowsShowCostOverCarriedPlusOwnChestsUnlessTotalsAreOff()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                Carry(w, p, "Wood", 12);
                Chest(w, 500f, ("Wood", 40));
                Game.Frames(2f);
                Hud hud = w.Make("Hud").AddComponent<Hud>();
                hud.m_requirementItems = new[] { InventoryGui.CreateRequirementElement("req0", hud.transform) };
                Piece wall = Wall(w, 5);
                hud.SetupPieceInfo(wall);
                // The HUD shows cost over carried plus chest total, 5 over 12 + 40 = 52; the
                // crafting row shows 5 times 3 = 15 over the same 52.
                Assert.Equal("5/52", AmountText(hud.m_requirementItems[0]));
                InventoryGui gui = Crafting(w, 5, 3);
                gui.UpdateRecipeRequirements(p);
                Assert.Equal("15/52", AmountText(gui.m_recipeRequirementList[0]));

                // With totals off, the game's own have/need order returns: 12 carried over the 5
                // cost.
                using (Game.Set(RuntimeHost.RemoteWiFiShowRequirementTotals, false)) hud.SetupPieceInfo(wall);
                Assert.Equal("12/5", AmountText(hud.m_requirementItems[0]));
            }
        }

        [Fact]
        public void RemoteWiFiReplacedTheCoreCraftAndBuildHooksAndKeptTheChestMachineHooks()
        {
            Assert.True(Game.Logged("Nearby Storage craft/build hooks replaced by Remote WiFi hub"));
            Assert.False(Game.Logged("Remote WiFi did not install every required hook"));
            // CountItems is looked up by its (string, int, bool) overload.
            IEnumerable<string> count = PatchClasses(typeof(Inventory), "CountItems", typeof(string), typeof(int), typeof(bool));
            Assert.Contains("RemoteWiFiCountItemsPatch", count);
            Assert.DoesNotContain("NearbyStorageCountItemsPatch", count);
            Assert.DoesNotContain("NearbyStorageConsumeResourcesPatch", PatchClasses(typeof(Player), "ConsumeResources"));
            // The container registry and the switch and fire hooks stay from the core even with
            // Remote WiFi on.
            Assert.Contains("NearbyStorageContainerRegistryPatch", PatchClasses(typeof(Container), "Awake"));
            Assert.Contains("NearbyStorageSwitchInteractPatch", PatchClasses(typeof(Switch), "Interact"));
            Assert.Contains("NearbyStorageFireplaceInteractPatch", PatchClasses(typeof(Fireplace), "Interact"));
        }

        [Fact]
        public void ChestSortMergesAndOrdersTheOpenChestByHotkeyAndButtonButNotWhileDraggingOrNotOwned()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                GameObject prefab = GameObject.CreatePrefab("piece_chest");
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Piece>();
                // An 8 by 4 chest prefab is registered so w.Chest can build the chest under test.
                Container big = prefab.AddComponent<Container>();
                big.m_width = 8;
                big.m_height = 4;
                w.Register(prefab);
                Container chest = w.Chest(Vector3.zero, "piece_chest");
                Inventory inv = chest.GetInventory();
                ItemDrop.ItemData wood = w.Item("Wood").m_itemData, stone = w.Item("Stone").m_itemData;
                // Three 30-wood stacks and 20 stone are placed out of order along the first row.
                inv.AddItem(wood, 30, 0, 0);
                inv.AddItem(stone, 20, 1, 0);
                inv.AddItem(wood, 30, 2, 0);
                inv.AddItem(wood, 30, 3, 0);
                // Describes the chest as name, stack and cell in row-then-column order, so two
                // layouts compare as strings.
                Func<string> layout = () => string.Join(" ", inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                    .Select(i => i.m_shared.m_name + " " + i.m_stack + " @" + i.m_gridPos.x + "," + i.m_gridPos.y));
                InventoryGui gui = w.Make("InventoryGui").AddComponent<InventoryGui>();
                Assert.True(chest.Interact(p, false, false));

                // Alt+S merges the 90 wood into stacks of 50 and 40 and puts stone first, since
                // $item_stone sorts before $item_wood.
                Press(KeyCode.S, KeyCode.LeftAlt);
                Assert.Equal("$item_stone 20 @0,0 $item_wood 50 @1,0 $item_wood 40 @2,0", layout());

                // The SORT button is looked up beside the container name after 0.3 seconds of
                // frames.
                Game.Frames(0.3f);
                Transform button = gui.m_containerName.transform.parent.Find("HeimToolzSortButton");
                Assert.Equal("SORT", button.GetComponentInChildren<TMP_Text>().text);
                inv.AddItem(wood, 5, 4, 1);
                // The button folds the stray 5 wood at (4,1) into the 40 stack, making 45.
                button.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Assert.Equal("$item_stone 20 @0,0 $item_wood 50 @1,0 $item_wood 45 @2,0", layout());

                inv.AddItem(wood, 5, 4, 1);
                string unsorted = layout();
                // While an item is being dragged, or once the chest's ZDO has another owner, Alt+S
                // leaves the layout unchanged.
                gui.m_dragItem = inv.GetItemAt(0, 0);
                Press(KeyCode.S, KeyCode.LeftAlt);
                Assert.Equal(unsorted, layout());
                gui.m_dragItem = null;
                chest.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
                Press(KeyCode.S, KeyCode.LeftAlt);
                Assert.Equal(unsorted, layout());
            }
        }
    }
}
