/*
 * Makes Object keep a fixed offset from Target between Start and Stop, re-placing it every frame.
 * Start captures the offset, and Update or FixedUpdate applies it, depending on the `fixedUpdate`
 * flag.
 */
using UnityEngine;

namespace Flux
{
    [UnityEngine.AddComponentMenu("")]
	[NodeDescription("Follow", "Transform", "0.5 0.7 1")]
	public class FollowNode : Node
	{
		[InputCommandPort("Start", "OnStart")]
		private CommandPort start;
		[InputCommandPort("Stop", "OnStop")]
		private CommandPort stop;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Target", "")]
		private GameObjectPort target;

		public bool fixedUpdate;
		public bool useOffset = true;

		private bool _following;

		/// <summary>
		/// Target minus object at Start. Example: target (5,0,0) and object (2,0,0) give (3,0,0),
		/// so the object stays 3 units behind on x.
		/// </summary>
		private Vector3 offsetPosition;

		protected override void _Reset ()
		{
			_following = false;
		}

		private void OnStart()
		{
			if (obj.Value == null || target.Value == null)
			{
				// Missing objects leave following off, so the per-frame methods never read the
				// ports.
				return;
			}
			_following = true;
			if (useOffset)
			{
				offsetPosition = target.Value.transform.position - obj.Value.transform.position;
			}
			else
			{
				offsetPosition = Vector3.zero;
			}

		}

		private void OnStop()
		{
			_following = false;
		}

		private void FixedUpdate()
		{
			// Only one of the two loops moves the object, chosen by `fixedUpdate`.
			if (_following && fixedUpdate)
			{
				obj.Value.transform.position = target.Value.transform.position - offsetPosition;
			}
		}

		private void Update()
		{
			if (_following && !fixedUpdate)
			{
				obj.Value.transform.position = target.Value.transform.position - offsetPosition;
			}
		}
	}

}
