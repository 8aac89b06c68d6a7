/*
 * Finds the game object carrying an AIBrain, starting with the given entity and then its children.
 * Routes to Out with that object, or to None.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get Brain", "AI", "0.7 0.8 1")]
	public class AIGetBrainNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Get", "GetBrain")]
		CommandPort get = null;

		[InputDataPort("Entity", "")]
		GameObjectPort obj = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		[OutputCommandPort("None")]
		CommandPort none = null;

		[OutputDataPort("Brain", "")]
		GameObjectPort outBrain = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void GetBrain()
		{
			if (obj.Value != null)
			{
				if (obj.Value.GetComponent<AIBrain>() != null)
				{
					// The port carries the game object holding the brain, not the component, which
					// is what the brain input ports of the other nodes expect.
					outBrain.Value = obj.Value;
					output.Activate();
					return;
				}

				AIBrain childBrain = obj.Value.GetComponentInChildren<AIBrain>();
				if (childBrain != null)
				{
					outBrain.Value = childBrain.gameObject;
					output.Activate();
					return;
				}
			}
			// The Brain port is not cleared here, so it still holds its previous value.
			none.Activate();
		}
	}
}
