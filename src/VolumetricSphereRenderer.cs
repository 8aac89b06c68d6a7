/*
 * Collects volumetric sphere lights for the camera it sits on and blends them over the image.
 * Before each render it clears its command buffer, aims it at a volume texture and raises
 * RenderEvent so spheres queue draws. OnRenderImage then combines that texture with the camera
 * image.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;

[ExecuteInEditMode]
public class VolumetricSphereRenderer : MonoBehaviour
{
    private CommandBuffer _cmdBuffer;
    private RenderTexture _volumeTexture;
    private Material _blitMaterial;
    private Camera _camera;

    public CommandBuffer RendererBuffer
    {
        get { return _cmdBuffer; }
    }

    public static event Action<VolumetricSphereRenderer, Matrix4x4> RenderEvent;

    private void Awake()
    {
        _camera = GetComponent<Camera>();

        _cmdBuffer = new CommandBuffer();
        _cmdBuffer.name = "VolumeRenderer";

        // Sized once from the camera's pixels at Awake, with no depth buffer; ARGBHalf lets summed
        // light exceed one.
        _volumeTexture = new RenderTexture(_camera.pixelWidth, _camera.pixelHeight,
            0, RenderTextureFormat.ARGBHalf);
        _volumeTexture.filterMode = FilterMode.Bilinear;
        _volumeTexture.name = "VolumeTexture";

        var shader = Shader.Find("Hidden/VolumetricSphereAdd");
        if (shader == null)
            throw new Exception("Shader not found!");
        _blitMaterial = new Material(shader);
    }

    private void OnEnable()
    {
        _camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, _cmdBuffer);
    }

    private void OnDisable()
    {
        _camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _cmdBuffer);
    }

    private void OnDestroy()
    {
        if (_volumeTexture)
        {
            _volumeTexture.Release();
            if (Application.isPlaying)
                DestroyImmediate(_volumeTexture);
            else
                DestroyImmediate(_volumeTexture);
        }
    }

    private void OnPreRender()
    {
        var proj = Matrix4x4.Perspective(_camera.fieldOfView, _camera.aspect,
            _camera.nearClipPlane, _camera.farClipPlane);
        // Passing true adapts the projection for rendering into a texture on the current graphics
        // API.
        proj = GL.GetGPUProjectionMatrix(proj, true);
        
        if (_cmdBuffer != null)
        {
            // Clearing drops last frame's draws, so the buffer holds only what this frame's
            // handlers queue.
            _cmdBuffer.Clear();

            // set render target to the volume texture and clear it
            _cmdBuffer.SetRenderTarget(_volumeTexture);
            _cmdBuffer.ClearRenderTarget(false, true, new Color(0, 0, 0, 0));
        }

        if (RenderEvent != null)
            RenderEvent(this, proj * _camera.worldToCameraMatrix);
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        _blitMaterial.SetTexture("_Source", source);

        // Pass 0 of the add material reads the volume texture as main input and the camera image
        // as _Source, writing to destination.
        Graphics.Blit(_volumeTexture, destination, _blitMaterial, 0);
    }
}
