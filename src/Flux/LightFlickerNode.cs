/*
 * Makes a light flicker by running random bursts of intensity changes separated by random pauses.
 * Each change also dims the optional shaft and bulb renderers in proportion, using property
 * blocks, and publishes the intensity ratio on the Intensity port. _Init caches the light's
 * starting intensity and the renderers' base colours, and every later ratio is measured against
 * them. _Reset and ToggleLight start or stop the coroutines. Switching off runs one last burst
 * that ends at zero. Burst and pause timing, the intensity range and the chance of toggling after
 * a burst are inspector fields.
 */
using UnityEngine;
using System.Collections;

namespace Flux {
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Light flicker", "Components", 1.0f, 0.82f, 0.026f)]
	public class LightFlickerNode : Node { 
		[InputCommandPort("On", "On")]
		private CommandPort on;
		[InputCommandPort("Off", "Off")]
		private CommandPort off;
		[OutputDataPort("Intensity", "")]
		private DataPort<float> intensityOut;

		public Light light;
		/// <summary>
		/// Lower bound of the random pause between bursts; it has no initializer, so it defaults to
		/// 0.
		/// </summary>
		public float minFlickerEventDelay;

		public bool lightOn = true;
		public bool auto = true;
		public float maxFlickerEventDelay = 3;
		public float minFlickerEventDuration = 0.05f;    
		public float maxFlickerEventDuration = 0.2f;
		public float minFlickerSpeed = 0.001f;      
		public float maxFlickerSpeed = 0.002f;
		public float minFlickerIntensity = 1.0f;
		public float intensityOvershoot = 1.0f;
		public float turnOffChance = 0.2f;
		
		public Renderer lightShaft;
		public Renderer lightBulb;

		/// <summary>
		/// Runtime on/off state; the public lightOn only supplies its starting value on reset.
		/// </summary>
		private bool _lightOn;
		/// <summary>
		/// Reference for all ratios: an intensity equal to this gives ratio 1, and the renderers
		/// show their full base colour.
		/// </summary>
		private float _lightOriginalIntensity;
		private Color _lightShaftColor;
		private MaterialPropertyBlock _shaftProps;
		private const string _cShaftColorName = "_TintColor";
		private Color _lightBulbColor;
		private MaterialPropertyBlock _bulbProps;
		private const string _cBulbColorName = "_EmissionColor";
		private float _flickerEventDuration;
		private float _eventStartTime;
		/// <summary>
		/// Intensity each burst settles to when it ends: either the original intensity or 0.
		/// </summary>
		private float _lightAfterEventIntensity;

		/// <summary>
		/// Base colours are read from the shared materials; property blocks override colours per
		/// renderer without creating material instances, so these reads keep returning the
		/// unmodified colours.
		/// </summary>
		protected override void _Init() {
			if (light) {
				_lightOriginalIntensity = light.intensity;
			}
			else {
				NodeError("Light flicker node has no light!");
			}

			if (lightShaft != null) {
				_lightShaftColor = lightShaft.sharedMaterial.GetColor(_cShaftColorName);
				_shaftProps = new MaterialPropertyBlock();
			}

			if (lightBulb != null) {
				_lightBulbColor = lightBulb.sharedMaterial.GetColor(_cBulbColorName);
				_bulbProps = new MaterialPropertyBlock();
			}
		}
		
		/// <summary>
		/// Stops any running burst or loop before restarting, so repeated resets do not stack
		/// flicker loops.
		/// </summary>
		protected override void _Reset() {
			_lightOn = lightOn;
			StopAllCoroutines();
			
			if (_lightOn) {
				StartCoroutine(Flicker());
			}
			else {
				SetLightIntensity(0);
				light.enabled = false;
			}

		}
		
		private void On() {
			if(light){
				ToggleLight(true);
			}
		}
		
		private void Off() {
			if(light){
				ToggleLight(false);
			}
		}
		
		/// <summary>
		/// Turning on re-enables the light and starts the endless burst loop. Turning off stops the
		/// loop and runs a single burst with toggling disabled, so it always lands on intensity 0.
		/// </summary>
		public void ToggleLight(bool value) {
			// Ignore call if its the same setting
			if (value == _lightOn) {
				return;
			}
			else {
				if (value) {
					_lightOn = true;
					light.enabled = true;
					_lightAfterEventIntensity = _lightOriginalIntensity;
					StartCoroutine(Flicker());
				}
				else {
					StopAllCoroutines();
					_lightOn = false;
					_lightAfterEventIntensity = 0;
					StartCoroutine(FlickerEvent(false));
				}
			}
		}
		
		private void OnToggleSwitch() {
			ToggleLight(true);
		}
		
		/// <summary>
		/// Example: original intensity 2 and a new intensity of 1 give a ratio of 0.5, so the shaft
		/// and bulb colours sit halfway between black and their base colours.
		/// </summary>
		private void SetLightIntensity(float intensity) {
			light.intensity = intensity;
			float intRatio = intensity/_lightOriginalIntensity;
			intensityOut.Value = intRatio;

			if(lightShaft != null){
				Color shaftCol = Color.Lerp(Color.black, _lightShaftColor, intRatio);
				_shaftProps.SetColor(_cShaftColorName, shaftCol);
				lightShaft.SetPropertyBlock(_shaftProps);
			}

			if (lightBulb != null) {
				Color bulbCol = Color.Lerp(Color.black, _lightBulbColor, intRatio);
				_bulbProps.SetColor(_cBulbColorName, bulbCol);
				lightBulb.SetPropertyBlock(_bulbProps);
			}
		}
		
		/// <summary>
		/// Runs one burst: random intensities between minFlickerIntensity and the original plus the
		/// overshoot (1 to 3 with defaults and an original of 2), for a random 0.05–0.2 s by
		/// default.
		/// </summary>
		private IEnumerator FlickerEvent(bool turnOffEvents = true) {
			_flickerEventDuration = Random.Range(minFlickerEventDuration, maxFlickerEventDuration);
			_eventStartTime = Time.time;
			
			while ((Time.time-_eventStartTime) < _flickerEventDuration) {
				SetLightIntensity(Random.Range(minFlickerIntensity, _lightOriginalIntensity + intensityOvershoot));
				// The default step delays are shorter than a frame, so in practice the intensity
				// changes about once per frame.
				yield return new WaitForSeconds(Random.Range(minFlickerSpeed, maxFlickerSpeed));
			}
			
			if (turnOffEvents) {
				// With the default turnOffChance of 0.2, about one burst in five flips the light's
				// end state; the others end at full original intensity.
				float shouldTurnOff = Random.Range(0.0f, 1.0f);
				
				if (shouldTurnOff < turnOffChance) {
					// light.intensity here is the last random value written by the loop above.
					if (light.intensity == 0) {
						_lightAfterEventIntensity = _lightOriginalIntensity;
					}
					else {
						_lightAfterEventIntensity = 0;
					}
				}
				else {
					_lightAfterEventIntensity = _lightOriginalIntensity;
				}
			}
			
			SetLightIntensity(_lightAfterEventIntensity);

			yield break;
		}
		
		/// <summary>
		/// do-while guarantees at least one burst even when auto is false; with auto true it
		/// repeats until stopped.
		/// </summary>
		private IEnumerator Flicker() {
			_lightAfterEventIntensity = 0;
			do {
				yield return StartCoroutine(FlickerEvent());	
				yield return new WaitForSeconds(Random.Range(minFlickerEventDelay, maxFlickerEventDelay));
			}while (auto);
			
			yield break;
		}
	}
} // namespace
