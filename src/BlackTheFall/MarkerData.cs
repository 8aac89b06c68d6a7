/*
 * Holds an acquired flag and an angle that starts at float.MaxValue.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class MarkerData
    {
        public bool acquired;
        public float angle = float.MaxValue;

        public MarkerData(){}
    }
}
