/*
 * Relays ray enter and exit notifications about a Designator to whoever subscribed; RayEnter and
 * RayExit do nothing when no handler is attached.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class DesignatorTrigger : MonoBehaviour
	{
		#region Event management
		public delegate void OnRayEnter(Designator item);
		public event OnRayEnter OnRayEnterHandler;

		public delegate void OnRayExit(Designator item);
		public event OnRayExit OnRayExitHandler;

		public void RayEnter(Designator item)
		{
			if(OnRayEnterHandler != null)
			{
				OnRayEnterHandler(item);
			}
		}

		public void RayExit(Designator item)
		{
			if(OnRayExitHandler != null)
			{
				OnRayExitHandler(item);
			}
		}
		#endregion // Event management
	}
}
