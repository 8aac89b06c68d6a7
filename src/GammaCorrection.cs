/*
 * Camera post-effect that blits each rendered frame through a material built lazily from the
 * assigned shader, passing a `_Gamma` value derived from the clamped `Gamma` property. Setting a
 * nonzero `Gamma` enables the component, and `Update` disables it again once `Gamma` is zero.
 * `Awake` publishes the latest awakened instance through the static `Instance`.
 */
using UnityEngine;
using System;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
[AddComponentMenu("Black The Fall/Gamma Correction")]
public class GammaCorrection : MonoBehaviour
{
    private const float MAX_GAMMA = 0.3f;

    private float _gamma = 0;
    public float Gamma
    {
        get => _gamma;
        set
        {
            if(value != 0 && !enabled)
                enabled = true;

            _gamma = Mathf.Clamp01(value);
        }
    }

    private static GammaCorrection _instance;
    public static GammaCorrection Instance => _instance;


    [HideInInspector]
    public Shader shader;
    private Material material;


    private void Awake() => _instance = this;

    private void Update()
    {
        if (Gamma == 0 && enabled)
            enabled = false;
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination) 
    {
        if (material == null)
        {
            if (shader == null)
                throw new Exception("Gamma Correction : Shader not set!");

            material = new Material(shader);
        }

        // Gamma 1 gives 0.7, 0.5 gives 0.85, and 0 gives 1.
        material.SetFloat("_Gamma", 1 - Gamma * MAX_GAMMA);
        Graphics.Blit(source, destination, material, 0);
    }
}
