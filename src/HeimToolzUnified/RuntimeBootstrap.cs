/*
 * Hooks a postfix onto the Awake method of the plugin class in this assembly whose BepInPlugin
 * GUID equals RuntimeHost.CorePluginGuid. After that Awake runs, the postfix adds a RuntimeHost
 * component to the plugin's game object. ModuleInit has to run before the core Awake for the patch
 * to have any effect. AfterCoreAwake passes the awoken plugin on through the static
 * RuntimeHost.PendingCoreHost. Errors at every step are swallowed, and the plugin then carries on
 * without a host.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUnified
{
    internal static class RuntimeBootstrap
    {
        private const string BootstrapHarmonyId = "HeimToolz.SingleAssembly.Bootstrap";
        private static Harmony _bootstrapHarmony;
        /// <summary>
        /// Set before the try block, so ModuleInit makes one attempt only; a failed lookup or patch
        /// is not retried.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Stops a second host from being added if Awake runs again. It is cleared on failure so
        /// that a later Awake can try again.
        /// </summary>
        private static bool _attached;

        internal static void ModuleInit()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            try
            {
                var coreType = FindCorePluginType();

                if (coreType == null)
                {
                    return;
                }

                var coreAwake = AccessTools.Method(coreType, "Awake");
                var postfix =
                    AccessTools.Method(typeof(RuntimeBootstrap), "AfterCoreAwake");

                if (coreAwake == null || postfix == null)
                {
                    return;
                }

                _bootstrapHarmony =
                    new Harmony(BootstrapHarmonyId);

                _bootstrapHarmony.Patch(
                    coreAwake,
                    postfix: new HarmonyMethod(postfix));
            }
            catch
            {
            }
        }

        private static Type FindCorePluginType()
        {
            try
            {
                // Assembly.GetTypes throws if any type fails to load. The catch below then turns
                // the whole search into a null result.
                foreach (var candidate in typeof(RuntimeBootstrap).Assembly.GetTypes())
                {
                    if (candidate == null)
                    {
                        continue;
                    }

                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(candidate))
                    {
                        continue;
                    }

                    // Inherit is false, so only an attribute declared directly on the candidate
                    // class counts.
                    foreach (var attribute in candidate.GetCustomAttributes(typeof(BepInPlugin), false))
                    {
                        var info = attribute as BepInPlugin;

                        if (info != null &&
                            string.Equals(
                                info.GUID,
                                RuntimeHost.CorePluginGuid,
                                StringComparison.Ordinal))
                        {
                            return candidate;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Harmony fills __instance by parameter name with the plugin whose Awake just ran. A
        /// non-null RuntimeHost.Instance means a host already exists.
        /// </summary>
        private static void AfterCoreAwake(BaseUnityPlugin __instance)
        {
            if (_attached ||
                __instance == null ||
                RuntimeHost.Instance != null)
            {
                return;
            }

            try
            {
                _attached = true;
                // Stored before AddComponent, so the plugin is already in place when the new
                // component starts up.
                RuntimeHost.PendingCoreHost = __instance;

                __instance.gameObject.AddComponent<RuntimeHost>();
            }
            catch
            {
                // Clearing the flag lets a later Awake call try the attachment again.
                _attached = false;
            }
        }
    }
}
