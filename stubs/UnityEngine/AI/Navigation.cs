// Stand-in for the engine's navigation (UnityEngine.AI): positions are sampled on the tops of the scene's
// static solid colliders (enabled, not triggers, no rigidbody), paths are straight lines, and a
// NavMeshAgent moves straight to its destination at its speed once a frame. An activated
// OffMeshLink (both ways, the engine's default) whose one end lies by that line, within the agent's
// radius and height, and whose other end is closer to the destination is taken: the agent stops at it,
// is on the link (crossing it at its speed, as auto-traverse does, until CompleteOffMeshLink puts it
// at the far end or disabling the agent drops it), then goes on.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete, PathPartial, PathInvalid
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public Vector3[] corners { get { return (Vector3[])m_Corners.Clone(); } }
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        internal void SetStraight(params Vector3[] corners)
        {
            m_Corners = corners;
            status = NavMeshPathStatus.PathComplete;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // the nearest point within maxDistance on the top of a walkable collider
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { distance = float.PositiveInfinity };
            foreach (Object o in Runtime.FindObjects(typeof(Collider), false))
            {
                Collider c = (Collider)o;
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != null)
                    continue;
                Bounds b = c.bounds;
                Vector3 top = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(sourcePosition, top);
                if (d <= maxDistance && d < hit.distance)
                    hit = new NavMeshHit { position = top, normal = Vector3.up, distance = d, hit = true };
            }
            return hit.hit;
        }

        /// <summary>
        /// Always succeeds with a straight two-corner path that ignores areaMask and obstacles; the
        /// engine's call returns false when no path exists and bends its corners around the mesh.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        // nothing blocks: the ray reaches its target
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            // Always returns false; the engine's call returns true, with the hit at the edge, when
            // the line leaves the NavMesh.
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }
    }

    public class OffMeshLink : Behaviour
    {
        public Transform startTransform;
        public Transform endTransform;
        public bool activated = true;

        /// <summary>
        /// Empty here, since NavMeshAgent reads the link's transforms at each use; the engine's
        /// method refreshes the link's endpoints after its transforms move.
        /// </summary>
        public void UpdatePositions()
        {
        }
    }

    public struct OffMeshLinkData
    {
        internal OffMeshLink m_Link;
        internal Vector3 m_End;

        public OffMeshLink offMeshLink { get { return m_Link; } }
        public Vector3 endPos { get { return m_End; } }
    }

    public class NavMeshAgent : Behaviour
    {
        static readonly Action s_tick = Tick;

        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float stoppingDistance;
        public bool updatePosition = true;
        public bool updateRotation = true;
        public Vector3 velocity;
        Vector3 m_Position;
        Vector3 m_Destination;
        Vector3 m_Desired;
        bool m_Placed;
        bool m_HasPath;
        bool m_Stopped;
        OffMeshLink m_Link;
        Vector3 m_LinkEnd;
        const float k_Radius = 0.5f, k_Height = 2f; // the engine's default agent size (the game sets none)

        public NavMeshAgent()
        {
            if (!Runtime.frameHooks.Contains(s_tick))
                Runtime.frameHooks.Add(s_tick);
        }

        void OnEnable()
        {
            m_Position = transform.position;
            m_Placed = true;
        }

        void OnDisable()
        {
            m_Link = null;
        }

        Vector3 Simulated
        {
            get
            {
                if (!m_Placed)
                    OnEnable();
                return m_Position;
            }
        }

        public Vector3 nextPosition
        {
            get { return Simulated; }
            set
            {
                m_Position = value;
                m_Placed = true;
                if (updatePosition)
                    transform.position = value;
            }
        }

        public Vector3 destination
        {
            get { return m_HasPath ? m_Destination : Simulated; }
            set { SetDestination(value); }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            m_Destination = target;
            m_HasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.SetStraight(Simulated, targetPosition);
            return true;
        }

        public NavMeshPath path
        {
            get
            {
                NavMeshPath p = new NavMeshPath();
                if (m_HasPath)
                    p.SetStraight(Corners());
                return p;
            }
        }

        public bool hasPath { get { return m_HasPath; } }
        /// <summary>
        /// Always false, since paths are made at once here; in the engine it is true while a
        /// requested path is still being computed.
        /// </summary>
        public bool pathPending { get { return false; } }
        public bool isOnOffMeshLink { get { return m_Link != null; } }
        public OffMeshLinkData currentOffMeshLinkData { get { return m_Link != null ? new OffMeshLinkData { m_Link = m_Link, m_End = m_LinkEnd } : new OffMeshLinkData(); } }
        public NavMeshPathStatus pathStatus { get { return m_HasPath ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid; } }
        public Vector3 desiredVelocity { get { return m_Desired; } }
        public Vector3 steeringTarget { get { return m_HasPath ? Corners()[1] : Simulated; } }

        public void Stop()
        {
            m_Stopped = true;
        }

        public void Resume()
        {
            m_Stopped = false;
        }

        public void ResetPath()
        {
            m_HasPath = false;
            m_Link = null;
            m_Desired = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            // Warp always succeeds here; the engine's Warp returns false when the position is not
            // near the NavMesh.
            m_Position = newPosition;
            m_Placed = true;
            transform.position = newPosition;
            ResetPath();
            velocity = Vector3.zero;
            return true;
        }

        // the agent leaves its link at the far end
        public void CompleteOffMeshLink()
        {
            if (m_Link == null)
                return;
            m_Link = null;
            nextPosition = m_LinkEnd;
        }

        // the nearest link entry on the line to the destination whose other end is closer to it
        bool NextLink(Vector3 from, out OffMeshLink link, out Vector3 entry, out Vector3 exit)
        {
            link = null;
            entry = exit = Vector3.zero;
            Vector3 line = m_Destination - from, flat = new Vector3(line.x, 0f, line.z);
            float len2 = flat.sqrMagnitude, best = float.MaxValue;
            foreach (Object o in Runtime.FindObjects(typeof(OffMeshLink), false))
            {
                OffMeshLink l = (OffMeshLink)o;
                if (!l.enabled || !l.activated || l.startTransform == null || l.endTransform == null)
                    continue;
                for (int back = 0; back < 2; back++)
                {
                    Vector3 a = (back == 0 ? l.startTransform : l.endTransform).position;
                    Vector3 b = (back == 0 ? l.endTransform : l.startTransform).position;
                    float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(a - from, flat) / len2) : 0f;
                    Vector3 off = a - (from + line * t);
                    if (t < best && new Vector2(off.x, off.z).magnitude <= k_Radius && Math.Abs(off.y) <= k_Height
                        && Vector3.Distance(b, m_Destination) < Vector3.Distance(a, m_Destination))
                    {
                        best = t;
                        link = l;
                        entry = a;
                        exit = b;
                    }
                }
            }
            return link != null;
        }

        Vector3[] Corners()
        {
            Vector3 from = Simulated;
            OffMeshLink l;
            Vector3 a, b;
            if (m_Link != null)
                return new[] { from, m_LinkEnd, m_Destination };
            return NextLink(from, out l, out a, out b) ? new[] { from, a, b, m_Destination } : new[] { from, m_Destination };
        }

        // one frame: a straight step towards the destination, stopping at stoppingDistance, or to the
        // next link's entry (then on it) or along the link to its end (then off it)
        void Step(float dt)
        {
            // The agent moves at full speed from its first frame, with none of the acceleration or
            // braking of the engine's agent.
            Vector3 from = Simulated, target = m_Link != null ? m_LinkEnd : m_Destination, entry, exit = Vector3.zero;
            OffMeshLink next = null;
            if (m_HasPath && m_Link == null && NextLink(from, out next, out entry, out exit))
                target = entry;
            Vector3 to = target - from;
            float dist = to.magnitude, move = 0f;
            float stop = m_Link != null || next != null ? 1e-4f : Math.Max(stoppingDistance, 1e-4f);
            if (!m_HasPath || m_Stopped || dist <= stop || dt <= 0f)
            {
                m_Desired = Vector3.zero;
                if (dt > 0f)
                    velocity = Vector3.zero;
            }
            else
            {
                Vector3 dir = to / dist;
                m_Desired = dir * speed;
                move = Math.Min(speed * dt, dist);
                m_Position = from + dir * move;
                velocity = dir * (move / dt);
                if (updatePosition)
                    transform.position = m_Position;
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (updateRotation && flat.sqrMagnitude > 1e-6f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
            if (dist - move > 1e-4f)
                return;
            if (m_Link != null)
                m_Link = null;
            else if (next != null)
            {
                m_Link = next;
                m_LinkEnd = exit;
            }
        }

        static void Tick()
        {
            foreach (Object o in Runtime.FindObjects(typeof(NavMeshAgent), false))
            {
                NavMeshAgent a = (NavMeshAgent)o;
                if (a.isActiveAndEnabled)
                    a.Step(Time.deltaTime);
            }
        }
    }
}
