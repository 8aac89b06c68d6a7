// Stand-in for the temporal anti-aliasing package (TemporalReprojection, FrustumJitter, VelocityBuffer on
// the camera): components that keep their settings and draw nothing.
using UnityEngine;

public class TemporalReprojection : MonoBehaviour
{
    public bool useOptimizations = true;
}

public class FrustumJitter : MonoBehaviour
{
    public float patternScale = 1f;
}

public class VelocityBuffer : MonoBehaviour
{
}
