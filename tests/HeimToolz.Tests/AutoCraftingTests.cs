/*
 * Exercises AutoCrafting end to end inside a simulated game world. Each test builds a player,
 * chests and stations through World, changes plugin settings for its own scope with Game.Set, then
 * runs frames until a station's queue, fuel or slots, or a chest's counts, show what the refill
 * passes did. Station prefabs get a ZNetView before any copy is made, so every copy has a ZDO
 * whose owner can be moved to another peer; this shows that only locally owned stations are
 * touched. Helpers read AutoCrafting's private registries by reflection to check what was
 * registered and cached. All tests sit in the shared "Game" collection, so xUnit never runs them
 * in parallel with one another.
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
    /// <summary>AutoCrafting keeps stations, fires and Deep North machines supplied from nearby chests.</summary>
    [Collection("Game")]
    public class AutoCraftingTests
    {
        /// <summary>
        /// Reads a static field of AutoCrafting by name through Harmony's AccessTools; the cast to
        /// T throws when the field holds another type.
        /// </summary>
        private static T Registry<T>(string field) { return (T)AccessTools.Field(typeof(AutoCrafting), field).GetValue(null); }

        private static List<string> Cached(Component station, string list)
        {
            // StationById is keyed by the station's Unity instance ID, not by the component
            // itself.
            object state = Registry<IDictionary>("StationById")[station.GetInstanceID()];
            IList items = Traverse.Create(state).Field(list).GetValue<IList>();
            // Entries are either shared-name strings already or ItemDrop prefabs reduced to their
            // shared name, so both kinds compare as plain strings such as "$item_coal".
            return items.Cast<object>().Select(i => i as string ?? ((ItemDrop)i).m_itemData.m_shared.m_name).ToList();
        }

        /// <summary>
        /// Checks done before every 0.05 s frame and gives up once the simulated time reaches
        /// seconds, so Until(..., 1.5f) runs about 30 frames at most; it returns true without
        /// running a frame when done already holds.
        /// </summary>
        private static bool Until(Func<bool> done, float seconds)
        {
            for (float t = 0f; !done(); t += 0.05f)
            {
                if (t >= seconds) return false;
                EngineLoop.RunFrame(0.05f);
            }
            return true;
        }

        /// <summary>
        /// Matches the shared name "$item_" plus the lowercased prefab name, so "CopperOre" counts
        /// "$item_copperore"; this relies on the items from w.Item following that pattern.
        /// </summary>
        private static int Count(Container chest, string item) { return chest.GetInventory().CountItems("$item_" + item.ToLowerInvariant()); }

        /// <summary>Settings most feeding tests share: a 1 s refill pass, Leave One on, chests within 10 m.</summary>
        private static IDisposable Feeding()
        {
            // Each Game.Set applies its value when called, and Undo holds the three handles until
            // the test's using block ends.
            return new Undo(new[]
            {
                Game.Set(HeimToolzPlugin.AutoCraftingInterval, 1f),
                Game.Set(HeimToolzPlugin.AutoCraftingLeaveOneInput, true),
                Game.Set(HeimToolzPlugin.AutoCraftingRange, 10f),
            });
        }

        private sealed class Undo : IDisposable
        {
            private readonly IDisposable[] _all;
            public Undo(IDisposable[] all) { _all = all; }
            /// <summary>
            /// Disposes in reverse so restores run opposite to the order of setting; if one setting
            /// were set twice, the value from before the first Set is the one left.
            /// </summary>
            public void Dispose() { foreach (IDisposable d in _all.Reverse()) d.Dispose(); }
        }

        /// <summary>A networked station prefab (ZNetView + T) set up before any copy wakes.</summary>
        private static T Prefab<T>(World w, string name, Action<T> setup) where T : Component
        {
            // The ZNetView is added before T so that T can find it; setup runs on the prefab
            // before Register, so every copy starts from the configured fields.
            GameObject prefab = GameObject.CreatePrefab(name);
            prefab.AddComponent<ZNetView>();
            setup(prefab.AddComponent<T>());
            return w.Register(prefab).GetComponent<T>();
        }

        private static T Place<T>(World w, T prefab, Vector3 position) where T : Component
        {
            // Instantiating the prefab's GameObject wakes the copy at once; the copy is passed to
            // w.Track and its T is returned.
            return w.Track(UnityEngine.Object.Instantiate(prefab.gameObject, position, Quaternion.identity)).GetComponent<T>();
        }

        /// <summary>A smelter prefab without fuel, with conversions written "From>To".</summary>
        private static Smelter SmelterPrefab(World w, string name, params string[] conversions)
        {
            return Prefab<Smelter>(w, name, s =>
            {
                // Each "From>To" string splits at '>' into two prefab names, e.g. "Wood>Coal"
                // gives a conversion from w.Item("Wood") to w.Item("Coal"); a string without '>'
                // throws at c[1].
                foreach (string[] c in conversions.Select(c => c.Split('>')))
                    s.m_conversion.Add(new Smelter.ItemConversion { m_from = w.Item(c[0]), m_to = w.Item(c[1]) });
            });
        }

        /// <summary>
        /// Owner id 99 takes ownership away from the local game, so AutoCrafting is expected to
        /// leave the station untouched.
        /// </summary>
        private static void OwnedByOtherPeer(Component station) { station.GetComponent<ZNetView>().GetZDO().SetOwner(99L); }

        private static List<ItemDrop> Drops(World w, string prefab)
        {
            // Copies carry the prefab name plus "(Clone)", so this matches only the drops of one
            // prefab; each is passed to w.Track like the placed objects.
            List<ItemDrop> drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == prefab + "(Clone)").ToList();
            drops.ForEach(d => w.Track(d));
            return drops;
        }

        /// <summary>
        /// The Deep North runtime reads NearbyStorage's last nearby-chest list before the registry; a list
        /// left by an earlier test holds only destroyed chests, so a fresh world starts without one.
        /// </summary>
        private static void NoNearbyLookupYet()
        {
            AccessTools.Field(typeof(NearbyStorage), "_cachedNearbyContainers").SetValue(null, new List<Container>());
        }

        [Fact]
        public void WorldScanFindsFiresAndStationRecipesAtMostEveryTenSeconds()
        {
            using (Game.Set(HeimToolzPlugin.AutoCraftingInterval, 1f))
            using (var w = new World())
            {
                w.Player();
                Container chest = w.Chest(new Vector3(3f, 0f, 0f));
                // Built in code: the smelter wakes bare, and its fuel and recipe are set afterwards.
                Smelter smelter = w.Make("smelter", new Vector3(0f, 0f, 2f)).AddComponent<Smelter>();
                smelter.m_fuelItem = w.Item("Coal");
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = w.Item("CopperOre"), m_to = w.Item("Copper") });
                Fireplace fire = w.Make("fire_pit", new Vector3(-3f, 0f, 0f)).AddComponent<Fireplace>();
                // The smelter woke with no fuel item or conversion, so its cached inputs start
                // empty; only a later world scan fills them.
                Assert.Empty(Cached(smelter, "Inputs"));

                // The fire built in code is found by the world scan; 12 s leaves room for one scan
                // at the ten-second spacing.
                Assert.True(Until(() => Registry<List<Fireplace>>("RegisteredFireplaces").Contains(fire), 12f));
                Assert.Contains(chest, NearbyStorage.RegisteredContainers);
                // Fuel comes before ore in the cached inputs, and the outputs hold only the
                // conversion's product.
                Assert.Equal(new[] { "$item_coal", "$item_copperore" }, Cached(smelter, "Inputs"));
                Assert.Equal(new[] { "$item_copper" }, Cached(smelter, "Outputs"));

                Fireplace late = w.Make("fire_pit", new Vector3(-6f, 0f, 0f)).AddComponent<Fireplace>();
                // Until stopped on the frame of the scan that found the first fire, so 8 s later
                // is still inside the ten-second spacing and the late fire stays unregistered.
                Game.Frames(8f);
                Assert.DoesNotContain(late, Registry<List<Fireplace>>("RegisteredFireplaces"));
                // While AutoCrafting is disabled no scan runs, even though 12 s have now passed
                // since the last one.
                using (Game.Set(HeimToolzPlugin.AutoCraftingEnabled, false))
                {
                    Game.Frames(4f);
                    Assert.DoesNotContain(late, Registry<List<Fireplace>>("RegisteredFireplaces"));
                }
                // Once AutoCrafting is enabled again, the overdue scan runs within 0.1 s.
                Game.Frames(0.1f);
                Assert.Contains(late, Registry<List<Fireplace>>("RegisteredFireplaces"));
            }
        }

        [Fact]
        public void StationBuiltLaterIsRegisteredAsItWakesAndFedOnTheNextPass()
        {
            using (Feeding())
            using (var w = new World())
            {
                w.Player();
                Container chest = w.Chest(new Vector3(3f, 0f, 0f), "piece_chest_wood", 42L, ("CopperOre", 3));
                Smelter prefab = SmelterPrefab(w, "smelter", "CopperOre>Copper");
                // The count is taken before placing, so the assertion shows that the copy
                // registered itself during Instantiate and not during a scan.
                int before = Registry<IList>("StationStates").Count;

                Smelter smelter = Place(w, prefab, Vector3.zero);

                Assert.Equal(before + 1, Registry<IList>("StationStates").Count);
                // With a 1 s interval the first refill pass lands within 2.5 s and moves one ore:
                // the chest goes 3 → 2 and the queue 0 → 1.
                Assert.True(Until(() => smelter.GetQueueSize() == 1, 2.5f));
                Assert.Equal(2, Count(chest, "CopperOre"));
                // The log line shows the Awake patches were installed, here on four target types.
                Assert.True(Game.Logged("Processing-station coverage installed on 4 Awake target(s)."));
            }
        }

        [Fact]
        public void SmelterTakesOneOreAPassFromTheNearestFreeChestLeavingOne()
        {
            using (Feeding())
            using (var w = new World())
            {
                Player player = w.Player();
                Smelter prefab = SmelterPrefab(w, "smelter", "CopperOre>Copper");
                Smelter smelter = Place(w, prefab, Vector3.zero);
                Container open = w.Chest(new Vector3(2f, 0f, 0f), "piece_chest_wood", 42L, ("CopperOre", 3));
                // The chest marked in use is skipped even though it is the nearest, at 2 m.
                open.SetInUse(true);
                Container chest = w.Chest(new Vector3(5f, 0f, 0f), "piece_chest_wood", 42L, ("CopperOre", 3));
                Smelter foreign = Place(w, prefab, new Vector3(40f, 0f, 0f));
                // The foreign smelter and its chest sit 40 m out, beyond the 10 m range of the
                // home smelter, and the foreign smelter is owned elsewhere, so neither should
                // change.
                OwnedByOtherPeer(foreign);
                Container foreignChest = w.Chest(new Vector3(43f, 0f, 0f), "piece_chest_wood", 42L, ("CopperOre", 3));

                var seen = new List<int>();
                // Each pass waits up to 1.5 s for the 5 m chest to change: 3 → 2, then 2 → 1, then
                // Leave One keeps the last ore and the third wait times out at 1, giving { 2, 1, 1
                // }.
                for (int pass = 0; pass < 3; pass++)
                {
                    int was = Count(chest, "CopperOre");
                    Until(() => Count(chest, "CopperOre") != was, 1.5f);
                    seen.Add(Count(chest, "CopperOre"));
                }

                Assert.Equal(new[] { 2, 1, 1 }, seen);
                Assert.Equal(2, smelter.GetQueueSize());
                // The ore moves from chest to smelter without passing through the player's
                // inventory.
                Assert.Equal(0, player.GetInventory().CountItems("$item_copperore"));
                Assert.Equal(3, Count(open, "CopperOre"));
                Assert.Equal(3, Count(foreignChest, "CopperOre"));
                Assert.Equal(0, foreign.GetQueueSize());
            }
        }

        [Fact]
        public void BlackMetalAndModdedChestsAreUsedOnlyWhenTheirSwitchesAllow()
        {
            using (Feeding())
            using (Game.Set(HeimToolzPlugin.AutoCraftingContainerCacheSeconds, 0.5f))
            using (Game.Set(HeimToolzPlugin.AutoCraftingBlackMetalChests, false))
            using (Game.Set(HeimToolzPlugin.AutoCraftingOtherContainers, false))
            using (var w = new World())
            {
                w.Player();
                Smelter smelter = Place(w, SmelterPrefab(w, "smelter", "CopperOre>Copper"), Vector3.zero);
                Container blackMetal = w.Chest(new Vector3(2f, 0f, 0f), "piece_chest_blackmetal", 42L, ("CopperOre", 3));
                Container crate = w.Chest(new Vector3(3f, 0f, 0f), "my_crate", 42L, ("CopperOre", 3));
                Container wood = w.Chest(new Vector3(4f, 0f, 0f), "piece_chest_wood", 42L, ("CopperOre", 3));

                // At first only the wood chest is allowed, so two passes take it from 3 to 1 and
                // Leave One stops there; the nearer black-metal chest and crate stay full.
                Assert.True(Until(() => smelter.GetQueueSize() == 2, 3f));
                Assert.Equal(1, Count(wood, "CopperOre"));
                Assert.Equal(3, Count(blackMetal, "CopperOre"));
                Assert.Equal(3, Count(crate, "CopperOre"));

                using (Game.Set(HeimToolzPlugin.AutoCraftingOtherContainers, true))
                {
                    // With other containers on, the new crate at 1 m is the nearest allowed chest;
                    // the 0.5 s container cache lets it be found within the 3 s wait, while
                    // black-metal chests stay off.
                    Container newCrate = w.Chest(new Vector3(1f, 0f, 0f), "my_crate", 42L, ("CopperOre", 3));
                    Assert.True(Until(() => Count(newCrate, "CopperOre") < 3, 3f));
                    Assert.Equal(3, Count(blackMetal, "CopperOre"));
                }
            }
        }

        [Fact]
        public void KilnBurnsOnlyTheAllowedWoodUntilTheCharcoalTargetIsStocked()
        {
            using (Feeding())
            using (Game.Set(HeimToolzPlugin.AutoCraftingKilnWoodTypes, KilnWoodTypes.Wood))
            using (Game.Set(HeimToolzPlugin.AutoCraftingKilnCharcoalTarget, 50))
            using (var w = new World())
            {
                w.Player();
                // Both Wood and FineWood convert to Coal, but the setting allows only plain Wood.
                Smelter kiln = Place(w, SmelterPrefab(w, "charcoal_kiln", "Wood>Coal", "FineWood>Coal"), Vector3.zero);
                Container chest = w.Chest(new Vector3(3f, 0f, 0f), "piece_chest_wood", 42L, ("Wood", 5), ("FineWood", 5));

                // Two passes move Wood 5 → 3; the queue stores prefab names, so both entries read
                // "Wood".
                Assert.True(Until(() => Count(chest, "Wood") == 3, 3f));
                Assert.Equal(5, Count(chest, "FineWood"));
                Assert.Equal(new[] { "Wood", "Wood" }, new[] { kiln.GetQueuedOre(0), kiln.GetQueuedOre(1) });

                // Fifty Coal meets the charcoal target of 50, so later passes feed nothing; the
                // stub's 30 s m_secPerProduct also keeps the queue from shrinking during these few
                // seconds.
                chest.GetInventory().AddItem(w.Item("Coal").gameObject, 50);
                Game.Frames(2.5f);
                Assert.Equal(3, Count(chest, "Wood"));
                Assert.Equal(2, kiln.GetQueueSize());
            }
        }

        [Fact]
        public void OnePassFeedsAtMostTwentyStations()
        {
            using (Feeding())
            using (var w = new World())
            {
                w.Player();
                Container chest = w.Chest(Vector3.zero, "piece_chest_wood", 42L, ("CopperOre", 30));
                Smelter prefab = SmelterPrefab(w, "smelter", "CopperOre>Copper");
                // 25 smelters stand on a 3 m circle around the chest, at angles 0 to 6 radians in
                // steps of 0.25, so all are equally near and none share a point.
                var smelters = Enumerable.Range(0, 25)
                    .Select(i => Place(w, prefab, new Vector3(3f * Mathf.Cos(i * 0.25f), 0f, 3f * Mathf.Sin(i * 0.25f)))).ToList();

                // The first count below 30 is checked at once against 10: a single pass fed 20
                // smelters one ore each, and the other 5 got none.
                Assert.True(Until(() => Count(chest, "CopperOre") < 30, 2.5f));
                Assert.Equal(10, Count(chest, "CopperOre"));
                Assert.Equal(20, smelters.Sum(s => s.GetQueueSize()));
                Assert.True(smelters.All(s => s.GetQueueSize() <= 1));
            }
        }

        [Fact]
        public void StationBeyondTheActiveRadiusIsNotFed()
        {
            using (Feeding())
            using (Game.Set(HeimToolzUpdate110.AutoCraftingConfigOrganizer.ActiveStationRadius, 20f))
            using (var w = new World())
            {
                w.Player();
                Smelter prefab = SmelterPrefab(w, "smelter", "CopperOre>Copper");
                // The near smelter at 5 m is inside the 20 m active radius and the far one at 30 m
                // is outside it; each has its own chest 2 m away, within the 10 m range.
                Smelter near = Place(w, prefab, new Vector3(5f, 0f, 0f));
                Container nearChest = w.Chest(new Vector3(7f, 0f, 0f), "piece_chest_wood", 42L, ("CopperOre", 3));
                Smelter far = Place(w, prefab, new Vector3(30f, 0f, 0f));
                Container farChest = w.Chest(new Vector3(32f, 0f, 0f), "piece_chest_wood", 42L, ("CopperOre", 3));

                Assert.True(Until(() => near.GetQueueSize() == 1, 2.5f));
                // Two more seconds, about two more passes, show that the far smelter stays unfed
                // and is not just late; the near chest stays at 1 under Leave One.
                Game.Frames(2f);
                Assert.Equal(1, Count(nearChest, "CopperOre"));
                Assert.Equal(0, far.GetQueueSize());
                Assert.Equal(3, Count(farChest, "CopperOre"));
            }
        }

        [Fact]
        public void FiresAreToppedUpWithWoodFromNearbyChestsLeavingOne()
        {
            using (Feeding())
            using (var w = new World())
            {
                w.Player();
                Fireplace prefab = Prefab<Fireplace>(w, "fire_pit", f =>
                {
                    f.m_fuelItem = w.Item("Wood");
                    f.m_maxFuel = 10f;
                    // A start of 7.3 against a cap of 10 means whole logs can never land exactly
                    // on the cap.
                    f.m_startFuel = 7.3f;
                });
                Fireplace fire = Place(w, prefab, new Vector3(0f, 0f, 2f));
                Fireplace foreign = Place(w, prefab, new Vector3(0f, 0f, 4f));
                OwnedByOtherPeer(foreign);
                Fireplace nearlyFull = Place(w, prefab, new Vector3(0f, 0f, 6f));
                nearlyFull.SetFuel(9.6f);
                Container chest = w.Chest(new Vector3(3f, 0f, 2f), "piece_chest_wood", 42L, ("Wood", 5));

                // Each log adds 1 fuel: 7.3 → 8.3 → 9.3 → 10.3 takes three logs, and the chest
                // goes 5 → 2.
                Assert.True(Until(() => fire.GetFuel() > 10f, 13f));
                // Three more seconds add nothing more. The fire at 10.3 counts as full, and the
                // fire at 9.6 never took a log although the fire at 9.3 did, so the cut-off lies
                // between those two levels.
                Game.Frames(3f);
                // Precision 3 because repeated float additions need not land exactly on 10.3.
                Assert.Equal(10.3f, fire.GetFuel(), 3);
                Assert.Equal(2, Count(chest, "Wood"));
                Assert.Equal(7.3f, foreign.GetFuel(), 3);
                Assert.Equal(9.6f, nearlyFull.GetFuel(), 3);
            }
        }

        [Fact]
        public void DoneFoodIsTakenOffOwnedCookingStations()
        {
            using (var w = new World())
            {
                w.Player();
                CookingStation prefab = Prefab<CookingStation>(w, "piece_cookingstation", c =>
                {
                    // Three empty slot transforms; slot 1 is the one set to Done below.
                    c.m_slots = new Transform[3];
                    c.m_conversion.Add(new CookingStation.ItemConversion { m_from = w.Item("RawMeat"), m_to = w.Item("CookedMeat") });
                });
                CookingStation station = Place(w, prefab, new Vector3(2f, 0f, 2f));
                CookingStation foreign = Place(w, prefab, new Vector3(-2f, 0f, 2f));
                OwnedByOtherPeer(foreign);
                // With auto-pop off, the Done food stays on both stations through 0.5 s.
                using (Game.Set(HeimToolzPlugin.AutoCraftingAutoPopCookingStations, false))
                {
                    station.SetSlot(1, "CookedMeat", 0f, CookingStation.Status.Done);
                    foreign.SetSlot(1, "CookedMeat", 0f, CookingStation.Status.Done);
                    Game.Frames(0.5f);
                    Assert.Empty(Drops(w, "CookedMeat"));
                }
                Game.Frames(0.5f);

                // Only the owned station's food pops. It gives one drop 1.25 m above the station
                // at (2, 0, 2) and empties the slot, while the foreign station still shows Done.
                ItemDrop drop = Assert.Single(Drops(w, "CookedMeat"));
                Assert.Equal(new Vector3(2f, 1.25f, 2f), drop.transform.position);
                station.GetSlot(1, out string item, out float _, out CookingStation.Status _);
                Assert.Equal("", item);
                foreign.GetSlot(1, out item, out float _, out CookingStation.Status status);
                Assert.Equal(CookingStation.Status.Done, status);
            }
        }

        [Fact]
        public void SmelterOutputGoesStraightIntoTheChestThatHoldsIt()
        {
            using (Game.Set(HeimToolzPlugin.AutoCraftingRange, 10f))
            using (var w = new World())
            {
                w.Player();
                Smelter prefab = SmelterPrefab(w, "smelter", "CopperOre>Copper");
                Smelter smelter = Place(w, prefab, Vector3.zero);
                Container chest = w.Chest(new Vector3(3f, 0f, 0f), "piece_chest_wood", 42L, ("Copper", 1));

                // Spawn is called directly, without smelting: the 5 Copper join the chest that
                // already holds 1 Copper, making 6, and nothing lands on the ground.
                smelter.Spawn("CopperOre", 5);
                Assert.Equal(6, Count(chest, "Copper"));
                Assert.Empty(Drops(w, "Copper"));

                Smelter lone = Place(w, prefab, new Vector3(50f, 0f, 0f));
                // A chest holding only Wood does not count as holding Copper, so the lone
                // smelter's 5 Copper fall as one stack of 5.
                Container other = w.Chest(new Vector3(53f, 0f, 0f), "piece_chest_wood", 42L, ("Wood", 1));
                lone.Spawn("CopperOre", 5);
                Assert.Equal(0, Count(other, "Copper"));
                Assert.Equal(5, Assert.Single(Drops(w, "Copper")).m_itemData.m_stack);

                // With deposits off, the same call drops a second stack on the ground and the
                // chest stays at 6.
                using (Game.Set(HeimToolzPlugin.AutoCraftingDepositOutputs, false))
                    smelter.Spawn("CopperOre", 5);
                Assert.Equal(6, Count(chest, "Copper"));
                Assert.Equal(2, Drops(w, "Copper").Count);
            }
        }

        [Fact]
        public void FrostKilnIsToppedUpWithIceFromNearbyChests()
        {
            using (Feeding())
            using (var w = new World())
            {
                w.Player();
                w.Item("Ice");
                Smelter prefab = Prefab<Smelter>(w, "piece_FrostKiln", s => s.m_maxFuel = 10);
                Smelter kiln = Place(w, prefab, new Vector3(0f, 0f, 5f));
                Container chest = w.Chest(new Vector3(5f, 0f, 5f), "piece_chest_wood", 42L, ("Ice", 5));
                Smelter lastIce = Place(w, prefab, new Vector3(40f, 0f, 0f));
                Container single = w.Chest(new Vector3(42f, 0f, 0f), "piece_chest_wood", 42L, ("Ice", 1));
                Smelter distant = Place(w, prefab, new Vector3(150f, 0f, 0f));
                Container distantChest = w.Chest(new Vector3(152f, 0f, 0f), "piece_chest_wood", 42L, ("Ice", 5));
                // All three kilns start at 7.5 of 10 fuel.
                foreach (Smelter k in new[] { kiln, lastIce, distant }) k.SetFuel(7.5f);
                NoNearbyLookupYet();

                // Each Ice adds 1: 7.5 → 8.5 → 9.5 takes two and the chest goes 5 → 3; a third
                // would pass 10, so the extra 2 s add nothing.
                Assert.True(Until(() => Count(chest, "Ice") < 5, 1.5f));
                Game.Frames(2f);
                Assert.Equal(9.5f, kiln.GetFuel());
                Assert.Equal(3, Count(chest, "Ice"));
                // Leave One keeps the only Ice in the single-item chest, so that kiln stays at
                // 7.5.
                Assert.Equal(7.5f, lastIce.GetFuel());
                Assert.Equal(1, Count(single, "Ice"));
                // The kiln 150 m out stays unfed and its chest stays full.
                Assert.Equal(7.5f, distant.GetFuel());
                Assert.Equal(5, Count(distantChest, "Ice"));
            }
        }

        [Fact]
        public void FrostFoundryGetsFuelAndACastWhileASlotIsFree()
        {
            using (Feeding())
            using (var w = new World())
            {
                // A full backpack: the core pass cannot lend the cast to the player, so only the Deep North pass loads it.
                w.Player().GetInventory().AddItem(w.Item("Stone").gameObject, 32 * 50);
                w.Item("FrozenFuel");
                CookingStation prefab = Prefab<CookingStation>(w, "piece_FrostFoundry", c =>
                {
                    c.m_maxFuel = 4;
                    c.m_slots = new Transform[2];
                    // A 1000 s cook time keeps the loaded cast from finishing during the test.
                    c.m_conversion.Add(new CookingStation.ItemConversion { m_from = w.Item("CastA"), m_to = w.Item("CastDone"), m_cookTime = 1000f });
                });
                CookingStation foundry = Place(w, prefab, new Vector3(0f, 0f, 5f));
                Container chest = w.Chest(new Vector3(3f, 0f, 5f), "piece_chest_wood", 42L, ("FrozenFuel", 10), ("CastA", 2));
                CookingStation full = Place(w, prefab, new Vector3(40f, 0f, 0f));
                // Both slots of the second foundry are already taken, so it can get fuel but no
                // cast.
                full.SetSlot(0, "CastA", 0f, CookingStation.Status.NotDone);
                full.SetSlot(1, "CastA", 0f, CookingStation.Status.NotDone);
                Container fullChest = w.Chest(new Vector3(42f, 0f, 0f), "piece_chest_wood", 42L, ("FrozenFuel", 10), ("CastA", 2));
                NoNearbyLookupYet();

                Assert.True(Until(() => foundry.GetFuel() > 0f, 1.5f));
                Game.Frames(2f);
                // Fuel fills to the cap of 4 from the 10 in the chest, leaving 6, and one cast
                // goes into slot 0; Leave One keeps the second cast in the chest even though slot
                // 1 is still free.
                Assert.Equal(4f, foundry.GetFuel());
                Assert.Equal(6, Count(chest, "FrozenFuel"));
                Assert.Equal(1, Count(chest, "CastA"));
                foundry.GetSlot(0, out string cast, out float _, out CookingStation.Status _);
                Assert.Equal("CastA", cast);
                // The cast came from a chest, so the slot is not flagged as cheated.
                Assert.False(foundry.GetSlotCheated(0));
                Assert.Equal(4f, full.GetFuel());
                // The full foundry still reaches 4 fuel, but neither cast leaves its chest.
                Assert.Equal(2, Count(fullChest, "CastA"));
            }
        }

        [Fact]
        public void BlastFurnaceSmeltsEveryOreAndReturnsToItsOwnWhenSwitchedOff()
        {
            using (Game.Set(HeimToolzPlugin.AutoCraftingBetterBlastFurnaces, true))
            using (Game.Set(HeimToolzPlugin.AutoCraftingBlastFurnaceSeconds, 5f))
            using (var w = new World())
            {
                w.Player();
                Smelter furnace = Place(w, SmelterPrefab(w, "blastfurnace", "BlackMetalScrap>BlackMetal"), Vector3.zero);
                Place(w, SmelterPrefab(w, "smelter", "CopperOre>Copper", "TinOre>Tin"), new Vector3(5f, 0f, 0f));

                // With better blast furnaces on, the furnace takes on the nearby smelter's
                // conversions after its own (BlackMetalScrap, then CopperOre and TinOre), and its
                // time per product becomes the 5 s setting.
                Assert.True(Until(() => furnace.m_conversion.Count == 3, 12f));
                Assert.Equal(new[] { "BlackMetalScrap", "CopperOre", "TinOre" }, furnace.m_conversion.Select(c => c.m_from.name));
                Assert.Equal(5f, furnace.m_secPerProduct);

                using (Game.Set(HeimToolzPlugin.AutoCraftingBetterBlastFurnaces, false))
                {
                    // Switched off, the furnace goes back to its single conversion and to 30 s,
                    // the stub Smelter's default m_secPerProduct that it had before.
                    Assert.True(Until(() => furnace.m_conversion.Count == 1, 12f));
                    Assert.Equal("BlackMetalScrap", furnace.m_conversion[0].m_from.name);
                    Assert.Equal(30f, furnace.m_secPerProduct);
                }
            }
        }
    }
}
