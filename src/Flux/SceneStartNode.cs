/*
 * Fires Out when the assigned SceneManager raises its start event; with no manager assigned, init
 * subscribes nothing.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Scene start","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class SceneStartNode : Node
    {
		[OutputCommandPort("Out")]
		private CommandPort		output;

		[HideInInspector]
		public SceneManager		sceneManager;

		protected override void _Init()
		{
			if(sceneManager != null)
			{
				sceneManager.StartEventHandler -= Run;
				sceneManager.StartEventHandler += Run;
			}
		}

		public void Run()
		{
			output.Activate();
		}
	}
}
