/*
 * Checks the station, building and vehicle tweaks against the values the summary lists, each case
 * in a fresh World. Most checks read a field the plug-in set when the component was created or
 * after a frame. Game.Set scopes an override, so a case can compare the tweak on and off in one
 * place, while Game.Frames and EngineLoop advance the game clock for the timed checks.
 */
using UnityEngine;
using Xunit;

namespace HeimToolz.Tests
{
    /// <summary>
    /// Stations, buildings and vehicles, with the settings as the plug-in binds them: fermenting 3 min,
    /// workbench radius x1.5, honey every 1200 s up to 4, sail and rudder force x2, cart attach within 3 m.
    /// </summary>
    public partial class TweakTests
    {
        private static Fermenter NewFermenter(World w)
        {
            return w.Make("fermenter").AddComponent<Fermenter>();
        }

        private static Beehive Hive(World w)
        {
            GameObject go = w.Make("Beehive");
            // ZNetView is added before Beehive so that the hive has a ZDO, which the hover fact
            // reads and writes.
            go.AddComponent<ZNetView>();
            return go.AddComponent<Beehive>();
        }

        [Fact]
        public void FermentingTakesTheConfiguredMinutes()
        {
            using (var w = new World())
            {
                // Three minutes is 180 s; with the tweak off, the duration stays at 2400.
                Assert.Equal(180f, NewFermenter(w).m_fermentationDuration);
                using (Game.Set(HeimToolzPlugin.FermenterEnabled, false))
                    Assert.Equal(2400f, NewFermenter(w).m_fermentationDuration);
            }
        }

        [Fact]
        public void FermenterHoverShowsProgressWhileFermenting()
        {
            using (var w = new World())
            using (Game.Set(HeimToolzPlugin.FermenterMinutes, 10f))
            {
                Fermenter f = NewFermenter(w);
                // At 300 s into a 10 minute (600 s) run the hover shows 50%; at 700 s it is past
                // the run and shows Ready.
                f.SetContent("MeadBaseTasty", 300f);
                Assert.Equal("Fermenter\n( Fermenting )\n<color=#FFD36A>50%</color>", f.GetHoverText());
                f.SetContent("MeadBaseTasty", 700f);
                Assert.Equal("Fermenter\n( Ready )", f.GetHoverText());
            }
        }

        [Fact]
        public void FermenterWorksWithoutCover()
        {
            using (var w = new World())
            {
                Fermenter f = NewFermenter(w);
                // Exposure is forced on, yet the tweak keeps it fermenting, and 60 + 121 s passes
                // the 180 s run.
                f.m_exposed = true;
                f.SetContent("MeadBaseTasty", 60f);
                Assert.Equal(Fermenter.Status.Fermenting, f.GetStatus());
                Assert.StartsWith("Fermenter\n( Fermenting )", f.GetHoverText());
                Game.Frames(121f, 1f);
                Assert.Equal(Fermenter.Status.Ready, f.GetStatus());

                // With the no-cover tweak off, restarted content under exposure ends in the
                // Exposed status instead.
                using (Game.Set(HeimToolzPlugin.FermenterNoCover, false))
                {
                    f.SetContent("MeadBaseTasty");
                    Game.Frames(181f, 1f);
                    Assert.Equal(Fermenter.Status.Exposed, f.GetStatus());
                }
            }
        }

        [Fact]
        public void WorkbenchBuildRangeAndAreaMarkerGrow()
        {
            using (var w = new World())
            {
                GameObject bench = w.Make("piece_workbench");
                GameObject marker = w.Make("AreaMarker");
                marker.transform.SetParent(bench.transform);
                CraftingStation station = bench.AddComponent<CraftingStation>();
                station.m_areaMarker = marker;
                CraftingStation bare = w.Make("piece_stonecutter").AddComponent<CraftingStation>();
                // After a short frame both stations read a build range of 30, and only the bench
                // with an area marker gets the marker scaled by 1.5.
                Game.Frames(0.05f);
                Assert.Equal(30f, station.m_rangeBuild);
                Assert.Equal(new Vector3(1.5f, 1.5f, 1.5f), marker.transform.localScale);
                Assert.Equal(30f, bare.m_rangeBuild);
            }
        }

