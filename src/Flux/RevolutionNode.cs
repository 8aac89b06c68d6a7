/*
 * Flux node whose Set command moves a RevolutionCrowd to the stage chosen in the inspector,
 * APROACHING_WALL by default; a graph reset returns the crowd to IDLE.
 */
using UnityEngine;
using Flux;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Revolution", "Actors", "1 0.62 0.226")]
	public class RevolutionNode : Node
	{
		public RevolutionCrowd revolution;
		
		[InputCommandPort("Set", "SetStage")]
		CommandPort set;
		
		public RevolutionCrowd.REVOLUTION_STAGE stage = RevolutionCrowd.REVOLUTION_STAGE.APROACHING_WALL;
		
		protected override void _Reset()
		{
			revolution.Stage = RevolutionCrowd.REVOLUTION_STAGE.IDLE;
		}
		
		private void SetStage()
		{
			if(revolution) {
				revolution.Stage = stage;
			}
		}
	}
}
