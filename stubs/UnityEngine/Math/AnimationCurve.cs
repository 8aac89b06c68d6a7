// Stand-in for the engine's AnimationCurve, Keyframe and WrapMode (UnityEngine): real curve evaluation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // How a curve or animation behaves outside its key range.
    public enum WrapMode
    {
        /// <summary>
        /// Unity's WrapMode also has Default, Once and Clamp, while this stub defines only Loop,
        /// PingPong and ClampForever, so code that names the others does not compile against it.
        /// </summary>
        Loop = 2,
        PingPong = 4,
        ClampForever = 8,
    }

    // A single key of an AnimationCurve; tangents are slopes (value per unit of time).
    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Unity's Keyframe also carries inWeight, outWeight and weightedMode, and its curves can
        /// evaluate weighted tangents; this stub stores no weights, and its curve always uses plain
        /// Hermite interpolation.
        /// </summary>
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time
        {
            get { return m_Time; }
            set { m_Time = value; }
        }

        public float value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public float inTangent
        {
            get { return m_InTangent; }
            set { m_InTangent = value; }
        }

        public float outTangent
        {
            get { return m_OutTangent; }
            set { m_OutTangent = value; }
        }
    }

    // Curve of keys sorted by time, evaluated with cubic Hermite interpolation.
    [Serializable]
    public class AnimationCurve
    {
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            SetKeys(keys);
        }

        // Two keys with flat tangents: an S-shaped ease from (timeStart, valueStart) to
        // (timeEnd, valueEnd).
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, 0f),
                new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;

        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        // A copy of the keys; assign the array back to change the curve.
        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set { SetKeys(value); }
        }

        public int length { get { return m_Keys.Count; } }

        private void SetKeys(Keyframe[] keys)
        {
            m_Keys.Clear();
            if (keys != null)
            {
                m_Keys.AddRange(keys);
            }
            m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        // Adds a key with smooth automatic tangents (neighbours are re-smoothed too). Returns its
        // index, or -1 if a key already exists at that time.
        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0)
            {
                SmoothTangents(index);
                if (index > 0)
                {
                    SmoothTangents(index - 1);
                }
                if (index + 1 < m_Keys.Count)
                {
                    SmoothTangents(index + 1);
                }
            }
            return index;
        }

        // Adds the key as given. Returns its index, or -1 if a key already exists at that time.
        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < m_Keys.Count && m_Keys[index].time < key.time)
            {
                index++;
            }
            if (index < m_Keys.Count && m_Keys[index].time == key.time)
            {
                return -1;
            }
            m_Keys.Insert(index, key);
            return index;
        }

        // End keys point at their neighbour; inner keys take the mean of the adjacent slopes.
        private void SmoothTangents(int index)
        {
            int count = m_Keys.Count;
            Keyframe key = m_Keys[index];
            float slope;
            if (count < 2)
            {
                slope = 0f;
            }
            else if (index == 0)
            {
                slope = Slope(m_Keys[0], m_Keys[1]);
            }
            else if (index == count - 1)
            {
                slope = Slope(m_Keys[count - 2], m_Keys[count - 1]);
            }
            else
            {
                slope = 0.5f * (Slope(m_Keys[index - 1], key) + Slope(key, m_Keys[index + 1]));
            }
            key.inTangent = slope;
            key.outTangent = slope;
            m_Keys[index] = key;
        }

        private static float Slope(Keyframe a, Keyframe b)
        {
            float dt = b.time - a.time;
            return dt != 0f ? (b.value - a.value) / dt : 0f;
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1)
            {
                return m_Keys[0].value;
            }

            float start = m_Keys[0].time;
            float end = m_Keys[count - 1].time;
            float span = end - start;
            if (time < start)
            {
                time = Wrap(time, start, span, preWrapMode);
            }
            else if (time > end)
            {
                time = Wrap(time, start, span, postWrapMode);
            }

            if (time <= start)
            {
                return m_Keys[0].value;
            }
            if (time >= end)
            {
                return m_Keys[count - 1].value;
            }

            int i = 1;
            while (i < count - 1 && m_Keys[i].time < time)
            {
                i++;
            }
            return Hermite(m_Keys[i - 1], m_Keys[i], time);
        }

        private static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f)
            {
                return start;
            }
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(time - start, span);
                default:
                    return time;
            }
        }

        private static float Hermite(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (dt <= 0f)
            {
                return k1.value;
            }
            float m0 = k0.outTangent;
            float m1 = k1.inTangent;
            if (float.IsInfinity(m0) || float.IsInfinity(m1))
            {
                // Stepped (constant) segment.
                return k0.value;
            }
            float t = (time - k0.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * dt * m0 + h01 * k1.value + h11 * dt * m1;
        }
    }
}
