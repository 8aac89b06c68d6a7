/*
 * Tests whether the brain on the Brain object is currently in the state named stateName, firing
 * Yes or No.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Check state", "AI", "0.7 0.8 1")]
	public class AIBrainInStateNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Check", "CheckState")]
		CommandPort check = null;

		[InputDataPort("Brain", "")]
		GameObjectPort brainObject = null;

		[OutputCommandPort("Yes")]
		CommandPort yes = null;

		[OutputCommandPort("No")]
		CommandPort no = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public string stateName = "";

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void CheckState()
		{
			if (brainObject.Value != null)
			{
				AIBrain brain = brainObject.Value.GetComponent<AIBrain>();

				if (brain != null)
				{
					// An exact string comparison of the current state's name; nothing fires when
					// the brain object or component is missing.
					if (brain.State.name == stateName)
					{
						yes.Activate();
					}
					else
					{
						no.Activate();
					}
				}
			}
		}
	}
}
