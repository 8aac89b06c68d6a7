// Stand-in for the Volumetric Lights package (VolumetricLight on a light, VolumetricLightRenderer on the
// camera): components that keep their settings and draw nothing.
using UnityEngine;

public class VolumetricLight : MonoBehaviour
{
    public float ScatteringCoef = 0.5f;
    public float ExtinctionCoef = 0.01f;
    public float SkyboxExtinctionCoef = 0.9f;
    public float MieG = 0.1f;
    public float NoiseScale = 0.015f;
    public float NoiseIntensity = 1f;
    public float NoiseIntensityOffset = 0.3f;
    public Vector2 NoiseVelocity = new Vector2(3f, 3f);
    public float MaxRayLength = 400f;
}

public class VolumetricLightRenderer : MonoBehaviour
{
    public bool dithering = true;
}
