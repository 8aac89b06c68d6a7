// Stand-in for the atmospheric scattering package (AtmosphericScattering settings, AtmosphericScatteringSun
// on the sun light, AtmosphericScatteringDeferred on the camera): components that keep their settings.
using UnityEngine;

public class AtmosphericScattering : MonoBehaviour
{
    public float worldRayleighColorIntensity = 1f;
    public float worldRayleighDensity = 10f;
    public float worldRayleighExtinctionFactor = 1.1f;
    public float worldMieColorIntensity = 1f;
    public float worldNearScatterPush;
    public Color heightRayleighColor = Color.white;
    public float heightRayleighIntensity = 1f;
    public float heightRayleighDensity = 10f;
    public float heightExtinctionFactor = 1.1f;
    public float heightNearScatterPush;
    public float skyDomeExposure = 1f;
}

// The enabled sun of the scene, published in instance.
public class AtmosphericScatteringSun : MonoBehaviour
{
    public static AtmosphericScatteringSun instance;

    public Light light;

    void OnEnable()
    {
        if (instance != null && instance != this)
        {
            Debug.LogError("Only one AtmosphericScatteringSun may be active: " + name + " is ignored.");
            return;
        }
        if (light == null)
            light = GetComponent<Light>();
        instance = this;
    }

    void OnDisable()
    {
        if (instance == this)
            instance = null;
    }
}

public class AtmosphericScatteringDeferred : MonoBehaviour
{
    public GameObject bigSphere;
    public GameObject scatteringScript;
}
