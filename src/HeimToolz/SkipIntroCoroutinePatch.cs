/*
 * Ends the FejdStartup intro cinematic coroutine early. TargetMethod finds the coroutine's bool
 * MoveNext among FejdStartup's nested types, and while On reports SkipIntroEnabled, Prefix makes
 * MoveNext return false without running its body.
 */
using System.Reflection;
using HarmonyLib;

namespace HeimToolz;

[HarmonyPatch]
static class SkipIntroCoroutinePatch {
    private static MethodBase TargetMethod() {
        var nestedTypes = typeof(FejdStartup).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
        for (int i = 0; i < nestedTypes.Length; i++) {
            var name = nestedTypes[i].Name;
            // The match is a case-insensitive substring, so the first nested type whose name
            // contains this text and has a bool MoveNext is patched.
            if (name.IndexOf("PlayIntroCinematic", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                var moveNext = AccessTools.Method(nestedTypes[i], "MoveNext");
                if (moveNext != null && moveNext.ReturnType == typeof(bool)) {
                    return moveNext;
                }
            }
        }
        return null;
    }

    private static bool Prefix(ref bool __result) {
        if (HeimToolzPlugin.On(HeimToolzPlugin.SkipIntroEnabled)) {
            __result = false;
            return false;
        }
        return true;
    }
}
