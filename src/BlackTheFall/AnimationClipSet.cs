/*
 * Hands out clips from a list, either cycling in order or picking at random when shuffle is set.
 * Subclasses can pass another list to the shared picker.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	public class AnimationClipSet : MonoBehaviour
	{
		public List<AnimationClip>  clips;
		public bool					shuffle;
		
		protected int				_index;
		
		void Awake()
		{
			_index = 0;
		}
		
		public virtual AnimationClip GetNextClip()
		{
			return _GetNextClip(clips);
		}
		
		
		/// <summary>
		/// Returns null for an empty list. In order mode, three clips come back as 0, 1, 2, 0 and
		/// so on. Shuffle ignores _index and leaves it unchanged.
		/// </summary>
		protected AnimationClip _GetNextClip(List<AnimationClip> clipList)
		{
			if (clipList.Count == 0) return null;
			
			AnimationClip newClip = clipList[_index];
			
			if (shuffle)
				newClip = clipList[Random.Range (0, clipList.Count)];
			else
				_index = (_index + 1) % clipList.Count;
			
			return newClip;
		}
	}
}
