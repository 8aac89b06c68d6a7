// Stand-in for the engine's 3D physics components: colliders (world bounds from their shape) and
// Rigidbody (keeps what is set; the fixed step moves a non-kinematic one by its velocity, nothing else is
// simulated). Contact messages are the host's to send.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64
    }

    public enum RigidbodyInterpolation
    {
        Interpolate = 1
    }

    public class PhysicMaterial : Object
    {
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        // the shape's box in the object's local space
        internal virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.zero); } }

        // axis-aligned box around the shape in world space
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds;
                Vector3 c = lb.center, e = lb.extents;
                Bounds b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            // The ray is tested against the collider's world box, not its shape, so a sphere or
            // capsule is hit at its box corners and the normal is always an axis direction, unlike
            // Unity, which hits the real shape.
            return Hit(new Ray(ray.origin, ray.direction.normalized), maxDistance, out hitInfo);
        }

        // Ray against the world bounds (slab test); an origin inside is no hit.
        internal bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Bounds b = bounds;
            Vector3 o = ray.origin, d = ray.direction, lo = b.min, hi = b.max;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-9f)
                {
                    if (o[a] < lo[a] || o[a] > hi[a])
                        return false;
                    continue;
                }
                float t1 = (lo[a] - o[a]) / d[a], t2 = (hi[a] - o[a]) / d[a];
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1; t1 = t2; t2 = tmp;
                    s = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = a;
                    sign = s;
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            if (axis < 0 || tMin < 0f || tMin > maxDistance)
                return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            hit.m_Point = o + d * tMin;
            hit.m_Normal = n;
            hit.m_Distance = tMin;
            hit.m_Collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Bounds LocalBounds { get { return new Bounds(center, Vector3.one * (radius * 2f)); } }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        internal override Bounds LocalBounds { get { return sharedMesh != null ? sharedMesh.bounds : base.LocalBounds; } }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void MovePosition(Vector3 position)
        {
            // The transform moves at once, while Unity moves the body to the position during the
            // next physics step.
            transform.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        Vector3 Change(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return f * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Velocity changes at once, while Unity applies the force during the next physics
            // step.
            if (!isKinematic)
                velocity += Change(force, mode);
        }

        // the torque about the object's position turns with a unit inertia
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
                return;
            velocity += Change(force, mode);
            // Rotation constraints are not applied, so frozen axes still gain angular velocity,
            // unlike Unity.
            angularVelocity += Change(Vector3.Cross(position - transform.position, force), mode);
        }

        // at rest: below the engine's default sleep energy
        public bool IsSleeping()
        {
            return velocity.sqrMagnitude + angularVelocity.sqrMagnitude < 0.005f;
        }
    }
}
