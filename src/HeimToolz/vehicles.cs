/*
 * Speeds up boats and eases cart hitching. The sail force is scaled on every GetSailForce call,
 * while backward force is scaled once per Ship when it wakes. Vagon.CanAttach is answered directly
 * for the local player when QuickCartOutOfPlace is on.
 */
using HarmonyLib;
using UnityEngine;

namespace HeimToolz;

[HarmonyPatch(typeof(Ship), "GetSailForce")]
static class FasterBoatWindPatch {
    private static void Postfix(ref Vector3 __result) {
        if (HeimToolzPlugin.On(HeimToolzPlugin.FasterBoatsEnabled)) __result *= HeimToolzPlugin.BoatWindMultiplier.Value;
    }
}

[HarmonyPatch(typeof(Ship), "Awake")]
static class FasterBoatRudderPatch {
    private static void Postfix(Ship __instance) {
        if (!HeimToolzPlugin.On(HeimToolzPlugin.FasterBoatsEnabled)) return;
        var field = AccessTools.Field(typeof(Ship), "m_backwardForce");
        if (field == null) return;
        try {
            var current = System.Convert.ToSingle(field.GetValue(__instance));
            // Because this runs once per Ship in Awake, the multiplier is not compounded; 2
            // doubles the force.
            field.SetValue(__instance, current * HeimToolzPlugin.BoatRudderMultiplier.Value);
        } catch {
        }
    }
}

[HarmonyPatch(typeof(Vagon), "CanAttach")]
static class QuickCartAttachPatch {
    private static bool Prefix(Vagon __instance, GameObject go, ref bool __result) {
        // Returning true runs the game's own CanAttach. This happens here when a setting is off,
        // and below for other objects, for a cart whose up axis has y under 0.1, or after any
        // exception.
        if (!HeimToolzPlugin.On(HeimToolzPlugin.QuickCartEnabled) || !HeimToolzPlugin.QuickCartOutOfPlace.Value) return true;
        if (Player.m_localPlayer == null || go != Player.m_localPlayer.gameObject) return true;
        if (__instance.transform.up.y < 0.1f) return true;
        try {
            // The player can attach when not teleporting or dodging and when the attach offset
            // lies within QuickCartDistance of the cart's attach point.
            __result = !Player.m_localPlayer.IsTeleporting() && !Player.m_localPlayer.InDodge() && Vector3.Distance(go.transform.position + __instance.m_attachOffset, __instance.m_attachPoint.position) < HeimToolzPlugin.QuickCartDistance.Value;
            return false;
        } catch {
            return true;
        }
    }
}
