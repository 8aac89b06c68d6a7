/*
 * Plays one-shot sounds on the assigned AudioSource when Play arrives: the fixed clip, the next
 * clip of the clip set, or both at once when both are assigned.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[AttachToObject(typeof(AudioSource))]
	[NodeDescription("Play sound", "Components", "1 0.82 0.026")]
	public class PlaySoundNode : Node
	{
		[InputCommandPort("Play", "OnPlay")]
		private CommandPort play;
		
		public AudioSource   audioSource;					// audio source to play sound
		public AudioClip	 audioClip;						// sound clip to play

		public AudioClipSet	audioClipSet;
				
		public PlaySoundNode() : base() {}
		
		protected override void _Init()
		{
			if (audioSource==null)
				NodeError("SoundSourceNode does not have an assigned audio source!");
		}
		
		private void OnPlay()
		{ 
			// PlayOneShot layers the sound over anything already playing on the source instead of
			// replacing its clip.
			if (audioClip!=null)
				audioSource.PlayOneShot(audioClip);
			
			if (audioClipSet!=null)
				audioSource.PlayOneShot(audioClipSet.GetNextClip());
		}
	}
}
