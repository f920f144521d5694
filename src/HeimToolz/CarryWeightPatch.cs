using HarmonyLib;

namespace HeimToolz
{
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class CarryWeightPatch
    {
        // __result is the vanilla carry weight (float). Postfix multiplies it.
        static void Postfix(ref float __result)
        {
            // Scales the finished vanilla value: 300 with multiplier 1.5 returns 450.
            if (!HeimToolzPlugin.On(HeimToolzPlugin.CarryWeightEnabled)) return;
            __result *= HeimToolzPlugin.CarryWeightMultiplier.Value;
        }
    }
}
