/*
 * Draws custom lights during deferred rendering. Before each camera render it rebuilds a command
 * buffer that runs after the built-in lighting pass and draws the sphere mesh with the light
 * material once for each entry in the static customLights list. Each light's parameters are set as
 * global shader values just before its draw, so every draw reads its own light's values. Enabling
 * switches deferred shading to the custom shader mode and attaches the buffer; disabling switches
 * back to the built-in mode and detaches it.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode]
[DisallowMultipleComponent]
[RequireComponent(typeof(UnityEngine.Camera))]
public class CustomLightSystem : MonoBehaviour {

	/// <summary>
	/// This list is static, so every instance shares it; this class only reads it and never adds or
	/// removes entries.
	/// </summary>
	public static List<CustomLight> customLights = new List<CustomLight>();

	[HideInInspector]
	public Shader m_LightShader;
	Material m_LightMaterial;

	[HideInInspector]
	public Shader deferredShader;

	[HideInInspector]
	public Mesh m_SphereMesh;

	Camera gameCam;

	private Vector4 lightParams1 = Vector4.zero;
	private Vector4 lightParams2 = Vector4.zero;
	private Matrix4x4 trs = Matrix4x4.identity;

	CommandBuffer buffer;

	RenderTexture _blueNoiseTex;

	void Start () {
		GraphicsSettings.SetCustomShader(BuiltinShaderType.DeferredShading, deferredShader);
		Shader.SetGlobalTexture("_BlueNoiseTex", GraphicsUtilities.GetResourceTexture(GraphicsUtilities.TextureType.BlueNoiseRT));
	}

	void Update() {
		if (!enabled) enabled = true;
	}
	void OnEnable () {

		GraphicsSettings.SetShaderMode( BuiltinShaderType.DeferredShading, BuiltinShaderMode.UseCustom );
		if (buffer == null) {
			buffer = new CommandBuffer();
			buffer.name = "Deferred custom lights";
			buffer.Clear();
		}

		gameCam = GetComponent<Camera>();
		if (gameCam) {
			// Removing the buffer before adding it keeps it from being attached twice when
			// OnEnable runs more than once.
			gameCam.RemoveCommandBuffer(CameraEvent.AfterLighting, buffer);
			gameCam.AddCommandBuffer(CameraEvent.AfterLighting, buffer);
		}
	}

	void OnDisable () {

		GraphicsSettings.SetShaderMode( UnityEngine.Rendering.BuiltinShaderType.DeferredShading, UnityEngine.Rendering.BuiltinShaderMode.UseBuiltin );
		if (gameCam) {
			gameCam.RemoveCommandBuffer (CameraEvent.AfterLighting, buffer);
		}

		if (m_LightMaterial) DestroyImmediate(m_LightMaterial);
	}

	void OnPreRender() {
		RenderLights();
	}

	void OnDestroy() {
		if (_blueNoiseTex == null) return;
		_blueNoiseTex.Release();
		Destroy(_blueNoiseTex);
	}

	void RenderLights() {

		// The material is created on first use and destroyed in OnDisable, so it is made again
		// after the component is re-enabled.
		if (!m_LightMaterial) {
			m_LightMaterial = new Material(m_LightShader);
		}

		// Clearing first drops the previous frame's draws; without it every light would be drawn
		// again each frame.
		buffer.Clear();

		for (int l = 0 ; l < customLights.Count ; l++) {
			CustomLight light = customLights[l];

			lightParams1.x = light.m_TubeLength;
			lightParams1.y = light.m_Size;
			// Stores the inverse square of the range: a range of 4 gives 1/16 = 0.0625.
			lightParams1.z = 1.0f / (light.m_Range * light.m_Range);
			lightParams1.w = (float)light.m_Kind;

			lightParams2.x = light.m_DotOffset;
			lightParams2.y = light.m_Specular ? 1.0f : 0.0f;

			buffer.SetGlobalVector("_CustomLightParams1", lightParams1);
			buffer.SetGlobalVector("_CustomLightParams2", lightParams2);
			buffer.SetGlobalColor("_CustomLightColor", light.GetColor ());

			// The scale is twice the range on every axis, so a range of 3 gives a scale of 6.
			trs = Matrix4x4.TRS(light.transform.position, light.transform.rotation, new Vector3(light.m_Range * 2f, light.m_Range * 2f, light.m_Range * 2f));

			buffer.DrawMesh(m_SphereMesh, trs, m_LightMaterial, 0, 0);
		}
	}
}
