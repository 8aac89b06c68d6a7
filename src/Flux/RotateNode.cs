/*
 * Spins Object around `axis` continuously from Start until Stop, at a rate in degrees per second.
 * The rate comes from the Speed port when it is connected, otherwise from the `speed` field.
 * Rotation is about the object's own axes or world axes, chosen by `local`.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Rotate", "Transform", "0.5 0.7 1")]
	public class RotateNode : Node
	{
		[InputCommandPort("Start", "OnStart")]
		private CommandPort start;
		[InputCommandPort("Stop", "OnStop")]
		private CommandPort stop;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Speed", "")]
		private DataPort<float> inSpeed;

		public Vector3 axis;
		public float speed;
		bool _rotating;
		Transform _objTransform;
		public bool local = true;

		protected override void _Init()
		{
			_rotating = false;
		}

		protected override void _Reset()
		{
			_rotating = false;
			_objTransform = null;
		}

		private void OnStart()
		{
			// Rotation is flagged on even without an object, but Update also needs the transform
			// captured here, so nothing turns.
			_rotating = true;
			if (obj.Value != null)
			{
				_objTransform = obj.Value.transform;
			}
		}

		private void OnStop()
		{
			_rotating = false;
		}

		void Update()
		{
			if (_rotating && _objTransform != null)
			{
				// A connected Speed port takes over from the speed field.
				if (inSpeed.Connected)
				{
					if (local)
					{
						// Example: speed 90 and deltaTime 0.02 turn the object 1.8 degrees that
						// frame.
						_objTransform.Rotate(axis, inSpeed.Value * Time.deltaTime, Space.Self);
					}
					else
					{
						_objTransform.Rotate(axis, inSpeed.Value * Time.deltaTime, Space.World);
					}
				}
				else
				{
					if (local)
					{
						_objTransform.Rotate(axis, speed * Time.deltaTime, Space.Self);
					}
					else
					{
						_objTransform.Rotate(axis, speed * Time.deltaTime, Space.World);
					}
				}
				
			}
		}
	}

}
