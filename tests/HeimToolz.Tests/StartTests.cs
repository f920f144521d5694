/*
 * Checks how HeimToolz starts inside the test game. It covers the BepInEx chainloader instance and
 * the master switch that every feature check and module flag goes through. It also checks the
 * single RuntimeHost and update host on the plug-in's object, which Harmony owner patches which
 * game method, and the moved AutoCrafting settings. The tests share started state and the log, so
 * settings change only inside using scopes.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HeimToolzUnified;
using HeimToolzUpdate110;
using UnityEngine;
using Xunit;

namespace HeimToolz.Tests
{
    /// <summary>The start and the settings every part reads.</summary>
    [Collection("Game")]
    public class StartTests
    {
        /// <summary>
        /// True when any prefix, postfix, transpiler or finalizer on the method has the given
        /// Harmony id; a null patchClass accepts any class of that owner, and an unpatched method
        /// yields false.
        /// </summary>
        private static bool PatchedBy(MethodBase method, string owner, string patchClass = null)
        {
            Patches info = Harmony.GetPatchInfo(method);
            return info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Any(p => p.owner == owner && (patchClass == null || p.PatchMethod.DeclaringType.Name == patchClass));
        }

        [Fact]
        public void CorePluginStartsThroughTheChainloaderAndOnNeedsTheMasterSwitch()
        {
            HeimToolzPlugin plugin = HeimToolzPlugin.Instance;
            Assert.NotNull(plugin);
            Assert.Same(plugin, Chainloader.PluginInfos["HeimToolz.Valheim"].Instance);
            Assert.True(HeimToolzPlugin.On(HeimToolzPlugin.CarryWeightEnabled));
            // Inside the using scope the carry weight switch alone makes On false; the value
            // returns when the scope ends.
            using (Game.Set(HeimToolzPlugin.CarryWeightEnabled, false))
                Assert.False(HeimToolzPlugin.On(HeimToolzPlugin.CarryWeightEnabled));
            // With the master off, On is false although the carry weight switch is still true, and
            // every module flag follows.
            using (Game.Set(HeimToolzPlugin.MasterEnabled, false))
            {
                Assert.False(HeimToolzPlugin.On(HeimToolzPlugin.CarryWeightEnabled));
                Assert.False(NearbyStorage.Active);
                Assert.False(AutoCrafting.Active);
                Assert.False(HuntingGrounds.Active);
                Assert.False(RuntimeHost.ToolsCoreEnabledStatic());
            }
        }

        [Fact]
        public void BootstrapsAttachOneRuntimeHostAndOneUpdateHost()
        {
            GameObject manager = HeimToolzPlugin.Instance.gameObject;
            Assert.NotNull(RuntimeHost.Instance);
            Assert.Single(manager.GetComponents<RuntimeHost>());
            // Running both initialisers again must not add a second RuntimeHost or update host to
            // the object.
            RuntimeBootstrap.ModuleInit();
            RuntimePatchBootstrap.ModuleInit();
            Assert.Single(manager.GetComponents<RuntimeHost>());
            Assert.Single(manager.GetComponents<HeimToolzUpdateHost>());
            Assert.True(Game.Logged("HeimToolz 1.0.7 single-assembly runtime initialized."));
        }

        [Fact]
        public void EveryPatchClassInstallsOnceAndTheSupersededOnesAreSkipped()
        {
            // Startup logs its patch counts per group, and no class may have failed and been
            // isolated.
            Assert.True(Game.Logged("Isolated Harmony startup complete: core=49, RemoteWiFi=13, RemoteWiFiReady=True"));
            Assert.False(Game.Logged("failed and was isolated"));
            MethodBase carry = AccessTools.Method(typeof(Player), "GetMaxCarryWeight");
            // Both classes target the carry weight getter, but only CarryWeightPatch is installed
            // and the method has exactly one postfix.
            Assert.True(PatchedBy(carry, "HeimToolz.SingleAssembly.Runtime", "CarryWeightPatch"));
            Assert.False(PatchedBy(carry, "HeimToolz.SingleAssembly.Runtime", "BossModerCarryWeightPatch"));
            Assert.Single(Harmony.GetPatchInfo(carry).Postfixes);
        }

        [Fact]
        public void RuntimeReadsCoreSettingsByNameWithFallbacks()
        {
            // GetConfiguredFloat finds the setting by its field name: 30 is read while set, and an
            // unknown name returns the 50 fallback.
            using (Game.Set(HeimToolzPlugin.ModerFrostResistance, 30f))
                Assert.Equal(30f, RuntimeHost.Instance.GetConfiguredFloat("ModerFrostResistance", 50f));
            Assert.Equal(50f, RuntimeHost.Instance.GetConfiguredFloat("NoSuchField", 50f));
            Assert.True(RuntimeHost.ToolsCoreEnabledStatic());
        }

        [Fact]
        public void UpdateHostInstallsItsRuntimePatches()
        {
            Assert.True(Game.Logged("HeimToolz 1.0.10 runtime update initialized: "));
            const string owner = "HeimToolz.Valheim.Update110.Runtime";
            Assert.True(PatchedBy(AccessTools.Method(typeof(Smelter), "Spawn"), owner));
            Assert.True(PatchedBy(AccessTools.Method(typeof(CookingStation), "SpawnItem"), owner));
            Assert.True(PatchedBy(AccessTools.Method(typeof(Fermenter), "DelayedTap"), owner));
            Assert.True(PatchedBy(AccessTools.Method(typeof(Minimap), "UpdateExplore"), owner));
        }

        [Fact]
        public void AutoCraftingSettingsMoveToTheirOwnSectionKeepingValues()
        {
            ConfigEntry<float> range = HeimToolzPlugin.AutoCraftingRange;
            // The range now sits under the 19 section with a new key; its value 35 is not the
            // default 20, so a saved value came across, and the old key is gone.
            Assert.Equal("19 - AutoCrafting", range.Definition.Section);
            Assert.Equal("03 - Container Range", range.Definition.Key);
            Assert.Equal(35f, range.Value);
            Assert.Equal(20f, range.DefaultValue);
            Assert.DoesNotContain(new ConfigDefinition("18 - AutoCrafting", "Range"), Game.Config.Keys);
            // A value already saved under the new key wins over the old entry's.
            Assert.Equal(50, HeimToolzPlugin.AutoCraftingKilnCharcoalTarget.Value);
            // Stations Per Tick keeps int.MaxValue at its new place, and its old key is removed
            // too.
            Assert.Equal(int.MaxValue, HeimToolzPlugin.AutoCraftingStationsPerTick.Value);
            Assert.DoesNotContain(new ConfigDefinition("18 - AutoCrafting", "Stations Per Tick"), Game.Config.Keys);
            Assert.Contains(new ConfigDefinition("19 - AutoCrafting", "03A - Active Station Radius"), Game.Config.Keys);
        }
    }

    /// <summary>Runtime teardown: runs after every other collection, since it takes the runtime down.</summary>
    [Collection("Teardown")]
    public class TeardownTests
    {
        [Fact]
        public void DestroyingTheRuntimeHostRemovesItsPatches()
        {
            // Destroying the host clears Instance and must unpatch every method with the core
            // runtime id, so nothing may run after it.
            Object.Destroy(RuntimeHost.Instance);
            Assert.Null(RuntimeHost.Instance);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),
                m => Harmony.GetPatchInfo(m).Owners.Contains("HeimToolz.SingleAssembly.Runtime"));
        }
    }
}
