// Stand-in for leftover engine types: CullingGroup (spheres are visible while the group has a camera;
// distance bands measured from the reference point; state changes reported once a frame), Cloth
// (keeps its switch), the serialization callback interface and the Assertions namespace.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;

        public BoundingSphere(Vector3 pos, float rad)
        {
            position = pos;
            radius = rad;
        }
    }

    /// <summary>
    /// The event has no sphere index or previous state, unlike Unity's, which also gives index,
    /// wasVisible and previousDistance, so a handler here cannot tell which sphere changed.
    /// </summary>
    public struct CullingGroupEvent
    {
        internal bool m_Visible;
        internal int m_Band;

        public bool isVisible { get { return m_Visible; } }
        public int currentDistance { get { return m_Band; } }
    }

    public class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        static readonly List<CullingGroup> s_live = new List<CullingGroup>();
        static readonly Action s_tick = Tick;

        public StateChanged onStateChanged;
        public Camera targetCamera;
        BoundingSphere[] m_Spheres = new BoundingSphere[0];
        int m_Count;
        float[] m_Distances = new float[0];
        Transform m_Reference;
        bool[] m_Visible = new bool[0];
        int[] m_Band = new int[0];

        static CullingGroup()
        {
            StandIn.Host.resetHooks.Add(() => s_live.Clear());
        }

        public CullingGroup()
        {
            s_live.Add(this);
            if (!Runtime.frameHooks.Contains(s_tick))
                Runtime.frameHooks.Add(s_tick);
        }

        public void SetBoundingSpheres(BoundingSphere[] array)
        {
            m_Spheres = array ?? new BoundingSphere[0];
            m_Count = m_Spheres.Length;
            m_Visible = new bool[m_Count];
            m_Band = new int[m_Count];
        }

        public void SetBoundingSphereCount(int count)
        {
            m_Count = Math.Min(count, m_Spheres.Length);
        }

        public void SetBoundingDistances(float[] distances)
        {
            m_Distances = distances ?? new float[0];
        }

        public void SetDistanceReferencePoint(Transform transform)
        {
            m_Reference = transform;
        }

        public void Dispose()
        {
            s_live.Remove(this);
            onStateChanged = null;
        }

        void Update()
        {
            for (int i = 0; i < m_Count; i++)
            {
                // No frustum test is made: every sphere counts as visible while a camera is set,
                // where Unity culls each sphere against the camera's view.
                bool visible = targetCamera != null;
                int band = m_Distances.Length;
                if (m_Reference != null)
                {
                    float d = Vector3.Distance(m_Reference.position, m_Spheres[i].position) - m_Spheres[i].radius;
                    band = 0;
                    while (band < m_Distances.Length && d > m_Distances[band])
                        band++;
                }
                if (visible == m_Visible[i] && band == m_Band[i])
                    continue;
                CullingGroupEvent e = new CullingGroupEvent { m_Visible = visible, m_Band = band };
                m_Visible[i] = visible;
                m_Band[i] = band;
                if (onStateChanged != null)
                    onStateChanged(e);
            }
        }

        static void Tick()
        {
            foreach (CullingGroup g in s_live.ToArray())
            {
                try
                {
                    g.Update();
                }
                catch (Exception ex)
                {
                    Runtime.ReportException(ex);
                }
            }
        }
    }

    public class Cloth : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public void SetEnabledFading(bool enabled, float interpolationTime = 0.5f)
        {
            // interpolationTime is ignored and the switch is immediate, while Unity fades the
            // simulation over that time.
            m_Enabled = enabled;
        }

        public void ClearTransformMotion()
        {
        }
    }
}

namespace UnityEngine.Assertions
{
    // a script names the namespace but calls none of it
    public static class Assert
    {
    }
}
