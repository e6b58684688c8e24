/*
 * Runs the mod's one-time setup and its per-frame loop. Bootstrap applies Harmony patches once
 * when asked, and runs hooks, runner creation and settings registration only on the first call.
 * The hidden runner object then calls TickFrame on every Update and draws the HUD on every OnGUI.
 * TickFrame finds the active camera, records whether the local player holds it, refreshes the
 * shared LatestTelemetry snapshot and prunes beacons and comments, and the HUD reads that
 * snapshot.
 */
using System;
using System.Reflection;
using HarmonyLib;
using SpookScope.Config;
using SpookScope.Core;
using SpookScope.UI;
using UnityEngine;

namespace SpookScope
{
    internal static class SpookScopeRuntime
    {
        private static bool _bootstrapped;
        private static bool _harmonyPatched;
        private static Harmony _harmony;
        private static GameObject _runnerObject;
        public static bool IsHoldingCameraLocal { get; private set; }
        private static VideoCamera _activeCamera;
        /// <summary>
        /// Reflection handle to VideoCamera's contentBuffer field, looked up once when the class
        /// initializes.
        /// </summary>
        private static readonly FieldInfo CameraContentBufferField = AccessTools.Field(typeof(VideoCamera), "contentBuffer");

        public static TapeTelemetrySnapshot LatestTelemetry { get; } = new TapeTelemetrySnapshot();

        public static void Bootstrap(bool applyHarmonyManually)
        {
            try
            {
                if (applyHarmonyManually && !_harmonyPatched)
                {
                    _harmony = new Harmony("com.obdenex.contentwarning.spookscope");
                    _harmony.PatchAll(typeof(SpookScopeRuntime).Assembly);
                    _harmonyPatched = true;
                }

                // Patching sits above this return, so the second Bootstrap call, from Awake, can
                // still patch after the static-constructor call has already marked setup done.
                if (_bootstrapped)
                {
                    return;
                }

                _bootstrapped = true;
                CinematographyController.InitializeHooks();
                EnsureRunnerExists();
                
                // Skipped when no game handler exists yet, and not retried on later calls because
                // _bootstrapped is already set.
                if (GameHandler.Instance != null)
                {
                    ModSettings.EnsureRegisteredInGameSettings(GameHandler.Instance.SettingsHandler);
                }

                SpookScopeLog.Info("SpookScope v1.0.1 initialized (VanillaCompatible=true).");
            }
            catch (Exception ex)
            {
                SpookScopeLog.Error($"Bootstrap failure: {ex}");
            }
        }

        public static void EnsureRunnerExists()
        {
            if (_runnerObject != null)
            {
                return;
            }

            try
            {
                _runnerObject = new GameObject("SpookScope_HudRunner");
                UnityEngine.Object.DontDestroyOnLoad(_runnerObject);
                _runnerObject.hideFlags = HideFlags.HideAndDontSave;
                _runnerObject.AddComponent<SpookScopeRunnerBehaviour>();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when the buffer is the same instance as the active camera's
        /// contentBuffer, and false for a null buffer, no active camera, or a failed field lookup.
        /// </summary>
        public static bool IsRelevantBuffer(ContentBuffer buffer)
        {
            if (buffer == null || _activeCamera == null)
            {
                return false;
            }

            var camBuffer = CameraContentBufferField?.GetValue(_activeCamera) as ContentBuffer;
            return buffer == camBuffer;
        }

        internal static void TickFrame()
        {
            HandleHotkeys();

            _activeCamera = CameraBeaconTracker.FindBestActiveCamera(out bool rightHand);
            IsHoldingCameraLocal = rightHand;

            // Night-shot is switched off as soon as the camera is not held, before the controller
            // applies this frame's state.
            if (!rightHand && ModSettings.IsNightShotActive)
            {
                ModSettings.IsNightShotActive = false;
            }

            CinematographyController.UpdateNightShotState(rightHand);

            // Live evaluation runs every sixth frame, for example frames 600, 606 and 612, and on
            // every frame while no camera is active.
            if (Time.frameCount % 6 == 0 || _activeCamera == null)
            {
                TapeEvaluator.EvaluateLiveCamera(_activeCamera, LatestTelemetry);
            }

            if (rightHand && ModSettings.ShowSubjectScanner)
            {
                SubjectScanner.UpdateTargets(_activeCamera, LatestTelemetry);
            }

            CameraBeaconTracker.UpdateDroppedBeacons(LatestTelemetry.CurrentDay);
            CommentFeed.PruneExpired(Time.unscaledTime);
        }

        private static void HandleHotkeys()
        {
            // Hotkeys are ignored while a local player exists and the game blocks input, and they
            // still work when there is no local player.
            if (Player.localPlayer != null && !GlobalInputHandler.CanTakeInput())
            {
                return;
            }

            if (ModSettings.ToggleHudKey != KeyCode.None && Input.GetKeyDown(ModSettings.ToggleHudKey))
            {
                ModSettings.ToggleHidden();
            }

            if (ModSettings.CyclePresetKey != KeyCode.None && Input.GetKeyDown(ModSettings.CyclePresetKey))
            {
                ModSettings.CyclePreset();
            }

            // IsHoldingCameraLocal here still holds the previous tick's value, because
            // HandleHotkeys runs before TickFrame refreshes it.
            if (ModSettings.AllowNightShotViewfinder && IsHoldingCameraLocal && ModSettings.NightShotKey != KeyCode.None && Input.GetKeyDown(ModSettings.NightShotKey))
            {
                ModSettings.IsNightShotActive = !ModSettings.IsNightShotActive;
                ModSettings.NotifyToast(ModSettings.IsNightShotActive ? "NIGHT-SHOT: ON" : "NIGHT-SHOT: OFF");
            }
        }
    }

    internal sealed class SpookScopeRunnerBehaviour : MonoBehaviour
    {
        private void Update()
        {
            try
            {
                SpookScopeRuntime.TickFrame();
            }
            catch (Exception ex)
            {
                SpookScopeLog.Warn("Frame update warning: " + ex.Message);
            }
        }

        private void OnGUI()
        {
            try
            {
                // HUD drawing errors are swallowed without any log output, unlike tick errors,
                // which are logged as warnings.
                SpookScopeHud.Draw(SpookScopeRuntime.LatestTelemetry);
            }
            catch
            {
            }
        }
    }
}
