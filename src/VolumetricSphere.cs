/*
 * Draws a sphere-shaped volumetric light through a camera's VolumetricSphereRenderer. While
 * enabled, each instance listens to the static RenderEvent. When a renderer raises it, the
 * instance loads its colour, falloff values and depth keywords into its own material. It then
 * queues a draw of a sphere mesh scaled to its radius on that renderer's command buffer. Start
 * creates both the material and the shared mesh.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Rendering/Volumetric Sphere")]
public class VolumetricSphere : MonoBehaviour
{
    private Material _material;
    /// <summary>
    /// Static, so every sphere shares one mesh, taken from Unity's built-in sphere the first time
    /// any instance starts.
    /// </summary>
    private static Mesh _mesh;

    /// <summary>
    /// Light intensity.
    /// </summary>
    public float intensity = 0.8f;
    /// <summary>
    /// Radius of sphere light.
    /// </summary>
    public float radius = 2.0f;
    /// <summary>
    /// Gradient of the light falloff.
    /// </summary>
    public int gradient = 3;
    /// <summary>
    /// Color of light emitted.
    /// </summary>
    public Color color = Color.white;
    /// <summary>
    /// Depth test.
    /// </summary>
    public bool depthTest = true;
    /// <summary>
    /// Depth occlusion.
    /// </summary>
    public bool depthOcclusion = true;

    private void Start()
    {
        var shader = Shader.Find("Hidden/VolumetricSphereShader");
        if (shader == null)
            throw new System.Exception("Shader not found!");
        
        _material = new Material(shader);

        // create mesh.
        // 球体生成
        if (_mesh == null)
        {
            // A temporary primitive exists only to lend its shared mesh; DestroyImmediate removes
            // the object again, also in edit mode, while _mesh keeps the mesh reference.
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _mesh = go.GetComponent<MeshFilter>().sharedMesh;
            DestroyImmediate(go);
        }
    }

    private void OnEnable()
    {
        VolumetricSphereRenderer.RenderEvent += OnRenderEvent;
    }

    private void OnDisable()
    {
        VolumetricSphereRenderer.RenderEvent -= OnRenderEvent;
    }

    private void OnRenderEvent(VolumetricSphereRenderer renderer, Matrix4x4 viewProj)
    {
        // apply trs.
        // 変換用
        var size = radius * 2.0f;
        var trs = Matrix4x4.TRS(transform.position, transform.rotation,
            new Vector3(size, size, size));

        // viewProj arrives without any object transform, so multiplying by trs here gives the full
        // object-to-clip matrix.
        _material.SetMatrix("_WorldViewProj", viewProj * trs);
        _material.SetColor("_Color", color);
        _material.SetVector("_ObjectPos", transform.position);
        _material.SetVector("_CameraForward", Camera.current.transform.forward);
        // Packs gradient, intensity and radius into x, y and z; w stays zero.
        _material.SetVector("_Properties1", new Vector4(gradient, intensity, radius, 0));

        if (depthTest)
            _material.EnableKeyword("DEPTH_TEST");
        else
            _material.DisableKeyword("DEPTH_TEST");

        if (depthOcclusion)
            _material.EnableKeyword("DEPTH_OCCLUSION");
        else
            _material.DisableKeyword("DEPTH_OCCLUSION");

        // Only queues the draw; it runs when the camera executes the buffer before image effects.
        if (_mesh != null)
            renderer.RendererBuffer.DrawMesh(_mesh, trs, _material);
    }

    private void OnDrawGizmos()
    {
        Gizmos.DrawIcon(transform.position, "volumeIcon.png");
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
