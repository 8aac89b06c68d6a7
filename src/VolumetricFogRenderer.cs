/*
 * Gathers the draws of all fog volumes for one camera into a command buffer and composites the
 * result over the camera image. Each frame, OnPreRender clears the buffer, targets an offscreen
 * ARGBHalf texture at full or half resolution, clears it to transparent black and raises
 * RenderEvent. Each subscribed volume then appends its own draw. The buffer is attached at
 * CameraEvent.AfterFinalPass while the component is enabled. OnRenderImage blits the chosen fog
 * texture to the destination through the blit material, with the scene image bound as _Source.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(Camera))]
public class VolumetricFogRenderer : MonoBehaviour
{
    /// <summary>
    /// Chooses which texture receives the fog draws and is then composited.
    /// </summary>
    public enum Resolution
    {
        Full,
        Half
    }

    public Resolution resolution;

    CommandBuffer _cmdBuffer;
    Camera _camera;
    RenderTexture _volumeTexture;
    RenderTexture _halfVolumeTexture;

    [HideInInspector]
    public Shader _blitShader;
    Material _blitMaterial;

    [HideInInspector]
    public Shader _blurShader;
    Material _blurMaterial;

    /// <summary>
    /// Static and shared by every renderer, so each subscriber answers each camera's raise.
    /// </summary>
    public static event Action<VolumetricFogRenderer> RenderEvent;

    public CommandBuffer RendererCommandBuffer
    {
        get
        {
            return _cmdBuffer;
        }
    }
    
    void Awake()
    {
        _camera = GetComponent<Camera>();
        _cmdBuffer = new CommandBuffer();
        _cmdBuffer.name = "VolumetricRenderer";
        // Both textures are sized once, from the camera's pixel size at Awake, with no depth
        // buffer. For example, 1920x1080 gives a half texture of 960x540. An odd width of 1921
        // also gives 960, through integer division.
        _volumeTexture = new RenderTexture(_camera.pixelWidth, _camera.pixelHeight, 0, RenderTextureFormat.ARGBHalf);
        _volumeTexture.filterMode = FilterMode.Bilinear;
        _volumeTexture.name = "VolumeFogTexture_Full";
        _halfVolumeTexture = new RenderTexture(_camera.pixelWidth / 2, _camera.pixelHeight / 2, 0, RenderTextureFormat.ARGBHalf);
        _halfVolumeTexture.filterMode = FilterMode.Bilinear;
        _halfVolumeTexture.name = "VolumeFogTexture_Half";

        // Check for null shaders and throw an exception
        if (_blitShader == null)
        {
            throw new System.Exception("Shader not found!");
        }

        // Create BlitMaterial
        _blitMaterial = new Material(_blitShader);

        if (_blurShader == null)
        {
            throw new System.Exception("Shader not found!");
        }

        _blurMaterial = new Material(_blurShader);
    }

    void OnEnable()
    {
        // Adding in OnEnable and removing in OnDisable keeps the buffer attached at most once.
        _camera.AddCommandBuffer(CameraEvent.AfterFinalPass, _cmdBuffer);
    }

    void OnDisable()
    {
        _camera.RemoveCommandBuffer(CameraEvent.AfterFinalPass, _cmdBuffer);
    }

    void OnDestroy()
    {
        // Release frees the GPU memory and Destroy removes the texture object itself.
        if (_volumeTexture != null)
        {
            _volumeTexture.Release();
            Destroy(_volumeTexture);
        }
        if (_halfVolumeTexture != null)
        {
            _halfVolumeTexture.Release();
            Destroy(_halfVolumeTexture);
        }
    }

    void OnPreRender()
    {
        // The buffer is reused every frame. Without Clear, the draws of earlier frames would pile
        // up.
        _cmdBuffer.Clear();
        _cmdBuffer.SetRenderTarget(resolution == Resolution.Full ? _volumeTexture : _halfVolumeTexture);
        // Only color is cleared, to alpha 0, so pixels that no volume covers stay transparent.
        _cmdBuffer.ClearRenderTarget(false, true, new Color(0.0f, 0.0f, 0.0f, 0.0f));

        // The null check covers frames with no subscribed volumes.
        if (RenderEvent != null)
        {
            RenderEvent(this);
        }
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // The fog texture becomes the blit's main texture, while the camera image reaches the
        // shader as _Source. Pass 0 is used.
        _blitMaterial.SetTexture("_Source", source);

        if(resolution == Resolution.Full)
        {
            Graphics.Blit(_volumeTexture, destination, _blitMaterial, 0);
        }
        else
        {
            // Bilinear filtering smooths the half-size texture as it is stretched to the
            // destination.
            Graphics.Blit(_halfVolumeTexture, destination, _blitMaterial, 0);
        }
    }
}
