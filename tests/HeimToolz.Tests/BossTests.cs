/*
 * Exercises the mod's boss-power changes inside a simulated game. Each test builds a World, then
 * sets a defeated_* global key, a skill level or a config value. It then drives the game's own
 * entry points and checks the patched result: upkeep frames, damage, blocking, adrenaline,
 * stagger, minimap exploring and projectile setup. Changes that the mod applies during upkeep only
 * show up after Upkeep has run a frame long enough for the host's periodic work, so tests call it
 * after every key, skill or equip change. Tests that create ScriptableObjects destroy them
 * themselves before the world is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using HeimToolzUnified;
using UnityEngine;
using Xunit;

namespace HeimToolz.Tests
{
    /// <summary>Boss powers and the status-effect HUD, the Pathfinder fog radius and the grappling-hook upgrade.</summary>
    [Collection("Game")]
    public class BossTests
    {
        /// <summary>One frame longer than RuntimeHost's 0.75 s unscaled upkeep, so exactly one upkeep runs.</summary>
        private static void Upkeep() { EngineLoop.RunFrame(0.8f); }

        /// <summary>
        /// Builds an SE_Stats that looks like a game guardian power and adds it to the world's
        /// ObjectDB, where the mod can find it by name. m_name is "$se_" plus the lower-cased name,
        /// so GP_Eikthyr gives $se_gp_eikthyr, the value the Eikthyr passive is expected to copy.
        /// </summary>
        private static SE_Stats Vanilla(World w, string name)
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = name;
            effect.m_name = "$se_" + name.ToLowerInvariant();
            effect.m_ttl = 300f;
            effect.m_cooldown = 1200f;
            w.Db.m_StatusEffects.Add(effect);
            return effect;
        }

        /// <summary>
        /// Destroys every status effect listed in the world's ObjectDB; tests that used Vanilla
        /// call it just before the world is disposed.
        /// </summary>
        private static void DestroyEffects(World w)
        {
            foreach (StatusEffect effect in w.Db.m_StatusEffects) Object.Destroy(effect);
        }

        /// <summary>
        /// Game.Log is shared, so both helpers read it under its lock. LogMark records the current
        /// count, and LoggedSince searches only entries added after that mark, so lines written by
        /// earlier tests cannot satisfy a check.
        /// </summary>
        private static int LogMark() { lock (Game.Log) return Game.Log.Count; }

        private static bool LoggedSince(int mark, string text) { lock (Game.Log) return Game.Log.Skip(mark).Any(l => l.Contains(text)); }

        /// <summary>
        /// A second Player that is not the world's local player; the tests use it to show that each
        /// patch reaches only the local one.
        /// </summary>
        private static Player Other(World w) { return w.Make("Other").AddComponent<Player>(); }

        private static HitData Blunt(float amount) { return new HitData { m_damage = new HitData.DamageTypes { m_blunt = amount } }; }

        /// <summary>
        /// Sends one control frame with every input false and returns the player's last-jump flag.
        /// Since no jump is pressed, a true result means the mod added the jump itself, and the
        /// hook tests read that as the hook reeling in.
        /// </summary>
        private static bool JumpSeen(Player p)
        {
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return p.m_lastJump;
        }

        /// <summary>The game's hook: an ObjectDB item whose prefab name holds "grappling", loaded with its own values.</summary>
        private static ItemDrop.ItemData Hook(World w, Player holder)
        {
            ItemDrop drop = ItemDrop.CreatePrefab("GrapplingHook", "$item_grapplinghook");
            Attack attack = drop.m_itemData.m_shared.m_attack;
            // Non-zero reload, block-reload and launch-angle values, so the tests can tell the
            // mod's overrides apart from these values and can see them restored when the upgrade
            // is switched off.
            attack.m_reloadTime = 2.5f; attack.m_blockReloadTime = 1f; attack.m_launchAngle = 5f;
            w.Register(drop.gameObject);
            w.Db.m_items.Add(drop.gameObject);
            // The registers are rebuilt after the item is added to m_items, so name and hash
            // lookups find the new hook.
            w.Db.UpdateRegisters();
            // The hook goes into the holder's inventory and is equipped, so upkeep sees it as the
            // item in hand.
            ItemDrop.ItemData item = holder.GetInventory().AddItem(drop.gameObject, 1);
            holder.EquipItem(item);
            return item;
        }

        [Fact]
        public void DefeatedEikthyrGivesAPermanentRunStaminaPassiveInPlaceOfTheTimedPower()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                SE_Stats vanilla = Vanilla(w, "GP_Eikthyr");
                // The timed vanilla power is already active and Eikthyr is defeated, so a single
                // upkeep has to replace it.
                p.GetSEMan().AddStatusEffect(vanilla);
                w.Zone.SetGlobalKey("defeated_eikthyr");
                Upkeep();
                // The passive is looked up by a fixed hash, not by a hash computed from its name.
                var passive = p.GetSEMan().GetStatusEffect(-1654947375) as SE_Stats;
                Assert.NotNull(passive);
                Assert.Equal("HeimPassive_GP_Eikthyr", passive.name);
                // All three stamina modifiers are -0.6: running, jumping and swimming each cost
                // 60% less.
                Assert.Equal(-0.6f, passive.m_runStaminaDrainModifier, 4);
                Assert.Equal(-0.6f, passive.m_jumpStaminaUseModifier, 4);
                Assert.Equal(-0.6f, passive.m_swimStaminaUseModifier, 4);
                Assert.Equal("$se_gp_eikthyr", passive.m_name);
                // A ttl of 0 keeps the passive from timing out, unlike the 300 s vanilla effect.
                Assert.Equal(0f, passive.m_ttl);
                // The vanilla power is removed rather than kept next to the passive.
                Assert.Null(p.GetSEMan().GetStatusEffect(vanilla.NameHash()));
                DestroyEffects(w);
            }
        }

        [Fact]
        public void PassiveWaitsForItsBossAndForTheGamesEffect()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // GP_TheElder exists but its boss key is not set. Queen is defeated but has no
                // vanilla effect yet. Neither passive may appear.
                Vanilla(w, "GP_TheElder");
                w.Zone.SetGlobalKey("defeated_queen");
                int mark = LogMark();
                Upkeep();
                Assert.Null(p.GetSEMan().GetStatusEffect("HeimPassive_GP_TheElder".GetStableHashCode()));
                Assert.Null(p.GetSEMan().GetStatusEffect("HeimPassive_GP_Queen".GetStableHashCode()));
                // The missing vanilla effect is logged as something to retry on later upkeeps, not
                // dropped.
                Assert.True(LoggedSince(mark, "Could not find vanilla status effect GP_Queen. Its passive HUD icon will be retried."));
                // Once GP_Queen is registered, the very next upkeep creates the Queen passive
                // without any restart.
                Vanilla(w, "GP_Queen");
                Upkeep();
                var queen = p.GetSEMan().GetStatusEffect("HeimPassive_GP_Queen".GetStableHashCode()) as SE_Stats;
                Assert.NotNull(queen);
                // The Queen passive doubles eitr regeneration and cancels sneak stamina use with a
                // modifier of -1.
                Assert.Equal(2f, queen.m_eitrRegenMultiplier, 4);
                Assert.Equal(-1f, queen.m_sneakStaminaUseModifier, 4);
                DestroyEffects(w);
            }
        }

        [Fact]
        public void GuardianPowerKeyDoesNothingForTheLocalPlayerOnly()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                p.m_guardianSE = ScriptableObject.CreateInstance<SE_Stats>();
                p.m_guardianSE.name = "GP_Eikthyr";
                // For the local player the key does nothing: the call returns false, the
                // activation counter stays 0 and no status effect is added.
                Assert.False(p.ActivateGuardianPower());
                Assert.Equal(0, p.m_guardianPowerActivations);
                Assert.Empty(p.GetSEMan().GetStatusEffects());

                Player other = Other(w);
                other.m_guardianSE = p.m_guardianSE;
                // Any other player still activates the power the normal way.
                Assert.True(other.ActivateGuardianPower());
                Assert.Equal(1, other.m_guardianPowerActivations);
                // With BossPowersEnabled off, the local player's activation reaches the game
                // again; Game.Set restores the setting when disposed.
                using (Game.Set(HeimToolzPlugin.BossPowersEnabled, false))
                    Assert.True(p.ActivateGuardianPower());
                Assert.Equal(1, p.m_guardianPowerActivations);
                // Both players share the guardian effect, so it is destroyed only once.
                Object.Destroy(p.m_guardianSE);
            }
        }

        [Fact]
        public void BonemassTakesAQuarterOffBluntHitsOnTheLocalPlayer()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // Before Bonemass is defeated, a 100 blunt hit is taken in full.
                p.Damage(Blunt(100f));
                Assert.Equal(100f, p.m_lastDamageTaken, 3);

                w.Zone.SetGlobalKey("defeated_bonemass");
                p.Damage(Blunt(100f));
                // With the key set, the hit's own blunt value is cut to 75 before damage is
                // applied, so the taken damage is also 75.
                Assert.Equal(75f, p.m_lastHit.m_damage.m_blunt, 3);
                Assert.Equal(75f, p.m_lastDamageTaken, 3);

                Player other = Other(w);
                // Another player still takes the full 100.
                other.Damage(Blunt(100f));
                Assert.Equal(100f, other.m_lastDamageTaken, 3);
            }
        }

        [Fact]
        public void BonemassGivesStaminaBackOnASuccessfulBlock()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                w.Zone.SetGlobalKey("defeated_bonemass");
                p.m_stamina = 50f;
                // Not blocking, the block fails and stamina stays at 50.
                Assert.False(p.BlockAttack(Blunt(10f), null));
                Assert.Equal(50f, p.m_stamina, 3);
                p.m_blocking = true;
                // A successful block against 10 blunt raises stamina from 50 to 55.
                Assert.True(p.BlockAttack(Blunt(10f), null));
                Assert.Equal(55f, p.m_stamina, 3);
            }
        }

        [Fact]
        public void ModerGivesTailwindWhileAboard()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                Ship ship = w.Make("Karve").AddComponent<Ship>();
                ship.m_players.Add(p);
                // Wind control needs both the dragon key and the local player aboard. The ship
                // checks this on each call, so no upkeep is needed between changes.
                Assert.False(ship.IsWindControllActive());
                w.Zone.SetGlobalKey("defeated_dragon");
                Assert.True(ship.IsWindControllActive());
                ship.m_players.Clear();
                Assert.False(ship.IsWindControllActive());
            }
        }

        [Fact]
        public void FaderDoublesTheLocalPlayersAdrenalineGain()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                Player other = Other(w);
                w.Zone.SetGlobalKey("defeated_fader");
                float use = 4f;
                // With 4 adrenaline at multiplier 1, the local player gains 8, twice the amount.
                // The other player below gains the plain 4.
                p.GetSEMan().ModifyAdrenaline(1f, ref use);
                Assert.Equal(8f, p.GetSEMan().m_adrenaline, 3);
                float otherUse = 4f;
                other.GetSEMan().ModifyAdrenaline(1f, ref otherUse);
                Assert.Equal(4f, other.GetSEMan().m_adrenaline, 3);
            }
        }

        [Fact]
        public void FaderHalvesTheStaggerTheLocalPlayerTakes()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                float use = 10f;
                p.GetSEMan().ModifyStagger(1f, ref use);
                // Without the Fader key, the stagger handed back through ref is unchanged.
                Assert.Equal(10f, use, 3);
                w.Zone.SetGlobalKey("defeated_fader");
                use = 10f;
                p.GetSEMan().ModifyStagger(1f, ref use);
                // With the key, the returned stagger is halved from 10 to 5, and m_stagger totals
                // 20 after the two calls.
                Assert.Equal(5f, use, 3);
                Assert.Equal(20f, p.GetSEMan().m_stagger, 3);
            }
        }

        [Fact]
        public void StatusEffectIconsShowAtSeventyPercent()
        {
            using (var w = new World())
            {
                Hud hud = w.Make("Hud").AddComponent<Hud>();
                // Three slots against two effects, so the last slot shows which slots are left
                // alone.
                for (int i = 0; i < 3; i++) hud.m_statusEffects.Add((RectTransform)w.Track(new GameObject("slot" + i, typeof(RectTransform))).transform);
                var effects = new List<StatusEffect> { ScriptableObject.CreateInstance<SE_Stats>(), ScriptableObject.CreateInstance<SE_Stats>() };
                float[] Scales() { return hud.m_statusEffects.Select(s => s.localScale.x).ToArray(); }

                hud.UpdateStatusEffects(effects);
                // Used slots are scaled to 0.7 and the unused one stays at 1.
                Assert.Equal(new[] { 0.7f, 0.7f, 1f }, Scales());
                hud.UpdateStatusEffects(effects);
                // A repeat call still gives 0.7, not 0.49, so the scale is set each time, not
                // multiplied.
                Assert.Equal(new[] { 0.7f, 0.7f, 1f }, Scales());
                hud.UpdateStatusEffects(effects.Take(1).ToList());
                // A slot that falls out of use goes back to 1.
                Assert.Equal(new[] { 0.7f, 1f, 1f }, Scales());
                hud.UpdateStatusEffects(null);
                // A null list leaves the current scales as they are.
                Assert.Equal(new[] { 0.7f, 1f, 1f }, Scales());
                foreach (StatusEffect effect in effects) Object.Destroy(effect);
            }
        }

        [Fact]
        public void PathfinderClearsFogOverTheMultipliedRadiusAndFollowsTheSetting()
        {
            using (var w = new World())
            using (Game.Set(RuntimeHost.SimplePathfinderMultiplier, 2f))
            {
                Player p = w.Player(new Vector3(10f, 0f, 20f));
                Minimap map = w.Make("Minimap").AddComponent<Minimap>();
                // For the local player the base radius of 100 is doubled to 200. The map's own
                // m_exploreRadius stays 100, so the multiplier is applied on each call rather than
                // stored on the map.
                map.UpdateExplore(0.1f, p);
                Assert.Equal(200f, map.m_lastExploreRadius, 3);
                Assert.Equal(100f, map.m_exploreRadius, 3);
                int calls = map.m_exploreCount;
                using (Game.Set(RuntimeHost.SimplePathfinderMultiplier, 3f))
                {
                    // Changing the multiplier at once triggers one extra explore at the last
                    // explored position, using the new radius 3 × 100 = 300.
                    Assert.Equal(calls + 1, map.m_exploreCount);
                    Assert.Equal(300f, map.m_lastExploreRadius, 3);
                    Assert.Equal(new Vector3(10f, 0f, 20f), map.m_lastExplorePosition);

                    // Another player explores with the base radius of 100.
                    map.UpdateExplore(0.1f, Other(w));
                    Assert.Equal(100f, map.m_lastExploreRadius, 3);
                    using (Game.Set(RuntimeHost.SimplePathfinderEnabled, false))
                    {
                        // With Pathfinder disabled, even the local player explores with only 100.
                        map.UpdateExplore(0.1f, p);
                        Assert.Equal(100f, map.m_lastExploreRadius, 3);
                    }
                }
            }
        }

        [Fact]
        public void MaxedCrossbowsReloadTheHookInstantlyAndItAimsTrue()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                ItemDrop.ItemData hook = Hook(w, p);
                Attack attack = hook.m_shared.m_attack;
                p.GetSkills().SetSkillLevel(Skills.SkillType.Crossbows, 50f);
                Upkeep();
                // At Crossbows 50, reload and block reload keep their vanilla 2.5 and 1, but
                // launch angle and accuracy are already forced to 0.
                Assert.Equal(new[] { 2.5f, 1f, 0f, 0f }, new[] { attack.m_reloadTime, attack.m_blockReloadTime, attack.m_launchAngle, attack.m_projectileAccuracy });
                p.GetSkills().SetSkillLevel(Skills.SkillType.Crossbows, 100f);
                Upkeep();
                // At 100, reload drops to 0.01 and block reload to 0.
                Assert.Equal(new[] { 0.01f, 0f, 0f, 0f }, new[] { attack.m_reloadTime, attack.m_blockReloadTime, attack.m_launchAngle, attack.m_projectileAccuracy });
                using (Game.Set(RuntimeHost.PathfinderGrappleUpgrade, false))
                {
                    Upkeep();
                    // With the upgrade off, the next upkeep restores 2.5, 1 and 5 and sets
                    // accuracy to 10.
                    Assert.Equal(new[] { 2.5f, 1f, 5f, 10f }, new[] { attack.m_reloadTime, attack.m_blockReloadTime, attack.m_launchAngle, attack.m_projectileAccuracy });
                }
            }
            // One more upkeep runs after the world is disposed, so the host's periodic work also
            // runs once with no world.
            Upkeep();
        }

        [Fact]
        public void MaxedCrossbowsLoadTheHookInOneHundredthOfASecond()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                // Here only the "$item_grapple" shared name marks the item as a hook, and nothing
                // is equipped. GetWeaponLoadingTime reads the Crossbows skill directly, with no
                // upkeep in between.
                ItemDrop.ItemData grapple = w.Item("Hook", "$item_grapple").m_itemData;
                grapple.m_shared.m_attack.m_reloadTime = 2.5f;
                p.GetSkills().SetSkillLevel(Skills.SkillType.Crossbows, 100f);
                Assert.Equal(0.01f, grapple.GetWeaponLoadingTime());
                p.GetSkills().SetSkillLevel(Skills.SkillType.Crossbows, 50f);
                Assert.Equal(2.5f, grapple.GetWeaponLoadingTime());
            }
        }

        [Fact]
        public void LocalHookShotFliesStraightAlongTheAimWithDoubleRope()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                ItemDrop.ItemData hook = Hook(w, p);
                // Builds a hook projectile with a 50 m rope and runs Setup with velocity (10, 5,
                // 0) for the given owner.
                Projectile Shoot(Character owner)
                {
                    GameObject go = w.Make("GrapplingHook_projectile");
                    go.AddComponent<GrapplingPoint>().m_maxLength = 50f;
                    Projectile shot = go.AddComponent<Projectile>();
                    shot.Setup(owner, new Vector3(10f, 5f, 0f), 0f, null, hook, null);
                    return shot;
                }

                Projectile mine = Shoot(p);
                // For the local player the shot keeps its speed, √(10² + 5²) ≈ 11.18, but is
                // turned along the aim, which is +z here. It gets no gravity or drag, a ttl of 8
                // and a rope doubled from 50 to 100.
                Assert.Equal(0f, mine.m_vel.x, 3);
                Assert.Equal(0f, mine.m_vel.y, 3);
                Assert.Equal(11.18f, mine.m_vel.z, 2);
                Assert.Equal(new[] { 0f, 0f, 8f }, new[] { mine.m_gravity, mine.m_drag, mine.m_ttl });
                Assert.Equal(100f, mine.GetComponent<GrapplingPoint>().m_maxLength);

                Projectile theirs = Shoot(Other(w));
                // Another player's shot keeps the given velocity, gravity 9.81 and ttl 4, and its
                // rope stays at 50.
                Assert.Equal(new Vector3(10f, 5f, 0f), theirs.m_vel);
                Assert.Equal(new[] { 9.81f, 4f }, new[] { theirs.m_gravity, theirs.m_ttl });
                Assert.Equal(50f, theirs.GetComponent<GrapplingPoint>().m_maxLength);
            }
        }

        [Fact]
        public void HookReelsInByItselfUntilRightClick()
        {
            using (var w = new World())
            {
                Player p = w.Player();
                ItemDrop.ItemData hook = Hook(w, p);
                // A grappling point in the scene, with the hook equipped, lets upkeep start
                // reeling.
                w.Make("GrapplePoint", new Vector3(150f, 0f, 0f)).AddComponent<GrapplingPoint>();
                Upkeep();
                Assert.True(JumpSeen(p));

                // The click falls on a frame between upkeeps.
                Input.SetMouseButton(1, true);
                EngineLoop.RunFrame(0.05f);
                Input.SetMouseButton(1, false);
                Assert.False(JumpSeen(p));
                Upkeep();
                // Reeling stays stopped through the next upkeep.
                Assert.False(JumpSeen(p));

                // Unequipping the hook stops reeling, and re-equipping it restarts reeling on the
                // next upkeep.
                p.UnequipItem(hook);
                Upkeep();
                Assert.False(JumpSeen(p));
                p.EquipItem(hook);
                Upkeep();
                Assert.True(JumpSeen(p));
            }
            // A final upkeep after disposal lets the host's periodic work run once with no world.
            Upkeep();
        }
    }
}
