using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// One of the alternative clip lists of a MultiAudioClipList.
	/// </summary>
	[System.Serializable]
	public class AudioClipList
	{
		public List<AudioClip> clips;
	}
}
