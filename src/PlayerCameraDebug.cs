/*
 * Debug overlay for the camera object. OnGUI prints a smoothed frame time, frame rate and a hint
 * line, and F4 opens a menu of rendering and platform switches. The menu runs through a MenuStack
 * holding one MenuLayout owned by this component. OnGUI asks the layout's owner to Process the
 * stack, which draws one button per toggleList entry, and Update forwards input to the layout
 * while the menu is open. A pressed button calls ToggleContent with its index, which flips that
 * entry's flag and applies the matching change.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using BlackTheFall;

public class PlayerCameraDebug : MonoBehaviour, IScreen {

	public bool featureToggle = true;
	public bool fpsDisplay = true;

	private float deltaTime = 0.0f;
	private Rewired.Player pHelper
	;
	/// <summary>
	/// Caches the first Rewired player once it exists; until then, each read looks it up again.
	/// </summary>
	Rewired.Player p { get { if (pHelper == null && Rewired.ReInput.players.Players[0] != null) { pHelper = Rewired.ReInput.players.Players[0] ; } return pHelper; } }

	/// <summary>
	/// Each label's index is the case number that ToggleContent runs for it, so adding or
	/// reordering labels must keep the switch in step.
	/// </summary>
	List<string> toggleList = new List<string>() {"Volumetric Lights", "Bloom", "SSAO", "Particles", "Water Reflections" ,"Contrast Enhance", "Temporal AA", "Velocity Buffer", "Cloth", "60/45 FPS", "Bypass Resolution", "Bloom and Volumetric Dithering", "Reflection Probes","Resolution Switch","Log Resolutions","Set Camera", "Set Highest Res", "Inc Sensitivity", "VSync", "Lights With Shadows", "Lights Without Shadows", "Sun Light", "SSAO Downsampling", "Bloom Setup", "Jitter Scale", "TAA Optimisation", "Amplify Color"};
	/// <summary>
	/// One flag per label, all true at start, so each feature is treated as on and the first press
	/// turns it off.
	/// </summary>
	List<bool> toggleActiveList;

	MenuStack toggleMenuStack;
	MenuLayout toggleMenuLayout;

	/// <summary>
	/// Stepped by case 17 in increments of 0.2 and wrapped back to 0 after passing 1.
	/// </summary>
	float sensititvity;

	void Start() {
		toggleActiveList = new List<bool> ();
		for (int l = 0; l < toggleList.Count; ++l) {
			toggleActiveList.Add (true);
		}

		toggleMenuLayout = new MenuLayout (this, 200, 10);
		toggleMenuStack = new MenuStack ();
		toggleMenuStack.SetMenu (toggleMenuLayout);
	}

	void OnGUI() {

		int w = Screen.width, h = Screen.height;

		GUIStyle style = new GUIStyle();

		// Text height is 2% of the screen height in integer math, so 1080 gives 21 pixels. The
		// hint line sits 4 pixels below that, with a font 5 pixels smaller.
		Rect rect = new Rect(0, 0, w, h * 2 / 100);
		style.alignment = TextAnchor.UpperLeft;
		style.fontSize = h * 2 / 100;
		style.normal.textColor = new Color (1.0f, 1.0f, 0.0f, 1.0f);

		if (fpsDisplay) {
			// Both numbers come from the smoothed frame time; at 0.02 s the label shows 20.0 ms
			// (50 fps).
			float msec = deltaTime * 1000.0f;
			float fps = 1.0f / deltaTime;
			string text = string.Format ("{0:0.0} ms ({1:0.} fps)", msec, fps);
			GUI.Label (rect, text, style);
		}

		if (featureToggle) {
			rect.position = new Vector2 (0, h * 2 / 100 + 4);
			style.fontSize -= 5;
			GUI.Label (rect, "F4 for Feature Toggle", style);

			// The menu's owner, this component, draws the buttons through Process during the GUI
			// pass.
			if (showToggleMenu) {
				MenuLayout m = toggleMenuStack.GetMenu ();
				 m.GetOwner ().Process (toggleMenuStack);
			}
		}
	}

	void Update(){
		// Input reaches the menu only while it is shown.
		if (showToggleMenu) {
			toggleMenuStack.GetMenu ().HandleInput ();
		}

		if (featureToggle && Input.GetKeyUp(KeyCode.F4)){
			ToggleMenu ();
		}

		if (fpsDisplay) {
				// Exponential smoothing that moves a tenth of the way toward each new frame time:
				// from 0.020, a 0.030 frame gives 0.021.
				deltaTime += (Time.deltaTime - deltaTime) * 0.1f;
		}
	}

	bool showToggleMenu = false;
	void ToggleContent(int index){
		// Every case flips the flag first. Cases that step through values (for example 13, 17 and
		// 22 to 24) ignore the flag, so for them it only alternates the button colours.
		toggleActiveList [index] = !toggleActiveList [index];
		bool isActive = toggleActiveList [index];

		switch (index) {
		case 0:
			VolumetricLightRenderer vLightRenderer = GetComponent<VolumetricLightRenderer> ();
			vLightRenderer.enabled = isActive;
			break;
		case 1:
			BTFBloomAndDirtyLens bloomEffect = GetComponent<BTFBloomAndDirtyLens> ();
			bloomEffect.enabled = isActive;
			break;
		case 2:
			SSAOPro ssao = GetComponent<SSAOPro> ();
			ssao.enabled = isActive;
			break;
		case 3:
			// FindObjectsOfTypeAll also returns inactive objects, so systems switched off here are
			// found again. Turning the feature back on activates every particle object that is not
			// active in the hierarchy, including ones that were off before.
			Object[] pSystems = Resources.FindObjectsOfTypeAll (typeof(ParticleSystem));
			foreach (ParticleSystem s in pSystems) {
				if (!isActive) {
					if (s.gameObject.activeInHierarchy) {
						s.Stop ();
						s.Clear ();
						s.gameObject.SetActive (false);
					}
				} else {
					if (!s.gameObject.activeInHierarchy) {
						s.gameObject.SetActive (true);
					}
				}
			}
			break;
		case 4:
			WaterTile.render = isActive;
			break;
		case 5:
			ContrastEnhance contrast = GetComponent<ContrastEnhance> ();
			contrast.enabled = isActive;
			break;
		case 6:
			TemporalReprojection reproj = GetComponent<TemporalReprojection> ();
			reproj.enabled = isActive;
			FrustumJitter jitter = GetComponent<FrustumJitter> ();
			jitter.enabled = isActive;
			break;
		case 7:
			VelocityBuffer velBuff = GetComponent<VelocityBuffer> ();
			velBuff.enabled = isActive;
			break;
		case 8:
			Object[] clothArr = Resources.FindObjectsOfTypeAll (typeof(Cloth));
			foreach (Cloth c in clothArr) {
				c.enabled = isActive;
			}
			break;
		case 9:
			if (isActive) {
				// These values give about 60 and 45 physics steps per second respectively.
				Time.fixedDeltaTime = 0.01666f;
			} else {
				Time.fixedDeltaTime = 0.022222223f;
			}
			Debug.LogError ("Fixed Delta Time " + Time.fixedDeltaTime);
			break;
		case 10:
			if (isActive) {
				BTFCamera.Instance.LoadRenderTexture ();
			} else {
				BTFCamera.Instance.UnloadRenderTexture ();
			}
			break;
		case 11:
			GetComponent<VolumetricLightRenderer> ().dithering = isActive;
			GetComponent<BTFBloomAndDirtyLens> ().useDithering = isActive;
			Debug.LogError ("Dithering : " + isActive);
			break;
		case 12:
			ReflectionProbe[] all = FindObjectsOfType<ReflectionProbe>();
			foreach (ReflectionProbe p in all) {
				p.enabled = isActive;
				Debug.LogError ((isActive?"Enabled":"Disabled") + " probe " + p.gameObject.name);
			}
			break;
		case 13:
			// Switches to the entry after the one matching the current resolution, wrapping from
			// the last entry back to the first, and applies it fullscreen.
			for (int i = 0; i < Screen.resolutions.Length;i++) {
				Resolution r = Screen.resolutions [i];
				if (Screen.currentResolution.width == r.width) {
					if (Screen.currentResolution.height == r.height) {

						int h = 0;
						if (i == Screen.resolutions.Length - 1) {
							h = 0;
						} else {
							h = i + 1;
						}

						Screen.SetResolution (Screen.resolutions[h].width,Screen.resolutions[h].height,true);

						Debug.LogError ("Settings screen resolution at " + Screen.resolutions [h].width + " | " + Screen.resolutions [h].height);

					}
				}
			}
			break;
		case 14:

			// Logs the current and window sizes and every supported resolution in one message.
			string m = string.Empty;

			m += "Current Resolution : " + Screen.currentResolution.width + " | " + Screen.currentResolution.height + " \n";
			m += "Screen Resolution : " + Screen.width + " | " + Screen.height + " \n";
			m += "Supported Resolutions : ";
			foreach (Resolution r in Screen.resolutions) {
				m += r.width + " | " + r.height + " && "; 
			}
			m += "\n";

			Debug.LogError (m);
			break;
		case 15:
			BTFCamera.Instance.SetCamera ();
			break;
		case 16:
			// Applies the last entry of Screen.resolutions fullscreen, whatever the flag.
			Screen.SetResolution (Screen.resolutions [Screen.resolutions.Length - 1].width, Screen.resolutions [Screen.resolutions.Length - 1].height, true);
			break;
		case 17:
			sensititvity += 0.2f;
			if (sensititvity > 1f) {
				sensititvity = 0f;
			}
			break;
		case 18:
			PrintQualitySettings ();
			// Switches vSyncCount between 0 and 1 regardless of the flag, printing the quality
			// settings before and after.
			int vsyncValue = QualitySettings.vSyncCount == 0 ? 1 : 0;
			QualitySettings.vSyncCount = vsyncValue;
			Debug.LogError ("[VSYNC] " + (QualitySettings.vSyncCount == 0 ? "OFF" : "ON"));
			PrintQualitySettings ();
			break;
		case 19:
			// Case 19 affects only lights that cast shadows and case 20 only those that don't; the
			// logged count is how many lights matched.
			int counterLightsWithShadows = 0;
			Light[] all_scene_lights = FindObjectsOfType<Light>();
			foreach (Light light in all_scene_lights) {
				if (light.shadows != LightShadows.None) {
					counterLightsWithShadows++;
					light.enabled = isActive;
				}
			}
			Debug.LogError (counterLightsWithShadows + " lights WITH shadows turned " + (isActive ? "ON" : "OFF"));
			break;
		case 20:
			int counterLightsWithoutShadows = 0;
			Light[] all_scene_lights1 = FindObjectsOfType<Light>();
			foreach (Light light in all_scene_lights1) {
				if (light.shadows == LightShadows.None) {
					counterLightsWithoutShadows++;
					light.enabled = isActive;
				}
			}
			Debug.LogError (counterLightsWithoutShadows + " lights WITHOUT shadows turned " + (isActive ? "ON" : "OFF"));
			break;
		case 21:
			BlackTheFall.EnvManager.Instance.sunLight.gameObject.SetActive (isActive);
			break;
		case 22:
			SSAOPro ro = GetComponent<SSAOPro> ();
			// Assigns the current value before stepping it, so successive presses set 1, 2, 3, 4,
			// then 1 again.
			ro.XBOX_Downsampling = ssaoDownsampling;
			Debug.LogError ("[SSAO] Downsampling " + ssaoDownsampling);
			ssaoDownsampling ++;
			if (ssaoDownsampling == 5) {
				ssaoDownsampling = 1;
			}
			break;
		case 23:
			BTFBloomAndDirtyLens bl = GetComponent<BTFBloomAndDirtyLens> ();
			// Steps the mip count and wraps 7 back to 3, so once it is in that range it cycles
			// from 3 to 6.
			bl.xbox_mipsCount ++;
			if (bl.xbox_mipsCount == 7) {
				bl.xbox_mipsCount = 3;
			}
			Debug.Log ("[BLOOM] Mips " + bl.xbox_mipsCount);
			break;
		case 24:
				FrustumJitter jit = GetComponent<FrustumJitter> ();
				// Adds 0.05 per press and resets to 0 once the scale reaches 1.5.
				jit.patternScale += 0.05f;
				if (jit.patternScale >= 1.5f) {
					jit.patternScale = 0;
				}
				Debug.LogError ("[JITTER] Scale : " + jit.patternScale);
			break;
		case 25:
			TemporalReprojection repro = GetComponent<TemporalReprojection> ();
			repro.useOptimizations = isActive;
			Debug.LogError ("[TAA] Optimisaion " + isActive);
			break;
		case 26:
			AmplifyColorEffect ampli  = GetComponent<AmplifyColorEffect> ();
			ampli.enabled = isActive;
			Debug.LogError ("[AMPLIFY COLOR] " + isActive);
			break;
		}
	}
	/// <summary>
	/// The next SSAO downsampling value that case 22 will apply; it stays between 1 and 4.
	/// </summary>
	int ssaoDownsampling = 1;
	/// <summary>
	/// Logs the active quality level with its pixel light, shadow, vsync and particle settings in
	/// one message.
	/// </summary>
	void PrintQualitySettings(){
		string m = string.Empty;

		m += "Level " + QualitySettings.GetQualityLevel () + "\n";
		m += QualitySettings.pixelLightCount + "\n";
		m += QualitySettings.shadows.ToString () + "\n";
		m += QualitySettings.shadowResolution.ToString () + "\n";
		m += QualitySettings.shadowProjection.ToString () + "\n";
		m += "Shad dist " + QualitySettings.shadowDistance + "\n";
		m += "Vsync " + QualitySettings.vSyncCount + "\n";
		m += "Cascades " + QualitySettings.shadowCascades + "\n";
		m += "Soft Particles " + QualitySettings.softParticles + "\n";
		m += "Particle Raycast Budget " + QualitySettings.particleRaycastBudget + "\n";
		Debug.LogError (m);
	}

	/// <summary>
	/// Called through the menu's owner from OnGUI; draws the toggle buttons only when the stack's
	/// current menu is this component's layout.
	/// </summary>
	public void Process(MenuStack stack){
		if (stack.GetMenu () == toggleMenuLayout) {
			FeatureToggleMenu ();
		}
	}

	void FeatureToggleMenu(){
		toggleMenuLayout.DoLayout ();

		for (int l = 0; l < toggleList.Count; ++l) {
			if (toggleActiveList [l]) {
				// Active features get red text on grey and inactive ones grey text on green. The
				// last colours set stay on GUI for the rest of the frame.
				GUI.color = Color.red;
				GUI.backgroundColor = Color.gray;
			} else {
				GUI.color = Color.gray;
				GUI.backgroundColor = Color.green;
			}

			// A button press toggles the feature at the same index during the GUI pass.
			if (toggleMenuLayout.AddItem (toggleList[l], true)) {
				ToggleContent (l);
			}
		}
	}

	void ToggleMenu(){
		showToggleMenu = !showToggleMenu;
		// While the menu is open, the EventSystem stops sending navigation events, so navigation
		// input does not move UI selection behind the menu, and the cursor is shown. Closing the
		// menu restores both.
		if (showToggleMenu) {
			EventSystem eSystem = FindObjectOfType<EventSystem> ();
			if (eSystem != null) {
				eSystem.sendNavigationEvents = false;
			}
			Cursor.visible = true; 
		} else {
			EventSystem eSystem = FindObjectOfType<EventSystem> ();
			if (eSystem != null) {
				eSystem.sendNavigationEvents = true;
			}
			Cursor.visible = false;
		}
	}

}
