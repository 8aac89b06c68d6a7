/*
 * Flux graph node that plays a USSequencer cutscene from the start, optionally blocking player
 * input and pausing the player camera while it runs. Run hooks PlaybackFinished and AfterUpdate on
 * the sequence and plays it. Playback ending and the Stop command both go through
 * SequenceFinished, which stops the sequence, fires End and starts a coroutine that unpauses the
 * camera and re-enables input. While _running, AfterUpdate adds the camera's current shake offset
 * to its position each sequencer update.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using JaltaVan;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Cutscene",
					 "Animation",
					 "1 0.52 0.8",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class CutsceneNode : Node
	{
		[InputCommandPort("Run", "OnRun")]
		CommandPort run;
		[InputCommandPort("Stop", "OnStop")]
		CommandPort stop;
		[OutputCommandPort("End")]
		CommandPort end;
		public USSequencer sequence;
		public bool pausePlayerCamera = true;
		public bool blockPlayerInput = true;
		protected bool _running;

		protected override void _Init()
		{
			if(sequence == null)
			{
				NodeError("CutsceneNode has no sequence!");
			}
		}
		
		protected override void _Reset ()
		{
			_running = false;
		}
		
		private void OnStop()
		{
			SequenceFinished(sequence);
		}

		private void OnRun()
		{
			if(blockPlayerInput)
			{
				BlackTheFall.InputController.EnableInput(false);
				BlackController player = GameObject.FindObjectOfType<BlackController>();
				if(player)
				{
					player.ResetInput(true);
				}
			}

			if(pausePlayerCamera)
			{
				PlayerCameraController cam = BlackTheFall.GameManager.Instance.PlayerCamera;
				if(cam)
				{
					cam.UpdateWithoutInertia();
					cam.Pause = true;
				}
			}

			// Removing each handler before adding it keeps repeated Run commands from subscribing
			// twice.
			sequence.PlaybackFinished -= SequenceFinished;
			sequence.PlaybackFinished += SequenceFinished;

			sequence.AfterUpdate -= AfterUpdate;
			sequence.AfterUpdate += AfterUpdate;

			sequence.RunningTime = 0.0f;
			sequence.Play();
			_running = true;
		}

		private void SequenceFinished(USSequencer sequence)
		{
			// With neither flag set, no coroutine starts and _running stays true until _Reset.
			if(blockPlayerInput || pausePlayerCamera)
			{
				StartCoroutine(RestorePlayerCamera());
			}
			// Only AfterUpdate is unhooked here. PlaybackFinished stays subscribed, and Run
			// removes and re-adds it next time.
			sequence.AfterUpdate -= AfterUpdate;

			sequence.Stop();			
			end.Activate();
		}

		protected void AfterUpdate(USSequencer sequencer, float newRunningTime)
		{
			if(_running)
			{
				//Check for shake
				PlayerCameraController cam = GameManager.Instance.PlayerCamera;
				if(cam)
				{
					Vector3 shake;
					cam.GetCameraCurrShake(out shake, true);
					cam.transform.position += shake;
				}
			}
		}

		IEnumerator RestorePlayerCamera()
		{
			if(pausePlayerCamera)
			{
				PlayerCameraController camController = null;
				// Retries every half second until a player camera exists, and only then clears
				// _running and restores input.
				do
				{
					camController = BlackTheFall.GameManager.Instance.PlayerCamera;
					if(camController)
					{
						camController.Pause = false;
						camController.ActivateTeleport();
					}
					else
					{
						yield return new WaitForSeconds(0.5f);
					}
				}while(camController == null);
			}
			// When pausePlayerCamera is off, the coroutine reaches this point at once, so input
			// returns as soon as the cutscene ends.
			_running = false;
			if(blockPlayerInput)
			{
				BlackTheFall.InputController.EnableInput(true);
			}
		}
	}
}
