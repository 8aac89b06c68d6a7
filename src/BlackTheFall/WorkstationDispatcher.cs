/*
 * Assigns registered AI brains to the nearest free workstation markers. Each brain is mapped to
 * its assigned marker, or to null while it waits. Every frame, brains that are interacting are
 * dropped from the map, and brains whose station is missing, inactive or taken by someone else get
 * the closest free station through AddMarker. Changes are collected in two lists first, because
 * the dictionary cannot be modified while it is being enumerated.
 */
namespace BlackTheFall {
    using System.Collections.Generic;
    using UnityEngine;
    
    public class WorkstationDispatcher : MonoBehaviour {
        
        public AIMarker[] workstationMarkers;
        
        /// <summary>
        /// Key is a waiting brain; value is its current station marker, or null while it has none.
        /// </summary>
        private Dictionary<AIBrain, AIMarker> _brainToMarkerMap;
        
        private List<AIBrain> _finalizedDispatches;
        
        private List<AIBrain> _updatedDispatches;
        
        private void Start() {
            _finalizedDispatches = new List<AIBrain>(2);
            _updatedDispatches = new List<AIBrain>(2);
            _brainToMarkerMap = new Dictionary<AIBrain, AIMarker>();
        }
        
        public void RegisterBrain(AIBrain brain) {
            // Registration is ignored when there are no stations, and a brain that is already
            // registered is not added twice. Start must have run first to create the map.
            if (((workstationMarkers == null) 
                        || (workstationMarkers.Length == 0))) {
                return;
            }
            if (_brainToMarkerMap.ContainsKey(brain)) {
                return;
            }
            _brainToMarkerMap.Add(brain, null);
        }
        
        /// <summary>
        /// Unity also calls Reset in the editor before Start, when the map is still null, hence the
        /// check.
        /// </summary>
        public void Reset() {
            if ((_brainToMarkerMap != null)) {
                _brainToMarkerMap.Clear();
            }
        }
        
        private AIMarker _DispatchToWorkstation(AIBrain brain) {
            AIMarker marker = this._GetClosestMarker(brain);
            // The marker may be null when no station is free; it is then not stored, and the brain asks again next frame.
            if (marker != null) {
                brain.AddMarker(marker, null);
            }
            return marker;
        }
        
        /// <summary>
        /// Linear scan over every station. A station counts as free when its trigger is active and
        /// nobody is interacting with it. Each marker needs an owner with an InteractionTrigger.
        /// Example: free stations at distances 5 and 3 give the one at 3; on equal distances the
        /// earlier one is kept.
        /// </summary>
        private AIMarker _GetClosestMarker(AIBrain brain) {
            AIMarker result = null;
            float distance = float.MaxValue;
            for (int i = 0, imax = workstationMarkers.Length; (i < imax); i = (i + 1)) {
                AIMarker marker = workstationMarkers[i];
                var trigger = marker.owner.GetComponent<InteractionTrigger>();
                if ((trigger.activeInteraction 
                            && (trigger.InteractingCharacter == null))) {
                    float newDistance = Vector3.Distance(marker.WaypointTransform.position, brain.controller.GetCharPos());
                    if ((newDistance < distance)) {
                        distance = newDistance;
                        result = marker;
                    }
                }
            }
            return result;
        }
        
        private void Update() {
            if ((_brainToMarkerMap.Count == 0)) {
                return;
            }
            this._finalizedDispatches.Clear();
            _updatedDispatches.Clear();
            var enumerator = _brainToMarkerMap.GetEnumerator();
            while (enumerator.MoveNext()) {
                var brain = enumerator.Current.Key;
                var marker = enumerator.Current.Value;
                InteractionTrigger trigger = null;
                if ((marker != null)) {
                    trigger = marker.owner.GetComponent<InteractionTrigger>();
                }
                // A brain that has reached an interaction is finished and is removed after the
                // loop, whatever marker it holds.
                if (brain.controller.IsInInteract()) {
                    this._finalizedDispatches.Add(brain);
                    continue;
                }
                // A brain keeps its station while the station is active and either unclaimed or
                // claimed by this brain's own controller.
                if (((marker == null) 
                            || (!trigger.activeInteraction
                            || ((trigger.InteractingCharacter != null) 
                            && (trigger.InteractingCharacter != brain.controller))))) {
                    this._updatedDispatches.Add(brain);
                }
            }
            enumerator.Dispose();
            for (int i = 0, imax = _updatedDispatches.Count; (i < imax); i = (i + 1)) {
                AIBrain brain = _updatedDispatches[i];
                // The result is written back even when it is null, so a brain without a station is
                // tried again next frame.
                _brainToMarkerMap[brain] = this._DispatchToWorkstation(brain);
            }
            for (int i = 0, imax = _finalizedDispatches.Count; (i < imax); i = (i + 1)) {
                // Removal happens only after enumeration, so the dictionary is not changed while
                // the enumerator is in use.
                _brainToMarkerMap.Remove(_finalizedDispatches[i]);
            }
        }
    }
}
