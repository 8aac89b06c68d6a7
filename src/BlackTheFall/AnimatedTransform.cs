/*
 * Each LateUpdate copies this object's world position, rotation and direction vectors into public
 * fields, so other code can read them after animation has run. When targetObject is set, it also
 * moves that object to the same position and rotation.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class AnimatedTransform : MonoBehaviour
	{
		[HideInInspector] public Vector3 position;
		[HideInInspector] public Quaternion rotation;
		[HideInInspector] public Vector3 forward;
		[HideInInspector] public Vector3 right;
		[HideInInspector] public Vector3 up;

		public GameObject			targetObject;

		private Transform			_transform;
		private Transform			_targetTransform;

		void Awake()
		{
			_transform = transform;
			UpdateTransform ();
		}

		/// <summary>
		/// Re-caches the transform and runs the LateUpdate step at once, so the fields and the
		/// target are current without waiting a frame.
		/// </summary>
		public void Reset()
		{
			_transform = transform;
			LateUpdate ();
		}

		void LateUpdate()
		{
			UpdateTransform ();

			if (targetObject) 
			{
				// The target's transform is cached on first use, so swapping targetObject later
				// does not change which transform is moved.
				if (_targetTransform == null) _targetTransform = targetObject.transform;

				_targetTransform.position = _transform.position;
				_targetTransform.rotation = _transform.rotation;
			}

		}

		private void UpdateTransform()
		{
			position = _transform.position;
			rotation = _transform.rotation;
			forward = _transform.forward;
			right = _transform.right;
			up = _transform.up;
		}
	}
}
