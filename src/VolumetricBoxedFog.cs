/*
 * Draws one box-shaped volume of animated fog into the fog texture of every active
 * VolumetricFogRenderer. Each enabled instance subscribes to the renderer's static RenderEvent.
 * When a camera raises it, the instance copies its inspector settings into its own material and
 * queues a draw of its mesh on that camera's command buffer. Start must have built the material
 * and cached the mesh before the first event arrives.
 */
using System;
using UnityEngine;

public class VolumetricBoxedFog : MonoBehaviour
{
    [RangeAttribute(1, 50)]
    public int samples = 10;
    [RangeAttribute(0.0f, 0.5f)]
    public float offset = 0.0f;

    public bool globalFog = true;
    [RangeAttribute(0.1f, 10)]
    [SpaceAttribute(10)]
    public float fuzziness = 5f;
    [RangeAttribute(0, 1)]
    public float waveHeight = 0.5f;
    [RangeAttribute(0, 2)]
    public float waveLength = 2f;
    [RangeAttribute(1, 4)]
    public int layers = 1;
    [RangeAttribute(0, 1)]
    public float layerPersistence = 0.5f;
    [RangeAttribute(0, 0.5f)]
    public float animSpeed = 1f;

    [SpaceAttribute(10)]
    public Color topColor = Color.white;
    public Color bottomColor = Color.black;

    /// <summary>
    /// Must be assigned, or Start throws and the material is never created.
    /// </summary>
    [HideInInspector]
    public Shader _shader;
    Material _material;
    Mesh _mesh;
    Transform _transform;
    
	/// <summary>
	/// Each instance gets its own material, so one box's settings never leak into another's.
	/// </summary>
	void Start ()
    {
        // Check for null shaders and throw an exception
        if (_shader == null)
        {
            throw new System.Exception("Shader not found!");
        }

        _material = new Material(_shader);
        _mesh = GetComponent<MeshFilter>().sharedMesh;
        _transform = transform;
    }

    void OnEnable()
    {
        // The event is static, so this box is drawn for every VolumetricFogRenderer camera, not
        // just one.
        VolumetricFogRenderer.RenderEvent += OnRenderEvent;
    }

    void OnDisable()
    {
        // Unsubscribing keeps disabled or destroyed boxes out of later frames and out of the
        // static event's list.
        VolumetricFogRenderer.RenderEvent -= OnRenderEvent;
    }

    /// <summary>
    /// Runs inside the renderer's OnPreRender, after its buffer has been cleared and pointed at the
    /// fog texture. Camera.current is therefore the camera about to render.
    /// </summary>
    void OnRenderEvent(VolumetricFogRenderer renderer)
    {
        _material.SetVector("_CameraForward", Camera.current.transform.forward);
        
        _material.SetInt("_SampleCount", samples);
        _material.SetFloat("_Offset", offset);
        _material.SetFloat("_Fuzziness", fuzziness);

        // The inspector's waveLength feeds _Frequency and waveHeight feeds _Amplitude.
        _material.SetFloat("_Frequency", waveLength);
        _material.SetFloat("_Amplitude", waveHeight);

        _material.SetInt("_Octaves", layers);
        _material.SetFloat("_Persistence", layerPersistence);
        _material.SetFloat("_TimeScale", animSpeed);

        _material.SetColor("_TopColor", topColor);
        _material.SetColor("_BottomColor", bottomColor);

        // With globalFog on, the shader's LINEAR_FOG variant receives the scene's linear fog color
        // and start and end distances. Otherwise that variant is switched off.
        if (globalFog)
        {
            _material.EnableKeyword("LINEAR_FOG");
            _material.SetColor("_FogColor", RenderSettings.fogColor);
            _material.SetFloat("_FogStart", RenderSettings.fogStartDistance);
            _material.SetFloat("_FogEnd", RenderSettings.fogEndDistance);
        }
        else
        {
            _material.DisableKeyword("LINEAR_FOG");
        }
        
        // The mesh is only queued here and drawn when the command buffer executes. The world
        // matrix makes the box follow this transform.
        renderer.RendererCommandBuffer.DrawMesh(_mesh, _transform.localToWorldMatrix, _material);
    }
}
