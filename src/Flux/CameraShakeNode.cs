/*
 * Flux graph node that forwards its shake settings to the player camera's CameraShake each time
 * Run fires, and does nothing when there is no player camera.
 */
using UnityEngine;

namespace Flux
{
	[NodeDescription("Camera shake",
					 "Animation",
					 "1 0.52 0.8",
					 null,
					 null)]
	[AddComponentMenu("")]
	
	/// <summary>
	/// Camera shake.
	/// </summary>
	public class CameraShakeNode : Node
	{
		[InputCommandPort("Run", "OnShake")]
		CommandPort run;
		/// <summary>
		/// duration, amplitude and reduction are passed straight to CameraShake. The node does not
		/// read their two components itself.
		/// </summary>
		public Vector2 duration = new Vector2(0.2f, 0.2f);
		public Vector2 amplitude = new Vector2(0.3f, 0.7f);
		public Vector2 reduction = new Vector2(2.0f, 2.0f);
		public float changeRate = 0.01f;
		public bool controllerVibration = true;

		/// <summary>
		/// Shake.
		/// </summary>
		private void OnShake()
		{
			BlackTheFall.PlayerCameraController cam = BlackTheFall.GameManager.Instance.PlayerCamera;
			if(cam)
			{
				cam.CameraShake(amplitude, reduction, duration, changeRate, controllerVibration);
			}
		}
	}
}
