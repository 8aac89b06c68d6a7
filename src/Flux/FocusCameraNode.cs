/*
 * Flux graph node that switches the player camera to the isolated view of a CameraTriggerCube for
 * a while, with player input disabled. Run starts ResetFocusCamera, which waits for duration
 * seconds or until Stop clears waitingForDuration. The coroutine then re-enables input and
 * releases the camera using the cube's transition.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Focus camera",
					 "Animation",
					 "1 0.52 0.8",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class FocusCameraNode : Node 
	{
		[InputCommandPort("Run", "OnRun")]
		CommandPort run;
		[InputCommandPort("Stop", "OnStop")]
		CommandPort stop;
		public float duration = 5.0f;
		public CameraTriggerCube cameraCube;

		bool waitingForDuration = false;

		protected override void _Init()
		{
			if(cameraCube == null)
			{
				NodeError("FocusCameraNode has no camera cube!");
			}
		}

		private void OnRun()
		{
			PlayerCameraController cam = GameObject.FindObjectOfType<PlayerCameraController>();
			if(cam)
			{
				cam.SetCameraTypeAsIsolated(cameraCube, cameraCube.Transition);
				BlackTheFall.InputController.EnableInput(false);
				BlackController player = GameObject.FindObjectOfType<BlackController>();
				if(player)
				{
					player.ResetInput(true);
				}
				StartCoroutine("ResetFocusCamera");
			}
		}

		private void OnStop()
		{
			// Stop only shortens the wait and has no effect when no coroutine is running.
			waitingForDuration = false;
		}

		IEnumerator ResetFocusCamera()
		{
			waitingForDuration = true;
			float time = 0.0f;
			// Time is summed from frame deltas, so duration 5 at 50 frames per second waits 250
			// frames. Stop ends the wait on the next frame.
			while(time < duration && waitingForDuration)
			{
				time += Time.deltaTime;
				yield return null;
			}

			PlayerCameraController camController = null;
			// If no camera exists when the wait ends, the search repeats every second, and input
			// stays disabled until one is found.
			do
			{
				camController = GameObject.FindObjectOfType<PlayerCameraController>();

				if(camController)
				{
					BlackTheFall.InputController.EnableInput(true);
					camController.SetCameraTypeAsIsolated(null, cameraCube.Transition);
				}
				else
				{
					yield return new WaitForSeconds(1.0f);
				}
			}while(camController == null);
		}
	}
}
