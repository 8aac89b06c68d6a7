/*
 * Fires Enter or Exit when a Designator ray enters or leaves the assigned DesignatorTrigger; _Init
 * subscribes to both events and removes each one first, so a repeated init does not double the
 * outputs.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Designator trigger", "Characters", "0.7 0.7 1")]
	public class DesignatorTriggerNode : Node
	{
		public DesignatorTriggerNode() : base() {

		}
		
		[OutputCommandPort("Enter")]
		private CommandPort enter;
		
		[OutputCommandPort("Exit")]
		private CommandPort exit;

		
		public DesignatorTrigger trigger;

		protected override void _Init()
		{
			if (trigger) 
			{		
				trigger.OnRayEnterHandler -= new DesignatorTrigger.OnRayEnter(OnRayEnter);
				trigger.OnRayEnterHandler += new DesignatorTrigger.OnRayEnter(OnRayEnter);
				
				trigger.OnRayExitHandler -= new DesignatorTrigger.OnRayExit(OnRayExit);
				trigger.OnRayExitHandler += new DesignatorTrigger.OnRayExit(OnRayExit);		
			} 
			else 
			{			
				// With no trigger assigned nothing is subscribed, so neither output ever fires.
				NodeError("DesignatorTriggerNode has no trigger!");
			}		
		}

		private void OnRayEnter(Designator item)
		{
			enter.Activate();
		}
		
		private void OnRayExit(Designator item)
		{
			exit.Activate();
		}	
	}
}
