// Stand-in for the engine's Random (UnityEngine.Random): its own seeded generator.
using System;

namespace UnityEngine
{
    // Global pseudo-random generator (xorshift128), seeded from the clock at startup.
    public static class Random
    {
        private static uint s0;
        private static uint s1;
        private static uint s2;
        private static uint s3;

        static Random()
        {
            InitState(Environment.TickCount ^ (int)DateTime.Now.Ticks);
        }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
            if ((s0 | s1 | s2 | s3) == 0u)
            {
                s3 = 1u;
            }
        }

        private static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // Uniform in [0, 1], both ends inclusive.
        public static float value
        {
            get { return (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF; }
        }

        // Uniform in [min, max], both ends inclusive.
        public static float Range(float min, float max)
        {
            float t = value;
            return min * (1f - t) + max * t;
        }

        // Uniform in [min, max) for min < max, in (max, min] for min > max; min when equal.
        public static int Range(int min, int max)
        {
            if (min < max)
            {
                uint span = (uint)(max - min);
                return (int)((uint)min + NextUInt() % span);
            }
            if (min > max)
            {
                uint span = (uint)(min - max);
                return (int)((uint)min - NextUInt() % span);
            }
            return min;
        }

        // Uniform point inside (or on) the unit sphere.
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        // Uniform point on the surface of the unit sphere.
        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    float sqr = p.sqrMagnitude;
                    if (sqr <= 1f && sqr > 1e-6f)
                    {
                        return p / (float)Math.Sqrt(sqr);
                    }
                }
            }
        }

        // Uniform point inside (or on) the unit circle.
        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }
    }
}
