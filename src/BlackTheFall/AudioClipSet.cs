using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// Hands out audio clips in order, wrapping round, or at random when shuffle is set.
	/// </summary>
	public class AudioClipSet : MonoBehaviour
	{
		public List<AudioClip>  clips;
		public bool				shuffle;

		protected int			_index;

		void Awake()
		{
			_index = 0;
		}

		public virtual AudioClip GetNextClip()
		{
			return _GetNextClip(clips);
		}

		protected AudioClip _GetNextClip(List<AudioClip> clipList)
		{
			// An empty list gives null instead of an index error.
			if (clipList.Count == 0) return null;

			if (shuffle)
				return clipList[Random.Range(0, clipList.Count)];

			// The index may come from a longer list (MultiAudioClipList switches lists).
			AudioClip newClip = clipList[_index % clipList.Count];
			_index = (_index + 1) % clipList.Count;

			return newClip;
		}
	}
}
