/*
 * Base component for one AI behavior state owned by an AIBrain. Each state registers with its
 * brain in Awake. The brain then drives it through EnterState, ResumeState, ExitState, AddMarker,
 * RemoveMarker and Signal. Each of these fires the matching event for external listeners and then
 * calls an overridable hook for subclasses. Entering can be deferred until the brain's controller
 * finishes a busy animation; while that wait is pending, resume is ignored and exit only cancels
 * the wait.
 */
using UnityEngine;
using System.Collections;

namespace BlackTheFall
{

public class AIState : MonoBehaviour
{
	/// <summary>
	/// A handler returning true marks the marker as consumed, and OnAddMarker is then skipped.
	/// </summary>
	public delegate bool MarkerAdded(AIMarker marker, AISensor sensor);
    public event MarkerAdded OnMarkerAddedEvent;
	public delegate void MarkerRemoved(AIMarker marker, AISensor sensor);
    public event MarkerRemoved OnMarkerRemovedEvent;
    public delegate void SignalReceived (string signal);
    public event SignalReceived OnSignalEvent;
    public delegate void Enter();
    public event Enter OnEnterStateEvent;
    public delegate void Resume();
    public event Resume OnResumeStateEvent;
    public delegate void Exit(bool finished);
    public event Exit OnExitStateEvent;

    public AIBrain                  brain;
    public STATE_PRIORITY           priority;
    public bool                     storeOnActivate = false;
    public bool                     stackExclusive = false;
    public bool                     background = false;
    public bool                     interruptEvents = false;

    /// <summary>
    /// Non-null exactly while entry is waiting on a busy animation.
    /// </summary>
    Coroutine                       _waitForEvents = null;

    /// <summary>
    /// Its current value is passed to exit listeners.
    /// </summary>
    [HideInInspector] public bool   finished = false;

    public virtual void Awake()
    {
        brain.RegisterState(this);
    }

    public virtual bool OnAddMarker (AIMarker marker, AISensor sensor) { return false; }
    public virtual void OnRemoveMarker (AIMarker marker, AISensor sensor) {}
    public virtual void OnSignal (string signal) {}
    public virtual void OnEnter () {}
    public virtual void OnResume () {}
    public virtual void OnExit () {}

    /// <summary>
    /// Polls once per frame until the controller reports no busy animation, clears the handle, then
    /// enters.
    /// </summary>
    IEnumerator _WaitToEnterState () {
        while (brain.controller.IsAnimBusy()) {
            yield return null;
        }
        _waitForEvents = null;

        _EnterState();
    }

    void _EnterState () {
        if (OnEnterStateEvent != null)
            OnEnterStateEvent();
        OnEnter();
    }

    public void EnterState () {
        if (brain.controller == null) {
            _EnterState();
            return;
        }
        // With interruptEvents, the state sends NO_EVENT to the controller and enters at once
        // instead of waiting for the animation.
        if (interruptEvents) {
            brain.controller.CustomEvent(CommonCharController.ANIM_EVENTS.NO_EVENT, null);
            _EnterState();
            return;
        }
        // A coroutine that never waits finishes inside StartCoroutine, before the handle is stored,
        // so only a busy animation goes through it: _waitForEvents then means still waiting.
        if (!brain.controller.IsAnimBusy()) {
            _EnterState();
            return;
        }

        _waitForEvents = StartCoroutine (_WaitToEnterState());
    }

    /// <summary>
    /// Ignored while entry is still pending, so OnResume never runs before OnEnter.
    /// </summary>
    public void ResumeState() {
        if (_waitForEvents != null)
            return;

        if (OnResumeStateEvent != null)
            OnResumeStateEvent();
        OnResume();
    }

    /// <summary>
    /// If entry is still pending, the wait is cancelled and no exit callbacks run, since OnEnter
    /// never ran either.
    /// </summary>
    public void ExitState() {
        if (_waitForEvents != null) {
            StopCoroutine (_waitForEvents);
            _waitForEvents = null;
            return;
        }
        if (OnExitStateEvent != null)
            OnExitStateEvent(finished);
        OnExit();
    }

    public virtual void ResetState (bool force = true) {}

    /// <summary>
    /// With several handlers on the multicast event, only the last handler's return value is
    /// checked.
    /// </summary>
    public bool AddMarker (AIMarker marker, AISensor sensor) {
        if (OnMarkerAddedEvent != null) {
            if (OnMarkerAddedEvent(marker, sensor))
                return true;
        }
        return OnAddMarker(marker, sensor);
    }

    public void RemoveMarker (AIMarker marker, AISensor sensor) {
        if (OnMarkerRemovedEvent != null) 
            OnMarkerRemovedEvent(marker, sensor);
        OnRemoveMarker(marker, sensor);
    }

    /// <summary>
    /// The brain's state is captured first so a change made by an event handler can be detected.
    /// StateLock is cleared afterwards whether or not it was set here.
    /// </summary>
    public void Signal (string name) {
        AIState state = brain.State;
        if (OnSignalEvent != null)
            OnSignalEvent(name);
        if (brain.State != state) {
            brain.StateLock = true; // if the signal has caused a state change, then lock the brain from also operating in OnSignal state
        }
        OnSignal(name);
        brain.StateLock = false;
    }

}

}
