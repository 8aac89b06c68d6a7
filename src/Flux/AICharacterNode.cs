/*
 * Exposes the game object of the character controlled by the brain that owns this action or state
 * graph.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Character", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIActionGraph), typeof(AIStateGraph)})]
	public class AICharacterNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[OutputDataPort("Out", "GetCharacter")]
		GameObjectPort character = null;

		AIBrain _brain = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			if (parentGraph.GetType() != typeof(AIActionGraph) && parentGraph.GetType() != typeof(AIStateGraph))
			{
				NodeError("Incorrect parent graph type for AI node!");
			}

			// The brain is looked up once here and cached, so GetCharacter later only reads from
			// the cache.
			if (parentGraph.GetType() == typeof(AIActionGraph))
			{
				_brain = (parentGraph as AIActionGraph).action.brain;
			}
			else
			{
				_brain = (parentGraph as AIStateGraph).state.brain;
			}
		}

		void GetCharacter()
		{
			// Runs as the handler named by the Out data port and fills the port with the
			// controller's game object.
			character.Value = _brain.controller.gameObject;
		}
	}
}
