/*
 * Flux node that drives a target spot light, with an optional VolumetricLight, through three
 * modes. Idle uses the idle angle, range and intensity; Off switches the light out; Focus narrows
 * the cone onto a focus target. Off and Idle flip _isIdle and, when blinkTime is non-zero, run a
 * Blink coroutine that fades intensity with noise. Focus sets a high intensity and adjusts the
 * cone every 0.1 seconds until another command calls CancelInvoke.
 */
using UnityEngine;
using System.Collections;
using Flux;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Light shaft", "Actors", "1 0.62 0.226")]
	public class LightShaftNode : Node
	{
		public GameObject target;
		
		[InputCommandPort("Off", "Off")]
		CommandPort off;
		
		[InputCommandPort("Idle", "OnIdle")]
		CommandPort idle;
		
		[InputCommandPort("Focus", "OnFocus")]
		CommandPort focus;
		
		public float blinkTime;

		[Range(0,90)]
		public float idleAngle = 60f;
		public float idleRange = 10f;
		public float idleIntensity = 5f;
		
		public float focusedWidth = 1f;
		public float focusOvershoot = 1f;
		public float focusIntensity = 10f;
		
		[InputDataPort("Focus target", "")]
		GameObjectPort focusTarget;
		
		Light _spotLight;
		VolumetricLight _vLight;
		
		bool _isIdle = true;
		
		float _intensityScale;
		
		protected override void _Init()
		{
			if(target == null) {
				NodeError("Light shaft node has no target shaft object!");
			}
			_spotLight = target.GetComponent<Light>();
			_vLight = target.GetComponent<VolumetricLight>();
		}
		
		protected override void _Reset()
		{
			base._Reset ();
			CancelInvoke ();
			StopAllCoroutines ();
			Default (true);
		}
		
		private void Off()
		{
			// Off acts only while _isIdle is true, so a second Off does nothing; when blinkTime is
			// zero it stops focus updates but leaves intensity unchanged.
			if (!_isIdle) {
				return;
			}

			CancelInvoke ();
			_isIdle = false;
			
			if(blinkTime != 0f) {
				StopAllCoroutines();
				StartCoroutine(Blink ());
			}
		}
		
		IEnumerator Blink()
		{
			float endIntensity = 0f;
			float startIntensity = idleIntensity;
			
			// Blink runs after _isIdle has flipped, so true here means fading in from 0 to
			// idleIntensity and false means fading out to 0.
			if(_isIdle) {
				endIntensity = idleIntensity;
				startIntensity = 0f;
			}
			
			float start = Time.time;
			
			while(Time.time-start < blinkTime) {
				// timeFactor drops from 1 to 0 over blinkTime; fading out from idleIntensity 5,
				// halfway gives a base of 2.5 passed to the noise wave.
				float timeFactor = 1f-(Time.time-start)/blinkTime;
				_spotLight.intensity = Utils.EvaluateWave(Utils.E_WAVE_TYPES.NOISE, 0f, endIntensity
					+timeFactor*(startIntensity-endIntensity), 0f, 5f, 0f);
				yield return null;
			}
			
			_spotLight.intensity = endIntensity;
		}
		
		private void Default(bool setIntensity = false)
		{
			_spotLight.spotAngle = idleAngle;
			_spotLight.range = idleRange;
			
			if(_vLight) {
				_vLight.ScatteringCoef = 1f;
			}
			
			if(setIntensity) {
				_spotLight.intensity = idleIntensity;
			}
		}
		
		private void OnIdle()
		{
			CancelInvoke ();
			// blinks is taken before _isIdle changes: when a blink starts, the coroutine owns
			// intensity; otherwise Default also resets intensity.
			bool blinks = !_isIdle && blinkTime != 0f;
			
			if(!_isIdle) {
				_isIdle = true;
				if(blinkTime != 0f) {
					StopAllCoroutines();
					StartCoroutine(Blink ());
				}
			}
			
			Default(!blinks);
		}
		
		private void OnFocus()
		{
			_spotLight.intensity = focusIntensity;
			if(_vLight) {
				_vLight.ScatteringCoef = 10f;
			}
			
			InvokeRepeating ("UpdateFocus", 0f, 0.1f);
		}
		
		private void UpdateFocus()
		{
			if(focusTarget.Value != null) {
				float distance = Vector3.Distance(target.transform.position,
						focusTarget.Value.transform.position)+focusOvershoot;
				
				// Converts atan(width / distance) to degrees; for example, focusedWidth 1 at
				// distance 10 gives about 5.7 degrees.
				float angle = Mathf.Atan(focusedWidth/distance)*(180f/Mathf.PI);
				// Each 0.1 s tick covers 70% of the remaining gap, so angle and range settle over
				// a few ticks instead of snapping.
				_spotLight.spotAngle = Mathf.Lerp (_spotLight.spotAngle, angle, 0.7f);
				_spotLight.range = Mathf.Lerp (_spotLight.range, distance, 0.7f);
			}
		}
	}
}
