using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// Puts its object back as it was when the scene started whenever its checkpoint resets
	/// objects: active state, parent, local pose, a still rigidbody, and a "Reset" message to the
	/// object's own components (BreakableObject, triggers...).
	/// </summary>
	public class ResetObject : MonoBehaviour
	{
		public PlayerCheckpoint checkpoint;

		[HideInInspector]
		public bool registered;

		private bool _active;
		private Transform _parent;
		private Vector3 _position;
		private Quaternion _rotation;
		private Vector3 _scale;
		private bool _kinematic;

		void Awake()
		{
			_active = gameObject.activeSelf;
			_parent = transform.parent;
			_position = transform.localPosition;
			_rotation = transform.localRotation;
			_scale = transform.localScale;

			Rigidbody body = GetComponent<Rigidbody>();
			if (body != null)
				_kinematic = body.isKinematic;
		}

		void Start()
		{
			if (checkpoint != null && !registered)
				checkpoint.RegisterResetObject(this);
		}

		public void Run()
		{
			transform.SetParent(_parent, false);
			transform.localPosition = _position;
			transform.localRotation = _rotation;
			transform.localScale = _scale;

			Rigidbody body = GetComponent<Rigidbody>();
			if (body != null)
			{
				body.isKinematic = _kinematic;
				if (!_kinematic)
				{
					body.velocity = Vector3.zero;
					body.angularVelocity = Vector3.zero;
				}
			}

			gameObject.SetActive(_active);
			gameObject.SendMessage("Reset", SendMessageOptions.DontRequireReceiver);
		}
	}
}
