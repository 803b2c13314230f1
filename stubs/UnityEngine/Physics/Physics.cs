// Stand-in for UnityEngine (Unity engine): rigidbodies and colliders keep their state; Physics.Raycast tests box and sphere colliders for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }


    public class PhysicMaterial : Object
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public float maxAngularVelocity = 7f;
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;

        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Unity moves the body on the next physics step, with interpolation for kinematic bodies;
        /// this stub writes the transform at once.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;

        private static Vector3 Delta(Vector3 v, ForceMode mode, float mass)
        {
            switch (mode)
            {
                case ForceMode.Force: return v * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return v * Time.fixedDeltaTime;
                case ForceMode.Impulse: return v / mass;
                default: return v;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
            {
                // Unity gathers forces and applies them at the next physics step; this stub
                // changes velocity immediately. For example, Force mode with mass 2 and
                // fixedDeltaTime 0.02 adds force × 0.01.
                velocity += Delta(force, mode, mass);
            }
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            float dist = Vector3.Distance(position, explosionPosition);
            if (explosionRadius > 0f && dist > explosionRadius)
            {
                return;
            }
            Vector3 dir = (position - (explosionPosition - Vector3.up * upwardsModifier)).normalized;
            AddForce(dir * (explosionForce * (explosionRadius > 0f ? 1f - dist / explosionRadius : 1f)), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
            {
                // The change is divided by mass, not by the inertia tensor as in Unity, so the
                // body's shape does not affect how fast it spins up.
                angularVelocity = Vector3.ClampMagnitude(angularVelocity + Delta(torque, mode, mass), maxAngularVelocity);
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial material = new PhysicMaterial();
        /// <summary>
        /// Both properties share one field here; in Unity, reading material gives a per-collider
        /// copy of sharedMaterial.
        /// </summary>
        public PhysicMaterial sharedMaterial { get => material; set => material = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal virtual bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(c, size)));
                }
                return b;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center;
            Vector3 h = size * 0.5f;
            p = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return transform.TransformPoint(p + center);
        }

        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - center - o;
            Vector3 h = size * 0.5f;
            float tMin = 0f;
            float tMax = float.MaxValue;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i];
                float t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            Vector3 n = Vector3.zero;
            if (axis >= 0)
            {
                n[axis] = d[axis] > 0f ? -1f : 1f;
            }
            distance = tMin;
            normal = transform.TransformDirection(n).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }

        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float disc = b * b - (oc.sqrMagnitude - r * r);
            if (disc < 0f)
            {
                return false;
            }
            float s = (float)Math.Sqrt(disc);
            float t = -b - s;
            if (t < 0f)
            {
                t = -b + s;
                if (t < 0f)
                {
                    return false;
                }
                t = 0f;
            }
            distance = t;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    /// <summary>
    /// With no Cast or bounds of its own, this collider never stops a raycast and has zero-size
    /// bounds, unlike Unity's capsule.
    /// </summary>
    public class CapsuleCollider : Collider
    {
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider)
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
            this.otherCollider = otherCollider;
            // Separation is always 0 here; Unity reports the real distance between the shapes.
            separation = 0f;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
        public float separation { get; }
    }

    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            _contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Rigidbody rigidbody => collider.attachedRigidbody;
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public ContactPoint[] contacts => (ContactPoint[])_contacts.Clone();
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider == null ? null : collider.transform;
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public struct Ray
    {
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
        public override string ToString() => $"Origin: {origin}, Dir: {direction}";
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static bool queriesHitTriggers = true;
        private static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();

        static Physics()
        {
            EngineHost.OnReset += _ignored.Clear;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                _ignored.Add((collider1, collider2));
                _ignored.Add((collider2, collider1));
            }
            else
            {
                _ignored.Remove((collider1, collider2));
                _ignored.Remove((collider2, collider1));
            }
        }

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Ray ray = new Ray(origin, direction);
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                // A ray that starts inside a box or sphere hits it at distance 0 here, while
                // Unity's raycasts do not detect colliders that contain the origin.
                if (c.Cast(ray, out float d, out Vector3 n) && d <= best)
                {
                    best = d;
                    found = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = c };
                }
            }
            return found;
        }
    }
}
