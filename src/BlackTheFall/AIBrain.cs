/*
 * Drives a character's AI. Registered states are kept in priority order, background states run
 * alongside the current state, and a stack of stored states decides where control returns when the
 * current state clears. Markers arrive from sensors through AddMarker and are offered to states,
 * which may switch the current state. Markers can also be pinned into named slots with SetMarker;
 * MarkerEntry counts sensors and slots per marker so the brain knows when to stop tracking one.
 * Startup waits for graph initialisation and canStart, and ResetBrain rebuilds the whole setup
 * afterwards.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
    /// <summary>
    /// Per-marker bookkeeping: sensors lists the sensors that currently see the marker, and
    /// assigned counts the named slots holding it. The brain drops the entry when both are empty.
    /// </summary>
    public class MarkerEntry
    {
        public List<AISensor> sensors;
        public int assigned;

        public MarkerEntry (){
            sensors = new List<AISensor>();
            assigned = 0;
        }
    }

	public class AIBrain : MonoBehaviour
    {
	    public CommonCharController controller;
	    public AIState defaultState;
        private AIState _currentDefaultState;

        public AIState baseState;

        private AIState _currentState;
        private List<AIState> _backgroundStates;

        /// <summary>
        /// Maps every marker the brain tracks to its sensor and slot bookkeeping.
        /// </summary>
        private Dictionary<AIMarker, MarkerEntry> _markers;
        /// <summary>
        /// Maps a slot name to the marker pinned in it. One marker may fill several slots.
        /// </summary>
        private Dictionary<string, AIMarker> _assignedMarkers;

        private Dictionary<string, object> _variables;
        private List<AIAction> _runningActions;

        /// <summary>
        /// Non-background states, kept sorted from highest to lowest priority by RegisterState.
        /// </summary>
        private List<AIState> _states;
        private List<AISensor> _sensors;

        private bool _stateLock;

        /// <summary>
        /// Holds states that should be returned to when the current state is cleared by setting
        /// State to null.
        /// </summary>
        private ElementStack<AIState> _stateStack;

        /// <summary>
        /// The most recently pushed stackExclusive state; PushState uses it to unwind the stack
        /// when another exclusive state arrives.
        /// </summary>
        private AIState _activeExclusiveState;

        private HashSet<string> _ignoredMarkerTags;

        [HideInInspector]
        public bool canStart = true;
        private bool _started;

        /// <summary>
        /// Reusable scratch list for UnassignMarker, which needs the slot names collected before it
        /// can remove them.
        /// </summary>
        private List<string> _unassignSlots = new List<string>(2);

        #region Init

        /// <summary>
        /// Lists are created here, but _backgroundStates is kept if RegisterState already filled
        /// it. The default state is placed at the bottom of the stack so that clearing State falls
        /// back to it.
        /// </summary>
        private void Awake()
        {
            if(controller != null){
                controller.OnCharacterDeathHandler += OnCharacterDeath;
            }
            _markers = new Dictionary<AIMarker, MarkerEntry>();
            _variables = new Dictionary<string, object>();
            _runningActions = new List<AIAction>();
            _assignedMarkers = new Dictionary<string, AIMarker>();
            _stateStack = new ElementStack<AIState>();
            _ignoredMarkerTags = new HashSet<string>();
            _currentState = null;
            if(_backgroundStates == null){
                _backgroundStates = new List<AIState>();
            }
            _currentDefaultState = defaultState;
            if(defaultState != null){
                _stateStack.Push(defaultState);
            }
            _started = false;
        }

        /// <summary>
        /// Sets the field directly instead of going through State, so no replacement state is
        /// entered after death.
        /// </summary>
        private void OnCharacterDeath(CommonCharController controller)
        {
            if(_currentState){
                _currentState.ExitState();
            }
            ClearMarkers();
            _currentState = null;
        }

        private void Start()
        {
            StartCoroutine(_WaitForInit());
        }

        /// <summary>
        /// Polls each frame until the Flux graph runtime finishes its async setup and canStart is
        /// true, for example after AIBrainEnableAction releases it.
        /// </summary>
        IEnumerator _WaitForInit()
        {
            while(Flux.GraphRuntimeManager.Instance.AsyncInitPending){
                yield return null;
            }

            while(!canStart){
                yield return null;
            }
            _StartBrain();
        }

        private void _StartBrain()
        {
            // hacky: assign state as default to access property
            if(DefaultState != null){
                // The State setter exits any previous state and enters the new one. Because
                // _currentState is still null here, this only enters the default state.
                State = DefaultState;
            }

            // start background states
            for (int i = 0; i < _backgroundStates.Count; i++) {
                _backgroundStates[i].EnterState();
            }

            // activate sensors
            if(_sensors != null){
                for (int i = 0; i < _sensors.Count; i++) {
                    _sensors[i].gameObject.SetActive(true);
                }
            }
            _started = true;
        }

        /// <summary>
        /// Sensors are switched off at registration and only turned on by _StartBrain or
        /// ResetBrain, so none report markers before the brain starts. The Sensors layer is applied
        /// only when the brain has a controller.
        /// </summary>
        public void RegisterSensor(AISensor sensor)
        {
            if(_sensors == null){
                _sensors = new List<AISensor>();
            }
            if(controller != null){
                sensor.gameObject.layer = LayerMask.NameToLayer("Sensors");
            }
            _sensors.Add(sensor);

            sensor.gameObject.SetActive(false);
            sensor.ResetSensor();
        }

        /// <summary>
        /// Example: if the existing priorities rank 3, 2, 2, 1 and the new state ranks 2, the loop
        /// stops at index 3. Equal priorities therefore keep their registration order, and the list
        /// stays sorted from high to low.
        /// </summary>
        public void RegisterState(AIState state)
        {
            if(state.background){
                if(_backgroundStates == null){
                    _backgroundStates = new List<AIState>();
                }

                _backgroundStates.Add(state);
            } else {
                if(_states == null){
                    _states = new List<AIState>();
                }
                int sortedInsertionIdx = 0;
                while(sortedInsertionIdx < _states.Count && _states[sortedInsertionIdx].priority >= state.priority)
                    sortedInsertionIdx++;

                _states.Insert(sortedInsertionIdx, state);
            }
        }

        #endregion

        /// <summary>
        /// Handlers are unsubscribed before markers are untouched, so markers that die while being
        /// untouched no longer call back into this brain.
        /// </summary>
        private void ClearMarkers()
        {
            foreach (AIMarker m in _markers.Keys) {
                m.OnMarkerDestroyed -= OnMarkerDestroyed;
            }
            _markers.Clear();

            // Untouches a snapshot of the slot values, so the dictionary is not enumerated while
            // Untouch's side effects run.
            List<AIMarker> assigned = new List<AIMarker>(_assignedMarkers.Values);
            for (int i = 0, count = assigned.Count; i < count; i++) {
                assigned[i].Untouch();
            }
            _assignedMarkers.Clear();
        }

        // sequencer interaction
        public void ResetBrain()
        {
            // Does nothing before _StartBrain has run, because the startup coroutine will perform
            // the same setup later.
            if(!_started)
                return;

            // reset markers
            if(_currentState){
                for(int i = 0, icnt = _runningActions.Count; i < icnt; ++i)
                    _runningActions[i].OnEnd();

                _runningActions.Clear();

                _currentState.ExitState();
            }

            // Markers are cleared after the state has exited, so the exiting state can still see
            // its markers.
            ClearMarkers();
            
            // reset variables
            _variables.Clear();
            _ignoredMarkerTags.Clear();

            // reset states
            for(int i = 0, count = _states.Count; i < count; ++i){
                _states[i].ResetState(true);
            }

            // reset background states
            for(int i = 0, count = _backgroundStates.Count; i < count; ++i){
                AIState state = _backgroundStates[i];
                state.ExitState();
                state.ResetState(true);
            }

            // reset sensors
            if(_sensors != null){
                for(int i = 0, count = _sensors.Count; i < count; ++i){
                    AISensor sensor = _sensors[i];
                    sensor.gameObject.SetActive(false);
                    sensor.ResetSensor();
                }
            }

            _stateStack.Clear();
            _activeExclusiveState = null;
            _currentState = null;
            // Any runtime override made through DefaultState is discarded here; the inspector
            // defaultState becomes the default again and is re-entered through the State setter.
            _currentDefaultState = defaultState;
            if(defaultState){
                _stateStack.Push(defaultState);
                State = defaultState;
            }

            // start background states
            for (int i = 0; i < _backgroundStates.Count; i++) {
                _backgroundStates[i].EnterState();
            }

            // activate sensors
            if(_sensors != null){
                for (int i = 0; i < _sensors.Count; i++) {
                    _sensors[i].gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Background states always receive the marker, and their answers are ignored. The current
        /// state gets the first chance; if it accepts the marker, it is resumed. Otherwise the
        /// other states are scanned from highest priority down, and the first one with priority at
        /// least equal to the current state's that accepts the marker becomes the new State. The
        /// return value is false when there is no current state.
        /// </summary>
        public bool BroadcastAddMarker(AIMarker marker, AISensor sensor)
        {
            bool used = false;
            for (int i = 0; i < _backgroundStates.Count; i++) {
                _backgroundStates[i].AddMarker(marker, sensor);
            }

            if(_currentState != null){
                var oldPriority = STATE_PRIORITY.VERY_LOW;
                // Enter main state
                used = _currentState.AddMarker(marker, sensor);

                oldPriority = _currentState.priority;

                if(used){
                    _currentState.ResumeState();
                } else {
                    // check other states if marker is used or state is interrupted
                    for (int i = 0, count = _states.Count; i < count; ++i)
                    {
                        var state = _states[i];
                        if(state == _currentState)
                            continue;

                        // Lower-priority states can never take over through a marker; only peers
                        // or higher-priority states can interrupt.
                        if(state.priority >= oldPriority){
                            used = state.AddMarker(marker, sensor);
                            if(used){
                                State = state;
                                break;
                            }
                        }
                    }
                }
            }
            return used;
        }

        /// <summary>
        /// Returns whether any non-background state used the marker. Markers with ignored tags, or
        /// markers arriving while the character is inactive, are rejected before any bookkeeping.
        /// </summary>
        public bool AddMarker(AIMarker marker, AISensor sensor = null)
        {
            // debug check if controller is enabled
            if(controller != null && controller.gameObject.activeInHierarchy == false){
                Debug.LogWarning("Calling AddMaker on a disabled character!");
                return false;
            }

            // check if we are ignore the marker tag
            if(_ignoredMarkerTags.Count > 0 && _ignoredMarkerTags.Contains(marker.tag))
                return false;

            // check sensor == null --> event marker
            if(sensor == null){
                return BroadcastAddMarker(marker, sensor);
            }
            
            MarkerEntry marker_entry;
            if(!_markers.TryGetValue(marker, out marker_entry)){
                marker_entry = new MarkerEntry();
                _markers.Add(marker, marker_entry);
            }
            // A sensor reporting the same marker twice is listed only once, so a single
            // RemoveMarker call from that sensor clears it.
            if(!marker_entry.sensors.Contains(sensor)){
                marker_entry.sensors.Add(sensor);
            }
            return BroadcastAddMarker(marker, sensor);
        }

        /// <summary>
        /// Matches the first state whose object name equals stateName, in priority order. The
        /// switch goes through State, so it is skipped silently while StateLock is set, yet still
        /// returns true.
        /// </summary>
        public bool SwitchToState(string stateName)
        {
            for(int i = 0, count = _states.Count; i < count; ++i)
            {
                if(_states[i].name == stateName)
                {
                    State = _states[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears every slot holding the marker and lowers its assigned count by the number of
        /// slots cleared. Untouch is called once, however many slots were cleared.
        /// </summary>
        void UnassignMarker(AIMarker marker)
        {
            _unassignSlots.Clear();
            foreach(KeyValuePair<string, AIMarker> kvp in _assignedMarkers){
                if(kvp.Value == marker){
                    _unassignSlots.Add(kvp.Key);
                }
            }

            // iterate marker must be decoupled
            for(int i = 0, count = _unassignSlots.Count; i < count; ++i)
                _assignedMarkers.Remove(_unassignSlots[i]);

            // Each slot released drops one assignment, so the entry can be removed once no sensor sees it.
            MarkerEntry marker_entry;
            if(_markers.TryGetValue(marker, out marker_entry))
                marker_entry.assigned -= _unassignSlots.Count;

            marker.Untouch();
        }

        // callback from delegate in AIMarker
        public void OnMarkerDestroyed(AIMarker marker)
        {
            // background states
            for (int i = 0; i < _backgroundStates.Count; i++) {
                // A null sensor tells each state to drop the marker completely, whichever sensors
                // saw it.
                _backgroundStates[i].RemoveMarker(marker, null);
            }

            // current state
            if(_currentState != null){
                _currentState.RemoveMarker(marker, null);
            }

            UnassignMarker(marker);

            // The entry is removed whatever its counts are, because the marker itself is gone.
            _markers.Remove(marker);
        }

        /// <summary>
        /// Markers the brain does not track are ignored. With a sensor, only that sensor's sighting
        /// is dropped and the marker stays while other sensors or slots hold it.
        /// </summary>
        public void RemoveMarker(AIMarker marker, AISensor sensor)
        {
            // find entry
            MarkerEntry marker_entry;
            if(_markers.TryGetValue(marker, out marker_entry)){
                if(sensor == null){
                    // if no sensor is specified remove the whole marker
                    marker.OnMarkerDestroyed -= OnMarkerDestroyed;

                    // invalidate marker if its the last one
                    UnassignMarker(marker);
                } else {
                    marker_entry.sensors.Remove(sensor);
                }

                // remove it in all states
                // background states
                for (int i = 0; i < _backgroundStates.Count; i++) {
                    _backgroundStates[i].RemoveMarker(marker, sensor);
                }
                // current state
                if(_currentState != null){
                    _currentState.RemoveMarker(marker, sensor);
                }

                if(marker_entry.assigned == 0 && marker_entry.sensors.Count == 0){
                    // remove marker entry
                    _markers.Remove(marker);
                }
            }
        }

        /// <summary>
        /// Delivery waits one frame, so the current state receives the signal after any state or
        /// action change made in this frame.
        /// </summary>
        public void Signal(string name)
        {
            StartCoroutine(DelayedSignal(name));
        }

        IEnumerator DelayedSignal(string name)
        {
            yield return null;
            if(_currentState != null){
                _currentState.Signal(name);
            }

            for (int i = 0; i < _backgroundStates.Count; i++) {
                _backgroundStates[i].Signal(name);
            }
        }

        /// <summary>
        /// Example: a marker in slots "a" and "b" has assigned 2 and only one destroy subscription.
        /// Replacing "a" drops the count to 1 and keeps the subscription; clearing "b" as well
        /// drops it to 0, unsubscribes, and removes the entry if no sensor sees the marker. Setting
        /// a slot to the marker it already holds returns early, without touching anything.
        /// </summary>
        public void SetMarker(AIMarker marker, string slot)
        {
            // remove the old marker
            AIMarker oldMarker;
            if( _assignedMarkers.TryGetValue(slot, out oldMarker)){          
                if(marker != oldMarker){
                    // unassign old marker
                    MarkerEntry marker_entry;
                    if(_markers.TryGetValue(oldMarker, out marker_entry)){
                        marker_entry.assigned--;
                        if(marker_entry.assigned == 0){
                            oldMarker.OnMarkerDestroyed -= OnMarkerDestroyed;
                            if(marker_entry.sensors.Count == 0){
                                _markers.Remove(oldMarker);
                            }
                        }
                    }
                    oldMarker.Untouch();
                } else {
                    return;
                }
            }

            // null means remove marker from slot
            if(marker != null){
                // add marker for a sharedSlot
                if(_assignedMarkers.ContainsKey(slot)){
                    _assignedMarkers[slot] = marker;
                } else {
                    _assignedMarkers.Add(slot, marker);
                }

                // prevent destroying the marker
                MarkerEntry marker_entry;
                if(!_markers.TryGetValue(marker, out marker_entry)){
                    marker_entry = new MarkerEntry();
                    _markers.Add(marker, marker_entry);
                }
                // The subscription is added only when the count goes from 0 to 1, so a marker in
                // several slots notifies this brain once.
                if( marker_entry.assigned == 0)
                    marker.OnMarkerDestroyed += OnMarkerDestroyed;
                marker_entry.assigned++;

                // Touch cancels the marker's pending timed kill and counts this hold; every Touch
                // here is matched by an Untouch when the slot is released or cleared.
                marker.Touch();
            } else {
                // remove marker from slot
                _assignedMarkers.Remove(slot);
            }
        }

        public AIMarker GetMarker(string slot)
        {
            AIMarker marker;
            if(_assignedMarkers.TryGetValue(slot, out marker)){
                return marker;
            }

            return null;
        }

        /// <summary>
        /// With a null sensor, yields markers pinned in at least one slot; otherwise yields the
        /// markers that sensor sees. Enumeration is lazy over the live dictionary, so callers must
        /// not add or remove markers while iterating.
        /// </summary>
        public IEnumerable<AIMarker> GetMarkers(AISensor sensor)
        {
            foreach(KeyValuePair<AIMarker, MarkerEntry> kvpair in _markers){
                if(sensor == null){
                    if(kvpair.Value.assigned > 0)
                        yield return kvpair.Key;
                    continue;
                }
                if(!kvpair.Value.sensors.Contains(sensor))
                    continue;

                yield return kvpair.Key;
            }
        }

        // action control
        public void StartAction(AIAction action)
        {
            // do not add the same action again
            if(_runningActions.Contains(action))
                return;

            for(int i = 0, count = _runningActions.Count; i < count; ++i){
                _runningActions[i].OnEnd();
            }
            _runningActions.Clear();
        
            _runningActions.Add(action);
            action.OnStart();
        }

        public void EndAction(AIAction action)
        {
            if(_runningActions.Contains(action)){
                action.OnEnd();
                _runningActions.Remove(action);
            }
        }

        // restart action
        public void RestartAction(AIAction action)
        {
            // A running action is ended with reset and started again. An action that is not
            // running is added next to the others without ending them.
            if(_runningActions.Contains(action))
                action.OnEnd(reset: true);
            else 
                _runningActions.Add(action);
            
            action.OnStart();
        }

        // state control
        public AIState State {
            get{ return _currentState;}
            // While StateLock is set, every change is ignored, including switches requested by
            // BroadcastAddMarker and SwitchToState. Before the old state exits, running actions
            // are ended.
            set{
                if(_stateLock)
                    return;

                if(_currentState != value){
                    if(_currentState != null){
                        for(int i = 0, count = _runningActions.Count; i < count; ++i){
                            _runningActions[i].OnEnd();
                        }
                        _runningActions.Clear();
                        _currentState.ExitState();
                    }

                    if(value != null){
                        if(value.storeOnActivate){
                            PushState(value);
                        }
                        _currentState = value;
                    } else {
                        if(_stateStack.Count > 0){ // don't peek if the stack is empty
                            if(_currentState == _stateStack.Peek()){
                                _stateStack.Pop();
                                if(_activeExclusiveState == _currentState)
                                    _activeExclusiveState = null;
                            }
                            _currentState = _stateStack.Peek();
                        } else 
                            _currentState = null;

                        if(_currentState == null)
                            _currentState = baseState;
                    }

                    // finished is cleared before EnterState so a re-entered state starts over
                    // instead of carrying its last result.
                    _currentState.finished = false;
                    _currentState.EnterState();
                }
            }
        }

        public List<AIState> BackgroundStates
        {
            get { return _backgroundStates; }
        }

        /// <summary>
        /// Pops only when the given state is on top; a state lower in the stack stays in place.
        /// </summary>
        public void PopState(AIState state)
        {
            if(_stateStack.Count > 0){ // don't peek if the stack is empty
                if(state == _stateStack.Peek()){
                    _stateStack.Pop();
                }
            }
        }

        /// <summary>
        /// Example: with the stack holding default, A (exclusive) and B, pushing exclusive C pops
        /// B, then A, and stops because A was the previous exclusive state. The stack becomes
        /// default and C.
        /// </summary>
        public void PushState(AIState state, bool ignoreSameState = false)
        {
            if(ignoreSameState && _stateStack.Count > 0 && _stateStack.Peek() == state)
                return;

            if(state.stackExclusive){
                if(_activeExclusiveState != null){
                    // clear the whole stack to ensure the element behind the exclusive state is removed
                    AIState so_far = null;
                    do{
                        so_far = _stateStack.Peek();
                        _stateStack.Pop();
                    } while(_stateStack.Count > 0 && so_far != _activeExclusiveState);
                }
                _activeExclusiveState = state;
            }
            _stateStack.Push(state);
        }

        public bool StateLock
        {
            set{ _stateLock = value; }
            get{ return _stateLock; }
        }

        /// <summary>
        /// Overrides the state _StartBrain enters at startup; ResetBrain restores the inspector
        /// value.
        /// </summary>
        public AIState DefaultState
        {
            set{_currentDefaultState = value;}
            get{return _currentDefaultState;}
        }

        // variable interface
        public void SetVariable<T>(string name, T value)
        {
            if(_variables.ContainsKey(name))
                _variables[name] = value;
            else 
                _variables.Add(name,value);
        }

        /// <summary>
        /// The stored type must equal T exactly. An int read as long, or a derived type read as its
        /// base, returns false and leaves value unchanged.
        /// </summary>
        public bool GetVariable<T>(string name, ref T value)
        {
            object outValue;
            if(_variables.TryGetValue(name, out outValue)){
                if(outValue.GetType() != typeof(T)){
                    return false;
                }
                value = (T)outValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tags are checked only in AddMarker, so markers already tracked are unaffected when a tag
        /// starts being ignored.
        /// </summary>
        public void SetIgnoredMarkerTag(string tag, bool ignore)
        {
            if(ignore)
            {
                if(!_ignoredMarkerTags.Contains(tag))
                    _ignoredMarkerTags.Add(tag);
            } else {
                _ignoredMarkerTags.Remove(tag);
            }
        }
	}
}
