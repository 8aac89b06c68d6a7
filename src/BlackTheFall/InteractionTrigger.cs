/*
 * Marks an interaction site with a trigger volume. Characters that enter register with the site
 * and can raise enter and exit events. InteractionUse calls TryToInteract, which claims the site
 * for one character by setting _running and _interactingCharacter. It then chooses the start and
 * exit transforms from the character's facing and distance, and subscribes to that character's
 * exit, arrive and death callbacks. InteractionEnd, OnCharacterDeath or ResetSite later release
 * the claim. While _running is set, other characters are denied and enter and exit events are
 * suppressed.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace BlackTheFall
{
	public class InteractionTrigger : MonoBehaviour {
	    public string siteName;
	    public GameObject target;
        public Transform interactFacing;

        public GameObject forwardTarget;
	    public Transform forwardExitTarget;

        public float forwardFarDistance;
        public Transform forwardFarTarget;
	    public Transform forwardFarExitTarget;

        public float forwardPastDistance;
        public Transform forwardPastTarget;
	    public Transform forwardPastExitTarget;

        public Transform backwardTarget;
	    public Transform backwardExitTarget;

        public float backwardFarDistance;
        public Transform backwardFarTarget;
	    public Transform backwardFarExitTarget;

        public float backwardPastDistance;
        public Transform backwardPastTarget;
	    public Transform backwardPastExitTarget;

	    public bool faceTarget;

	    public float keepOnGroundSpeed;
	    public float keepOnGroundDelay;

	    public CameraTriggerCube cameraCube;

	    public bool isDynamic;

	    public bool activeInteraction = true;
	    public bool playerCanUse = true;
	    public bool npcCanUse = true;
	    [HideInInspector]
	    public SceneManager sceneManager;
	    /// <summary>
	    /// Set by a successful TryToInteract and cleared by InteractionEnd, OnCharacterDeath for
	    /// the interacting character, or ResetSite.
	    /// </summary>
	    bool _running;
		/// <summary>
		/// The last character whose collider entered; OnTriggerExit uses a local of the same name
		/// and does not change this field.
		/// </summary>
		CommonCharController _character;
		CommonCharController _interactingCharacter;

		List<CommonCharController> _charsInside;

		#region Triggers and Events

		public delegate void OnStartInteract(CommonCharController controller);
		public event OnStartInteract OnStartInteractEvent;

		public delegate void OnEndInteract(CommonCharController controller);
		public event OnEndInteract OnEndInteractEvent;

		public delegate void OnCharacterEnter(CommonCharController controller);
		public event OnCharacterEnter OnCharacterEnterEvent;

		public delegate void OnCharacterExit(CommonCharController controller);
		public event OnCharacterExit OnCharacterExitEvent;

	    public CommonCharController InteractingCharacter
	    {
	        get { return _interactingCharacter; }
	    }

		#endregion

		#region Unity methods
		/// <summary>
		/// Registration for reset happens only for non-dynamic sites whose sceneManager was
		/// assigned before Start runs; dynamic sites instead unregister from the player in
		/// OnDestroy.
		/// </summary>
		void Start()
		{
			_running = false;
			_interactingCharacter = null;
			_character = null;

			_charsInside = new List<CommonCharController>();

			if(Application.isPlaying)
			{
				MeshRenderer mesh = GetComponent<MeshRenderer>();

				if(mesh != null)
				{
					mesh.enabled = false;
				}
			}

			if(!isDynamic && sceneManager != null)
			{
				sceneManager.RegisterResetCollider(GetComponent<Collider>());
			}
		}

		void OnTriggerEnter(Collider other)
		{
			// && binds tighter than ||, so this reads as (player tag and playerCanUse) or ((NPC or
			// pet tag) and npcCanUse).
			if (other.CompareTag("PlayerTrigger") && playerCanUse || ((other.CompareTag("NPCTrigger") || other.CompareTag("PetTrigger")) && npcCanUse))
			{
				// NPC and pet colliders also need a PlayerTrigger component, whose controller is
				// taken as the character; colliders without one are ignored.
				PlayerTrigger playerTrigger = other.GetComponent<PlayerTrigger>();
				if(playerTrigger == null)
				{
					return;
				}

				_character = playerTrigger.controller;

				if(_character == null)
				{
					throw new Exception("EXCEPTION: Character entering the InteractionTrigger doesn't have a CommonCharController script attached!");
				}

				// The character registers even while another character is running the site; only
				// the enter event is held back.
				_character.RegisterInteraction(this);

				if(_running)
					return;

				if(activeInteraction && OnCharacterEnterEvent != null)
				{
					OnCharacterEnterEvent(_character);
				}
			}
		}

		void OnTriggerExit(Collider other)
		{
			if (other.CompareTag("PlayerTrigger") && playerCanUse || ((other.CompareTag("NPCTrigger") || other.CompareTag("PetTrigger")) && npcCanUse))
			{
				PlayerTrigger playerTrigger = other.GetComponent<PlayerTrigger>();
				if(playerTrigger == null)
				{
					return;
				}

				// This local hides the _character field, so the field still names the last
				// character that entered.
				CommonCharController _character = playerTrigger.controller;

				_character.UnregisterInteraction(this);

				if(_running)
					return;

				if(activeInteraction && OnCharacterExitEvent != null)
				{
					OnCharacterExitEvent(_character);
				}
			}
		}

		/// <summary>
		/// Subscribed only for the character claimed in TryToInteract. The exit event fires first.
		/// Then the site is released, its handlers are removed and the end event fires.
		/// </summary>
		void OnCharacterDeath(CommonCharController character)
		{
			if(OnCharacterExitEvent != null)
			{
				OnCharacterExitEvent(character);
			}

            character.UnregisterInteraction(this);

            if(character == _interactingCharacter)
			{
				character.OnCharacterDeathHandler -= OnCharacterDeath;
				character.DelExitFromInteractEventHandler (InteractionEnd);
				character.DelArriveToInteractEventHandler (InteractionStart);

                _running = false;
                _interactingCharacter = null;

				if(OnEndInteractEvent != null)
				{
					OnEndInteractEvent(character);
				}
			}
		}

	    void OnDestroy()
	    {
	        if(isDynamic && GameManager.Instance && GameManager.Instance.PlayerController)
	        {
	            GameManager.Instance.PlayerController.UnregisterInteraction(this);
	        }
	    }
		#endregion // Unity methods

		#region Interface
		/// <summary>
		/// Releases the site and removes the handlers from the interacting character without
		/// raising OnEndInteractEvent.
		/// </summary>
		public void ResetSite()
		{
			if(_interactingCharacter != null)
			{
				_interactingCharacter.OnCharacterDeathHandler -= OnCharacterDeath;
				_interactingCharacter.DelExitFromInteractEventHandler (InteractionEnd);
				_interactingCharacter.DelArriveToInteractEventHandler (InteractionStart);
			}

			_running = false;
			_interactingCharacter = null;
		}

		/// <summary>
		/// Subscribed to the character's exit-from-interact callback. The exit and arrive handlers
		/// are removed and the end event is raised for whichever controller calls. The death
		/// handler and the session log entry apply only when the caller is the interacting
		/// character.
		/// </summary>
		void InteractionEnd(CommonCharController controller)
		{
			if(_interactingCharacter == controller)
			{
				_running = false;

				if(GameManager.Instance != null 
					&& controller == GameManager.Instance.PlayerController
					&& GameManager.Instance.sessionLog != null)
				{
					GameManager.Instance.sessionLog.AddEvent("Interact Off", Time.realtimeSinceStartup, siteName, new GameSessionEventLocation(controller.transform.position));
				}

				_interactingCharacter.OnCharacterDeathHandler -= OnCharacterDeath;
			}
			controller.DelExitFromInteractEventHandler (InteractionEnd);
			controller.DelArriveToInteractEventHandler (InteractionStart);
			

			if(OnEndInteractEvent != null)
			{
				OnEndInteractEvent(controller);
			}

            // _interactingCharacter is still set here because it is cleared only at the end. So
            // the camera leaves isolated mode only when the player ends its own interaction, and
            // null is passed as the cube.
            if (cameraCube && _interactingCharacter == GameManager.Instance.PlayerController)
            {
                GameObject mainCamera = GameObject.FindGameObjectWithTag("MainCamera");
                if (mainCamera)
                {
                    PlayerCameraController controller2 = mainCamera.GetComponent<PlayerCameraController>();
                    if (controller2)
                    {
                        controller2.SetCameraTypeAsIsolated(null, cameraCube.Transition);
                    }
                }
            }

			_running = false;
			_interactingCharacter = null;
		}

		/// <summary>
		/// Added and removed together with InteractionEnd; it has no body.
		/// </summary>
		void InteractionStart(CommonCharController controller)
		{

		}
		/// <summary>
		/// Checks run in order: site running, site inactive, character state, then
		/// _ValidateInteraction. Only non-Black controllers get Denied set on the first two
		/// refusals. Because the session log entry is written before _ValidateInteraction, a
		/// subclass rejection is still logged for the player.
		/// </summary>
		bool TryToInteract(CommonCharController controller)
		{
			if(_running)
			{
				if(controller != GameManager.Instance.BlackController)
				{
					controller.Denied = true;
				}
				Debug.Log(controller + " Can't interact! (site is running!)");
				return false;
			}

			if(!activeInteraction)
			{
				if(controller != GameManager.Instance.BlackController)
				{
					controller.Denied = true;
				}
				
				Debug.Log(controller + " Can't interact! (site "+transform.parent.name+" is inactive!)");
				return false;
			}

	        if (!controller.CanInteract())
	        {
	            Debug.Log(controller + " Can't interact! (character state is invalid for interaction!)");
	            return false;
	        }

			if(GameManager.Instance != null 
				&& controller == GameManager.Instance.PlayerController
				&& GameManager.Instance.sessionLog != null)
			{
				GameManager.Instance.sessionLog.AddEvent("Interact", Time.realtimeSinceStartup, siteName, new GameSessionEventLocation(controller.transform.position));
			}

			if(!_ValidateInteraction(controller))
			{
				return false;
			}

			// The site is claimed before the start data is computed; every path below returns
			// true.
			_running = true;

			controller.AddExitFromInteractEventHandler(InteractionEnd);
			controller.AddArriveToInteractEventHandler(InteractionStart);

			// Preset to an out-of-range position; it stays so unless an exit target chosen below
			// overwrites it.
			controller.ResumeFromInteractPos = new Vector3(float.MaxValue, 0, 0);

			BlackController bc = controller as BlackController;

		    // Forward and backward target selection is used only by BlackController characters;
		    // other controllers take the faceTarget or plain-target path.
		    bool enableForwardBackward = bc != null;

            if (bc)
            {
                bc.KeepOnGroundAtInteractSpeed = keepOnGroundSpeed;
                bc.KeepOnGroundAtInteractDelay = keepOnGroundDelay;
            }

			// The character starts where it stands and turns only around the vertical axis,
			// because y is zeroed before normalizing. InteractStartTransform is null on this path.
			if (faceTarget)
			{
				controller.FacingInteract = true;

				controller.StartInteractPos = controller.GetCharPos();

				Vector3 targetVector = target.transform.position - controller.GetCharPos();
				targetVector.y = 0.0f;
				targetVector.Normalize();

				controller.StartInteractOrientation = Quaternion.LookRotation(targetVector);
				controller.InteractStartTransform = null;
			}
			else
			{
				controller.FacingInteract = false;

			    bool multiTargetSet = false;

                // Requires forwardTarget, a BlackController and interactFacing. Otherwise
                // multiTargetSet stays false and the plain target is used.
                if (forwardTarget && enableForwardBackward && interactFacing) {
                    Vector3 charForward = controller.GetCharOrientation() * Vector3.forward;
                    Vector3 interactForward = interactFacing.transform.forward;
                    interactForward.y = 0;

                    // A dot of exactly zero, with the character perpendicular to the facing,
                    // counts as forward.
                    if (Vector3.Dot (charForward, interactForward) >= 0) {
                        controller.ForwardFacingStartInteract = true;
                    } else {
                        controller.ForwardFacingStartInteract = false;
                    }

                    if (controller.ForwardFacingStartInteract)
                    {    
                        // Far and past choices need both targets set. If either is missing, the
                        // plain-target block below decides the start.
                        if (forwardFarTarget && forwardPastTarget) {
                            multiTargetSet = true;

                            // The dot projects the offset to forwardTarget onto interactForward.
                            // interactForward has y zeroed but is not renormalized, so a tilted
                            // interactFacing shrinks it. Example with forwardFarDistance 2 and
                            // forwardPastDistance 1: 3 units short of the target gives 3, which is
                            // FAR. 1.5 units beyond it gives -1.5, which is PAST. Anything in
                            // between is CENTER.
                            Vector3 charPos = forwardTarget.transform.position - controller.GetCharPos ();
                            float dot = Vector3.Dot (charPos, interactForward);

                            if (dot >= forwardFarDistance) {
                                controller.InteractingDistance = CommonCharController.INTERACTING_DISTANCE.FAR;
                                controller.StartInteractOrientation = forwardFarTarget.rotation;
                                controller.InteractStartTransform = forwardFarTarget.transform;
                                controller.StartInteractPos = forwardFarTarget.position;

                                if(forwardFarExitTarget)
                                {
                                    controller.ResumeFromInteractPos = forwardFarExitTarget.position;
                                    controller.ResumeFromInteractOrientation = forwardFarExitTarget.rotation;
                                }
                            } else if (dot <= -forwardPastDistance) {
                                controller.InteractingDistance = CommonCharController.INTERACTING_DISTANCE.PAST;
                                controller.StartInteractOrientation = forwardPastTarget.rotation;
                                controller.InteractStartTransform = forwardPastTarget.transform;
                                controller.StartInteractPos = forwardPastTarget.position;

                                if(forwardPastExitTarget)
                                {
                                    controller.ResumeFromInteractPos = forwardPastExitTarget.position;
                                    controller.ResumeFromInteractOrientation = forwardPastExitTarget.rotation;
                                }
                            } else {
                                controller.InteractingDistance = CommonCharController.INTERACTING_DISTANCE.CENTER;
                                controller.StartInteractOrientation = forwardTarget.transform.rotation;
                                controller.InteractStartTransform = forwardTarget.transform;
                                controller.StartInteractPos = forwardTarget.transform.position;

                                if(forwardExitTarget)
                                {
                                    controller.ResumeFromInteractPos = forwardExitTarget.position;
                                    controller.ResumeFromInteractOrientation = forwardExitTarget.rotation;
                                }
                            }
                        }
                    } 
                    else
                    {
                        if (backwardFarTarget && backwardPastTarget) {
                            multiTargetSet = true;
						
                            Vector3 charPos = backwardTarget.position - controller.GetCharPos ();
                            // Negated so distance is measured against the facing. Example: a
                            // character 3 units on the facing side of backwardTarget gives a raw
                            // dot of -3, negated to 3, which is FAR when backwardFarDistance is 3
                            // or less.
                            float dot = -Vector3.Dot (charPos, interactForward);

                            if (dot >= backwardFarDistance) {
                                controller.InteractingDistance = CommonCharController.INTERACTING_DISTANCE.FAR;
                                controller.StartInteractOrientation = backwardFarTarget.rotation;
                                controller.InteractStartTransform = backwardFarTarget.transform;
                                controller.StartInteractPos = backwardFarTarget.position;

                                if(backwardFarExitTarget)
                                {
                                    controller.ResumeFromInteractPos = backwardFarExitTarget.position;
                                    controller.ResumeFromInteractOrientation = backwardFarExitTarget.rotation;
                                }
                            } else if (dot <= -backwardPastDistance) {
                                controller.InteractingDistance = CommonCharController.INTERACTING_DISTANCE.PAST;
                                controller.StartInteractOrientation = backwardPastTarget.rotation;
                                controller.InteractStartTransform = backwardPastTarget.transform;
                                controller.StartInteractPos = backwardPastTarget.position;

                                if(backwardPastExitTarget)
                                {
                                    controller.ResumeFromInteractPos = backwardPastExitTarget.position;
                                    controller.ResumeFromInteractOrientation = backwardPastExitTarget.rotation;
                                }
                            } else {
                                controller.InteractingDistance = CommonCharController.INTERACTING_DISTANCE.CENTER;
                                controller.StartInteractOrientation = backwardTarget.rotation;
                                controller.InteractStartTransform = backwardTarget;
                                controller.StartInteractPos = backwardTarget.position;

                                if(backwardExitTarget)
                                {
                                    controller.ResumeFromInteractPos = backwardExitTarget.position;
                                    controller.ResumeFromInteractOrientation = backwardExitTarget.rotation;
                                }
                            }
                        }
                    }

                    // Uses the chosen start transform; when the far and past targets are missing
                    // the plain target is used, as below.
                    if (Vector3.Dot ((multiTargetSet ? controller.InteractStartTransform : target.transform).forward, interactForward) >= 0) {
                        controller.ForwardFacingLoopInteract = true;
                    } else {
                        controller.ForwardFacingLoopInteract = false;
                    }
				
                }

                // Also reached when the character faces forward but only the backward
                // multi-targets exist, or the reverse. The plain target then defines a CENTER
                // start.
                if(!multiTargetSet)
                {
                    controller.InteractingDistance = CommonCharController.INTERACTING_DISTANCE.CENTER;
                    controller.InteractStartTransform = target.transform;
                    controller.StartInteractPos = target.transform.position;
                    controller.StartInteractOrientation = target.transform.rotation;
                }
			}

			// Set only after every start and resume value is filled in.
			controller.GotoInteraction = true;

			_interactingCharacter = controller;

			// Removed again in OnCharacterDeath and ResetSite, and in InteractionEnd when the
			// caller is the interacting character.
			_interactingCharacter.OnCharacterDeathHandler += OnCharacterDeath;

			// The component is fetched from the controller's own object, and the IK is pointed at
			// this trigger's parent.
			CommonCharController charController = controller.GetComponent<CommonCharController>();
			if (charController)
			{
				charController.UpdateInteractionIK(transform.parent);
			}

			if (OnStartInteractEvent != null)
			{
				OnStartInteractEvent(controller);
			}

            // The camera switches to isolated mode with this site's cube, only for the player.
            if (cameraCube && _interactingCharacter == GameManager.Instance.PlayerController)
            {
                GameObject mainCamera = GameObject.FindGameObjectWithTag("MainCamera");
                if (mainCamera)
                {
                    PlayerCameraController controller2 = mainCamera.GetComponent<PlayerCameraController>();
                    if (controller2)
                    {
                        controller2.SetCameraTypeAsIsolated(cameraCube, cameraCube.Transition);
                    }
                }
            }

            return true;
		}

		/// <summary>
		/// Public entry point; returns whether the site was claimed.
		/// </summary>
		public bool InteractionUse(CommonCharController controller)
		{
			return TryToInteract(controller);
		}

		/// <summary>
		/// Hook for subclasses. It runs after the state checks and the log entry but before the
		/// site is claimed, so returning false leaves _running and all handlers untouched.
		/// </summary>
		protected virtual bool _ValidateInteraction(CommonCharController character)
		{
			return true;
		}

		#endregion // Interface
	}
}
