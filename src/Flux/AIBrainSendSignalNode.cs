/*
 * Passes the configured signal string to the brain found on the Brain object.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Send signal", "AI", "0.7 0.8 1")]
	public class AIBrainSendSignalNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Send", "SendSignal")]
		CommandPort send = null;

		[InputDataPort("Brain", "")]
		GameObjectPort brainObject = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public string signal = "";

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void SendSignal()
		{
			if (brainObject.Value != null)
			{
				AIBrain brain = brainObject.Value.GetComponent<AIBrain>();
				if (brain != null)
				{
					brain.Signal(signal);
					// Out fires only after the signal was delivered, so a missing brain ends the
					// flow silently.
					output.Activate();
				}
			}
		}
	}
}
