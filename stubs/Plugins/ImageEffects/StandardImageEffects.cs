// Stand-in for the engine's standard image effects used by the camera (GlobalFog, DepthOfFieldScatter,
// ContrastEnhance): components that keep their settings and draw nothing.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class GlobalFog : MonoBehaviour
    {
        public float height = 1f;
        public float heightDensity = 2f;
    }
}

public class DepthOfFieldScatter : MonoBehaviour
{
    public Transform focalTransform;
}

public class ContrastEnhance : MonoBehaviour
{
}
