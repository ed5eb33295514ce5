// Stand-in for Unity's UnityEngine.Physics, Collider, BoxCollider, CapsuleCollider, Rigidbody, RaycastHit,
// QueryTriggerInteraction and LayerMask (engine core), written for this project. Casts test the enabled
// colliders' world bounds; the only simulation is a falling Rigidbody.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public abstract class Collider : Component
    {
        [SerializeField] bool _enabled = true;
        [SerializeField] bool _isTrigger;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        internal override bool IsEnabled => _enabled;

        public bool isTrigger
        {
            get => _isTrigger;
            set => _isTrigger = value;
        }

        // The world box around the collider's local box.
        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 center, out Vector3 size);
                Vector3 half = size * 0.5f;
                var b = new Bounds(transform.TransformPoint(center - half), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z);
                    b.Encapsulate(transform.TransformPoint(center + corner));
                }
                return b;
            }
        }

        internal abstract void LocalBox(out Vector3 center, out Vector3 size);
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 _center;
        [SerializeField] Vector3 _size = Vector3.one;

        public Vector3 center
        {
            get => _center;
            set => _center = value;
        }

        public Vector3 size
        {
            get => _size;
            set => _size = value;
        }

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = _center;
            size = _size;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 _center;
        [SerializeField] float _radius = 0.5f;
        [SerializeField] float _height = 2f;
        [SerializeField] int _direction = 1;

        public Vector3 center
        {
            get => _center;
            set => _center = value;
        }

        public float radius
        {
            get => _radius;
            set => _radius = value;
        }

        public float height
        {
            get => _height;
            set => _height = value;
        }

        // 0 along X, 1 along Y, 2 along Z.
        public int direction
        {
            get => _direction;
            set => _direction = value;
        }

        /// <summary>
        /// The capsule is reduced to its bounding box. A cast that passes near a corner of the box
        /// therefore hits here, where Unity's rounded capsule would be missed. For example, radius
        /// 0.5 and height 2 along Y give a 1 x 2 x 1 box.
        /// </summary>
        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            float d = _radius * 2f, length = MathF.Max(_height, d);
            center = _center;
            size = new Vector3(_direction == 0 ? length : d, _direction == 1 ? length : d, _direction == 2 ? length : d);
        }
    }

    public class Rigidbody : Component
    {
        [SerializeField] bool _useGravity = true;
        float _fallSpeed;

        public bool useGravity
        {
            get => _useGravity;
            set => _useGravity = value;
        }

        // The engine's physics step: with gravity, the body's enabled collider falls until it rests on the
        // collider below it (no bouncing, turning or sliding).
        internal void Step(float deltaTime)
        {
            var collider = GetComponent<Collider>();
            if (!_useGravity || collider == null || !collider.enabled)
            {
                _fallSpeed = 0f;
                return;
            }
            _fallSpeed += 9.81f * deltaTime;
            float drop = _fallSpeed * deltaTime;
            Bounds b = collider.bounds;
            // This ray uses the default trigger setting, so the body also comes to rest on trigger
            // colliders. Unity lets a Rigidbody pass through triggers.
            if (Physics.Raycast(b.center, Vector3.down, out RaycastHit hit, b.extents.y + drop) && hit.distance - b.extents.y <= drop)
            {
                drop = MathF.Max(0f, hit.distance - b.extents.y);
                _fallSpeed = 0f;
            }
            transform.position += Vector3.down * drop;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        /// <summary>
        /// Unity documents no order for RaycastAll results. This stub returns them sorted nearest
        /// first, so code that relies on the order behaves differently in Unity.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(new Ray(origin, direction), radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Hits sorted by distance. The bounds are grown by the sphere's radius; colliders the cast starts in are
        // not hit, as in Unity.
        static List<RaycastHit> Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider collider in EngineHost.Live<Collider>())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0 || collider.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                // A collider that is rotated is tested by its world axis-aligned box, which can be
                // larger than the collider. The hit's normal is that box's face normal, not the
                // surface normal Unity would report for the real shape.
                Bounds b = collider.bounds;
                b.extents += new Vector3(radius, radius, radius);
                if (b.Contains(ray.origin) || !b.IntersectRay(ray, out float distance) || distance > maxDistance)
                {
                    continue;
                }
                Vector3 center = ray.GetPoint(distance);
                Vector3 normal = FaceNormal(b, center);
                hits.Add(new RaycastHit { point = center - normal * radius, normal = normal, distance = distance, collider = collider });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // The outward normal of the box face the point lies on.
        static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 d = p - b.center, e = b.extents;
            float x = MathF.Abs(d.x) / MathF.Max(e.x, 1e-6f), y = MathF.Abs(d.y) / MathF.Max(e.y, 1e-6f), z = MathF.Abs(d.z) / MathF.Max(e.z, 1e-6f);
            if (x >= y && x >= z)
            {
                return new Vector3(MathF.Sign(d.x), 0f, 0f);
            }
            return y >= z ? new Vector3(0f, MathF.Sign(d.y), 0f) : new Vector3(0f, 0f, MathF.Sign(d.z));
        }
    }

    public struct LayerMask
    {
        static readonly string[] _builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>
        /// Only the built-in layer names are known. A user layer named in Unity's project settings
        /// gives -1 here, where Unity gives its index.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(_builtIn, layerName) is int i && i >= 0 && layerName != "" ? i : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
