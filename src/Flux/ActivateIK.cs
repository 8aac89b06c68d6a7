/*
 * Flux graph node that drives one IK slot (m_IK) of a character. Enable points that slot at the
 * Target object with the configured weight, and Disable clears the target and sets the weight to
 * zero. The controller is cached from the Character port in OnChar and dropped by _Reset.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Activate IK",
					 "Characters",
					 "0.7 0.7 1",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class ActivateIK : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputDataPort("Target", "")]
		GameObjectPort targetObject;
		[InputCommandPort("Enable", "OnEnableIK")]
		CommandPort enable;
		[InputCommandPort("Disable", "OnDisableIK")]
		CommandPort disable;
		public CommonCharController.ANIM_IK_TARGET m_IK;
		public float weight = 1.0f;
		CommonCharController _controller;

		#region implemented abstract members of Node
		
		protected override void _Reset ()
		{
			_controller = null;
		}
		
		#endregion

		private void OnChar()
		{
			if(character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
			}
		}
		
		private void OnEnableIK()
		{
			// Enable never looks the controller up itself. Nothing happens unless the Character
			// port has fired since the last reset and a Target is present.
			if(_controller && targetObject.Value)
			{
				_controller.SetIKTarget(m_IK, targetObject.Value.transform);
				_controller.SetIKWeight(m_IK, weight, true);
			}
		}
		
		private void OnDisableIK()
		{
			if(_controller)
			{
				_controller.SetIKTarget(m_IK, null);
				_controller.SetIKWeight(m_IK, 0.0f, true);
			}
		}
	}
}
