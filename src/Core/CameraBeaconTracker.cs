/*
 * Tracks the game's video cameras in one shared set and turns them into per-frame HUD data.
 * Cameras join the set through RegisterCamera, or through a throttled scene search while none has
 * registered. They leave it through UnregisterCamera, or once Unity reports them destroyed.
 * FindBestActiveCamera picks the camera to read from and prefers one the local player holds.
 * UpdateDroppedBeacons refills the same Pings list in place each frame for cameras lying unheld,
 * adding tape fill and a cached view estimate to each.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SpookScope.Config;
using UnityEngine;

namespace SpookScope.Core
{
    /// <summary>
    /// One dropped camera's beacon for the HUD, rebuilt each frame: where it is, where to draw
    /// it, and what its tape holds.
    /// </summary>
    public sealed class DroppedCameraPing
    {
        public Vector3 WorldPosition;
        /// <summary>
        /// Top-left origin, as GUI drawing expects. For a beacon off screen this is the clamped
        /// point on the padded screen edge, not the true projection.
        /// </summary>
        public Vector2 ScreenPositionGui;
        public bool IsOnScreen;
        public float DistanceMeters;
        /// <summary>
        /// Tape fill from 0 to 1. It stays 0 when the recorder entry cannot be read.
        /// </summary>
        public float FilmPercent;
        public int EstimatedViewsOnDisc;
    }

    public static class CameraBeaconTracker
    {
        /// <summary>
        /// Null when the field is not found. In that case every beacon reports 0 film, because of
        /// the null-conditional read below.
        /// </summary>
        private static readonly FieldInfo RecorderInfoField = AccessTools.Field(typeof(VideoCamera), "m_recorderInfoEntry");

        private static readonly HashSet<VideoCamera> TrackedCameras = new HashSet<VideoCamera>();
        private static readonly List<DroppedCameraPing> ActivePings = new List<DroppedCameraPing>(4);
        private static float _lastRefreshTime;
        private static float _lastFallbackFindTime;
        /// <summary>
        /// Set by the first successful RegisterCamera and never cleared here, so from then on the
        /// scene search in FindBestActiveCamera no longer runs.
        /// </summary>
        private static bool _cameraRegistered;

        public static IReadOnlyList<DroppedCameraPing> Pings => ActivePings;

        public static void RegisterCamera(VideoCamera cam)
        {
            if (cam != null)
            {
                TrackedCameras.Add(cam);
                _cameraRegistered = true;
            }
        }

        public static void UnregisterCamera(VideoCamera cam)
        {
            if (cam != null)
                TrackedCameras.Remove(cam);
        }

        public static VideoCamera FindBestActiveCamera(out bool isHeldLocal)
        {
            isHeldLocal = false;
            PruneDestroyed();

            // A scene-wide search is costly, so it runs only while no camera has registered through
            // the patches (never, under the game's own loader) and at most once every 2 seconds.
            // Cameras it found before do not stop it, so a camera made later is still found.
            if (!_cameraRegistered && (Time.unscaledTime - _lastFallbackFindTime) > 2.0f)
            {
                _lastFallbackFindTime = Time.unscaledTime;
                var found = UnityEngine.Object.FindObjectsByType<VideoCamera>(FindObjectsSortMode.None);
                for (int i = 0; i < found.Length; i++)
                {
                    if (found[i] != null) TrackedCameras.Add(found[i]);
                }
            }

            foreach (var cam in TrackedCameras)
            {
                if (cam != null && cam.isActiveAndEnabled && cam.isHeldByMe)
                {
                    isHeldLocal = true;
                    return cam;
                }
            }

            // Fallback: nearest held or recording camera nearby (observer telemetry)
            if (ModSettings.ShowCrewTelemetryWhenNearby && MainCamera.instance != null && MainCamera.instance.Cam != null)
            {
                Vector3 playerPos = MainCamera.instance.Cam.transform.position;
                VideoCamera bestActive = null;
                // The 18 m radius squared (324), so the loop can compare sqrMagnitude without a
                // square root. Only a strictly closer camera replaces the current best, so on a
                // tie the one met first in set order is kept.
                float bestDist = 18.0f * 18.0f;

                foreach (var cam in TrackedCameras)
                {
                    if (cam == null || !cam.isActiveAndEnabled) continue;
                    if (!cam.isHeld && !cam.recording) continue;

                    float distSqr = (cam.transform.position - playerPos).sqrMagnitude;
                    if (distSqr < bestDist)
                    {
                        bestDist = distSqr;
                        bestActive = cam;
                    }
                }

                if (bestActive != null) return bestActive;
            }

            return null;
        }

        public static void UpdateDroppedBeacons(int currentDay)
        {
            // Cleared before every early return, so a disabled setting, the surface level or a
            // missing main camera leaves no stale beacons from an earlier frame.
            ActivePings.Clear();
            if (!ModSettings.ShowCameraRescueBeacon)
                return;

            if (PhotonGameLobbyHandler.Instance != null && PhotonGameLobbyHandler.IsSurface)
                return;

            if (MainCamera.instance == null || MainCamera.instance.Cam == null)
                return;

            var playerCam = MainCamera.instance.Cam;
            Vector3 playerPos = playerCam.transform.position;

            // One shared timer for all cameras. At most once per 0.75 s, every dropped camera's
            // view estimate is recomputed in the same frame; in between, GetOrUpdate returns
            // cached values.
            bool refreshViews = (Time.unscaledTime - _lastRefreshTime) > 0.75f;
            if (refreshViews) _lastRefreshTime = Time.unscaledTime;

            PruneDestroyed();

            foreach (var cam in TrackedCameras)
            {
                if (cam == null || !cam.gameObject.activeInHierarchy)
                    continue;

                // Only cameras nobody holds get a beacon.
                if (cam.isHeld || cam.isHeldByMe)
                    continue;

                Vector3 beaconPos = cam.transform.position + Vector3.up * 0.22f;
                float distance = Vector3.Distance(playerPos, beaconPos);
                // The distance is measured to the point 0.22 m above the camera. Beacons nearer
                // than 3.2 m or farther than 160 m are skipped.
                if (distance < 3.2f || distance > 160f)
                    continue;

                float filmPercent = 0f;
                if (RecorderInfoField?.GetValue(cam) is VideoInfoEntry infoEntry)
                {
                    filmPercent = Mathf.Clamp01(infoEntry.GetPercentage());
                }

                int views = CachedDroppedViews.GetOrUpdate(cam, currentDay, refreshViews);

                Vector3 ws = playerCam.WorldToScreenPoint(beaconPos);
                // Screen z is the depth along the view. At or below 0.05 the point is behind, or
                // nearly on, the camera plane, so its x and y cannot be used as they are.
                bool inFront = ws.z > 0.05f;
                Vector2 screen;
                bool isOnScreen = false;
                const float padding = 42f;

                if (inFront && ws.x >= padding && ws.x <= Screen.width - padding && ws.y >= padding && ws.y <= Screen.height - padding)
                {
                    // WorldToScreenPoint measures y up from the bottom. Flipping it gives GUI
                    // space, where y runs down from the top.
                    screen = new Vector2(ws.x, Screen.height - ws.y);
                    isOnScreen = true;
                }
                else
                {
                    Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                    Vector2 dir = new Vector2(ws.x - center.x, Screen.height - ws.y - center.y);
                    // A point behind the camera projects mirrored through the centre. Reversing
                    // the direction makes the edge marker point toward the real side.
                    if (!inFront)
                        dir = -dir;

                    if (dir.sqrMagnitude < 0.001f)
                        dir = Vector2.up;
                    dir.Normalize();

                    float halfW = (Screen.width * 0.5f) - padding;
                    float halfH = (Screen.height * 0.5f) - padding;
                    float tX = Mathf.Abs(dir.x) > 0.001f ? halfW / Mathf.Abs(dir.x) : float.MaxValue;
                    float tY = Mathf.Abs(dir.y) > 0.001f ? halfH / Mathf.Abs(dir.y) : float.MaxValue;
                    // Scales the unit direction until it meets the nearer edge of the padded
                    // rectangle. For 1920x1080 with padding 42, halfW is 918 and halfH is 498. A
                    // direction of (1,0) gives tX 918 and tY MaxValue, so the marker sits at x
                    // 1878, y 540.
                    float t = Mathf.Min(tX, tY);
                    screen = center + dir * t;
                }

                ActivePings.Add(new DroppedCameraPing
                {
                    WorldPosition = beaconPos,
                    ScreenPositionGui = screen,
                    IsOnScreen = isOnScreen,
                    DistanceMeters = distance,
                    FilmPercent = filmPercent,
                    EstimatedViewsOnDisc = views
                });
            }
        }

        private static void PruneDestroyed()
        {
            // Unity's overloaded == treats destroyed objects as null. This drops cameras that were
            // destroyed without a call to UnregisterCamera.
            TrackedCameras.RemoveWhere(c => c == null);
        }

        /// <summary>
        /// Keeps the last view estimate per camera, so TapeEvaluator is called only on refresh
        /// ticks. A camera with no entry yet is computed at once, even between ticks.
        /// </summary>
        private static class CachedDroppedViews
        {
            private static readonly Dictionary<VideoCamera, int> Cache = new Dictionary<VideoCamera, int>();

            public static int GetOrUpdate(VideoCamera cam, int day, bool forceRefresh)
            {
                if (!forceRefresh && Cache.TryGetValue(cam, out int cached))
                    return cached;

                int views = TapeEvaluator.EstimateQuickCameraViews(cam, day);
                Cache[cam] = views;
                return views;
            }
        }
    }
}
