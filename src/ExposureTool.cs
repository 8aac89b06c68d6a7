/*
 * Post-process that blits the camera image through a material using the clamped exposure value. It
 * turns itself off while exposure is zero and back on when a nonzero value is set.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
[AddComponentMenu("Black The Fall/Exposure Tool")]
public class ExposureTool : MonoBehaviour {

    float _exposure = 0.0f;
    [HideInInspector]
    public Material material;

    [HideInInspector]
    private float Factor = 0.1f;

    public float Exposure {
        get { return _exposure; }
        set {
            if (value != 0 && !enabled) enabled = true;
            // Clamped to [-1, 1], so setting 2.5 stores 1.
            _exposure = Mathf.Clamp(value, -1, 1);
        }
    }

    /// <summary>
    /// Setting the value back to 0 disables the component here on the next Update.
    /// </summary>
    void Update () {
        if (Exposure == 0 && enabled == true) {
            enabled = false;
        }
    }

    void OnRenderImage (RenderTexture source, RenderTexture destination) {
        if (material == null) throw new Exception("Exposure Tool : Material not set!");
        if (Exposure == 0) {
            Graphics.Blit(source, destination);
            return;
        }

        material.SetFloat("_Exposure", Exposure);
        material.SetFloat("_Factor", Factor);
        Graphics.Blit(source, destination, material, 0);
    }
}
