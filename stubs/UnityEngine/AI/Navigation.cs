// Stand-in for the engine's navigation (UnityEngine.AI): all space is walkable, paths are straight
// lines, and a NavMeshAgent moves straight to its destination at its speed once a frame.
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

        internal void SetStraight(Vector3 from, Vector3 to)
        {
            m_Corners = new[] { from, to };
            status = NavMeshPathStatus.PathComplete;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        // nothing blocks: the ray reaches its target
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }
    }

    public class OffMeshLink : Behaviour
    {
        public Transform startTransform;
        public Transform endTransform;
        public bool activated = true;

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
                    p.SetStraight(Simulated, m_Destination);
                return p;
            }
        }

        public bool hasPath { get { return m_HasPath; } }
        public bool pathPending { get { return false; } }
        public bool isOnOffMeshLink { get { return false; } }
        public OffMeshLinkData currentOffMeshLinkData { get { return new OffMeshLinkData(); } }
        public NavMeshPathStatus pathStatus { get { return m_HasPath ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid; } }
        public Vector3 desiredVelocity { get { return m_Desired; } }
        public Vector3 steeringTarget { get { return m_HasPath ? m_Destination : Simulated; } }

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
            m_Desired = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            m_Position = newPosition;
            m_Placed = true;
            transform.position = newPosition;
            ResetPath();
            velocity = Vector3.zero;
            return true;
        }

        public void CompleteOffMeshLink()
        {
        }

        // one frame: a straight step towards the destination, stopping at stoppingDistance
        void Step(float dt)
        {
            Vector3 from = Simulated;
            Vector3 to = m_Destination - from;
            float dist = to.magnitude;
            if (!m_HasPath || m_Stopped || dist <= Math.Max(stoppingDistance, 1e-4f) || dt <= 0f)
            {
                m_Desired = Vector3.zero;
                if (dt > 0f)
                    velocity = Vector3.zero;
                return;
            }
            Vector3 dir = to / dist;
            m_Desired = dir * speed;
            float move = Math.Min(speed * dt, dist);
            m_Position = from + dir * move;
            velocity = dir * (move / dt);
            if (updatePosition)
                transform.position = m_Position;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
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
