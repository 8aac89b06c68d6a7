/*
 * Adds extra clip lists to an AudioClipSet: list 0 means the base set's own clips, and list n
 * draws from clipLists[n-1].
 */
using UnityEngine;
using System.Collections.Generic;
 
namespace BlackTheFall
{
	public class MultiAudioClipList : AudioClipSet
	{
		public List<AudioClipList> clipLists;
		int _currentlist = 0;

		public int CurrentList
		{
			get {return _currentlist;}
			set 
			{
				// Capped at clipLists.Count; the index then wraps to the chosen list's length.
				_currentlist = Mathf.Min(value,clipLists.Count);
				if(_currentlist == 0)
					_index = _index % clips.Count;
				else
					_index = _index % clipLists[_currentlist-1].clips.Count;

			}
		}


		public override AudioClip GetNextClip()
		{
			if(_currentlist == 0)
				return base.GetNextClip();

			return _GetNextClip(clipLists[_currentlist - 1].clips);
		}
	}
}
