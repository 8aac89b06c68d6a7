using UnityEngine;
using System.Collections;

namespace BlackTheFall
{
    //  This action makes the animal manipulate the Pet so it can reach the next spot in
    //  a quest like bringing it to reach a button for example
    public class AIStateManipulatePet : AIState
    {
        public AIAction         designateAction;                                //  The actiona to use to designate a target, if none specified the default target will be used
        public AIMarker         targetMarker;                                   //  Target marker the pets need to be reach
        public float            petWaitDistance         = 0.0f;                 //  Distance the animal can be from the Pet while standing here waiting for him to come, defaults on character controller setting 
        public float            targetSetDelay          = 2.0f;                 //  Time to wait before setting next target if no pets satisfy the condition

        public AnimationClip    sendClip;
        
        protected STAGE 		_stage		= STAGE.TAKE_PET;	//  Stage player is at

        /// <summary>
        /// Setting the stage runs it at once, so assignments may recurse through several stages in
        /// one call.
        /// </summary>
        protected STAGE NextStage
        {
            set
            {
                _stage = value;
                ProcessCurrentStage();
            }
        }

        protected enum STAGE
        {
            TAKE_PET,
            WAIT_FOR_PET,		// after taking a pet do not move until he arrives close to you
            ASSIGN_TARGET,
            CHECK_TARGET,
            DONE,               // Finished sending signal with 'DONE' state OK
            DONE_ERROR,         // Finished sending signal with state error
        }

        public override void Awake()
        {
            base.Awake();
            _stage = STAGE.TAKE_PET;
        }

        // Reset stage
        public override void ResetState(bool force)
        {
            base.ResetState(force: true);
            _stage = STAGE.TAKE_PET;
        }

        // Go to the next stage after receiving signal or pass error message to the animal received the event
        public override void OnSignal(string name)
        {
            if(name == "Done")
            {
                switch(_stage)
                {
                    case STAGE.TAKE_PET:
                    {
                        // Taking over is forced so only this animal controls the pet.
                        if (GameManager.Instance.PetController.SelectionMaster != brain.controller)
                        {
                            // There might be another animal with the pet, if that is the case
                            // the animal in this State should take over
                            GameManager.Instance.PetController.SelectionMaster = brain.controller;
                        }
                    
                        NextStage = STAGE.WAIT_FOR_PET;
                    }
                    break;
                    
                    case STAGE.ASSIGN_TARGET:
                    {
                        AIBrain petBrain = GameManager.Instance.PetController.GetComponentInChildren<AIBrain>();
                        AIMarker marker = petBrain.GetMarker("Waypoint");

                        // Add new marker only if there was not one
                        if(marker == null)
                        {
                            petBrain.AddMarker(targetMarker);
                        }
                        
                        NextStage = STAGE.CHECK_TARGET;
                    }
                    break;
                }
            }
        }

        IEnumerator WaitForPet()
        {
            // Send event to the Pet
            brain.controller.CustomEvent(CommonCharController.ANIM_EVENTS.WAIT_FOR_PET, GameManager.Instance.PetController.marker.transform);
            AIBrain petBrain = GameManager.Instance.PetController.GetComponentInChildren<AIBrain>();
            bool petArrived = false;
            while(!petArrived)
            {
                // Notice we are using the petBrain variable not referencing the GameManager every
                // frame to avoid having a single state with two brains watching at the same time
                // only after the pet arrived and when checking if the target is reached
                // This by using this method the animal may control the pet and release it at any point
                // if for some reason the animal marker has been reassigned or the pet has been taken from the
                // animal directly without using some pet controller method to do so
                float followDistance = petWaitDistance;
                // 0 means use the pet's own FollowDistance.
                if(followDistance == 0.0f)
                {
                    petBrain.GetVariable<float>("FollowDistance", ref followDistance);
                }

                float dist = Vector3.Distance(petBrain.controller.GetCharPos(), brain.controller.GetCharPos());
                if(dist < followDistance)
                    petArrived = true;
                yield return null;
            }

            // Without a target or clip the pet is released; otherwise it is held for the send
            // step.
            if(targetMarker == null || sendClip == null)
            {
                // Send event to the Pet
                brain.controller.CustomEvent(CommonCharController.ANIM_EVENTS.PET_ARRIVED, GameManager.Instance.PetController.marker.transform);
            }
            else
            {
                // Don't send any message if we are going to reuse the pet and stop him from moving
                // Send no event so the pet continues with a waiting breathing idle for a 3d pet
                // or Idle for the first person view pet
                brain.controller.CustomEvent(CommonCharController.ANIM_EVENTS.NO_EVENT);
            }

            NextStage = STAGE.ASSIGN_TARGET;
        }

        IEnumerator CheckTarget()
        {
            // Loop while we are in this stage
            while(_stage == STAGE.CHECK_TARGET)
            {
                AIBrain petBrain = GameManager.Instance.PetController.GetComponentInChildren<AIBrain>();

                // Distance is too far, pet go away
                if (Vector3.Distance(petBrain.controller.GetCharPos(), targetMarker.WaypointTransform.position) > 1.0f)
                {
                    AIMarker marker = petBrain.GetMarker("Waypoint");

                    // No designation, pet not complying, reassign
                    if(marker == null || Vector3.Distance(marker.WaypointTransform.position, targetMarker.WaypointTransform.position) > 1.0f)
                    {
                        NextStage = STAGE.ASSIGN_TARGET;
                    }
                    
                }
                else
                {
                    // Target reached we are done! Send done signal
                    // Send a free event so the first person animator can stop
                    if(sendClip != null)
                    {
                        brain.controller.SetLookAtTarget(null, maxDistance: 2.0f, maxAngle: 180.0f, argHeadPriority: (uint)CommonCharController.LOOKAT_PRIORITY.Highest, slowRotation: false, raise: true);
                    }

                    NextStage = STAGE.DONE;
                }

                // Order to pet is still valid
                yield return null;
            }
        }

