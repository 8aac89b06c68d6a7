/*
 * Drives an AudioSource with fades. Play picks the clip, starts the source at zero volume and
 * ramps to the volume cached at init over fadeIn seconds. Stop ramps down over fadeOut seconds,
 * stops the source and restores the original clip. The flags _playing, _fadeIn and _fadeOut are
 * shared by the coroutines, the commands and Update, and they decide which commands are ignored.
 */
using UnityEngine;
using System.Collections;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[AttachToObject(typeof(AudioSource))]
	[NodeDescription("SoundSourceNode", "Components", "1 0.82 0.026")]
	public class SoundSourceNode : Node
	{

		[InputCommandPort("Play", "OnPlay")]
		private CommandPort play;
						
		[InputCommandPort("Stop", "OnStop")]
		private CommandPort stop;						

		[InputCommandPort("ForceStop", "OnForceStop")]
		private CommandPort forceStop;	

		[InputDataPort("Pitch", "OnPitch")]
		private DataPort<float> inPitch;	
		
		public AudioSource   audioSource;					// audio source to play sound
		public AudioClip	 audioClip;						// sound clip to play

		public AudioClipSet	audioClipSet;
		
		public bool   loop;									// loop sound source

		public bool	continuous = true;						// plays continuously, ignoring play call

		public float  fadeIn;								// fade in time		
		public float  fadeOut;								// fade out time
		
		public bool playOnStart;


		private float _volume;								// original sound volume
		private bool _playing;								// playing flag
		private AudioClip _originalClip;

		private bool _fadeOut;
		private bool _fadeIn;

				
		public SoundSourceNode() : base() {}
		
		
		protected override void _Init()
		{
			if (audioSource==null)
				NodeError("SoundSourceNode does not have an assigned audio source!");

			// Cached once, so Reset and the end of a fade can put back the clip that was on the
			// source.
			_originalClip = audioSource.clip;
			
			// assume volume does not change over time...
			_volume = audioSource.volume;
		}
		
		protected override void _Reset()
		{
			inPitch.Reset(1.0f);
			
			StopAllCoroutines();
			audioSource.Stop();				
			// restore original clip
			audioSource.clip = _originalClip;
			
			_fadeIn = false;
			_fadeOut = false;
			_playing = false;
			
			if (playOnStart)
				OnPlay();
		}

		private void OnPitch()
		{
			audioSource.pitch = inPitch.Value;	
		}
	
		private IEnumerator FadeIn()
		{
			if (inPitch.Connected)
				audioSource.pitch = inPitch.Value;

			_fadeIn = true;
			audioSource.Play();
			audioSource.volume = (0.0f);
			float startTime = Time.time;
			float elapsedTime = 0;
			// Linear ramp on elapsed game time: with fadeIn 2 and a cached volume of 0.8, volume
			// is 0.2 after 0.5 s, and with fadeIn 0 full volume is set at once.
			while (elapsedTime<fadeIn)
			{
				float k = elapsedTime / fadeIn;
				audioSource.volume = k * _volume;
				yield return null;
				elapsedTime = Time.time - startTime;
			}
			audioSource.volume = _volume;			
			_fadeIn = false;
		}
		
		private IEnumerator FadeOut()
		{	
			_fadeOut = true;
			float startTime = Time.time;			
			float elapsedTime = 0;
			while (elapsedTime<fadeOut)
			{
				float k = elapsedTime / fadeOut;				
				// Starts from the cached volume, not the current one, so a fade-out that
				// interrupts a fade-in begins at full volume.
				audioSource.volume = (1.0f-k) * _volume;
				yield return null;
				elapsedTime = Time.time - startTime;				
			}			
			audioSource.volume = 0.0f;
			audioSource.Stop();	

			// restore original clip
			audioSource.clip = _originalClip;
			
			_fadeOut = false;
			_playing = false;
		}	
	
		// resets the state once the source has stopped playing on its own
		private void Update()
		{
			// When a source has stopped by itself, for example at the end of a non-looping clip,
			// the flags are cleared so the next Play starts fresh; this is skipped while the game
			// is paused.
			if (_playing && !audioSource.isPlaying && GameManager.Instance && !GameManager.Instance.IsPaused)
			{
				_playing = false;
				_fadeIn = false;
				_fadeOut = false;
				audioSource.clip = _originalClip;
			}
		}
		
		private void OnPlay()
		{
			if (!gameObject.active)
				Debug.Log(GetObjectHierarchyPath(gameObject));
			
			// With continuous set, a Play during playback is ignored; otherwise the sound
			// restarts.
			if (_fadeIn || (_playing && continuous))
				return;
			
			if (_fadeOut)
			{
				// Coroutines are started by name, so they can only be stopped with the same name
				// string.
				StopCoroutine("FadeOut");
				_fadeOut = false;
			}
			
			if (audioSource.isPlaying)
			{
				audioSource.Stop();
			}
			
			if (audioClip!=null)
			{
				audioSource.loop = loop;
				audioSource.clip = audioClip;
			}
			
			// Checked after audioClip, so a clip set overrides it; with neither assigned, the
			// source's current clip plays.
			if (audioClipSet!=null)
			{
				audioSource.loop = loop;
				audioSource.clip = audioClipSet.GetNextClip();
			}
			
			_playing = true;			
			StartCoroutine("FadeIn");			
		}
		
		private void OnStop()
		{
			if (_fadeOut || !_playing)
				return;
						
			if (_fadeIn)
			{
				StopCoroutine("FadeIn");
				_fadeIn = false;
			}
			
			StartCoroutine("FadeOut");
		}			
		
		
		private void OnForceStop()
		{
			StopCoroutine("FadeIn");
			StopCoroutine("FadeOut");
			_fadeIn = false;
			_fadeOut = false;
			// Stops immediately without a fade and, unlike Stop, does not restore the original
			// clip.
			if (audioSource && audioSource.isPlaying) 
				audioSource.Stop();
			
			_playing = false;
		}	
	}
}
