/*
 * On Awake, moves this object's AudioSource playback position either to a random point in its clip
 * or to a fixed fraction of the clip. It logs a warning and stops when the source or clip is
 * absent.
 */
using UnityEngine;

public class AudioSourcePlaybackOffset : MonoBehaviour 
{
	public bool                 randomOffset;
	[Range(0f, 1f)]         
	public float                offsetValue;
	
	void Awake()
	{
		AudioSource source = GetComponent<AudioSource>();
		
		if(source == null){
			Debug.LogWarning("Audio Source not existent on " + transform.name);
			return;
		}
		
		AudioClip clip = source.clip;
		
		if(clip == null){
			Debug.LogWarning("Audio Clip not set on "  + transform.name);
			return;
		}
		
		// For example, a 10 s clip with offsetValue 0.25 starts at 2.5 s.
		source.time = randomOffset ? Random.Range(0f, clip.length) : clip.length * offsetValue;
	}
}
