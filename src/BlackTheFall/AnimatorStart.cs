/*
 * Each time the component is enabled, it restarts a chosen animator state and an optional audio
 * clip, both from one shared start time.
 */
using UnityEngine;

namespace BlackTheFall
{
public class AnimatorStart : MonoBehaviour
{

	public Animator animator = null;
	public string stateName;
	public bool randomTime = false;
	public AudioSource audioSource = null;
	public AudioClip audioClip = null;

	// Use this for initialization
	void Start ()
	{
	
	}

	void OnEnable ()
	{
		float startTime = 0;
		if (randomTime) {
			// Random.value lies in [0,1]. The animator reads it as normalized time and the audio
			// source reads it as seconds.
			startTime = Random.value;
		}
		if (animator) {
			animator.Play (stateName, layer: -1, normalizedTime: startTime);
		}
		if (audioSource && audioClip) {
			audioSource.clip = audioClip;
			audioSource.time = startTime;
			audioSource.Play ();
		}
	}
}
}
