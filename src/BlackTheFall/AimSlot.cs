/*
 * Holds an aim slot's target transform, turn and range flags, activation time, and a virtual
 * stickiness property.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class AimSlot : CharacterItemSlot
	{
		public Transform aimTarget;
	
		public bool fastTurn;
		public bool restrictRange;
		
		protected bool _sticky;
		
		public float activateTime = 0.2f;
		
		public virtual bool Sticky
		{
			get { return _sticky; }
			set { _sticky = value; }
		}
	}
}
