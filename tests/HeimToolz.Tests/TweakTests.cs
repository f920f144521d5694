/*
 * Runs the plug-in's player tweaks through the game's own methods and checks the changed values.
 * Each test builds a fresh World, drives a player or object, and asserts the tweaked figure. Most
 * tests then switch one setting off inside a scoped Game.Set and assert the game's plain figure.
 * The xUnit collection keeps these tests from running in parallel with others in it, since they
 * share settings and game singletons.
 */
using UnityEngine;
using Xunit;

namespace HeimToolz.Tests
{
    /// <summary>
    /// Player tweaks, with the settings as the plug-in binds them: carry x1.5, stamina cost x0.5, stamina regen
    /// x2 and delay x0.5, eitr regen 10, food-heal delay x0.5, heal x2, build stamina x0.5, place/remove delay 0.1 s,
    /// Elder chop/pickaxe +50 %. World and vehicle tweaks are in TweakTests.World.cs.
    /// </summary>
    [Collection("Game")]
    public partial class TweakTests
    {
        /// <summary>
        /// Builds a hit carrying only chop and pickaxe damage; pickaxe defaults to 0, so a call
        /// with one argument is a pure chop hit.
        /// </summary>
        private static HitData Hit(float chop, float pickaxe = 0f)
        {
            return new HitData { m_damage = new HitData.DamageTypes { m_chop = chop, m_pickaxe = pickaxe } };
        }

