/*
 * Adjusts the locally held video camera's zoom and drives a viewfinder night light.
 * OnVideoCameraUpdated reads the camera's private zoom level by reflection, can add its own scroll
 * step, smooths the value and writes both the field of view and CurrentZoomRatio.
 * UpdateNightShotState places and tunes one spot light at the main camera but always leaves it
 * disabled. The render callbacks that InitializeHooks subscribes switch it on only while the main
 * camera renders for a local holder, then switch it off again. ShutdownHooks removes those
 * subscriptions and destroys the light.
 */
using System;
using System.Reflection;
using HarmonyLib;
using SpookScope.Config;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpookScope.Core
{
    public static class CinematographyController
    {
        private static readonly FieldInfo ZoomLevelField = AccessTools.Field(typeof(VideoCamera), "m_zoomLevel");
        private static readonly FieldInfo CameraRefField = AccessTools.Field(typeof(VideoCamera), "m_camera");
        private static readonly FieldInfo BaseFovField = AccessTools.Field(typeof(VideoCamera), "m_cameraFov");

        /// <summary>
        /// Zoom in the range 0 to 1: smoothed while the stabilizer setting is on, raw otherwise.
        /// </summary>
        public static float CurrentZoomRatio { get; private set; }

        private static GameObject _nightShotLightObj;
        private static Light _nightShotLight;
        private static bool _hooksInstalled;

        public static void InitializeHooks()
        {
            // Guards against subscribing twice, which would run every callback twice per camera.
            if (_hooksInstalled)
                return;

            _hooksInstalled = true;

            // Both the scriptable-pipeline events and the built-in Camera events are hooked. The
            // light toggling then works under either render path.
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
            Camera.onPreCull += OnCameraPreCull;
            Camera.onPostRender += OnCameraPostRender;
        }

        public static void ShutdownHooks()
        {
            if (!_hooksInstalled)
                return;

            _hooksInstalled = false;

            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            Camera.onPreCull -= OnCameraPreCull;
            Camera.onPostRender -= OnCameraPostRender;

            if (_nightShotLightObj != null)
            {
                UnityEngine.Object.Destroy(_nightShotLightObj);
                _nightShotLightObj = null;
                _nightShotLight = null;
            }
        }

        private static VideoCamera _trackedZoomCam;
        private static float _smoothedZoomLevel;
        private static float _zoomVelocity;

        public static void OnVideoCameraUpdated(VideoCamera camera)
        {
            if (camera == null || !camera.isHeldByMe)
                return;

            if (ZoomLevelField == null)
                return;

            float rawZoom = (float)ZoomLevelField.GetValue(camera);

            // A new camera restarts smoothing at its own current zoom, with zero velocity. Without
            // this it would glide from the previous camera's value.
            if (_trackedZoomCam != camera)
            {
                _trackedZoomCam = camera;
                _smoothedZoomLevel = rawZoom;
                _zoomVelocity = 0f;
            }

            if (ModSettings.EnableCinematographyStabilizer)
            {
                float scrollInput = Input.mouseScrollDelta.y;

                if (Mathf.Abs(scrollInput) > 0.01f && GlobalInputHandler.CanTakeInput())
                {
                    // Extra zoom per scroll notch, written back to the camera's own field. With
                    // SmoothZoomMultiplier 2, one notch adds 0.065. At 1 the step is 0, and below
                    // 1 it runs against the scroll.
                    float zoomStep = scrollInput * 0.065f * (ModSettings.SmoothZoomMultiplier - 1.0f);
                    rawZoom = Mathf.Clamp01(rawZoom + zoomStep);
                    ZoomLevelField.SetValue(camera, rawZoom);
                }

                // StabilizerSmoothing 0 gives 0.01 s, 1 gives 0.16 s and 0.5 gives 0.085 s.
                // Mathf.Lerp clamps settings outside 0 to 1.
                float smoothTime = Mathf.Lerp(0.01f, 0.16f, ModSettings.StabilizerSmoothing);
                _smoothedZoomLevel = Mathf.SmoothDamp(
                    _smoothedZoomLevel,
                    rawZoom,
                    ref _zoomVelocity,
                    smoothTime,
                    float.PositiveInfinity,
                    Time.unscaledDeltaTime);

                var cam = CameraRefField?.GetValue(camera) as Camera;
                if (cam != null && BaseFovField != null)
                {
                    float originalFov = (float)BaseFovField.GetValue(camera);
                    // A base field of view of 5 or less is never used as the wide end of the lerp.
                    if (originalFov > 5f)
                    {
                        float targetMinFov = 20.0f;
                        // Runs from the base field of view down to 20 degrees as zoom goes to 1.
                        // For example, a base of 70 at a smoothed zoom of 0.5 gives 45.
                        cam.fieldOfView = Mathf.Lerp(originalFov, targetMinFov, Mathf.Clamp01(_smoothedZoomLevel));
                    }
                }

                CurrentZoomRatio = Mathf.Clamp01(_smoothedZoomLevel);
            }
            else
            {
                // Keeps the smoothed value matched to the raw zoom, so turning the stabilizer on
                // later starts from the current zoom.
                _smoothedZoomLevel = rawZoom;
                CurrentZoomRatio = Mathf.Clamp01(rawZoom);
            }
        }

        public static void UpdateNightShotState(bool holdingVideoCamera)
        {
            if (!ModSettings.AllowNightShotViewfinder || !holdingVideoCamera)
            {
                if (_nightShotLight != null)
                    _nightShotLight.enabled = false;
                return;
            }

            if (!ModSettings.IsNightShotActive)
            {
                if (_nightShotLight != null)
                    _nightShotLight.enabled = false;
                return;
            }

            // The light is created on the first frame night shot is active and reused after that.
            EnsureNightShotLight();

            if (_nightShotLight != null && MainCamera.instance != null && MainCamera.instance.Cam != null)
            {
                Transform camT = MainCamera.instance.Cam.transform;
                _nightShotLight.transform.SetPositionAndRotation(camT.position, camT.rotation);
                // The setting is clamped to 0.4 to 2.5 before scaling, so the intensity stays
                // between 0.54 and 3.375.
                _nightShotLight.intensity = Mathf.Clamp(ModSettings.NightShotIntensity, 0.4f, 2.5f) * 1.35f;
                _nightShotLight.range = 24.0f;
                _nightShotLight.spotAngle = 98.0f;
                _nightShotLight.innerSpotAngle = 58.0f;
                // Left off on purpose. Only the render callbacks enable it, and only for the
                // matching camera, so no other camera is lit by it.
                _nightShotLight.enabled = false;
            }
        }

        private static void EnsureNightShotLight()
        {
            if (_nightShotLight != null)
                return;

            _nightShotLightObj = new GameObject("SpookScope_ViewfinderNightShot");
            // Survives scene loads, so the null check in EnsureNightShotLight keeps reusing this
            // single instance.
            UnityEngine.Object.DontDestroyOnLoad(_nightShotLightObj);

            _nightShotLight = _nightShotLightObj.AddComponent<Light>();
            _nightShotLight.type = LightType.Spot;
            _nightShotLight.color = new Color(0.68f, 0.96f, 0.78f, 1.0f);
            _nightShotLight.shadows = LightShadows.None;
            // Vertex lighting and no shadows keep this extra spot light cheap to render.
            _nightShotLight.renderMode = LightRenderMode.ForceVertex;
            _nightShotLight.enabled = false;
        }

        private static bool ShouldEnableForCamera(Camera cam)
        {
            if (!ModSettings.AllowNightShotViewfinder || !ModSettings.IsNightShotActive)
                return false;
            if (_nightShotLight == null || MainCamera.instance == null)
                return false;
            // Only the main camera qualifies, and only while the local player holds a camera. Any
            // other camera rendering in the same frame sees the light off.
            return cam == MainCamera.instance.Cam && SpookScopeRuntime.IsHoldingCameraLocal;
        }

        private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            if (_nightShotLight != null)
                _nightShotLight.enabled = ShouldEnableForCamera(cam);
        }

        private static void OnEndCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            // Pairs with OnBeginCameraRendering, so the light never stays on into the next
            // camera's render.
            if (_nightShotLight != null)
                _nightShotLight.enabled = false;
        }

        private static void OnCameraPreCull(Camera cam)
        {
            if (_nightShotLight != null)
                _nightShotLight.enabled = ShouldEnableForCamera(cam);
        }

        private static void OnCameraPostRender(Camera cam)
        {
            if (_nightShotLight != null)
                _nightShotLight.enabled = false;
        }
    }
}
