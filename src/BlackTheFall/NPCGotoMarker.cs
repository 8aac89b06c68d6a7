using UnityEngine;
using System;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// A destination that NPC brains bind to. It keeps the list of bound brains and registers
	/// itself with a DesignatorTarget. When Dynamic, it also registers with NPCManager, which
	/// destroys dynamic markers once no brain is bound.
	/// </summary>
	public class NPCGotoMarker : MonoBehaviour
	{
		public GotoTargetCollider	interactionMarker						= null; //Non-Trigger Collider for asserting proper navigation to destination
		private bool				_dynamic								= false;
		private DesignatorTarget	_target									= null;

		public List<NPCBrain>		npcs									= null;
	
		public DesignatorTarget Target
		{
			get
			{
				return _target;
			}
			set
			{
				if(value != _target)
				{
					_target = value;
					_target.AddMarker(this);
				}
			}
		}

		public bool Dynamic
		{
			get
			{
				return _dynamic;
			}
			set
			{
				_dynamic = value;
				NPCManager.Instance.DynamicMarker(this, value);
			}
		}

		/// <summary>
		/// Adds a brain at most once and creates the list on first use; removing a brain that is
		/// not bound does nothing.
		/// </summary>
		public void SetNPC(NPCBrain brain, bool value)
		{
			if(value)
			{
				if(npcs == null)
				{
					npcs = new List<NPCBrain>();
					npcs.Add(brain);
				}
				else
				{
					if(npcs.Contains(brain) == false)
					{
						npcs.Add(brain);
					}
				}
			}
			else
			{
				if(npcs != null)
				{
					npcs.Remove(brain);
				}
			}
		}

		void OnDestroy()
		{
			if(_target)
			{
				_target.RemoveMarker(this);
			}
		}
	}
}