        void KickToTarget()
        {
            AIBrain petBrain = GameManager.Instance.PetController.GetComponentInChildren<AIBrain>();
            petBrain.AddMarker(targetMarker);
            NextStage = STAGE.CHECK_TARGET;
        }

        // Align to pet before actually doing the push to target animation
        IEnumerator AlignToTarget(GameObject target)
        {
            bool aligned = false;

            while(!aligned)
            {
                Vector3 charOrientation = brain.controller.GetCharOrientation() * Vector3.forward;
                float currAngle = Vector3.Angle(Vector3.Scale(charOrientation, new Vector3(1, 0, 1)),
                                Vector3.Scale(target.transform.position - brain.controller.GetCharPos(), new Vector3(1, 0, 1)));

                // Aligned once the flat angle to the pet is under the controller's look-at limit.
                if(currAngle < brain.controller.lookAtMaxAngle)
                {
                    aligned = true;
                }
                yield return null;
            }

            // Send a free event so the first person animator can stop
            brain.controller.ApplyOneTimeEvent(sendClip, (uint)CommonCharController.EVENT_PRIORITY.Highest, false);
            
            brain.Signal("KickToTarget");
            // The marker is given 0.65 seconds after the kick signal, presumably to line up with
            // the send clip.
            Invoke("KickToTarget", 0.65f);

            
        }

        // Give state info to animal controlling the pet
        void ProcessCurrentStage()
        {
            switch (_stage)
            {
                case STAGE.TAKE_PET:
                {
                    // We want just the pet to override the selection master status or until a new designation has been given (and no pet has taken the assignment)
                    brain.SetIgnoredMarkerTag("Pet", true);

                    // If the animal is already in control he can go direct to assigning target
                    // If we are controlling the pet check that a designation hasn't been made
                    // else we can shortcut the target assignation
                    if(GameManager.Instance.PetController.SelectionMaster == brain.controller)
                    {
                        NextStage = STAGE.ASSIGN_TARGET;

                    }
                    else
                    {
                        // Move Towards pet
                        brain.SetMarker(GameManager.Instance.PetController.marker, "Target");
                        brain.StartAction(designateAction);
                    }
                }
                break;
                
                case STAGE.WAIT_FOR_PET:
                    StartCoroutine(WaitForPet());
                    break;
                    
                case STAGE.ASSIGN_TARGET:
                {
                    if(targetMarker == null)
                    {
                        // With no target the state finishes at once.
                        NextStage = STAGE.DONE;
                    }
                    else if(GameManager.Instance.PetController.SelectionMaster != brain.controller)
                    {
                        // To pet taken handle the same as the initial pet take state to resume forwarding
                        NextStage = STAGE.TAKE_PET;
                    }
                    else if(sendClip != null)
                    {
                        // Align to pet first we break loose from the pet without further notice
                        brain.controller.SetLookAtTarget(GameManager.Instance.PetController.gameObject, 2.0f, 180.0f, (uint)CommonCharController.LOOKAT_PRIORITY.High, false, true, 0.0f, true, false);
                        StartCoroutine(AlignToTarget(GameManager.Instance.PetController.gameObject));
                    }
                    else
                    {
                        brain.SetMarker(targetMarker, "Target");
                        designateAction.customEndSignal = "TargetDesignated";
                        brain.StartAction(designateAction);
                    }

                }
                break;
                
                case STAGE.CHECK_TARGET:
                    StartCoroutine(CheckTarget());
                    break;

                case STAGE.DONE:
                    // Stop regarding pets
                    brain.SetIgnoredMarkerTag("Pet", false);
                    // Stage is reset before popping so a cached state starts over on next entry.
                    _stage = STAGE.TAKE_PET;
                    
                    brain.PopState(this);
                    brain.Signal("TargetSet");
                    brain.SetMarker(null, "Target");
                    // Finishing is delayed 0.2 seconds so the signals above are handled first.
                    Invoke("Finish", 0.2f);
                    break;

                case STAGE.DONE_ERROR:
                    // Stop regarding pets
                    brain.SetIgnoredMarkerTag("Pet", false);
                    _stage = STAGE.TAKE_PET;
                    
                    brain.PopState(this);
                    brain.Signal("TargetError");
                    brain.SetMarker(null, "Target");
                    Invoke("Finish", 0.2f);
                    break;
            }
        }

        void Finish()
        {
            // Acts on whatever state the brain holds at that moment, which may no longer be this
            // one.
            brain.State.finished = true;
            brain.State = null;
        }

        public override void OnExit()
        {
            CancelInvoke();
            StopAllCoroutines();
            brain.EndAction(designateAction);
            
        }

        public override void OnEnter()
        {
            ProcessCurrentStage();
        }
    }
}
