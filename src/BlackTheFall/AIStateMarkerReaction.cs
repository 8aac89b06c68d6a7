/*
 * Reacts to markers from one assigned sensor. An accepted marker is stored in the brain under a
 * slot named after this object. Entering the state plays a surprise animation event, or a
 * bark-surprise for pet-tagged markers. When that event ends, the character looks at the marker
 * for lookTime seconds, then either plays a shrug event or clears the brain's state. Control moves
 * through the controller's OnEndCustomEventHandler, which is subscribed for each custom event and
 * unsubscribed once the matching event ends or the state exits.
 */
namespace BlackTheFall {
    using UnityEngine;
    using System;
    
    public class AIStateMarkerReaction : AIState {
        
        public AISensor sensor;
        
        public string markerHint;
        
        public bool lookAtAnimation;
        
        public bool shrug;
        
        /// <summary>
        /// Marker the character is currently aimed at. LookAtTarget sets it and StopLookAt clears
        /// it; OnAddMarker compares against it to re-aim when a different marker arrives.
        /// </summary>
        private AIMarker _lookTargetMarker;
        
        /// <summary>
        /// End event that OnWaitEvent is waiting for; UnhookEvent resets it to NO_EVENT once the
        /// wait is over.
        /// </summary>
        private CommonCharController.ANIM_EVENTS _currentEvent;
        
        private bool _lookAtInProgress;
        
        /// <summary>
        /// Brain slot key built in Start from the GameObject name: an object named "Guard" stores
        /// its marker under "GuardReactMarker". Reaction states on differently named objects
        /// therefore use separate slots.
        /// </summary>
        private string markerName;
        
        /// <summary>
        /// Seconds between starting the look and the scheduled Shrug call.
        /// </summary>
        public float lookTime = 5;
        
        public float lookWeightSpeed = 1;
        
        public float lookSpeed = 300;
        
        public float targetChangeSpeed = 180;
        
        private void Start() {
            markerName = (name + "ReactMarker");
            _lookAtInProgress = false;
        }
        
        /// <summary>
        /// Only markers from this.sensor count. With an empty markerHint, only markers without
        /// hints are taken; otherwise the marker's hints must contain markerHint exactly. An
        /// accepted marker replaces the slot. A look already in progress is re-aimed with
        /// triggerShrug false, so no second Shrug is scheduled and the pending timer keeps running.
        /// </summary>
        public override bool OnAddMarker(AIMarker marker, AISensor sensor) {
            if ((sensor == this.sensor)) {
                if (((markerHint == string.Empty) 
                            && (marker.hints.Length == 0))) {
                    brain.SetMarker(marker, markerName);
                    if (((_lookTargetMarker != null) 
                                && (marker != _lookTargetMarker))) {
                        LookAtTarget(false);
                    }
                    return true;
                }
                else {
                    if (((markerHint != string.Empty) 
                                && (Array.Find(marker.hints, ((string s) => (s == markerHint))) != null))) {
                        brain.SetMarker(marker, markerName);
                        if (((_lookTargetMarker != null) 
                                    && (marker != _lookTargetMarker))) {
                            LookAtTarget(false);
                        }
                        return true;
                    }
                }
            }
            return false;
        }
        
        public override void OnRemoveMarker(AIMarker marker, AISensor sensor) {
        }
        
        /// <summary>
        /// Unhooks, stops the look, and cancels any pending Shrug invoke, then empties the slot so
        /// the next entry finds no stale marker.
        /// </summary>
        public override void OnExit() {
            UnhookEvent();
            StopLookAt();
            CancelInvoke();
            brain.SetMarker(null, markerName);
        }
        
