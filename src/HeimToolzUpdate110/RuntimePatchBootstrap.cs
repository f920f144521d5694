/*
 * Finds the plugin class in this same assembly whose BepInPlugin GUID equals CoreGuid and
 * postfix-patches its Awake. Right after the core plugin wakes, a HeimToolzUpdateHost is fetched
 * or added on the plugin's game object and handed the plugin. ModuleInit must run before that
 * Awake for the hook to take effect, and it makes only one attempt. Each failure is logged, and
 * the core plugin then runs without the host.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace HeimToolzUpdate110
{
    public static class RuntimePatchBootstrap
    {
        private const string CoreGuid = "HeimToolz.Valheim";
        private const string BootstrapHarmonyId =
            "HeimToolz.Valheim.Update110.Bootstrap";

        /// <summary>
        /// Set before any work, so a failed lookup or patch is not retried by a later ModuleInit
        /// call.
        /// </summary>
        private static bool _armed;

        public static void ModuleInit()
        {
            if (_armed)
            {
                return;
            }

            _armed = true;

            try
            {
                var coreType = FindCorePluginType();
                if (coreType == null)
                {
                    UpdateLog.Warn(
                        "HeimToolz 1.0.10 could not find the HeimToolz core plugin type during module startup.");
                    return;
                }

                var coreAwake =
                    AccessTools.Method(coreType, "Awake");
                var postfix =
                    AccessTools.Method(
                        typeof(RuntimePatchBootstrap),
                        "CoreAwakePostfix");

                if (coreAwake == null || postfix == null)
                {
                    UpdateLog.Warn(
                        "HeimToolz 1.0.10 could not hook core Awake. The original mod will continue without the 1.0.10 runtime update.");
                    return;
                }

                var harmony = new Harmony(BootstrapHarmonyId);
                harmony.Patch(
                    coreAwake,
                    postfix: new HarmonyMethod(postfix));
            }
            catch (Exception exception)
            {
                UpdateLog.Error(
                    "HeimToolz 1.0.10 bootstrap failed: " +
                    exception.Message);
            }
        }

        private static Type FindCorePluginType()
        {
            var assembly = typeof(RuntimePatchBootstrap).Assembly;

            // SafeGetTypes still returns the types that loaded, so a partial load failure does not
            // hide the core class.
            var types = ReflectionUtil.SafeGetTypes(assembly);
            for (var i = 0; i < types.Length; i++)
            {
                var type = types[i];

                if (type == null)
                {
                    continue;
                }

                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }

                object[] attributes;

                try
                {
                    // A type whose attributes can't be read is skipped instead of ending the
                    // search.
                    attributes = type.GetCustomAttributes(
                        typeof(BepInPlugin),
                        false);
                }
                catch
                {
                    continue;
                }

                for (var j = 0; j < attributes.Length; j++)
                {
                    var plugin = attributes[j] as BepInPlugin;

                    if (plugin != null &&
                        string.Equals(
                            plugin.GUID,
                            CoreGuid,
                            StringComparison.Ordinal))
                    {
                        return type;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Taking __instance as object and casting it means a non-plugin or destroyed instance
        /// simply returns.
        /// </summary>
        private static void CoreAwakePostfix(object __instance)
        {
            try
            {
                var plugin = __instance as BaseUnityPlugin;

                if (plugin == null || plugin.gameObject == null)
                {
                    return;
                }

                // Reuses an existing host, so a repeated Awake does not add a second one; Attach
                // only replaces the stored plugin reference.
                var host =
                    plugin.gameObject.GetComponent<HeimToolzUpdateHost>();

                if (host == null)
                {
                    host =
                        plugin.gameObject.AddComponent<HeimToolzUpdateHost>();
                }

                host.Attach(plugin);
            }
            catch (Exception exception)
            {
                UpdateLog.Error(
                    "HeimToolz 1.0.10 could not attach its runtime host: " +
                    exception.Message);
            }
        }
    }
}
