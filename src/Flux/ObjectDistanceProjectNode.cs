/*
 * While running, outputs how far along the segment from one object to the other Target's
 * projection lies, as a fraction from 0 to 1. Start stores the transforms once, and Update or
 * FixedUpdate recomputes the value each frame, depending on `fixedUpdate`. With `flipCycle` set,
 * reaching 1 swaps the segment's ends.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Projected distance", "Transform", "0.5 0.7 1")]
	public class ObjectDistanceProjectNode : Node
	{
		[InputCommandPort("Start", "OnStart")]
		private CommandPort start;
		[InputCommandPort("Stop", "OnStop")]
		private CommandPort stop;
		[InputDataPort("Target", "")]
		private GameObjectPort objTarget;
		[InputDataPort("Object A", "")]
		private GameObjectPort objA;
		[InputDataPort("Object B", "")]
		private GameObjectPort objB;
		[OutputDataPort("Distance", "")]
		private DataPort<float> dist;

		public bool fixedUpdate;
		public bool flipCycle;
		private bool _running;
		private bool _flip;

		private Transform _target;
		/// <summary>
		/// Slot 0 is the segment start and slot 1 the end; _SetTransforms fills them according to
		/// _flip.
		/// </summary>
		private Transform[] _objTransforms;

		public ObjectDistanceProjectNode()
		{

		}

		protected override void _Reset()
		{
			_flip = false;
		}

		protected override void _Init()
		{
			// The array is created only once and then reused, so _SetTransforms always has two
			// slots to fill.
			if (_objTransforms == null)
			{
				_objTransforms = new Transform[2];
			}
		}

		private void OnStart()
		{
			// A second Start while running is ignored and keeps the current transforms.
			if (_running)
			{
				return;
			}

			if (objA.Value && objB.Value && objTarget.Value)
			{
				_SetTransforms();
				_target = objTarget.Value.transform;
				_running = true;
			}
		}

		private void OnStop()
		{
			_running = false;
		}

		private void _SetTransforms()
		{
			if (_flip)
			{
				_objTransforms[0] = objB.Value.transform;
				_objTransforms[1] = objA.Value.transform;
			}
			else
			{
				_objTransforms[0] = objA.Value.transform;
				_objTransforms[1] = objB.Value.transform;
			}

		}

		private float _PointToSegment(Vector3 p, Vector3 a, Vector3 b)
		{
			// Returns the projection parameter t clamped to 0..1, not a distance. Example: a
			// (0,0,0), b (10,0,0), p (4,3,0) give t = 40/100 = 0.4.
			Vector3 ab = b - a;
			float sqrMag = Vector3.Dot(ab, ab);
			Vector3 ap = p - a;
			float t = Vector3.Dot(ap, ab) / sqrMag;

			if (t < 0.0f)
			{
				return 0.0f;
			}

			if (t > 1.0f)
			{
				return 1.0f;
			}

			return t;
		}


		private void _Update()
		{
			float floatDist = _PointToSegment(_target.position, _objTransforms[0].position, _objTransforms[1].position);
			dist.Value = floatDist;

			// When the target reaches the end, the ends are swapped and the next value counts up
			// again from the other object.
			if (floatDist == 1 && flipCycle)
			{
				_flip = !_flip;
				_SetTransforms();
			}
		}

		private void FixedUpdate()
		{
			if (!_running || !fixedUpdate)
			{
				return;
			}

			_Update();
		}


		private void Update()
		{
			if (!_running || fixedUpdate)
			{
				return;
			}

			_Update();
		}
	}

}
