/*
 * Stores the per-surface sound sets and runs global audio: mixer snapshot fades, master volume,
 * pausing one-shot sources, and a two-source crossfade for zone ambience. Surface sets live in
 * three serialized arrays (all sets, distinct set names, distinct material names) maintained by
 * the Add and Remove methods, and _UpdateDictionary builds a "name | material" lookup from them at
 * Start. EnvAudioFadeIn and EnvAudioFadeOut receive the calling SoundZoneTrigger, track the
 * current and previous zone, count callers sharing the playing clip, and leave the volume ramps to
 * two coroutines started by name so StopCoroutine can cancel them.
 */
using UnityEngine;
using UnityEngine.Audio;

using System;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// Serializable sound configuration for one surface, identified by the pair setName and
	/// materialName, which SoundManager joins as "setName | materialName".
	/// </summary>
	[System.Serializable]
	public class SurfaceSoundsSet
	{
		public string	setName;
		public string					materialName;
		public const uint footstepsNo = 8;
		public AudioClip					slidingSound;
		public string		groundFxName;

		public float						walkStepVolume =        0.7f;
		public float						walkStopStepVolume =    0.2f;
		public float						walkTurnStepVolume =    0.35f;
		public AudioClip[]					walkStepSounds = new AudioClip[footstepsNo];
		public Vector2						walkStepPitch = new Vector2(1.0f,1.0f);
		
		public float						runStepVolume =         1.0f;
		public float						runStopStepVolume =     0.4f;
		public float						runTurnStepVolume =     0.8f;
		public AudioClip[]					runStepSounds = new AudioClip[footstepsNo];
		public Vector2						runStepPitch = new Vector2(1.0f,1.0f);
		
		public float						crouchStepVolume =  0.2f;
		public AudioClip[]					crouchStepSounds = new AudioClip[footstepsNo];
		public Vector2						crouchStepPitch = new Vector2(1.0f,1.0f);

		public AudioClip					fallLandSound = new AudioClip();
		public float						fallLandVolume= 1.5f;

		public AudioClip					fallHardLandSound = new AudioClip();
		public float						fallHardLandVolume= 2.0f;
		public float						fallDistanceVolumeFactor = 0.375f;
		public float						fallDistanceMaxVolume = 4.0f;

		
		public AudioClip					jumpIdleEndSound = new AudioClip();
		public float						jumpIdleEndVolume=1.5f;
		
		public AudioClip					jumpStaticEndSound = new AudioClip();
		public float						jumpStaticEndVolume=1.5f;
		public AudioClip					jumpRunEndSound = new AudioClip();
		public float						jumpRunEndVolume=1.5f;

		public AudioClip[]					ledgeGrabSounds = new AudioClip[footstepsNo];

		public AudioClip[]					ragdollSounds = new AudioClip[footstepsNo];
		public float						slidingVolume = 1.0f;

		public void UpdateSurfaceSoundsSet()
		{
			_UpdateSoundsArray(ref walkStepSounds,footstepsNo);
			_UpdateSoundsArray(ref runStepSounds,footstepsNo);
			_UpdateSoundsArray(ref crouchStepSounds,footstepsNo);
			_UpdateSoundsArray(ref ledgeGrabSounds,footstepsNo);
			_UpdateSoundsArray(ref ragdollSounds,footstepsNo);
		}

		/// <summary>
		/// Resizes sounds to exactly soundsNo entries and keeps the leading clips: a 5-entry array
		/// grows to 8 with three null slots, a 10-entry array is cut to its first 8, and an 8-entry
		/// array is left untouched. ref lets the caller's field receive the new array.
		/// </summary>
		protected void _UpdateSoundsArray(ref AudioClip[] sounds, uint soundsNo)
		{
			if(sounds.Length != soundsNo)
			{
				AudioClip[] tempArray = new AudioClip[sounds.Length];
				for(uint i=0; i<sounds.Length; ++i)
				{
					tempArray[i] = sounds[i];
				}
				
				sounds = new AudioClip[soundsNo];
				uint j = (uint)(tempArray.Length<soundsNo?tempArray.Length:(int)soundsNo);
				for(uint i=0; i<j; ++i)
				{
					sounds[i] = tempArray[i];
				}
			}
		}
	}

	public class SoundManager : MonoBehaviour { 

		private static SoundManager _instance;
		public AudioMixer audioMixer;
		protected AudioMixerSnapshot _currentSnapshot=null;
		
		List<AudioSource> _pausedSources;
		
		AudioMixerSnapshot _unfocusSnapshot=null;

		/// <summary>
		/// The zone whose ambience is current and the zone it replaced; when the current zone is
		/// left while callers remain, the previous one becomes current again.
		/// </summary>
		SoundZoneTrigger currSoundTrigger=null;
		SoundZoneTrigger prevSoundTrigger=null;

		public AudioSource envAudioSource1;
		public AudioSource envAudioSource2;
		/// <summary>
		/// Full ambience volume, read from envAudioSource1 in Awake before any fade changes it;
		/// both sources fade between 0 and this value.
		/// </summary>
		float _envAudioOriginalVolume=0.0f;
		protected AudioSource _currEnvAudioFadeInSource=null;
		/// <summary>
		/// Number of callers sharing the ambience clip now playing; EnvAudioFadeOut lets the clip
		/// go only when this reaches zero.
		/// </summary>
		protected int _envClipUsageCount=0;
		protected AudioSource _currEnvAudioFadeOutSource=null;
		/// <summary>
		/// Used by both fade coroutines but set only by EnvAudioFadeIn, so a plain fade-out reuses
		/// the last fade-in duration.
		/// </summary>
		protected float _fadeDuration=0.0f;

		public float soundOnTime=1.0f;

		/// <summary>
		/// Found by a scene search on first access and cached; the search runs again whenever the
		/// cached object is null or destroyed, and yields null if no SoundManager exists.
		/// </summary>
		public static SoundManager Instance { 
			get { 
				if(_instance==null)
					_instance = FindObjectOfType(typeof(SoundManager)) as SoundManager;
				return _instance; 
			} 
		}

		protected Dictionary<string,SurfaceSoundsSet> surfaceSetsDictionary = new Dictionary<string,SurfaceSoundsSet>();

		[HideInInspector]
		public SurfaceSoundsSet[] surfaceSets = new SurfaceSoundsSet[0];
		[HideInInspector]
		public string[] surfaceMatNames = new string[0];
		[HideInInspector]
		public string[] surfaceSetNames = new string[0];


		public Dictionary<string,SurfaceSoundsSet> SurfaceSetsDic
		{
			get{return surfaceSetsDictionary;}
		}

		public void _UpdateDictionary()
		{
			surfaceSetsDictionary.Clear();
			for(int i=0; i<surfaceSets.Length; ++i)
			{
				// Dictionary.Add throws on a repeated key, so two sets with the same name and
				// material stop the rebuild at the second.
				surfaceSetsDictionary.Add(surfaceSets[i].setName + " | " + surfaceSets[i].materialName, surfaceSets[i]);
			}
		}

		/// <summary>
		/// Searches the array, not the dictionary, so it also sees sets added or removed since the
		/// last rebuild; null when no pair matches.
		/// </summary>
		public SurfaceSoundsSet GetSurfaceSetFromList(string name, string mat)
		{
			for(int i=0; i<surfaceSets.Length; ++i)
			{
				if(surfaceSets[i].setName == name && surfaceSets[i].materialName == mat)
				{
					return surfaceSets[i];
				}
			}
			return null;
		}

		public SurfaceSoundsSet AddNewSurfaceSet(string name, string mat)
		{
			SurfaceSoundsSet set = new SurfaceSoundsSet();
			set.setName = name;
			set.materialName = mat;

			AddSurfaceSet(set,name,mat);

			return set;
		}

		public bool AddSurfaceSet(SurfaceSoundsSet set, string name, string mat)
		{
			// Sets are matched by reference, so a separate object with the same name and material
			// is still appended.
			int index = Array.IndexOf(surfaceSets,set);
			//if set exists
			if(index!=-1)
			{
				return false;
			}

			index = surfaceSets.Length;
			System.Array.Resize(ref surfaceSets, index+1);
			surfaceSets[index] = set;
			
			// Names and materials are appended only when new, so these arrays can be shorter than
			// surfaceSets.
			if(System.Array.IndexOf(surfaceSetNames, name) == -1)
			{
				index = surfaceSetNames.Length;
				System.Array.Resize(ref surfaceSetNames, index + 1);
				surfaceSetNames[index] = name;
			}
			if(System.Array.IndexOf(surfaceMatNames, mat) == -1)
			{
				index = surfaceMatNames.Length;
				System.Array.Resize(ref surfaceMatNames, index + 1);
				surfaceMatNames[index] = mat;
			}
			return true;
		}
		
		/// <summary>
		/// Does nothing for an unregistered set; otherwise removes it and its setName, leaving
		/// surfaceMatNames and the dictionary as they are until _UpdateDictionary runs.
		/// </summary>
		public void RemoveSurfaceSet(SurfaceSoundsSet set)
		{
			//takeout from array
			int index = Array.IndexOf(surfaceSets,set);
			if(index==-1)
				return;
			
			int count = surfaceSets.Length;
			// Taking index 1 out of [A, B, C] copies C into slot 1, and the resize then drops the
			// last slot, giving [A, C].
			for(int i=index; i<count-1;++i)
			{
				surfaceSets[i] = surfaceSets[i+1];
			}
			System.Array.Resize(ref surfaceSets, count - 1);

			index = Array.IndexOf(surfaceSetNames,set.setName);
			if(index != -1)
			{
				count = surfaceSetNames.Length;
				for(int i=index; i<count-1;++i)
				{
					surfaceSetNames[i] = surfaceSetNames[i+1];
				}
				System.Array.Resize(ref surfaceSetNames, count - 1);
			}
		}
		
		/// <summary>
		/// Same removal as RemoveSurfaceSet, except the set's materialName leaves surfaceMatNames
		/// instead of its setName.
		/// </summary>
		public void RemoveSurfaceMaterial(SurfaceSoundsSet set)
		{
			//takeout from array
			int index = Array.IndexOf(surfaceSets,set);
			if(index==-1)
				return;
			
			int count = surfaceSets.Length;
			for(int i=index; i<count-1;++i)
			{
				surfaceSets[i] = surfaceSets[i+1];
			}
			System.Array.Resize(ref surfaceSets, count - 1);

			index = Array.IndexOf(surfaceMatNames,set.materialName);
			if(index != -1)
			{
				count = surfaceMatNames.Length;
				for(int i=index; i<count-1;++i)
				{
					surfaceMatNames[i] = surfaceMatNames[i+1];
				}

				System.Array.Resize(ref surfaceMatNames, count - 1);
			}
		}

		void Awake()
		{
			if(envAudioSource1)
			{
				_envAudioOriginalVolume = envAudioSource1.volume;
			}
			_envClipUsageCount = 0;
			currSoundTrigger = prevSoundTrigger = null;
		}

		void Start()
		{
			_UpdateDictionary();
			SetMasterVolume(GameDataManager.Instance.PlayerSettings.SoundVolume);
		}

		public void OnPlayerDied()
		{
			_envClipUsageCount = 0;
			currSoundTrigger = prevSoundTrigger = null;
		}

		public void OnBeforeRespawnPlayer()
		{
		}

		public void SetMasterVolume(float value)
		{
			AudioListener.volume = value;
		}
		
		/// <summary>
		/// Moves to "Default" only when no snapshot has been set yet or the current one is
		/// "NoSound", so any other chosen snapshot is kept.
		/// </summary>
		public void FadeInSound()
		{
			//if no mixer or snapshot, fade to default
			if(_currentSnapshot==null || audioMixer.FindSnapshot("NoSound")==_currentSnapshot)
			{
				SetMixerSnapshot(audioMixer.FindSnapshot("Default"),soundOnTime);
			}
		}

		public void FadeOutSound()
		{
			SetMixerSnapshot(audioMixer.FindSnapshot("NoSound"),0.0f);
		}

		public AudioMixerSnapshot CurrentMixerSnapshot
		{
			get{return _currentSnapshot;}
		}
		
		public void SetMixerSnapshot(AudioMixerSnapshot snapshot, float time)
		{
			// Stored before the transition so FadeInSound and focus handling can compare against
			// it.
			_currentSnapshot=snapshot;

			snapshot.TransitionTo(time);
		}

		public void OnGamePaused()
		{
			// Only non-looping sources that are playing get paused, so looping sources keep
			// running; the list is rebuilt each pause.
			if(_pausedSources==null)
				_pausedSources = new List<AudioSource>();

			_pausedSources.Clear();
			
			AudioSource[] allAudioSources	= GameObject.FindObjectsOfType<AudioSource>();
			foreach(AudioSource audioS in allAudioSources)
			{
				if(!audioS.loop && audioS.isPlaying)
				{
					audioS.Pause();
					_pausedSources.Add(audioS);
				}
			}
		}

		/// <summary>
		/// OnGamePaused must have run first, since it creates this list.
		/// </summary>
		public void OnGameUnpaused()
		{
			foreach(AudioSource audioS in _pausedSources)
			{
				audioS.UnPause();
			}
		}

		/// <summary>
		/// Losing focus remembers the active snapshot and cuts to "NoSound"; regaining it restores
		/// that snapshot over 0.2 s. If none was active, sound stays on "NoSound" until FadeInSound
		/// runs.
		/// </summary>
		void OnApplicationFocus(bool hasFocus)
		{
			//pause mixer snapshot low
			if(hasFocus)
			{
				if(_unfocusSnapshot)
				{
					SetMixerSnapshot(_unfocusSnapshot,0.2f);
				}
				_unfocusSnapshot = null;
			}
			else
			{
				_unfocusSnapshot = _currentSnapshot;
				FadeOutSound();
			}
		}

		/// <summary>
		/// Uses the two sources as a crossfade pair, one fading in and the other fading out; does
		/// nothing unless both are assigned. Asking for the clip already fading in only raises the
		/// caller count.
		/// </summary>
		public void EnvAudioFadeIn(AudioClip clip, float fadeInDuration, SoundZoneTrigger zoneTrigger)
		{
			if(envAudioSource1 == null || envAudioSource2 == null)
				return;

			
			float startVolume = 0.0f;
			prevSoundTrigger = currSoundTrigger;
			currSoundTrigger = zoneTrigger;

			//if clip is already fading out just make it fade in
			if(_currEnvAudioFadeOutSource && _currEnvAudioFadeOutSource.clip == clip)
			{
				startVolume = _currEnvAudioFadeOutSource.volume;
				StopCoroutine("_EnvAudioFadeOut");
				_currEnvAudioFadeOutSource = null;
			}
			
			_fadeDuration = fadeInDuration;
			

			//if already in use
			if(_currEnvAudioFadeInSource!=null)
			{
				//cross-fade between clips
				if(_currEnvAudioFadeInSource.clip == clip)
				{
					_envClipUsageCount++;
					return;
				}
				else
				{
					//if in use with different clip
					_envClipUsageCount = 1;
					StopCoroutine("_EnvAudioFadeIn");
					
					//set last used fading source as fade out source and other as fade in source
					if(_currEnvAudioFadeInSource == envAudioSource1)
					{
						_currEnvAudioFadeOutSource = envAudioSource1;
						_currEnvAudioFadeInSource = envAudioSource2;
					}
					else
					{
						_currEnvAudioFadeOutSource = envAudioSource2;
						_currEnvAudioFadeInSource = envAudioSource1;
					}
					
					StopCoroutine("_EnvAudioFadeOut");
					StartCoroutine("_EnvAudioFadeOut");
				}
			}
			else if(_currEnvAudioFadeOutSource != null)//if clip is already in use and in use with different clip
			{
				if(_currEnvAudioFadeOutSource == envAudioSource1)
				{
					_currEnvAudioFadeInSource = envAudioSource2;
				}
				else
				{
					_currEnvAudioFadeInSource = envAudioSource1;
				}
				_envClipUsageCount = 1;
			}
			else
			{
				// 1 or 2 clips are being used
				AudioSource clipToFadeOut = null;
				// No fade running: a source already holding the clip is reused, adding a caller if
				// still playing; otherwise source 1 is taken when empty, else source 2. The other
				// source fades out if it holds a clip.
				if(envAudioSource1.clip == clip)
				{
					_currEnvAudioFadeInSource = envAudioSource1;
					clipToFadeOut = envAudioSource2;
					if(envAudioSource1.isPlaying)
						_envClipUsageCount++;
					else
						_envClipUsageCount = 1;
				}
				else if(envAudioSource2.clip == clip)
				{
					_currEnvAudioFadeInSource = envAudioSource2;
					clipToFadeOut = envAudioSource1;
					if(envAudioSource2.isPlaying)
						_envClipUsageCount++;
					else
						_envClipUsageCount = 1;
				}
				else
				{
					_envClipUsageCount = 1;
					if(envAudioSource1.clip == null)
					{
						_currEnvAudioFadeInSource = envAudioSource1;
						clipToFadeOut = envAudioSource2;
					}
					else 
					{
						_currEnvAudioFadeInSource = envAudioSource2;
						clipToFadeOut = envAudioSource1;
					}
				}

				// A source at 0.3 of a 0.6 target thus resumes its fade halfway instead of from
				// zero.
				if(_currEnvAudioFadeInSource.clip == clip)
				{
					startVolume = _currEnvAudioFadeInSource.volume;
				}

				if(clipToFadeOut.clip)
				{
					_currEnvAudioFadeOutSource = clipToFadeOut;
					StopCoroutine("_EnvAudioFadeOut");
					StartCoroutine("_EnvAudioFadeOut");
				}
			}

			if(_currEnvAudioFadeInSource.clip == clip && _currEnvAudioFadeInSource.volume == _envAudioOriginalVolume)
			{
				_currEnvAudioFadeInSource = null;
				return;
			}

			_currEnvAudioFadeInSource.clip = clip;

			if(_fadeDuration == 0.0f)
			{
				if(!_currEnvAudioFadeInSource.isPlaying)
					_currEnvAudioFadeInSource.Play();
				_currEnvAudioFadeInSource.volume = _envAudioOriginalVolume;
				_currEnvAudioFadeInSource = null;
				return;
			}

			_currEnvAudioFadeInSource.volume = startVolume;
			StartCoroutine("_EnvAudioFadeIn");
		}
		/// <summary>
		/// The exiting zone is first dropped from the current/previous pair; then, unless the clip
		/// is already fading out, the caller count drops and the method returns while callers
		/// remain. With none left it fades back to the previous zone's clip or fades this source
		/// out.
		/// </summary>
		public void EnvAudioFadeOut(AudioClip clip, float fadeOutDuration, SoundZoneTrigger zoneTrigger)
		{
			//if zones overlapping just restore zone that gets stopped
			if(zoneTrigger == prevSoundTrigger)
			{
				prevSoundTrigger = null;
			}
			else if(zoneTrigger == currSoundTrigger)
			{
				currSoundTrigger = null;
			}


			AudioSource fadingClip=null;
			if(envAudioSource1.clip == clip)
			{
				//if clip is being faded ignore that, since we know that the clip is currently going to get stopped
				if(_currEnvAudioFadeOutSource == null || _currEnvAudioFadeOutSource.clip != clip)
				{
					_envClipUsageCount --;
					if(_envClipUsageCount>0)
					{
						// A caller remains after the current zone was left, so the previous zone
						// becomes current again.
						if(currSoundTrigger == null)
						{
							currSoundTrigger = prevSoundTrigger;
							prevSoundTrigger = null;
						}
						return;
					}
				}
				fadingClip = envAudioSource1;
			}
			else if(envAudioSource2.clip == clip)
			{
				//if clip is being faded ignore that, since we know that the clip is currently going to get stopped
				if(_currEnvAudioFadeOutSource == null || _currEnvAudioFadeOutSource.clip != clip)
				{
					_envClipUsageCount --;
					if(_envClipUsageCount>0)
					{
						if(currSoundTrigger == null)
						{
							currSoundTrigger = prevSoundTrigger;
							prevSoundTrigger = null;
						}
						return;
					}
				}
				fadingClip = envAudioSource2;
			}
			else
			{
				return;
			}

			//already fading out another clip, stop it and set it to null
			if(_currEnvAudioFadeOutSource)
			{
				if(_currEnvAudioFadeOutSource.clip == clip)
				{
					return;
				}
				// A different clip is mid-fade: its clip is cleared and volume reset to full so
				// that source can be reused.
				_currEnvAudioFadeOutSource.clip = null;
				_currEnvAudioFadeOutSource.volume = _envAudioOriginalVolume;
				StopCoroutine("_EnvAudioFadeOut");
			}

			if(prevSoundTrigger)
			{
				// The previous zone's clip is requested over fadeOutDuration, and EnvAudioFadeIn
				// picks the sources and fades the other out.
				EnvAudioFadeIn(prevSoundTrigger.envAudioClip,fadeOutDuration, prevSoundTrigger);
			}
			else
			{
				
				_currEnvAudioFadeOutSource	= fadingClip;
				
				if(_currEnvAudioFadeInSource)
				{
					_currEnvAudioFadeOutSource.volume = _currEnvAudioFadeInSource.volume;
					//stop fade in process
					StopCoroutine("_EnvAudioFadeIn");
					_currEnvAudioFadeInSource = null;
				}
				
				StartCoroutine("_EnvAudioFadeOut");
			}
		}

		/// <summary>
		/// Linear ramp up to _envAudioOriginalVolume over _fadeDuration, starting where the current
		/// volume sits on that ramp: with 2 s, target 0.8 and current 0.2, elapsed starts at 2 *
		/// 0.2 / 0.8 = 0.5 s, leaving 1.5 s.
		/// </summary>
		IEnumerator _EnvAudioFadeIn()
		{
			if(!_currEnvAudioFadeInSource.isPlaying)
				_currEnvAudioFadeInSource.Play();

			float elapsedTime = _fadeDuration * _currEnvAudioFadeInSource.volume / _envAudioOriginalVolume;
			while(elapsedTime < _fadeDuration)
			{
				float k = elapsedTime / _fadeDuration;
				_currEnvAudioFadeInSource.volume = k* _envAudioOriginalVolume;

				yield return null;
				elapsedTime += Time.deltaTime;
			}
			_currEnvAudioFadeInSource.volume = _envAudioOriginalVolume;
			_currEnvAudioFadeInSource = null;
		}

		/// <summary>
		/// Mirror ramp to zero: with 2 s, target 0.8 and current 0.6, elapsed starts at 2 * (0.8 -
		/// 0.6) / 0.8 = 0.5 s and volume falls from 0.6. Afterwards the source is stopped and its
		/// clip cleared, which EnvAudioFadeIn treats as free.
		/// </summary>
		IEnumerator _EnvAudioFadeOut()
		{
			float elapsedTime = _fadeDuration * (_envAudioOriginalVolume - _currEnvAudioFadeOutSource.volume) / _envAudioOriginalVolume;
			while(elapsedTime < _fadeDuration)
			{
				float k = elapsedTime / _fadeDuration;
				_currEnvAudioFadeOutSource.volume = (1.0f-k) * _envAudioOriginalVolume;
				yield return null;
				elapsedTime += Time.deltaTime;
			}
			_currEnvAudioFadeOutSource.volume = 0.0f;
			_currEnvAudioFadeOutSource.Stop();
			_currEnvAudioFadeOutSource.clip = null;
			_currEnvAudioFadeOutSource = null;
		}

	}
}
