/*
 * Harmony patches that change Valheim behaviour for the local player, almost all of them gated by
 * settings that RuntimeHost exposes. The boss patches read RuntimeHost.Instance and adjust
 * outgoing damage, incoming damage by type, stamina on a successful block, ship wind control,
 * adrenaline and stagger, and they block the vanilla guardian power activation. Other patches
 * shrink status-effect HUD icons, multiply the minimap explore radius through a transpiler, and
 * tune the grapple's reload, input and projectile flight. The remote "WiFi" patches raise static
 * depth counters on RuntimeHost while certain requirement, UI and machine methods run, and they
 * let inventory lookups, counts and removals fall back on RuntimeHost's remote item helpers when
 * the local inventory is short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUnified
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class BossDamagePatch
    {
        /// <summary>
        /// Runs before the game applies damage. The outgoing bonus is handled first because it
        /// applies to any target the local player hits, while the resistances further down apply
        /// only when the local player is the one hit. If Percent(10) gives 0.1, the multiplier is
        /// 1.1, so a 50 damage hit becomes 55.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            var host = RuntimeHost.Instance;
            var localPlayer = Player.m_localPlayer;
            if (host == null || !host.BossModuleEnabled() || localPlayer == null || hit == null) return;

            var attacker = hit.GetAttacker();
            if (attacker == localPlayer && host.IsYagluthActive())
            {
                float playerDamageBonus = 1f + RuntimeHost.Percent(host.GetConfiguredFloat("YagluthDamage", 10f));
                hit.ApplyModifier(playerDamageBonus);
            }

            // Everything below reduces incoming damage, so it stops here unless the local player
            // is the target.
            if (__instance != localPlayer) return;

            if (host.IsBonemassActive())
            {
                // Each damage type is scaled by one minus the configured reduction. If
                // ReductionPercent(25) gives 0.25, a 100 blunt hit becomes 75. Several bosses can
                // be active together, and each one scales only its own damage types.
                hit.m_damage.m_blunt *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("BonemassBluntResistance", 25f));
                hit.m_damage.m_slash *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("BonemassSlashResistance", 25f));
                hit.m_damage.m_pierce *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("BonemassPierceResistance", 25f));
            }
            if (host.IsModerActive()) hit.m_damage.m_frost *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("ModerFrostResistance", 50f));
            if (host.IsYagluthActive()) hit.m_damage.m_lightning *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("YagluthLightningResistance", 50f));
            if (host.IsQueenActive()) hit.m_damage.m_poison *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("QueenPoisonResistance", 50f));
            if (host.IsFaderActive()) hit.m_damage.m_fire *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("FaderFireResistance", 50f));
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BonemassBlockReturnPatch
    {
        /// <summary>
        /// __result is BlockAttack's return value, so stamina comes back only after a block that
        /// succeeded, and only when the local player made it.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            var host = RuntimeHost.Instance;
            if (!__result || host == null || !host.IsBonemassActive() || Player.m_localPlayer == null) return;
            if (__instance != Player.m_localPlayer) return;

            // Clamping at zero means a negative setting grants nothing and never drains stamina.
            float amount = Mathf.Max(0f, host.GetConfiguredFloat("BonemassStaminaReturn", 5f));
            if (amount > 0f) Player.m_localPlayer.AddStamina(amount);
        }
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.IsWindControllActive))]
    internal static class ModerTailwindPatch
    {
        /// <summary>
        /// The result can only change from false to true, and only while the local player is aboard
        /// this ship. A ship that already has wind control keeps it.
        /// </summary>
        private static void Postfix(Ship __instance, ref bool __result)
        {
            var host = RuntimeHost.Instance;
            if (__result || host == null || !host.ModerTailwindEnabled()) return;
            if (RuntimeHost.IsLocalPlayerAboard(__instance)) __result = true;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAdrenaline))]
    internal static class FaderAdrenalinePatch
    {
        /// <summary>
        /// Because this is a prefix, the by-ref amount is scaled before the game's own adrenaline
        /// logic sees it. The ReferenceEquals check limits the change to the local player's
        /// status-effect manager.
        /// </summary>
        private static void Prefix(SEMan __instance, float baseValue, ref float use)
        {
            var host = RuntimeHost.Instance;
            if (host == null || !host.IsFaderActive() || Player.m_localPlayer == null) return;
            if (!ReferenceEquals(__instance, Player.m_localPlayer.GetSEMan())) return;
            use *= 1f + RuntimeHost.Percent(host.GetConfiguredFloat("FaderAdrenalineGain", 100f));
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStagger))]
    internal static class FaderStaggerPatch
    {
        /// <summary>
        /// This runs as a postfix, so the reduction applies to the value after the game's own
        /// ModifyStagger changes. Since use is a by-ref argument, the caller receives the reduced
        /// value.
        /// </summary>
        private static void Postfix(SEMan __instance, float baseValue, ref float use)
        {
            var host = RuntimeHost.Instance;
            if (host == null || !host.IsFaderActive() || Player.m_localPlayer == null) return;
            if (!ReferenceEquals(__instance, Player.m_localPlayer.GetSEMan())) return;
            use *= 1f - RuntimeHost.ReductionPercent(host.GetConfiguredFloat("FaderStaggerReduction", 50f));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
    internal static class DisableVanillaGuardianActivationPatch
    {
        /// <summary>
        /// Returning false skips the original method, so while the boss module is on the local
        /// player cannot use the vanilla activation. Other players, and everyone when the module is
        /// off, go through unchanged.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            var host = RuntimeHost.Instance;
            if (host == null || !host.BossModuleEnabled()) return true;
            if (Player.m_localPlayer != null && __instance == Player.m_localPlayer) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    internal static class StatusEffectHudScalePatch
    {
        /// <summary>
        /// The scale each HUD element had when first seen, keyed by instance ID. Scaling from this
        /// cached value keeps the factor from compounding on every update: without it, 0.7 would be
        /// applied again to an already shrunken scale. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, Vector3> OriginalScales = new Dictionary<int, Vector3>();
        private const float StatusHudScale = 0.7f;

        private static void Postfix(List<StatusEffect> statusEffects,
            List<RectTransform> ___m_statusEffects)
        {
            if (statusEffects == null || ___m_statusEffects == null) return;

            // Elements up to this count hold a live status effect and are shrunk. Elements past it
            // are reset to their original scale. For example, 3 effects and 5 pooled elements give
            // 3 elements at 0.7 and 2 at their original size.
            int activeCount = Math.Min(statusEffects.Count, ___m_statusEffects.Count);
            for (int i = 0; i < ___m_statusEffects.Count; i++)
            {
                RectTransform statusElement = ___m_statusEffects[i];
                if (statusElement == null) continue;

                int instanceId = statusElement.GetInstanceID();
                if (!OriginalScales.TryGetValue(instanceId, out Vector3 originalScale))
                {
                    originalScale = statusElement.localScale;
                    OriginalScales[instanceId] = originalScale;
                }

                statusElement.localScale = i < activeCount
                    ? originalScale * StatusHudScale
                    : originalScale;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class SimplePathfinderPatch
    {
        private static readonly MethodInfo MultiplyMethod = AccessTools.Method(typeof(SimplePathfinderPatch), nameof(MultiplyVanillaRadius));

        /// <summary>
        /// Called from the transpiled code with m_exploreRadius already on the evaluation stack,
        /// and its return value takes that field's place. A NaN or infinite multiplier falls back
        /// to 1 and a negative one becomes 0. A radius of 100 with a multiplier of 2.5 returns 250.
        /// </summary>
        private static float MultiplyVanillaRadius(float vanillaRadius)
        {
            if (!RuntimeHost.ToolsCoreEnabledStatic() ||
                RuntimeHost.SimplePathfinderEnabled == null || !RuntimeHost.SimplePathfinderEnabled.Value) return vanillaRadius;

            float multiplier = RuntimeHost.SimplePathfinderMultiplier != null ? RuntimeHost.SimplePathfinderMultiplier.Value : 1f;
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) multiplier = 1f;
            multiplier = Mathf.Max(0f, multiplier);
            return vanillaRadius * multiplier;
        }

        /// <summary>
        /// Each original instruction is yielded unchanged, and a static call is inserted right
        /// after every ldfld of Minimap.m_exploreRadius. The call consumes the loaded float and
        /// pushes the adjusted one, so the stack stays balanced and any labels stay on the original
        /// instructions.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld || !(instruction.operand is FieldInfo field)) continue;
                if (field.DeclaringType != typeof(Minimap) || field.Name != "m_exploreRadius") continue;
                yield return new CodeInstruction(OpCodes.Call, MultiplyMethod);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class PathfinderGrappleAutoReelPatch
    {
        /// <summary>
        /// Forcing the by-ref jump input on before SetControls runs makes the game behave as if
        /// jump were held whenever RuntimeHost says the grapple should reel.
        /// </summary>
        private static void Prefix(Player __instance, ref bool jump)
        {
            if (RuntimeHost.ShouldForceGrappleReel(__instance)) jump = true;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class PathfinderGrappleObjectDbPatch
    {
        /// <summary>
        /// Runs after ObjectDB rebuilds its registers. Instant reload also depends on the weapon
        /// the local player holds at that moment, and it is false when there is no local player.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            if (RuntimeHost.Instance == null) return;
            bool enabled = RuntimeHost.ToolsCoreEnabledStatic() && RuntimeHost.PathfinderGrappleUpgrade != null && RuntimeHost.PathfinderGrappleUpgrade.Value;
            bool instantReload = enabled && RuntimeHost.ShouldInstantGrappleReload(Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentWeapon() : null);
            RuntimeHost.Instance.ApplyGrappleObjectDB(__instance, enabled, instantReload);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
    internal static class PathfinderGrappleLoadingTimePatch
    {
        /// <summary>
        /// For a grapple that qualifies, the loading time becomes 0.01 seconds and the original
        /// method is skipped. Every other item falls through to the vanilla calculation.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!RuntimeHost.ShouldInstantGrappleReload(__instance)) return true;
            __result = 0.01f;
            return false;
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class PathfinderGrappleProjectilePatch
    {
        /// <summary>
        /// Private projectile velocity field, read through reflection. It may be null, and each use
        /// below checks for that.
        /// </summary>
        private static readonly FieldInfo ProjectileVelocityField = AccessTools.Field(typeof(Projectile), "m_vel");

        /// <summary>
        /// Only known grapple projectiles fired by the local player are changed. The projectile is
        /// re-aimed along the player's aim direction at its current speed, and then gravity and
        /// drag are removed and its lifetime is doubled. The outer catch stops the remaining
        /// adjustments without letting an exception reach Setup's caller.
        /// </summary>
        private static void Postfix(Projectile __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item)
        {
            if (!RuntimeHost.IsKnownGrappleProjectile(__instance, item)) return;
            Player playerOwner = owner as Player;
            if (playerOwner == null || playerOwner != Player.m_localPlayer) return;

            try
            {
                if (RuntimeHost.Instance != null)
                {
                    GrapplingPoint grapplingPoint = __instance.GetComponent<GrapplingPoint>();
                    if (grapplingPoint == null) grapplingPoint = __instance.GetComponentInChildren<GrapplingPoint>(true);
                    RuntimeHost.Instance.TuneRuntimeGrapplePoint(grapplingPoint);
                }

                Vector3 aimDir = playerOwner.GetAimDir(__instance.transform.position);
                float projectileVelocityMagnitude = velocity.magnitude;
                Vector3 currentProjectileVelocity = Vector3.zero;
                if (ProjectileVelocityField != null)
                {
                    try
                    {
                        object value = ProjectileVelocityField.GetValue(__instance);
                        if (value is Vector3) currentProjectileVelocity = (Vector3)value;
                    }
                    catch { }
                }
                // When the speed passed to Setup is near zero, the speed already stored in m_vel
                // is used instead. The threshold of 0.0001 on the squared length matches the 0.01
                // speed threshold.
                if (projectileVelocityMagnitude <= 0.01f && currentProjectileVelocity.sqrMagnitude > 0.0001f) projectileVelocityMagnitude = currentProjectileVelocity.magnitude;

                // Only the direction changes; the speed is kept. A zero aim direction or zero
                // speed leaves the velocity and rotation as Setup set them.
                if (aimDir.sqrMagnitude > 0.0001f && projectileVelocityMagnitude > 0.01f)
                {
                    aimDir.Normalize();
                    Vector3 correctedVel = aimDir * projectileVelocityMagnitude;
                    if (ProjectileVelocityField != null)
                    {
                        try { ProjectileVelocityField.SetValue(__instance, correctedVel); }
                        catch { }
                    }
                    __instance.transform.rotation = Quaternion.LookRotation(aimDir);
                }

                __instance.m_gravity = 0f;
                __instance.m_drag = 0f;
                // Doubling the time to live gives the projectile twice as long to travel now that
                // it flies straight.
                __instance.m_ttl *= 2f;
            }
            catch { }
        }
    }


    [HarmonyPatch]
    internal static class RemoteWiFiBuildCheckContextPatch
    {
        /// <summary>
        /// Targets every Player.HaveRequirements overload whose first parameter is a Piece, so all
        /// build-requirement checks are covered.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method =>
                {
                    if (method.Name != "HaveRequirements") return false;
                    ParameterInfo[] parameters = method.GetParameters();
                    return parameters.Length > 0 && parameters[0].ParameterType == typeof(Piece);
                });
        }

        private static void Prefix()
        {
            // A counter rather than a flag, so nested or re-entrant checks stay marked until the
            // outermost one returns.
            RuntimeHost.RemoteBuildCheckDepth++;
        }

        private static void Postfix()
        {
            // Clamped at zero so the counter never goes negative.
            RuntimeHost.RemoteBuildCheckDepth = Mathf.Max(0, RuntimeHost.RemoteBuildCheckDepth - 1);
        }
    }

    [HarmonyPatch]
    internal static class RemoteWiFiCraftCheckContextPatch
    {
        /// <summary>
        /// Targets every HaveRequirementItems overload, plus only the HaveRequirements overloads
        /// whose first parameter is a Recipe. This keeps the piece overloads with the build counter
        /// above.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method =>
                {
                    if (method.Name == "HaveRequirementItems") return true;
                    if (method.Name != "HaveRequirements") return false;
                    ParameterInfo[] parameters = method.GetParameters();
                    return parameters.Length > 0 && parameters[0].ParameterType == typeof(Recipe);
                });
        }

        private static void Prefix()
        {
            RuntimeHost.RemoteCraftCheckDepth++;
        }

        private static void Postfix()
        {
            RuntimeHost.RemoteCraftCheckDepth = Mathf.Max(0, RuntimeHost.RemoteCraftCheckDepth - 1);
        }
    }

    [HarmonyPatch]
    internal static class RemoteWiFiRequirementUiContextPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(InventoryGui).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name == "SetupRequirement");
        }

        private static void Prefix()
        {
            RuntimeHost.RemoteUiCheckDepth++;
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MethodBase __originalMethod, object[] __args)
        {
            RuntimeHost.RemoteUiCheckDepth = Mathf.Max(0, RuntimeHost.RemoteUiCheckDepth - 1);
            RuntimeHost.UpdateRemoteCraftRequirementDisplay(__originalMethod, __args);
        }

        /// <summary>
        /// Postfixes do not run when the original method throws, so the counter is decremented here
        /// only when there is an exception. On success the postfix has already done it. Returning
        /// the exception rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                RuntimeHost.RemoteUiCheckDepth = Mathf.Max(0, RuntimeHost.RemoteUiCheckDepth - 1);
            }

            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class RemoteWiFiMachineContextPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // A set, so a method matched by more than one name is patched only once.
            var methods = new HashSet<MethodBase>();
            AddDeclaredMethods(methods, typeof(CookingStation), "OnAddFuelSwitch", "FindCookableItem");
            AddDeclaredMethods(methods, typeof(Fermenter), "GetHoverText", "FindCookableItem");
            AddDeclaredMethods(methods, typeof(Fireplace), "Interact", "GetHoverText");
            AddDeclaredMethods(methods, typeof(Smelter), "OnHoverAddOre", "OnHoverAddFuel", "OnAddOre", "OnAddFuel");
            AddDeclaredMethods(methods, typeof(ShieldGenerator), "OnHoverAddFuel", "OnAddFuel");
            AddDeclaredMethods(methods, typeof(Turret), "UseItem", "GetHoverText");
            return methods;
        }

        /// <summary>
        /// Adds every method declared directly on the type, with any overload, whose name exactly
        /// matches one of the given names. Inherited methods are not included. A null argument or a
        /// null method list adds nothing.
        /// </summary>
        private static void AddDeclaredMethods(ISet<MethodBase> methods, Type type, params string[] names)
        {
            if (methods == null || type == null || names == null) return;
            List<MethodInfo> declared = AccessTools.GetDeclaredMethods(type);
            if (declared == null) return;

            for (int i = 0; i < declared.Count; i++)
            {
                MethodInfo method = declared[i];
                if (method == null) continue;
                for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
                {
                    if (String.Equals(method.Name, names[nameIndex], StringComparison.Ordinal))
                    {
                        methods.Add(method);
                        break;
                    }
                }
            }
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            if (RuntimeHost.RemoteWiFiEnabled != null && RuntimeHost.RemoteWiFiEnabled.Value &&
                RuntimeHost.RemoteWiFiMachineInteractions != null && RuntimeHost.RemoteWiFiMachineInteractions.Value)
            {
                RuntimeHost.RemoteMachineDepth++;
            }
        }

        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception)
        {
            if (RuntimeHost.RemoteMachineDepth > 0) RuntimeHost.RemoteMachineDepth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "GetItem", new[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class RemoteWiFiMachineGetItemPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
        {
            if (__result != null || !RuntimeHost.ShouldUseRemoteWiFiMachines() || !RuntimeHost.IsLocalPlayerInventory(__instance)) return;
            __result = RuntimeHost.CreateRemoteWiFiGhostItem(name, isPrefabName);
        }
    }

    [HarmonyPatch]
    internal static class RemoteWiFiMachineRemoveOneItemPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method =>
                {
                    if (method.Name != "RemoveOneItem" || method.ReturnType != typeof(bool)) return false;
                    ParameterInfo[] parameters = method.GetParameters();
                    return parameters.Length == 1 && parameters[0].ParameterType == typeof(ItemDrop.ItemData);
                });
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Falls through to the original method whenever the item really sits in this
            // inventory. Otherwise, for example with a ghost item from the GetItem patch, one unit
            // is taken through RuntimeHost by the item's shared name. On success the result is
            // true and the original method is skipped.
            if (!RuntimeHost.ShouldUseRemoteWiFiMachines() || !RuntimeHost.IsLocalPlayerInventory(__instance) || item == null || item.m_shared == null || RuntimeHost.InventoryContainsExactItem(__instance, item)) return true;
            if (RuntimeHost.TryConsumeRemoteWiFiMachineItem(item.m_shared.m_name, 1))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch]
    internal static class RemoteWiFiMachineRemoveItemDataPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method =>
                {
                    if (method.Name != "RemoveItem" || method.ReturnType != typeof(bool)) return false;
                    ParameterInfo[] parameters = method.GetParameters();
                    return parameters.Length == 2 && parameters[0].ParameterType == typeof(ItemDrop.ItemData) && parameters[1].ParameterType == typeof(int);
                });
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            if (!RuntimeHost.ShouldUseRemoteWiFiMachines() || !RuntimeHost.IsLocalPlayerInventory(__instance) || item == null || item.m_shared == null || RuntimeHost.InventoryContainsExactItem(__instance, item)) return true;
            // Same routing as RemoveOneItem, but the requested amount is passed on and raised to
            // at least 1 when zero or negative is asked for.
            if (RuntimeHost.TryConsumeRemoteWiFiMachineItem(item.m_shared.m_name, Mathf.Max(1, amount)))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class RemoteWiFiMachineRemoveByNamePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (!RuntimeHost.ShouldUseRemoteWiFiMachines() || !RuntimeHost.IsLocalPlayerInventory(__instance) || String.IsNullOrEmpty(name) || amount <= 0) return;
            int local = RuntimeHost.CountLocalItemRaw(__instance, name, itemQuality, worldLevelBased);
            int missing = Mathf.Max(0, amount - local);
            if (missing <= 0) return;
            if (RuntimeHost.TryConsumeRemoteWiFiMachineItem(name, missing))
            {
                amount = Mathf.Max(0, amount - missing);
            }
        }
    }

    [HarmonyPatch]
    internal static class RemoteWiFiCountItemsPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name == "CountItems" && method.ReturnType == typeof(int));
        }

        /// <summary>
        /// Adds the remote count for the first string argument to the result of every int-returning
        /// CountItems overload. Calls without a non-empty string name are left as they are.
        /// </summary>
        private static void Postfix(Inventory __instance, object[] __args, ref int __result)
        {
            if (!RuntimeHost.ShouldAddRemoteWiFiCounts() || !RuntimeHost.IsLocalPlayerInventory(__instance) || __args == null) return;
            string name = null;
            for (int i = 0; i < __args.Length; i++)
            {
                if (__args[i] is string)
                {
                    name = __args[i] as string;
                    break;
                }
            }
            if (String.IsNullOrEmpty(name)) return;
            __result += RuntimeHost.GetRemoteWiFiCount(name);
        }
    }

    [HarmonyPatch]
    internal static class RemoteWiFiHaveItemPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name == "HaveItem" && method.ReturnType == typeof(bool));
        }

        /// <summary>
        /// Can only change false to true: a missing item counts as present when RuntimeHost reports
        /// any remote units under the first string argument.
        /// </summary>
        private static void Postfix(Inventory __instance, object[] __args, ref bool __result)
        {
            if (__result || !RuntimeHost.ShouldAddRemoteWiFiCounts() || !RuntimeHost.IsLocalPlayerInventory(__instance) || __args == null) return;
            string name = null;
            for (int i = 0; i < __args.Length; i++)
            {
                if (__args[i] is string)
                {
                    name = __args[i] as string;
                    break;
                }
            }
            if (!String.IsNullOrEmpty(name) && RuntimeHost.GetRemoteWiFiCount(name) > 0) __result = true;
        }
    }
}
