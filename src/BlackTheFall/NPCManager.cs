using UnityEngine;
using System;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// Scene-wide registry of NPC controllers and dynamic goto markers, reached through a lazily
	/// found singleton. Each Update destroys dynamic markers whose brain list is empty and drops
	/// entries for markers already destroyed.
	/// </summary>
	public class NPCManager : MonoBehaviour
	{
		private static NPCManager						_instance					= null;
		private List<CommonCharController>				_npcs						= null;
		private List<NPCGotoMarker>						_dynamicNpcMarkers			= null;
		private NPCSelectMarker							_selectMarker				= null;

		public static NPCManager Instance
		{
			get
			{
				// Searches the scene only while no instance is cached; returns null if the scene
				// has none.
				if(_instance == null)
				{
					_instance = GameObject.FindObjectOfType<NPCManager>();				
				}
				return _instance;
			}
		}
		
		public List<CommonCharController> NPCList
		{
			get { return _npcs; }
		}
		
		void Awake()
		{
			_npcs = new List<CommonCharController>();
			_dynamicNpcMarkers = new List<NPCGotoMarker>();
			_selectMarker = null;
		}
		
		public void RegisterNPC(CommonCharController npc)
		{
			// Registering the same controller twice throws.
			if (_npcs.IndexOf(npc) != -1)
			{
				throw new Exception("Npc [" + npc.name + "] was already registered with the manager!");
			}
			
			_npcs.Add(npc); 
		}

		public void HighlightNPC(CommonCharController npc, bool value)
		{ 
			npc.Selected = value;
		}
		
		// Update is called once per frame
		void Update () 
		{
			//Cleanup dynamic targets (those that are created during runtime and nobody's using
			for(int i=_dynamicNpcMarkers.Count-1; i>=0; --i)
			{
				// Walks backwards so RemoveAt does not skip the next entry; marker == false is
				// Unity's test for a destroyed object.
				NPCGotoMarker marker = _dynamicNpcMarkers[i];
				if((marker == false) || (marker.Dynamic && marker.npcs.Count == 0))
				{
					if(marker)
						Destroy(marker.gameObject);
					_dynamicNpcMarkers.RemoveAt(i);
				}
			}
		}
		
		/// <summary>
		/// Adds without duplicates; called from the marker's Dynamic setter.
		/// </summary>
		public void DynamicMarker(NPCGotoMarker marker, bool value)
		{
			if(value)
			{
				//This marker is now dynamic
				if(_dynamicNpcMarkers.Contains(marker) == false)
				{
					_dynamicNpcMarkers.Add (marker);
				}
			}
			else
			{
				_dynamicNpcMarkers.Remove(marker);
			}
		}
		
	}
}
