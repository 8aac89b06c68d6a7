/*
 * Turns the events of one DesignatorTarget into command outputs for focus, unfocus, select,
 * deselect and denied. _Init subscribes to all five events. Each handler returns early after the
 * Disable input, and Enable resumes relaying. Focus and select write the Valid and Color data
 * ports before firing, so nodes reacting to the command read the values of that same event.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Designator target", "Characters", "0.7 0.7 1")]
	public class DesignatorTargetNode : Node
	{
		public DesignatorTargetNode() : base() {

		}
		
		[InputCommandPort("Enable", "OnEnableNode")]
		private CommandPort on;
		
		[InputCommandPort("Disable", "OnDisableNode")]
		private CommandPort off;
		
		[OutputCommandPort("Focus")]
		private CommandPort focus;
		
		[OutputCommandPort("Unfocus")]
		private CommandPort unfocus;
		
		[OutputCommandPort("Select")]
		private CommandPort select;
		
		[OutputCommandPort("Deselect")]
		private CommandPort deselect;
		
		[OutputDataPort("Valid", "")]
		private DataPort<bool> valid;
		
		[OutputCommandPort("Denied")]
		private CommandPort denied;
		
		[OutputDataPort("Color", "")]
		private DataPort<Color> outColor;
		
		public DesignatorTarget target;

		/// <summary>
		/// Starts true, so events are relayed until Disable is received.
		/// </summary>
		protected bool _active = true;
		
		protected override void _Init()
		{
			if (target) 
			{		
				// Each event is removed before it is added, so repeated initialisation leaves a
				// single subscription; a new delegate with the same target and method compares
				// equal, so the removal matches the earlier one.
				target.OnFocusTargetHandler -= new DesignatorTarget.OnFocusTarget(OnFocusTarget);
				target.OnFocusTargetHandler += new DesignatorTarget.OnFocusTarget(OnFocusTarget);			
				
				target.OnUnfocusTargetHandler -= new DesignatorTarget.OnUnfocusTarget(OnUnfocusTarget);
				target.OnUnfocusTargetHandler += new DesignatorTarget.OnUnfocusTarget(OnUnfocusTarget);	

				target.OnSelectTargetHandler -= new DesignatorTarget.OnSelectTarget(OnSelectTarget);
				target.OnSelectTargetHandler += new DesignatorTarget.OnSelectTarget(OnSelectTarget);		
				
				target.OnDeselectTargetHandler -= new DesignatorTarget.OnDeselectTarget(OnDeselectTarget);
				target.OnDeselectTargetHandler += new DesignatorTarget.OnDeselectTarget(OnDeselectTarget);	
	
				target.OnDeniedHandler -= new DesignatorTarget.OnDenied(OnDenied);
				target.OnDeniedHandler += new DesignatorTarget.OnDenied(OnDenied);					
			} 
			else 
			{			
				// Without a target nothing is subscribed, and the node never fires.
				NodeError("DesignatorTargetNode has no target!");
			}		
		}
		
		private void OnEnableNode()
		{
			_active = true;
		}
		
		private void OnDisableNode()
		{
			_active = false;
		}		
		
		private void OnFocusTarget(bool validFocus, Color highlightColor)
		{
			// Events that arrive while the node is disabled are dropped, not queued, and they do
			// not update Valid or Color.
			if (!_active)
				return;
			
			outColor.Value = highlightColor;
			valid.Value = validFocus;
			focus.Activate();
		}
		
		private void OnUnfocusTarget()
		{
			if (!_active)
				return;
			
			unfocus.Activate();
		}
		
		private void OnSelectTarget(bool validSelect, Color highlightColor)
		{
			if (!_active)
				return;
			
			outColor.Value = highlightColor;
			valid.Value = validSelect;
			select.Activate();
		}
		
		private void OnDeselectTarget()
		{
			if (!_active)
				return;
			
			deselect.Activate();
		}
		
		private void OnDenied()
		{
			if (!_active)
				return;
			
			denied.Activate();
		}		
	}
}
