/*
 * Lets gear be equipped and kept while swimming when WaterEquipmentEnabled is on. The two
 * transpilers, on Humanoid.UpdateEquipment and Humanoid.EquipItem, pass their IL through
 * ReplaceSwimmingCheck. That method turns each call to Character.IsSwimming into a call to
 * IsSwimmingForEquipment.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace HeimToolz;

static class EquipmentInWaterUtil {
    public static bool IsSwimmingForEquipment(Character character) {
        // With the setting on, this is false before IsSwimming is ever called; otherwise it
        // returns the game's own answer.
        return !HeimToolzPlugin.On(HeimToolzPlugin.WaterEquipmentEnabled) && character.IsSwimming();
    }

    public static IEnumerable<CodeInstruction> ReplaceSwimmingCheck(IEnumerable<CodeInstruction> instructions) {
        var from = AccessTools.Method(typeof(Character), "IsSwimming");
        var to = AccessTools.Method(typeof(EquipmentInWaterUtil), nameof(IsSwimmingForEquipment));
        foreach (var instruction in instructions) {
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodInfo method && method == from) {
                // The Character reference already on the stack becomes the static method's single
                // argument, so Call replaces both Call and Callvirt.
                yield return new CodeInstruction(OpCodes.Call, to);
            } else {
                yield return instruction;
            }
        }
    }
}

[HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
static class EquipmentInWaterUpdatePatch {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        return EquipmentInWaterUtil.ReplaceSwimmingCheck(instructions);
    }
}

[HarmonyPatch(typeof(Humanoid), "EquipItem")]
static class EquipmentInWaterEquipPatch {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        return EquipmentInWaterUtil.ReplaceSwimmingCheck(instructions);
    }
}
