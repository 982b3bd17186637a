// Stand-in for the Unity engine: physics queries against the bounds of the scene's enabled
// colliders. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }

        public float distance { get; internal set; }
    }

    public struct LayerMask
    {
        private static readonly string[] s_layerNames = { "Default", "piece", "terrain", "static_solid" };

        public int value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layerNames, layerName);

        public static int GetMask(params string[] layerNames)
        {
            return layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(hit => hit.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>
        /// As in Unity, a collider that holds the ray's origin is not hit.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                float near = float.NegativeInfinity;
                float far = maxDistance;
                float[] o = { origin.x, origin.y, origin.z };
                float[] d = { direction.x, direction.y, direction.z };
                float[] min = { collider.bounds.min.x, collider.bounds.min.y, collider.bounds.min.z };
                float[] max = { collider.bounds.max.x, collider.bounds.max.y, collider.bounds.max.z };
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-6f)
                    {
                        far = o[i] < min[i] || o[i] > max[i] ? float.NegativeInfinity : far;
                        continue;
                    }
                    // The direction is not normalized, so distance and maxDistance count in
                    // multiples of its length. With a direction of length 2, a box 4 m away
                    // reports distance 2, where Unity, which normalizes the direction, reports 4.
                    float t1 = (min[i] - o[i]) / d[i];
                    float t2 = (max[i] - o[i]) / d[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near >= 0f && near <= far)
                {
                    hits.Add(new RaycastHit { collider = collider, distance = near });
                }
            }
            return hits.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask)
        {
            return Colliders(layerMask, QueryTriggerInteraction.UseGlobal).Any(collider =>
            {
                Vector3 min = collider.bounds.min;
                Vector3 max = collider.bounds.max;
                Vector3 closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                return (closest - position).sqrMagnitude <= radius * radius;
            });
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(collider => collider.enabled
                && (layerMask & 1 << collider.gameObject.layer) != 0
                && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore));
        }
    }
}
