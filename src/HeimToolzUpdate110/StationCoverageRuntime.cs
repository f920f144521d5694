/*
 * Hooks the Awake method of several processing-station types so that each station instance that
 * finishes Awake is passed to a static one-parameter "RegisterStation" method found by reflection
 * in a given assembly. Initialize must run first: it stores the candidate methods in shared static
 * state, then adds the postfix to each Awake. Until then the postfix returns at once because the
 * method array is null. Each instance goes to the first candidate whose parameter type accepts it
 * and whose call does not throw.
 */
namespace HeimToolzUpdate110
{
    internal static class StationCoverageRuntime
    {
        private static bool _initialized;
        private static System.Reflection.Assembly _assembly;
        private static System.Reflection.MethodInfo[] _registerMethods;

        internal static void Initialize(System.Reflection.Assembly assembly, HarmonyLib.Harmony harmony)
        {
            // Repeated calls return early, so no Awake gets a second postfix.
            if (_initialized) return;

            _assembly = assembly;

            System.Collections.Generic.List<System.Reflection.MethodInfo> candidates =
                ReflectionUtil.FindMethods(assembly, "RegisterStation");

            System.Collections.Generic.List<System.Reflection.MethodInfo> oneArgCandidates =
                new System.Collections.Generic.List<System.Reflection.MethodInfo>();

            for (int i = 0; i < candidates.Count; i++)
            {
                System.Reflection.MethodInfo method = candidates[i];
                // The postfix calls these with a null target and a single argument, so only static
                // one-parameter methods can be invoked that way.
                if (method == null || !method.IsStatic) continue;
                if (method.GetParameters().Length != 1) continue;
                oneArgCandidates.Add(method);
            }

            _registerMethods = oneArgCandidates.ToArray();

            System.Reflection.MethodInfo postfix =
                HarmonyLib.AccessTools.Method(typeof(StationCoverageRuntime), "StationAwakePostfix");

            int patchCount = 0;

            patchCount += PatchAwake(harmony, typeof(Smelter), postfix);
            patchCount += PatchAwake(harmony, typeof(CookingStation), postfix);
            patchCount += PatchAwake(harmony, typeof(Fermenter), postfix);
            patchCount += PatchAwake(harmony, typeof(Fireplace), postfix);

            // If EitrRefinery exists and wasn't caught by the first patches, patch it too.
            System.Type eitrRefineryType = HarmonyLib.AccessTools.TypeByName("EitrRefinery");
            // The type is skipped when it resolves to Smelter or CookingStation, whose Awake is
            // already patched above.
            if (eitrRefineryType != null && eitrRefineryType != typeof(Smelter) && eitrRefineryType != typeof(CookingStation))
            {
                patchCount += PatchAwake(harmony, eitrRefineryType, postfix);
            }

            _initialized = true;

            UpdateLog.Info(
                "Processing-station coverage installed on " + patchCount +
                " Awake target(s). Smelter-family machines include smelters, blast furnaces, kilns, windmills, " +
                "spinning wheels, Eitr processing and the Deep North Frigid Kiln; CookingStation-family support " +
                "includes ovens and the Deep North Frost Foundry.");
        }

        private static int PatchAwake(HarmonyLib.Harmony harmony, System.Type type, System.Reflection.MethodInfo postfix)
        {
            try
            {
                // A missing type, a type with no Awake, or a failed patch each count as 0.
                // Failures are logged, not thrown, so one station cannot stop the others being
                // patched.
                if (type == null) return 0;

                System.Reflection.MethodInfo awake =
                    HarmonyLib.AccessTools.Method(type, "Awake");

                if (awake == null) return 0;

                harmony.Patch(awake, null, new HarmonyLib.HarmonyMethod(postfix));
                return 1;
            }
            catch (System.Exception ex)
            {
                UpdateLog.Warn("Could not register processing-station Awake for " + (type != null ? type.FullName : "unknown") + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Harmony supplies the patched object through the __instance parameter name. It is typed
        /// as object so one postfix serves every station type.
        /// </summary>
        private static void StationAwakePostfix(object __instance)
        {
            if (__instance == null || _registerMethods == null) return;

            System.Type instanceType = __instance.GetType();

            for (int i = 0; i < _registerMethods.Length; i++)
            {
                System.Reflection.MethodInfo method = _registerMethods[i];
                System.Reflection.ParameterInfo[] parameters = method.GetParameters();

                if (parameters.Length != 1) continue;
                // For example, a method taking a base type accepts a derived station instance,
                // while one taking an unrelated type is skipped.
                if (!parameters[0].ParameterType.IsAssignableFrom(instanceType)) continue;

                try
                {
                    method.Invoke(null, new object[] { __instance });
                }
                catch
                {
                    // Ignore and let another compatible method try.
                    continue;
                }

                // The loop stops after the first successful call, so a station is registered once
                // even when several candidates match.
                break;
            }
        }
    }
}
