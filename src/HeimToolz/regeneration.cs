/*
 * Scales player regeneration while RegenerationEnabled is on. UseStamina's cost and the regen
 * timer it leaves are scaled, and UpdateStats gets a fixed eitr rate and a scaled stamina gain.
 * UpdateFood's regen timer moves at a scaled pace, and Heal amounts on players are multiplied.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz;

[HarmonyPatch(typeof(Player), "UseStamina")]
static class StaminaUsePatch {
    private static void Prefix(ref float v) {
        if (HeimToolzPlugin.On(HeimToolzPlugin.RegenerationEnabled)) v *= HeimToolzPlugin.StaminaCostMultiplier.Value;
    }

    /// <summary>
    /// A cost starts the regen delay; it is scaled once here, e.g. 2 s at 0.5 becomes 1 s.
    /// </summary>
    private static void Postfix(float v, ref float ___m_staminaRegenTimer) {
        if (HeimToolzPlugin.On(HeimToolzPlugin.RegenerationEnabled) && v != 0f) ___m_staminaRegenTimer *= HeimToolzPlugin.StaminaRegenDelayMultiplier.Value;
    }
}

[HarmonyPatch]
static class RegenStatsPatch {
    /// <summary>
    /// __state passes stamina from before the update to the postfix; 0 means disabled or
    /// unreadable. The eitr rate is set before the update runs.
    /// </summary>
    private static void Prefix(Player __instance, ref float __state) {
        __state = 0f;
        // Returning with __state still 0 tells the postfix to leave stamina alone.
        if (!HeimToolzPlugin.On(HeimToolzPlugin.RegenerationEnabled)) return;
        var staminaField = AccessTools.Field(typeof(Player), "m_stamina");
        var eitrField = AccessTools.Field(typeof(Player), "m_eiterRegen");
        if (staminaField != null) __state = System.Convert.ToSingle(staminaField.GetValue(__instance));
        // This writes EitrRegenRate as the absolute rate, not as a multiplier of the current one.
        if (eitrField != null) eitrField.SetValue(__instance, HeimToolzPlugin.EitrRegenRate.Value);
    }

    private static void Postfix(Player __instance, float __state) {
        if (!HeimToolzPlugin.On(HeimToolzPlugin.RegenerationEnabled)) return;
        var staminaField = AccessTools.Field(typeof(Player), "m_stamina");
        if (staminaField == null) return;
        var current = System.Convert.ToSingle(staminaField.GetValue(__instance));
        // Only gains are scaled: before 50, after 52, multiplier 1.5 gives 50 + 2 × 1.5 = 53.
        // Losses, no change and updates that start from 0 stamina are left as they are.
        if (__state > 0f && current > __state) staminaField.SetValue(__instance, __state + (current - __state) * HeimToolzPlugin.StaminaRegenMultiplier.Value);
    }

    /// <summary>
    /// Every instance UpdateStats returning void whose first parameter is a float is patched, so
    /// overloads get the same prefix and postfix.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        var methods = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < methods.Length; i++) {
            var method = methods[i];
            if (method == null || method.Name != "UpdateStats" || method.IsStatic || method.ReturnType != typeof(void)) continue;
            var parameters = method.GetParameters();
            if (parameters.Length == 0 || parameters[0].ParameterType != typeof(float)) continue;
            yield return method;
        }
    }
}

[HarmonyPatch(typeof(Player), "UpdateFood")]
static class HealthRegenDelayPatch {
    private static void Prefix(float dt, bool forceUpdate, ref float ___m_foodRegenTimer) {
        // Forced updates are not rescaled.
        if (!HeimToolzPlugin.On(HeimToolzPlugin.RegenerationEnabled) || forceUpdate) return;
        // The floor of 0.1 caps the speed-up at ten times.
        var delay = Mathf.Max(0.1f, HeimToolzPlugin.HealthRegenDelayMultiplier.Value);
        // With dt = 0.1 and delay 0.5 this adds 0.1, so together with a step of dt the timer gains
        // 0.2, which is dt/delay. A delay above 1 adds a negative amount and slows it.
        ___m_foodRegenTimer += dt / delay - dt;
    }
}

[HarmonyPatch(typeof(Character), "Heal")]
static class HealthRegenAmountPatch {
    private static void Prefix(Character __instance, ref float hp) {
        if (!HeimToolzPlugin.On(HeimToolzPlugin.RegenerationEnabled)) return;
        // Heals on any other Character keep their amount.
        if (__instance is Player) hp *= HeimToolzPlugin.HealthRegenMultiplier.Value;
    }
}
