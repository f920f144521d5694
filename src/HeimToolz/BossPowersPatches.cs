using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace HeimToolz
{
    // --- Yagluth ---
    // Applies Farming skill bonus to the local player only.

    [HarmonyPatch]
    internal static class BossFarmingSkillPatch
    {
        /// <summary>
        /// Shared postfix wrapping both Skills.GetSkillLevel (points) and Skills.GetSkillFactor (factor).
        /// For factor methods we add level/100 (e.g. level 15 => +0.15 factor); for level methods we
        /// add the full level points. Only applies to the local Player's skills and only when the
        /// player has defeated Yagluth.
        /// </summary>
        static void Postfix(Skills __instance, MethodBase __originalMethod, object[] __args, ref float __result)
        {
            // Skills instances also exist for characters other than the local player, and their
            // values are left unchanged.
            if (!BossPowerRuntime.IsLocalSkills(__instance))
            {
                return;
            }

            if (!BossPowerRuntime.ArgIsFarming(__args))
            {
                return;
            }

            if (!HeimToolzPlugin.IsBossPowerAvailable(HeimToolzPlugin.BossYagluthEnabled, "defeated_goblinking"))
            {
                return;
            }

            // Negative config values are clamped to zero, so this postfix can only raise a skill
            // and never lower it.
            float bonus = Mathf.Max(0f, HeimToolzPlugin.YagluthFarmingSkill.Value);
            if (__originalMethod != null && __originalMethod.Name == "GetSkillFactor")
            {
                __result += bonus / 100f;
            }
            else
            {
                __result += bonus;
            }
        }

        /// <summary>
        /// Methods are matched by name and a float return type, not by exact signature. Every such
        /// overload of either method therefore gets this same postfix.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Skills).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method == null)
                    continue;
                if ((method.Name != "GetSkillLevel" && method.Name != "GetSkillFactor") ||
                    method.ReturnType != typeof(float))
                    continue;
                yield return method;
            }
        }
    }

    // --- Moder ---

    [HarmonyPatch]
    internal static class BossModerTailwindPatch
    {
        static void Postfix(ref float __result)
        {
            // The boss must be available and the tailwind switch must be on; otherwise the game's
            // own wind factor is returned unchanged.
            if (!HeimToolzPlugin.ModerTailwind.Value || !HeimToolzPlugin.IsBossPowerAvailable(HeimToolzPlugin.BossModerEnabled, "defeated_dragon"))
            {
                return;
            }
            // Raising the factor to at least 1 makes every heading count as full wind, while a
            // value already above 1 is kept.
            __result = Mathf.Max(__result, 1f);
        }

        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Ship).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method == null)
                    continue;
                if (method.Name != "GetWindAngleFactor" || method.ReturnType != typeof(float))
                    continue;
                yield return method;
            }
        }
    }

    [HarmonyPatch]
    internal static class BossModerCarryWeightPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Other Player instances keep their original limit.
            if (__instance != Player.m_localPlayer
                || !HeimToolzPlugin.IsBossPowerAvailable(HeimToolzPlugin.BossModerEnabled, "defeated_dragon"))
            {
                return;
            }
            __result += Mathf.Max(0f, HeimToolzPlugin.ModerCarryWeight.Value);
        }

        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Player).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method == null)
                    continue;
                // Only the parameterless overload is taken, so no other GetMaxCarryWeight overload
                // gets this bonus.
                if (method.Name != "GetMaxCarryWeight" || method.ReturnType != typeof(float) ||
                    method.GetParameters().Length != 0)
                    continue;
                yield return method;
            }
        }
    }

    // --- Elder ---

    [HarmonyPatch]
    internal static class ElderResourceDamagePatch
    {
        /// <summary>
        /// As a prefix this scales the hit before the original Damage method applies it to the
        /// target.
        /// </summary>
        static void Prefix(object __instance, HitData hit)
        {
            if (hit == null) return;

            if (!HeimToolzPlugin.IsBossPowerAvailable(HeimToolzPlugin.BossElderEnabled, "defeated_gdking"))
            {
                return;
            }

            // The config values are percentages, so 50 gives a multiplier of 1.5. Negative values
            // clamp to a multiplier of 1, so hits are never weakened.
            float chopMultiplier = 1f + Mathf.Max(0f, HeimToolzPlugin.ElderChopDamage.Value) / 100f;
            float pickaxeMultiplier = 1f + Mathf.Max(0f, HeimToolzPlugin.ElderPickaxeDamage.Value) / 100f;
            try
            {
                // Only damage types already present in the hit are scaled, and the other damage
                // fields are not touched.
                if (hit.m_damage.m_chop > 0f)
                {
                    hit.m_damage.m_chop *= chopMultiplier;
                }
                if (hit.m_damage.m_pickaxe > 0f)
                {
                    hit.m_damage.m_pickaxe *= pickaxeMultiplier;
                }
            }
            catch
            {
            }
        }

        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            Type[] targetTypes = new[]
            {
                typeof(TreeBase),
                typeof(TreeLog),
                typeof(MineRock),
                typeof(MineRock5),
                typeof(Destructible)
            };
            // The set skips any method already yielded, so the same method is never returned twice
            // from this list.
            System.Collections.Generic.HashSet<MethodBase> yielded = new System.Collections.Generic.HashSet<MethodBase>();
            for (int t = 0; t < targetTypes.Length; t++)
            {
                Type targetType = targetTypes[t];
                if (targetType == null)
                {
                    continue;
                }

                MethodInfo[] methods = targetType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int m = 0; m < methods.Length; m++)
                {
                    MethodInfo method = methods[m];
                    if (method == null || method.Name != "Damage")
                        continue;
                    ParameterInfo[] ps = method.GetParameters();
                    // The first parameter must be HitData so it binds to the prefix's hit
                    // argument.
                    if (ps.Length < 1 || ps[0].ParameterType != typeof(HitData))
                        continue;
                    if (!yielded.Add(method))
                        continue;
                    yield return method;
                }
            }
        }
    }

    // --- Guardian power activation ---

    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    internal static class DisableGuardianPowerActivationPatch
    {
        /// <summary>
        /// Returning false skips the original ActivateGuardianPower, and the false result reports
        /// that no power was activated.
        /// </summary>
        static bool Prefix(Player __instance, ref bool __result)
        {
            // With the boss-power switch off, the original method runs untouched.
            if (!HeimToolzPlugin.On(HeimToolzPlugin.BossPowersEnabled))
            {
                return true;
            }

            try
            {
                // The private field is found by name. If it is absent, nothing is written, but
                // activation is still blocked.
                FieldInfo cooldownField = AccessTools.Field(typeof(Player), "m_guardianPowerCooldown");
                if (cooldownField != null)
                {
                    cooldownField.SetValue(__instance, 0f);
                }
            }
            catch
            {
            }

            __result = false;
            return false;
        }
    }
}
