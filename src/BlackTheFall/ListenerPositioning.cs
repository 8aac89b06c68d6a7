/*
 * Each Update, LateUpdate and FixedUpdate, places an audio listener between the player camera and
 * a follow transform or the player controller, weighted by posWeight, and copies the camera's
 * rotation. With the controller inactive or the camera paused, it holds the last known position.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class ListenerPositioning : MonoBehaviour
	{
		public AudioListener listener;

		public Vector3 posBias;
		public Transform followTransform;
		public float posWeight=1.0f;
		protected Vector3 _lastKnownPos;

		void Start()
		{
			// float.MaxValue in x marks that no position has been recorded, so the listener is not
			// moved there.
			_lastKnownPos = new Vector3(float.MaxValue,0.0f,0.0f);
		}

		void _UpdateListener()
		{
			if(listener && GameManager.Instance.PlayerCamera)
			{
				if(followTransform)
				{
					listener.transform.position = _lastKnownPos = Vector3.Lerp(GameManager.Instance.PlayerCamera.transform.position,followTransform.position,posWeight);
				}
				else
				{
					if(GameManager.Instance.PlayerController)
					{
						if(GameManager.Instance.PlayerController.isActiveAndEnabled==true && GameManager.Instance.PlayerCamera.Pause==false)
						{
							listener.transform.position = _lastKnownPos = Vector3.Lerp(GameManager.Instance.PlayerCamera.transform.position,GameManager.Instance.PlayerController.transform.position,posWeight);
						}
						else if(_lastKnownPos.x != float.MaxValue)
						{
							listener.transform.position = _lastKnownPos;
						}
					}
				}

				listener.transform.rotation = GameManager.Instance.PlayerCamera.transform.rotation;
			}
		}

		void Update () {
			_UpdateListener();
		}

		void LateUpdate () {
			_UpdateListener();
		}

		void FixedUpdate()
		{
			_UpdateListener();
		}

	}

}
