// Stand-in for the Unity engine's cameras, lights, colliders, raycasts and render callbacks. Not a
// renderer: a camera "renders" by raising its callbacks and noting which lights were on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public float innerSpotAngle;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public float fieldOfView = 60f;

        /// <summary>
        /// Names of the lights that were on while this camera last rendered.
        /// </summary>
        public List<string> LightsOnAtLastRender { get; } = new List<string>();

        /// <summary>
        /// Perspective projection onto the screen in pixels, y up, z the depth along the view.
        /// For example, a point 10 m straight ahead lands at the screen's centre with z 10.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float aspect = (float)Screen.width / Screen.height;
            float sx = (local.x / (local.z * tanHalf * aspect) * 0.5f + 0.5f) * Screen.width;
            float sy = (local.y / (local.z * tanHalf) * 0.5f + 0.5f) * Screen.height;
            return new Vector3(sx, sy, local.z);
        }

        public Ray ViewportPointToRay(Vector3 viewport)
        {
            float tanHalf = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((viewport.x * 2f - 1f) * tanHalf * aspect, (viewport.y * 2f - 1f) * tanHalf, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        /// <summary>
        /// One render of this camera: the callbacks before, the lights that are on noted, the
        /// callbacks after.
        /// </summary>
        internal void Render()
        {
            RenderPipelineManager.RaiseBegin(this);
            onPreCull?.Invoke(this);
            LightsOnAtLastRender.Clear();
            LightsOnAtLastRender.AddRange(Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.isActiveAndEnabled).Select(l => l.name));
            onPostRender?.Invoke(this);
            RenderPipelineManager.RaiseEnd(this);
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// Axis-aligned: the box does not turn with its transform.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest box the ray enters within maxDistance (slab test); triggers are skipped
        /// when asked to ignore them. Layers are not modelled.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = float.MaxValue;
            foreach (Collider col in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!col.enabled || (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                Bounds b = col.bounds;
                float near = 0f;
                float far = maxDistance;
                if (!Slab(ray.origin.x, ray.direction.x, b.min.x, b.max.x, ref near, ref far)
                    || !Slab(ray.origin.y, ray.direction.y, b.min.y, b.max.y, ref near, ref far)
                    || !Slab(ray.origin.z, ray.direction.z, b.min.z, b.max.z, ref near, ref far))
                {
                    continue;
                }

                if (near < best)
                {
                    best = near;
                    hitInfo = new RaycastHit { collider = col, distance = near, point = ray.origin + ray.direction * near };
                }
            }
            return hitInfo.collider != null;
        }

        private static bool Slab(float origin, float dir, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(dir) < 1e-6f)
            {
                return origin >= min && origin <= max;
            }
            float t1 = (min - origin) / dir;
            float t2 = (max - origin) / dir;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(Camera cam) => beginCameraRendering?.Invoke(default, cam);

        internal static void RaiseEnd(Camera cam) => endCameraRendering?.Invoke(default, cam);
    }
}