        [Fact]
        public void RainDoesNotWearDownBuildings()
        {
            using (var w = new World())
            {
                WearNTear wall = w.Make("woodwall").AddComponent<WearNTear>();
                wall.m_wet = true;
                // A 50 damage tick with no hit data on a wet piece counts as rain and is dropped,
                // so health stays at 1000.
                wall.ApplyDamage(50f, null);
                Assert.Equal(1000f, wall.GetHealth());
                // Anything but a rain tick on a wet piece above half health still wears it.
                wall.m_wet = false;
                wall.ApplyDamage(50f, null);
                wall.m_wet = true;
                wall.ApplyDamage(40f, null);
                wall.ApplyDamage(50f, new HitData());
                // 1000 - 50 (dry) - 40 (wet, another amount) - 50 (with hit data) = 860.
                Assert.Equal(860f, wall.GetHealth());
                // At 400, below half of 1000, the rain tick applies again: 400 - 50 = 350.
                wall.SetHealth(400f);
                wall.ApplyDamage(50f, null);
                Assert.Equal(350f, wall.GetHealth());
            }
        }

        [Fact]
        public void BeehiveTakesTheConfiguredRateAndCapacity()
        {
            using (var w = new World())
            {
                Beehive hive = Hive(w);
                hive.m_secPerUnit = 600f;
                hive.m_maxHoney = 10;
                // A frame with the tweak off leaves the hive's own values; the next frame with it
                // on sets 1200 s and a cap of 4.
                using (Game.Set(HeimToolzPlugin.BeehiveEnabled, false))
                    Game.Frames(0.05f);
                Assert.Equal(600f, hive.m_secPerUnit);
                Assert.Equal(10, hive.m_maxHoney);
                Game.Frames(0.05f);
                Assert.Equal(1200f, hive.m_secPerUnit);
                Assert.Equal(4, hive.m_maxHoney);
            }
        }

        [Fact]
        public void BeehiveHoverShowsSecondsUntilFull()
        {
            using (var w = new World())
            {
                Beehive hive = Hive(w);
                hive.enabled = false; // updated only by the test
                ZDO zdo = hive.m_nview.GetZDO();
                zdo.Set(ZDOVars.s_level, 1);
                zdo.Set(ZDOVars.s_product, 300f);
                EngineLoop.RunFrame(Mathf.Ceil(Time.time) - Time.time); // whole seconds: 100 s later is exact
                hive.UpdateBees();
                // After 300 + 100 = 400 s into the second unit, filling to 4 needs 800 + 2 * 1200
                // = 3200 s.
                EngineLoop.RunFrame(100f);
                Assert.Equal("Beehive [3200s]\nHoney x 1", hive.GetHoverText());
                // At the cap, the countdown reads 0.
                zdo.Set(ZDOVars.s_level, 4);
                Assert.Equal("Beehive [0s]\nHoney x 4", hive.GetHoverText());
            }
        }

        [Fact]
        public void SailPushesTwiceAsHard()
        {
            using (var w = new World())
            {
                Ship ship = w.Make("Karve").AddComponent<Ship>();
                // A sail input of 10 gives 20 forward with the tweak, and 10 without it.
                Assert.Equal(new Vector3(0f, 0f, 20f), ship.GetSailForce(10f, 0.02f));
                using (Game.Set(HeimToolzPlugin.FasterBoatsEnabled, false))
                    Assert.Equal(new Vector3(0f, 0f, 10f), ship.GetSailForce(10f, 0.02f));
            }
        }

        [Fact]
        public void ShipBacksUpTwiceAsHard()
        {
            // The backward force reads 1 right after the ship is created.
            using (var w = new World())
                Assert.Equal(1f, w.Make("Karve").AddComponent<Ship>().m_backwardForce);
        }

        [Fact]
        public void CartAttachesFromTheConfiguredDistance()
        {
            using (var w = new World())
            {
                GameObject cart = w.Make("Cart");
                // The hitch is at (0, 0.8, 3) and the player at (0, 0, 0.5), so the distance is
                // √(2.5² + 0.8²), about 2.62 m: outside 2 m but inside 4 m.
                GameObject hitch = w.Make("AttachPoint", new Vector3(0f, 0.8f, 3f));
                hitch.transform.SetParent(cart.transform);
                Vagon vagon = cart.AddComponent<Vagon>();
                vagon.m_attachPoint = hitch.transform;
                Player p = w.Player(new Vector3(0f, 0f, 0.5f));
                using (Game.Set(HeimToolzPlugin.QuickCartDistance, 2f))
                    Assert.False(vagon.CanAttach(p.gameObject));
                using (Game.Set(HeimToolzPlugin.QuickCartDistance, 4f))
                {
                    Assert.True(vagon.CanAttach(p.gameObject));
                    // Anything but the local player, and a tipped cart, get the game's check (2 m).
                    Assert.False(vagon.CanAttach(w.Make("Lox", p.transform.position)));
                    cart.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
                    Assert.False(vagon.CanAttach(p.gameObject));
                }
            }
        }
    }
}
