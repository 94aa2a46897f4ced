// Stand-in for the Unity engine: only what the plug-in and the start reach.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Rays against the sphere colliders on active objects and the ground plane y = 0 (the world layer).</summary>
    public static partial class Physics
    {
        public const int WorldLayer = 11;

        private static GameObject _ground;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count == results.Length)
                {
                    break;
                }
                results[count++] = hit;
            }
            return count;
        }

        /// <summary>Every hit along the ray, unordered. A ray that starts inside a collider does not hit it.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            float t = dir.y < 0f && origin.y >= 0f ? -origin.y / dir.y : -1f;
            if ((layerMask & (1 << WorldLayer)) != 0 && t >= 0f && t <= maxDistance)
            {
                hits.Add(new RaycastHit { point = origin + dir * t, normal = Vector3.up, distance = t, collider = Ground() });
            }
            foreach (SphereCollider sphere in EngineLoop.allObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<SphereCollider>()))
            {
                if ((layerMask & (1 << sphere.gameObject.layer)) == 0 || (sphere.isTrigger && query == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                Vector3 center = sphere.transform.localToWorldMatrix.MultiplyPoint3x4(sphere.center);
                Vector3 s = sphere.transform.lossyScale;
                float radius = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                Vector3 toCenter = center - origin;
                float along = Vector3.Dot(toCenter, dir);
                float disc = along * along - toCenter.sqrMagnitude + radius * radius;
                float distance = along - Mathf.Sqrt(Mathf.Max(disc, 0f));
                if (disc < 0f || distance < 0f || distance > maxDistance)
                {
                    continue;
                }
                Vector3 point = origin + dir * distance;
                hits.Add(new RaycastHit { point = point, normal = (point - center).normalized, distance = distance, collider = sphere });
            }
            return hits;
        }

        private static Collider Ground()
        {
            if (_ground == null)
            {
                // Unity has no built-in ground object; this stub makes this one on the first
                // ground hit and reuses it for every later ground hit.
                _ground = new GameObject("Ground") { layer = WorldLayer };
                _ground.AddComponent<Collider>();
                Object.DontDestroyOnLoad(_ground);
            }
            return _ground.GetComponent<Collider>();
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Unity gives the transform of the attached Rigidbody when the hit collider has one; this
        /// stub always gives the collider's own transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public partial class Rigidbody : Component
    {
    }

    /// <summary>
    /// Unity's enum also has UseGlobal = 0, which follows Physics.queriesHitTriggers; this stub
    /// lacks it, and any value but Ignore hits triggers here.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        Ignore = 1,
        Collide = 2,
    }
}
