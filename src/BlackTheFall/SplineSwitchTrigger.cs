/*
 * Trigger volume that moves the player's character onto another spline when the player trigger
 * enters. With no spline assigned, it acts as a scene exit instead. OnTriggerEnter picks one of
 * three paths. A scene jump fades out, waits for the spline, holds one second, then fades in. An
 * exit whose next scene is still loading fades and holds until it loads. Any other entry switches
 * at once. The switch recomputes the distance on the new spline, then adjusts the camera and
 * optionally flips facing. Fades drive the camera's ExposureTool from 0 to -1 and back, with
 * player input off throughout.
 */
using UnityEngine;
using System.Collections;

namespace BlackTheFall
{
	public class SplineSwitchTrigger : BaseTrigger
	{
		public Spline spline;
		public bool changeOrientation;
		public GameObject target;
		public bool cameraWarp;
		public bool jumpScene;
		public float camInertiaDuration;
		public float camPosInertia = 0.99f;
		public float camRotInertia = 0.99f;

		private void Awake ()
		{
			gameObject.layer = Utils.c_layer_ZoneTrigger;
			// An unassigned spline marks this trigger as the scene exit, so the scene's manager
			// records this transform as its end position.
			if (spline == null) {
				// campo spline no asignado en el editor de Unity (es una de las salidas de escena)
				SceneManager sm =  GameManager.Instance.GetScene (this.gameObject.scene);
				if (sm != null) {
					sm.sceneEndPos = transform;
				}
			}
		}

		void SwitchSwpline (SplineCharController character)
		{
			if (spline != null) {
				if (jumpScene) {
					//Scene salto a la scena del spline
					SceneManager sm = GameManager.Instance.GetScene (spline.gameObject.scene);
					if (sm != null) {
						sm.ActivateStubs ();
					}

				}
				float newDistanceOnSpline = 0f;
				if (target == null) {
					if (character.CurrentSpline == spline) {
						// The closest-point parameter times length gives a distance along the
						// spline. If the character is already on this spline within one unit of
						// it, only the camera inertia changes and the switch is skipped.
						newDistanceOnSpline = spline.GetClosestPointParam (character.transform.position, iterations: 5) * spline.Length;
						if (Mathf.Abs (character.CharDistanceOnSpline - newDistanceOnSpline) < 1f) {
							if (camInertiaDuration != 0) {
								GameManager.Instance.PlayerCamera.ChangeInertia (camPosInertia, camRotInertia, camInertiaDuration);
							}
							return;
						}
					} else {
						// mejora para las grandes escaleras
						Ray ray = new Ray (character.transform.position, Vector3.up);
						// Coming from another spline, the closest point is taken to a vertical ray
						// through the character instead of to its position.
						newDistanceOnSpline = spline.GetClosestPointParamToRay (ray, iterations: 5) * spline.Length;
					}
					character.ChangeCurrentSpline (spline, newDistanceOnSpline);
				} else {
					// With a target, the new distance comes from the target's position, and the
					// character's height is reset to the target's y.
					newDistanceOnSpline = spline.GetClosestPointParam (target.transform.position, iterations: 5) * spline.Length;
					character.ChangeCurrentSpline (spline, newDistanceOnSpline);
					character.ResetSplinePosition (target.transform.position.y);
				}
				// A warp teleports the camera; inertia changes apply only when there is no warp.
				if (cameraWarp) {
					if (GameManager.Instance.PlayerCamera) {
						GameManager.Instance.PlayerCamera.ActivateTeleport ();
					}
				} else if (camInertiaDuration != 0) {
					GameManager.Instance.PlayerCamera.ChangeInertia (camPosInertia, camRotInertia, camInertiaDuration);
				}
				if (changeOrientation) {
					// Facing 1 becomes -1, and any other value becomes 1.
					if (character.FacingDirection == 1) {
						character.SetFacingDirection (-1, 500f, 50f);
					} else {
						character.SetFacingDirection (1, 500f, 50f);
					
					}
				}
			}
		
		}

		IEnumerator WaitForSpline (SplineCharController character)
		{
			// Checks once per frame until a spline is assigned, then switches.
			while (spline == null) {
				yield return null;
			}
			SwitchSwpline (character);
		}

		IEnumerator FadeSwitch (SplineCharController character)
		{
			GameManager.Instance.PlayerController.EnablePlayerInput (false);
			
			ExposureTool cameraExposure = GameManager.Instance.PlayerCamera.GetComponent< ExposureTool > ();
			float startTime = Time.time;
			// Exposure falls linearly from 0 toward -1 over 0.35 s, e.g. 0.175 s in gives -0.5.
			// The loop stops short, so the next line pins it at -1.
			while (Time.time - startTime < 0.35f) {
				cameraExposure.Exposure = -(Time.time - startTime) / 0.35f;
				yield return null;
			}
			cameraExposure.Exposure = -1;
			
			yield return StartCoroutine (WaitForSpline (character));
			
			// Wait some time
			yield return new WaitForSeconds (1);
			
			startTime = Time.time;
			// Exposure rises from -1 to 0 over 0.65 s, e.g. 0.325 s in gives -0.5.
			while (Time.time - startTime < 0.65f) {
				cameraExposure.Exposure = (Time.time - startTime) / 0.65f - 1f;
				yield return null;
			}
			cameraExposure.Exposure = 0;
			
			GameManager.Instance.PlayerController.EnablePlayerInput (true);
        
		}

		IEnumerator FadeSwitchLoad (SplineCharController character)
		{
			GameManager.Instance.PlayerController.EnablePlayerInput (false);
			
			ExposureTool cameraExposure = GameManager.Instance.PlayerCamera.GetComponent< ExposureTool > ();
			float startTime = Time.time;
			while (Time.time - startTime < 0.35f) {
				cameraExposure.Exposure = -(Time.time - startTime) / 0.35f;
				yield return null;
			}
			cameraExposure.Exposure = -1;
			
			SceneManager manager = GameManager.Instance.GetScene (this.gameObject.scene);
			// Keeps the screen dark until the scene manager reports the next scene loaded.
			while (!manager.IsNextSceneLoaded ()) {
				yield return null;
			}
			
			startTime = Time.time;
			while (Time.time - startTime < 0.65f) {
				cameraExposure.Exposure = (Time.time - startTime) / 0.65f - 1f;
				yield return null;
			}
			cameraExposure.Exposure = 0;
			
			GameManager.Instance.PlayerController.EnablePlayerInput (true);
        
		}

		void OnTriggerEnter (Collider other)
		{
			if (other.CompareTag ("PlayerTrigger")) {
				SceneManager manager = GameManager.Instance.GetScene (this.gameObject.scene);
				// On an exit trigger, FlushNextScene runs on every player entry, before a path is
				// chosen.
				if ((spline == null) && (manager != null)) {
					manager.FlushNextScene ();
				}
				SplineCharController character = null;
				PlayerZoneTrigger zoneTrigger = other.GetComponent< PlayerZoneTrigger > ();
				if ((zoneTrigger != null) && (zoneTrigger.controller != null)) {
					// The character is null when the controller is not a SplineCharController.
					character = zoneTrigger.controller as SplineCharController;
					if (jumpScene) {
						StartCoroutine (FadeSwitch (character));
					} else if (spline == null && manager != null && !manager.IsNextSceneLoaded()) {
						StartCoroutine (FadeSwitchLoad (character));
					} else {
						SwitchSwpline (character);
					}
					
				}
				
			}
		
		}
	}
}
