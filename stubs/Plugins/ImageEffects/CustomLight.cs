// Stand-in for the deferred area-light sample's CustomLight (a sphere or tube light drawn by the camera's
// CustomLightSystem): keeps its settings; its colour is the light colour times the intensity.
using UnityEngine;

public class CustomLight : MonoBehaviour
{
    public enum Kind { Sphere, Tube }

    public Kind m_Kind;
    public Color m_Color = Color.white;
    public float m_Intensity = 1f;
    public float m_Range = 10f;
    public float m_Size = 0.5f;
    public float m_TubeLength = 1f;
    public float m_DotOffset;
    public bool m_Specular = true;

    public Color GetColor()
    {
        return m_Color * m_Intensity;
    }
}