        [Fact]
        public void MaxCarryWeightIsMultiplied()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // The base capacity of 300 times 1.5 gives 450.
                Assert.Equal(450f, p.GetMaxCarryWeight());
                // Only the statement inside the using runs with the tweak off, so the unmultiplied
                // 300 shows.
                using (Game.Set(HeimToolzPlugin.CarryWeightEnabled, false))
                    Assert.Equal(300f, p.GetMaxCarryWeight());
            }
        }

        [Fact]
        public void StaminaCostsAreHalved()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // The player starts at 100 stamina, and a cost of 10 halved to 5 leaves 95.
                p.UseStamina(10f);
                Assert.Equal(95f, p.GetStamina());
                // Refilled to 100 so the unhalved cost shows as exactly 10 off.
                p.m_stamina = 100f;
                using (Game.Set(HeimToolzPlugin.RegenerationEnabled, false))
                    p.UseStamina(10f);
                Assert.Equal(90f, p.GetStamina());
            }
        }

        [Fact]
        public void StaminaComesBackDoubleAndSoonerAndEitrFaster()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                p.m_stamina = 50f;
                p.m_staminaRegen = 2f;
                p.m_eitr = 0f;
                // Over 1 s a regen of 2 doubled to 4 takes 50 to 54, and eitr regenerates the
                // configured 10 from empty.
                p.UpdateStats(1f);
                Assert.Equal(54f, p.GetStamina());
                Assert.Equal(10f, p.m_eitr);
                // A 2 s delay at 0.5: nothing back within 1 s of the cost, then it comes.
                p.m_staminaRegenDelay = 2f;
                // The cost of 10 is halved to 5, so stamina is 54 − 5 = 49. The delay of 2 s
                // halved is 1 s.
                p.UseStamina(10f);
                // Four steps of 0.25 s use exactly that 1 s, so nothing is regained yet.
                for (int i = 0; i < 4; i++) p.UpdateStats(0.25f);
                Assert.Equal(49f, p.GetStamina());
                // The fifth step passes the shortened delay, so regen resumes.
                p.UpdateStats(0.25f);
                Assert.True(p.GetStamina() > 49f);
                // From empty the gain is left as the game gave it.
                p.m_stamina = 0f;
                // Clearing the timer takes the regen delay out of the way, so the 2 gained at zero
                // stamina is the game's regen, not doubled.
                p.m_staminaRegenTimer = 0f;
                p.UpdateStats(1f);
                Assert.Equal(2f, p.GetStamina());
            }
        }

        [Fact]
        public void FoodHealsTwiceAsOften()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // With the second argument false, 1 s advances the timer by 2, twice the elapsed
                // time.
                p.UpdateFood(1f, false);
                Assert.Equal(2f, p.m_foodRegenTimer);
                p.m_foodRegenTimer = 0f;
                // With it true, the timer advances by only the elapsed 1 s, so the halved
                // food-heal delay takes effect only in the false case.
                p.UpdateFood(1f, true);
                Assert.Equal(1f, p.m_foodRegenTimer);
            }
        }

        [Fact]
        public void PlayerHealsDoubleOtherCharactersNot()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                p.SetHealth(50f);
                // A heal of 10 is doubled for the player: 50 + 20 = 70.
                p.Heal(10f);
                Assert.Equal(70f, p.GetHealth());
                Character wolf = w.Make("Wolf").AddComponent<Character>();
                wolf.SetHealth(50f);
                wolf.Heal(10f);
                // A plain Character takes the heal unchanged: 50 + 10 = 60.
                Assert.Equal(60f, wolf.GetHealth());
            }
        }

        [Fact]
        public void GearIsEquippedAndKeptWhileSwimming()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // Swimming is set so that, with the tweak off, equipping is refused, as the last
                // assertion shows.
                p.m_swimming = true;
                ItemDrop.ItemData axe = w.Item("AxeStone").m_itemData.Clone();
                Assert.True(p.EquipItem(axe));
                // One equipment update checks that the axe is not taken off while swimming.
                p.UpdateEquipment(0.02f);
                Assert.Same(axe, p.GetRightItem());
                using (Game.Set(HeimToolzPlugin.WaterEquipmentEnabled, false))
                    Assert.False(p.EquipItem(w.Item("Club").m_itemData.Clone()));
            }
        }

        [Fact]
        public void BuildingCostsHalfTheStamina()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // The base build cost of 10 halved is 5.
                Assert.Equal(5f, p.GetBuildStamina());
                using (Game.Set(HeimToolzPlugin.FastToolsEnabled, false))
                    Assert.Equal(10f, p.GetBuildStamina());
            }
        }

        [Fact]
        public void PlacingAndRemovingUseTheConfiguredDelays()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                p.UpdatePlacement(true, 0.02f);
                // Both placement and removal delays take the configured 0.1 s.
                Assert.Equal(0.1f, p.lastDelay);
                Assert.Equal(0.1f, p.lastRemoveDelay);
                // Switched off, the code uses its own fixed delays, not the player's fields (0.6).
                using (Game.Set(HeimToolzPlugin.FastToolsEnabled, false))
                    p.UpdatePlacement(true, 0.02f);
                // With the tweak off, the fixed 0.4 s and 0.25 s apply rather than the player's
                // own fields.
                Assert.Equal(0.4f, p.lastDelay);
                Assert.Equal(0.25f, p.lastRemoveDelay);
            }
        }

        [Fact]
        public void MainMenuStartsWithoutTheIntro()
        {
            using (var w = new World())
            {
                FejdStartup menu = w.Make("_GameMain").AddComponent<FejdStartup>();
                Game.Frames(0.1f);
                // No intro step ran and the intro flag stays false, so the menu went straight on.
                Assert.Equal(0, menu.steps);
                Assert.False(menu.m_introDone);
                using (Game.Set(HeimToolzPlugin.SkipIntroEnabled, false))
                {
                    // A second menu made with the tweak off plays its intro once and marks it
                    // done.
                    FejdStartup played = w.Make("_GameMain").AddComponent<FejdStartup>();
                    Game.Frames(0.1f);
                    Assert.Equal(1, played.steps);
                    Assert.True(played.m_introDone);
                }
            }
        }

        [Fact]
        public void FoodInTheFoodSlotsIsEatenWhenAFoodRunsLow()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                ItemDrop meat = w.Item("CookedMeat");
                meat.m_itemData.m_shared.m_food = 30f;
                meat.m_itemData.m_shared.m_foodBurnTime = 1200f;
                Inventory inventory = p.GetInventory();
                // The height is raised to 5 so that row 4 exists to hold the food slot at (0, 4).
                inventory.m_height = 5;
                inventory.AddItem(meat.m_itemData, 5, 0, 4);
                ItemDrop.ItemData slot = inventory.GetItemAt(0, 4);
                // With no food active, the first frames eat one meat, taking the stack from 5 to 4
                // and adding one food.
                Game.Frames(0.1f);
                Assert.Equal(4, slot.m_stack);
                Assert.Single(p.m_foods);
                // The burn time is 1200, and 601 s left is above half of it, so nothing is eaten.
                p.m_foods[0].m_time = 601f;
                Game.Frames(0.05f);
                Assert.Equal(4, slot.m_stack);
                // At 600 s, exactly half, one more is eaten; the stack drops to 3 and the food's
                // time is refilled to 1200.
                p.m_foods[0].m_time = 600f;
                Game.Frames(0.05f);
                Assert.Equal(3, slot.m_stack);
                Assert.Equal(1200f, p.m_foods[0].m_time);
            }
        }

        [Fact]
        public void ElderPowerAddsChopAndPickaxeDamage()
        {
            using (var w = new World())
            {
                // This global key enables the Elder bonus; 20 chop times 1.5 gives 30.
                w.Zone.SetGlobalKey("defeated_gdking");
                TreeBase tree = w.Make("Beech").AddComponent<TreeBase>();
                tree.Damage(Hit(20f));
                Assert.Equal(30f, tree.m_lastHitDamage.m_chop);
                MineRock rock = w.Make("Rock").AddComponent<MineRock>();
                rock.Damage(Hit(0f, 20f));
                // A pickaxe hit with no chop stays 0 chop, since 0 × 1.5 is 0, while its pickaxe
                // 20 becomes 30.
                Assert.Equal(0f, rock.m_lastHitDamage.m_chop);
                Assert.Equal(30f, rock.m_lastHitDamage.m_pickaxe);
                w.Zone.RemoveGlobalKey("defeated_gdking");
                tree.Damage(Hit(20f));
                // With the key removed, the hit keeps its plain 20.
                Assert.Equal(20f, tree.m_lastHitDamage.m_chop);
            }
        }
    }
}
