/*
 * Flux graph node that makes the player camera follow an arbitrary target instead of the player,
 * and undoes it. Enable hands the Target transform to the camera's ImpersonatePlayer and, when
 * _focusDOF is set, moves the DepthOfFieldScatter focus onto it. Disable passes null and returns
 * the focus to the player controller's bip01. _Reset runs Disable, so resetting the graph hands
 * the camera back.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Camera follow",
					 "Animation",
					 "1 0.52 0.8",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class CameraFollowNode : Node
	{
		[InputDataPort("Target", "")]
		GameObjectPort targetObject;
		[InputCommandPort("Enable", "OnEnableFollow")]
		CommandPort on;
		[InputCommandPort("Disable", "OnDisableFollow")]
		CommandPort off;
		public bool _focusDOF;

		protected override void _Reset ()
		{
			OnDisableFollow();
		}

		private void OnEnableFollow()
		{
			// Without a target, neither the camera nor the depth-of-field focus is touched.
			if(targetObject.Value == null)
			{
				return;
			}

			PlayerCameraController cam = GameManager.Instance.PlayerCamera;
			if (cam) 
			{
				cam.ImpersonatePlayer(targetObject.Value.transform);
			}

			if(_focusDOF && GameManager.Instance && GameManager.Instance.PlayerCamera)
			{
				DepthOfFieldScatter dof = GameManager.Instance.PlayerCamera.GetComponent<DepthOfFieldScatter>();
				if(dof)
				{
					dof.focalTransform = targetObject.Value.transform;
				}
			}
		}
		
		private void OnDisableFollow()
		{
			PlayerCameraController cam = GameManager.Instance.PlayerCamera;
			if (cam) 
			{
				cam.ImpersonatePlayer(null);
			}
			
			if(_focusDOF && GameManager.Instance && GameManager.Instance.PlayerCamera && GameManager.Instance.PlayerController)
			{
				DepthOfFieldScatter dof = GameManager.Instance.PlayerCamera.GetComponent<DepthOfFieldScatter>();
				if(dof)
				{
					dof.focalTransform = GameManager.Instance.PlayerController.bip01;
				}
			}
		}
	}
}
