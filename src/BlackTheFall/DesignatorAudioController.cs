/*
 * Plays a designator's sounds through one AudioSource fetched in Awake, so Awake must run before
 * any other method. A looping idle hum is the base sound, and one-shot cues for switching on,
 * switching off, selecting and invalid actions play over it. Detection is signalled either by
 * swapping in a detection clip or by raising the pitch.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class DesignatorAudioController : MonoBehaviour {

		public AudioClip onClip;
		public AudioClip idleClip;
		public AudioClip offClip;
		public AudioClip selectClip;
		public AudioClip invalidClip;
		public AudioClip hoverSelectClip;
		public AudioClip detectedClip;

		public float detectionPitch = 1.2f;

		private AudioSource		  _audioSource;

		// Use this for initialization
		void Awake () {
			_audioSource = GetComponent<AudioSource>();
		}
	
		public void On () {
			// The idle loop starts first and the on cue is then layered as a one-shot, so the cue
			// plays over the hum instead of replacing the clip.
			_audioSource.loop = true;
			_audioSource.clip = idleClip;
			_audioSource.Play ();
			_audioSource.PlayOneShot(onClip);
		}
		public void OnIdle () {
			_audioSource.loop = true;
			_audioSource.clip = idleClip;
			_audioSource.Play ();
		}

		public void Off () {
			// Stopping ends the idle loop; PlayOneShot does not use the source's clip, so the off
			// cue still plays afterwards.
			_audioSource.Stop ();
			_audioSource.loop = false;

			_audioSource.PlayOneShot(offClip);
		}

		public void Select () {
			_audioSource.PlayOneShot (selectClip);
		}

		public void HoverSelect (bool value) {
		}

		public void Invalid () {
			_audioSource.PlayOneShot (invalidClip);
		}

		public void SignalStartDetection () {
			// With no detection clip, detection raises the pitch of whatever is playing (1.2 by
			// default); SignalEndDetection then restores pitch 1.0, or goes back to the idle clip
			// when a detection clip exists.
			if(detectedClip != null) {
				_audioSource.clip = detectedClip;
				_audioSource.Play ();
			} else {
				_audioSource.pitch = detectionPitch;
			}
		}

		public void SignalEndDetection () {
			if(detectedClip != null) {
				_audioSource.clip = idleClip;
				_audioSource.Play ();
			} else {
				_audioSource.pitch = 1.0f;
			}
		}
	}
}
