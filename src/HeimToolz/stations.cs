/*
 * Changes several stations and the Moder bonus. Each Fermenter's duration is set from
 * FermenterMinutes when it wakes. Its status reports Fermenting in place of a cover or exposure
 * state, and its hover text can show progress. Jog and run speed factors grow while
 * ModerMovementBonusActive holds. CraftingStation build range and its area marker are scaled
 * together when a station starts.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimToolz;

[HarmonyPatch(typeof(Fermenter), "Awake")]
static class FermenterAwakePatch {
    private static void Postfix(Fermenter __instance) {
        if (!HeimToolzPlugin.On(HeimToolzPlugin.FermenterEnabled)) return;
        var durationField = AccessTools.Field(typeof(Fermenter), "m_fermentationDuration");
        // The value is in minutes and the field in seconds, so 30 becomes 1800.
        if (durationField != null) durationField.SetValue(__instance, HeimToolzPlugin.FermenterMinutes.Value * 60f);
    }
}

[HarmonyPatch]
static class ModerMovementSpeedPatch {
    private static void Postfix(Player __instance, ref float __result) {
        if (!HeimToolzPlugin.ModerMovementBonusActive(__instance)) return;
        // Negative settings count as 0; 20 gives a factor of 1.2.
        var percent = Mathf.Max(0f, HeimToolzPlugin.ModerMovementSpeed.Value);
        __result *= 1f + percent / 100f;
    }

    /// <summary>
    /// Results come in name order, jog then run, and only parameterless float methods qualify.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        var names = new[] { "GetJogSpeedFactor", "GetRunSpeedFactor" };
        var methods = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < names.Length; i++) {
            for (int j = 0; j < methods.Length; j++) {
                var method = methods[j];
                if (method != null && method.Name == names[i] && method.ReturnType == typeof(float) && method.GetParameters().Length == 0) {
                    yield return method;
                }
            }
        }
    }
}

[HarmonyPatch(typeof(Fermenter), "GetHoverText")]
static class FermenterHoverPatch {
    private static void Postfix(Fermenter __instance, ref string __result) {
        if (!HeimToolzPlugin.On(HeimToolzPlugin.FermenterEnabled) || !HeimToolzPlugin.FermenterShowProgress.Value) return;
        try {
            var statusMethod = AccessTools.Method(typeof(Fermenter), "GetStatus");
            var timeMethod = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
            if (statusMethod == null || timeMethod == null) return;
            // This call goes through FermenterCoverPatch as well, so a covered fermenter that the
            // setting reports as Fermenting also gets a percentage.
            var status = statusMethod.Invoke(__instance, null);
            if (status == null || status.ToString().IndexOf("Fermenting", System.StringComparison.OrdinalIgnoreCase) < 0) return;
            var elapsed = System.Convert.ToSingle(timeMethod.Invoke(__instance, null));
            // The percentage is measured against the configured duration, with a floor of 1 s to
            // avoid dividing by zero. 900 s of 30 minutes gives 50%, and overtime is capped at
            // 100%.
            var total = Mathf.Max(1f, HeimToolzPlugin.FermenterMinutes.Value * 60f);
            var pct = Mathf.Clamp01(elapsed / total) * 100f;
            // Any failure above leaves the hover text unchanged, because text is appended only at
            // this last step.
            __result += "\n<color=#FFD36A>" + pct.ToString("0") + "%</color>";
        } catch {
        }
    }
}

[HarmonyPatch(typeof(Fermenter), "GetStatus")]
static class FermenterCoverPatch {
    private static void Postfix(ref object __result) {
        if (!HeimToolzPlugin.On(HeimToolzPlugin.FermenterEnabled) || !HeimToolzPlugin.FermenterNoCover.Value) return;
        if (__result == null) return;
        var type = __result.GetType();
        if (!type.IsEnum) return;
        var name = __result.ToString();
        // Only status names that contain Cover or Exposed are replaced; other statuses pass
        // through.
        if (name.IndexOf("Cover", System.StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("Exposed", System.StringComparison.OrdinalIgnoreCase) < 0) return;
        try {
            // The value is parsed from the result's own enum type. If that type has no Fermenting
            // member, the parse throws and the original status stays.
            __result = System.Enum.Parse(type, "Fermenting");
        } catch {
        }
    }
}

[HarmonyPatch(typeof(CraftingStation), "Start")]
static class BuildSpacePatch {
    private static void Postfix(CraftingStation __instance) {
        if (!HeimToolzPlugin.On(HeimToolzPlugin.BuildSpaceEnabled)) return;
        try {
            var rangeField = AccessTools.Field(typeof(CraftingStation), "m_rangeBuild");
            if (rangeField == null) return;
            var current = System.Convert.ToSingle(rangeField.GetValue(__instance));
            // A range of 20 with multiplier 1.5 becomes 30.
            rangeField.SetValue(__instance, current * HeimToolzPlugin.BuildRadiusMultiplier.Value);
            var markerField = AccessTools.Field(typeof(CraftingStation), "m_areaMarker");
            var marker = markerField == null ? null : markerField.GetValue(__instance) as GameObject;
            // The marker is scaled by the same factor so the shown area matches the new range. If
            // this step throws, the range change above still stands.
            if (marker != null) marker.transform.localScale *= HeimToolzPlugin.BuildRadiusMultiplier.Value;
        } catch {
        }
    }
}