        /// <summary>
        /// With an empty slot nothing happens and the state just sits idle. If the pet controller's
        /// SelectionMaster is this character, a pet marker makes the surprise target the pet's
        /// enemy transform instead of the marker.
        /// </summary>
        public override void OnEnter() {
            AIMarker marker = brain.GetMarker(markerName);
            if ((bool)(marker)) {
                Transform marker_t = marker.WaypointTransform;
                brain.Signal("Surprised");
                this._currentEvent = CommonCharController.ANIM_EVENTS.SURPRISE;
                if (marker.CompareTag("Pet")) {
                    brain.Signal("SurprisedPet");
                    _currentEvent = CommonCharController.ANIM_EVENTS.BARK_SURPRISE;
                    if ((GameManager.Instance.PetController.SelectionMaster == brain.controller)) {
                        marker_t = GameManager.Instance.PetController.enemy;
                    }
                }
                brain.controller.CustomEvent(_currentEvent, marker_t);
                // OnWaitEvent catches the end of _currentEvent and unhooks itself afterwards.
                brain.controller.OnEndCustomEventHandler += OnWaitEvent;
                // Set here already so that StopLookAt in OnExit resets the look target even if the
                // state exits before the look begins.
                _lookAtInProgress = true;
            }
        }
        
        /// <summary>
        /// End notices for other events are ignored. Both surprise variants lead into the look.
        /// SHRUG sets the controller back to NO_EVENT and leaves the state.
        /// </summary>
        private void OnWaitEvent(CommonCharController.ANIM_EVENTS e) {
            if ((e == _currentEvent)) {
                switch (_currentEvent) {
                    case CommonCharController.ANIM_EVENTS.SURPRISE:
                        StartLookAtTarget();
                        break;
                    case CommonCharController.ANIM_EVENTS.BARK_SURPRISE:
                        StartLookAtTarget();
                        break;
                    case CommonCharController.ANIM_EVENTS.SHRUG:
                        brain.controller.CustomEvent(CommonCharController.ANIM_EVENTS.NO_EVENT, null);
                        End();
                        break;
                }
                UnhookEvent();
            }
        }
        
        private void UnhookEvent() {
            brain.controller.OnEndCustomEventHandler -= OnWaitEvent;
            _currentEvent = CommonCharController.ANIM_EVENTS.NO_EVENT;
        }
        
        private void StartLookAtTarget() {
            brain.Signal("Look");
            LookAtTarget();
        }
        
        /// <summary>
        /// Re-reads the slot so that a marker replaced meanwhile is the one looked at. When
        /// lookAtAnimation is true, a weight speed of 0 is passed. The shrug is scheduled even if
        /// the slot is empty.
        /// </summary>
        private void LookAtTarget(bool triggerShrug = true) {
            AIMarker marker = brain.GetMarker(markerName);
            if ((bool)(marker)) {
                _lookTargetMarker = marker;
                _lookAtInProgress = true;
                float weightSpeed = (lookAtAnimation ? 0 : lookWeightSpeed);
                brain.controller.SetLookAtTarget(marker.WaypointTransform.gameObject, weightSpeed, targetChangeSpeed, (uint)CommonCharController.LOOKAT_PRIORITY.Highest, 
                        lookAtAnimation, true, lookSpeed, false, true);
            }
            if (triggerShrug) {
                Invoke("Shrug", lookTime);
            }
        }
        
        /// <summary>
        /// Passes a null target with look speed 0 to drop the look. The flag keeps this from
        /// touching the controller if no look was ever started.
        /// </summary>
        private void StopLookAt() {
            if (_lookAtInProgress) {
                _lookTargetMarker = null;
                brain.controller.SetLookAtTarget(null, lookWeightSpeed, targetChangeSpeed, (uint)CommonCharController.LOOKAT_PRIORITY.Highest, lookAtAnimation, true, 0, false, true);
            }
        }
        
        /// <summary>
        /// Runs lookTime seconds after the look starts. If the slot has been emptied, it only stops
        /// the look. With shrug set, it plays SHRUG and waits for its end through OnWaitEvent;
        /// otherwise it ends the state at once.
        /// </summary>
        private void Shrug() {
            StopLookAt();
            AIMarker marker = brain.GetMarker(markerName);
            if ((bool)(marker)) {
                if (shrug) {
                    _currentEvent = CommonCharController.ANIM_EVENTS.SHRUG;
                    brain.controller.CustomEvent(_currentEvent, marker.WaypointTransform);
                    brain.controller.OnEndCustomEventHandler += new CommonCharController.OnEndCustomEvent(OnWaitEvent);
                    brain.Signal("Shrug");
                }
                else {
                    End();
                }
            }
        }
        
        private void End() {
            // Leaves the reaction by clearing the brain's current state.
            brain.State = null;
        }
    }
}
