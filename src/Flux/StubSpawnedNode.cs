/*
 * Fires Out with the spawned object in the Object port whenever this node's scene manager reports
 * a spawned stub. The manager is looked up through GameManager for the node's own scene and kept
 * for later inits.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Stub spawned","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class StubSpawnedNode : Node
    {
		[OutputCommandPort("Out")]
		private CommandPort		output;

        [OutputDataPort("Object")]
        private GameObjectPort	obj;

		private SceneManager	_sceneManager;

		protected override void _Init()
		{
			if(_sceneManager == null && GameManager.Instance != null)
			{
				_sceneManager = GameManager.Instance.GetScene(gameObject.scene);
			}
			if(_sceneManager != null)
			{
				_sceneManager.StubSpawnedHandler -= Run;
				_sceneManager.StubSpawnedHandler += Run;
			}
		}

		public void Run(GameObject go)
		{
			// The object is set before firing so downstream nodes can read it.
			obj.Value = go;
			output.Activate();
		}
	}
}
