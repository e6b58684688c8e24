/*
 * Runs after the game's camera, content buffer and game handler methods as Harmony postfixes, and
 * passes each event on to the mod's own trackers. A camera's start and each of its updates
 * register it with the beacon tracker, and destroying it unregisters it. Each update also feeds
 * the cinematography controller. Captured frames go to the comment feed, and game initialization
 * registers the mod settings and makes sure the runtime runner exists. Each postfix catches its
 * own exceptions, so a mod failure never escapes into the game method: errors are logged, except
 * on destroy, where they are dropped.
 */
using System;
using HarmonyLib;
using SpookScope.Config;
using SpookScope.Core;
using UnityEngine;

namespace SpookScope.Patches
{
    /// <summary>
    /// Harmony postfixes for local game code. Original logic is untouched.
    /// </summary>
    [HarmonyPatch]
    internal static class CameraPatches
    {
        [HarmonyPatch(typeof(VideoCamera), "Start")]
        [HarmonyPostfix]
        private static void VideoCamera_Start_Postfix(VideoCamera __instance)
        {
            try
            {
                // RegisterCamera is called here and again from every Update postfix, so a camera
                // reaches the tracker by both paths.
                CameraBeaconTracker.RegisterCamera(__instance);
                // The runner is ensured from both the camera Start and GameHandler.Initialize
                // postfixes.
                SpookScopeRuntime.EnsureRunnerExists();
            }
            catch (Exception ex)
            {
                // Start failures are logged as errors with the full exception, while the other
                // postfixes log only the message as a warning.
                SpookScopeLog.Error(string.Format("VideoCamera.Start postfix error: {0}", ex));
            }
        }

        [HarmonyPatch(typeof(VideoCamera), "OnDestroy")]
        [HarmonyPostfix]
        private static void VideoCamera_OnDestroy_Postfix(VideoCamera __instance)
        {
            try
            {
                // Any exception during unregistration is swallowed without logging.
                CameraBeaconTracker.UnregisterCamera(__instance);
            }
            catch
            {
                // ignored
            }
        }

        [HarmonyPatch(typeof(VideoCamera), "Update")]
        [HarmonyPostfix]
        private static void VideoCamera_Update_Postfix(VideoCamera __instance)
        {
            try
            {
                CameraBeaconTracker.RegisterCamera(__instance);
                // Called on every camera Update, after registration in the same postfix.
                CinematographyController.OnVideoCameraUpdated(__instance);
            }
            catch (Exception ex)
            {
                SpookScopeLog.Warn("VideoCamera.Update postfix issue: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(ContentBuffer), "PushFrame")]
        [HarmonyPostfix]
        private static void ContentBuffer_PushFrame_Postfix(ContentBuffer __instance, System.Collections.Generic.List<ContentEventFrame> frames)
        {
            try
            {
                // Returns before the buffer check when live comments are off or the pushed list is
                // null or empty.
                if (!ModSettings.ShowLiveComments || frames == null || frames.Count == 0)
                {
                    return;
                }

                // Frames from buffers the runtime does not report as relevant are not forwarded.
                if (!SpookScopeRuntime.IsRelevantBuffer(__instance))
                {
                    return;
                }

                // Frames are stamped with unscaled time and with the day from the latest telemetry
                // snapshot.
                CommentFeed.OnFramesCaptured(frames, Time.unscaledTime, SpookScopeRuntime.LatestTelemetry.CurrentDay);
            }
            catch (Exception ex)
            {
                SpookScopeLog.Warn("ContentBuffer.PushFrame postfix issue: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(GameHandler), "Initialize")]
        [HarmonyPostfix]
        private static void GameHandler_Initialize_Postfix(GameHandler __instance)
        {
            try
            {
                // Uses the handler's SettingsHandler, which is read only after the original
                // Initialize has run.
                ModSettings.EnsureRegisteredInGameSettings(__instance.SettingsHandler);
                SpookScopeRuntime.EnsureRunnerExists();
            }
            catch (Exception ex)
            {
                SpookScopeLog.Warn("GameHandler.Initialize postfix issue: " + ex.Message);
            }
        }
    }
}
