/*
 * Sends the mod's info, warning and error messages to the BepInEx log source once one is assigned,
 * and otherwise to Unity's console with a "[SpookScope]" prefix.
 */
using BepInEx.Logging;
using UnityEngine;

namespace SpookScope
{
    internal static class SpookScopeLog
    {
        /// <summary>
        /// Null until the plugin's Awake assigns it, so messages logged before then go to Unity's
        /// Debug log.
        /// </summary>
        internal static ManualLogSource BepLogger;

        public static void Info(string message)
        {
            if (BepLogger != null)
            {
                BepLogger.LogInfo(message);
                return;
            }

            Debug.Log("[SpookScope] " + message);
        }

        public static void Warn(string message)
        {
            if (BepLogger != null)
            {
                BepLogger.LogWarning(message);
                return;
            }

            Debug.LogWarning("[SpookScope] " + message);
        }

        public static void Error(string message)
        {
            if (BepLogger != null)
            {
                BepLogger.LogError(message);
                return;
            }

            Debug.LogError("[SpookScope] " + message);
        }
    }
}
