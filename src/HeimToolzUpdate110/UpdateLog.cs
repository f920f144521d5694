/*
 * Keeps one BepInEx log source so every runtime-update module logs under the same name. It
 * swallows any exception thrown while logging, so a logging failure never reaches the caller.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUpdate110
{
    internal static class UpdateLog
    {
        /// <summary>
        /// Static readonly, so the source is created once, on first use of the class, and shared by
        /// all callers.
        /// </summary>
        internal static readonly ManualLogSource Source =
            BepInEx.Logging.Logger.CreateLogSource("HeimToolz 1.0.10");

        internal static void Info(string message)
        {
            try
            {
                Source.LogInfo(message);
            }
            catch
            {
            }
        }

        internal static void Warn(string message)
        {
            try
            {
                Source.LogWarning(message);
            }
            catch
            {
            }
        }

        internal static void Error(string message)
        {
            try
            {
                Source.LogError(message);
            }
            catch
            {
            }
        }
    }
}
