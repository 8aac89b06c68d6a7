/*
 * Flux graph node that makes a character look at a target object and reports when it starts
 * aligning. Start fetches the controller and target if needed, subscribes OnAlignToTarget and
 * calls SetLookAtTarget with the node's settings. Stop unsubscribes and clears the look-at over
 * stopTransition. Changing Target while looking retargets at once.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Look at target",
					 "Characters",
					 "0.7 0.7 1",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class CharLookAtTarget : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputDataPort("Target", "OnSetTarget")]
		GameObjectPort targetObject;
		[InputCommandPort("Start", "OnStart")]
		CommandPort start;
		[InputCommandPort("Stop", "OnStop")]
		CommandPort stop;
		[OutputCommandPort("Aligned")]
		CommandPort aligned;

		public float transitionTime = 1.0f;
		public CommonCharController.LOOKAT_PRIORITY lookAtPriority = CommonCharController.LOOKAT_PRIORITY.Normal;
		public float turnSpeed = 0;
		public float stopTransition =1.0f;
		public bool useSearchAnim = false;
		public bool turnIfNeeded = true;
		public float chgAngleSpeed = 180.0f;
		CommonCharController _controller;
		bool _looking;
		GameObject _currentTarget;
		public bool restorePrevTarget = true;
		public bool staticTarget = true;

		#region implemented abstract members of Node

		protected override void _Reset ()
		{
			if(_controller)
			{
				_controller.OnStartLookAtTargetHandler -= OnAlignToTarget;
				_controller = null;
			}
			_currentTarget = null;
			_looking = false;
		}
		
		#endregion

		private void OnChar()
		{
			if(character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
			}
		}
		
		private void OnSetTarget()
		{
			// A target that arrives before any controller is ignored; OnStart calls this again
			// after fetching the controller.
			if(_controller)
			{
				_currentTarget = targetObject.Value;
				if(_looking && _controller)
				{
					_controller.SetLookAtTarget(_currentTarget, transitionTime, chgAngleSpeed, (uint)lookAtPriority, useSearchAnim, turnIfNeeded, turnSpeed, restorePrevTarget, staticTarget);
				}
			}
		}
	
		private void OnStart()
		{
			if(_controller == null)
			{
				OnChar();
			}
			if(_currentTarget == null)
			{
				OnSetTarget();
			}
			if(_controller && _currentTarget)
			{
				// Removing before adding keeps a single subscription when Start fires repeatedly.
				_controller.OnStartLookAtTargetHandler -= OnAlignToTarget;
				_controller.OnStartLookAtTargetHandler += OnAlignToTarget;
				_controller.SetLookAtTarget(_currentTarget, transitionTime, chgAngleSpeed, (uint)lookAtPriority, useSearchAnim, turnIfNeeded, turnSpeed, restorePrevTarget, staticTarget);
				_looking = true;
			}
		}
		
		private void OnStop()
		{
			if(_controller == null)
			{
				OnChar();
			}
			if(_controller)
			{
				_controller.OnStartLookAtTargetHandler -= OnAlignToTarget;
				// The look-at is cleared only if it still points at this node's target, or if no
				// target was set. A different target set since then is left in place.
				if(_controller.GetLookAtTarget() == _currentTarget || _currentTarget == null)
				{
					_controller.SetLookAtTarget(null, stopTransition, chgAngleSpeed, (uint)lookAtPriority, false, true, turnSpeed, restorePrevTarget, false);
				}
				_looking = false;
			}
		}

		private void OnAlignToTarget(GameObject target)
		{
			// The handler removes itself, so each Start yields at most one Aligned.
			_controller.OnStartLookAtTargetHandler -= OnAlignToTarget;
			aligned.Activate();
		}
	}
}
