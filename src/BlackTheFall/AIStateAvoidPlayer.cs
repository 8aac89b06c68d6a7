/*
 * Steps a pet aside when it gets too close to the player. CheckAvoidance runs on a timer, or on
 * every LateUpdate when checkFrequency is 0. If the pet already has a waypoint near the player, it
 * only adjusts the brain's Distance variable. If the pet is idle and close, it pushes the current
 * brain state and makes this state active. OnEnter then tries spots around the player's spline and
 * moves to the first one moveAction accepts, or signals Blocked; end signals clear the state, and
 * OnExit undoes the move.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
[Serializable]
public class AIStateAvoidPlayer : AIState
{
	//Events
	public AIActionMovePet					moveAction						= null;
	
	//State signals
	public float							closeProximityDist				= 2.0f;
	public float							avoidDistance					= 2;
	/// <summary>
	/// Seconds between CheckAvoidance calls; 0 replaces InvokeRepeating with a check on every
	/// LateUpdate.
	/// </summary>
	public float							checkFrequency					= 0.1f;
	private AIMarker						_playerMarker					= null;
	private AIMarker						_currentWaypoint				= null;
	private List<Vector3>					_avoidPositions					= null;
	/// <summary>
	/// Set when no usable spot is found or the pending waypoint sits next to the player; OnEnter
	/// then signals Blocked instead of moving, and OnExit clears it.
	/// </summary>
	private bool							_blocked						= false;

	private float							_defaultAgentAngularSpeed		= 0;
	/// <summary>
	/// True while Distance holds avoidDistance, so it is put back to 0 only once, after the pet
	/// leaves the player's range.
	/// </summary>
	private bool							_distanceAdjusted				= false;

	void Start()
	{
		_avoidPositions = new List<Vector3>();
		_playerMarker = GameManager.Instance.PlayerController.marker;		
		if(checkFrequency != 0)
			InvokeRepeating("CheckAvoidance", checkFrequency, checkFrequency);
				
		// Cached so OnSignal and OnExit can restore the agent after the 1000 turning speed used
		// during avoidance.
		_defaultAgentAngularSpeed = (brain.controller as PetController).NavigationAgent.angularSpeed;

		brain.SetVariable("CloseProximityDistance", closeProximityDist);
	}
	
	void CheckAvoidance()
	{
		if((brain.controller as PetController).IsFolded() || (brain.controller as PetController).IsFalling() ||		
		   (brain.controller as PetController).IsJumping() || (brain.controller as PetController).IsInLedgeGrab() || 
		   brain.controller.IsInInteract())
		{
			return;
		}
		
		if(GameManager.Instance.PlayerController.IsInInteract())
		{
			return;
		}
		
		_currentWaypoint = brain.GetMarker("Waypoint");
		if(_currentWaypoint != null)
		{
			float distance = (brain.controller.transform.position - GameManager.Instance.PlayerController.GetCharPos()).magnitude;
			// Both the pet and its waypoint must be within closeProximityDist of the player; with
			// 2.0, a pet 1.5 away heading to a waypoint 3 away leaves Distance unchanged.
			if(distance < closeProximityDist)
			{
				distance = (_currentWaypoint.WaypointTransform.position - GameManager.Instance.PlayerController.GetCharPos()).magnitude;
				if(distance < closeProximityDist)
				{
					//We are not changing states - go directly there if we are not avoiding.
					_distanceAdjusted = true;
					brain.SetVariable("Distance", avoidDistance);
				}
			}
			else if(_distanceAdjusted)
			{
				brain.SetVariable("Distance", 0f);
				_distanceAdjusted = false;
			}
		}
		else if((brain.controller.transform.position - GameManager.Instance.PlayerController.GetCharPos()).magnitude < closeProximityDist)
		{
			// Standing idle too close to the player: step aside.
			_ActivateAvoidance();
		}
	}

	void LateUpdate()
	{
		if(checkFrequency == 0)
			CheckAvoidance();
	}
	
	
	/// <summary>
	/// Arrived, Stop, Blocked and Abort all end avoidance the same way: facing and turning speed
	/// are restored and the brain state is cleared.
	/// </summary>
	public override void OnSignal(string name)
	{
		bool resetToPrev = false;
		if(name == "Arrived")
		{
			resetToPrev = true;
		}
		else if(name == "Stop" || name == "Blocked" || name == "Abort")
		{
			resetToPrev = true;
		}
		
		if(resetToPrev)
		{
			(brain.controller as PetController).FacingTarget = null;
			(brain.controller as PetController).NavigationAgent.angularSpeed = _defaultAgentAngularSpeed;
			brain.State = null;
		}
	}
	
	void _ActivateAvoidance()
	{		
		// A waypoint far from the player is left alone and no avoidance starts; one close to the
		// player is dropped, along with FollowWaypoint when it is the same marker, and the state
		// is then entered already blocked.
		_currentWaypoint = brain.GetMarker("Waypoint");
		AIMarker followWaypoint = brain.GetMarker("FollowWaypoint");
		if(_currentWaypoint != null)
		{
			//We're about to do a new waypoint. Maybe getting close to the player .. so do a test
			float distance = Vector3.Magnitude(GameManager.Instance.PlayerController.GetCharPos() - _currentWaypoint.WaypointTransform.position);
			if(distance < closeProximityDist)
			{
				brain.SetMarker(null, "Waypoint");				
				if(_currentWaypoint == followWaypoint)
				{
					brain.SetMarker(null, "FollowWaypoint");
				}
				
				_blocked = true;
			}
			else
			{
				return;
			}
		}

		brain.PushState(brain.State, true);		
		brain.State = this;				
	}
	
	private void _PerformAvoidance()
	{
		_avoidPositions.Clear();
		
		//Find projected point to player
		Vector3 forward = Vector3.Scale(GameManager.Instance.PlayerController.GetCharPos() - brain.controller.transform.position, new Vector3(1,0,1)).normalized;
		Spline spline = GameManager.Instance.PlayerController.CurrentSpline;
		// Closest point on the player's spline to the pet, at the pet's height; tangent points
		// from it to the pet, scaled to avoidDistance. If the pet stands on the spline, tangent is
		// zero and the first and third candidates both equal pos.
		float closestPointParam = spline.GetClosestPointParam(brain.controller.transform.position, 5);
		Vector3 pos = spline.GetPositionOnSpline(closestPointParam);
		pos.y = brain.controller.transform.position.y;
		Vector3 tangent = (brain.controller.transform.position - pos).normalized;
		tangent = tangent * avoidDistance;
		
		//Add the projected point from self
		_avoidPositions.Add(pos + tangent);
		
		Vector3 playerForward = GameManager.Instance.PlayerController.GetCharOrientation() * Vector3.forward;
		// Backward offset along the player's facing, scaled by how far the player faces along
		// pet-to-player: dot 1 with avoidDistance 2 moves the candidate 2 units against the
		// player's facing, and a player facing sideways (dot 0) leaves the pet's own position.
		playerForward = -playerForward * Vector3.Dot(forward, playerForward) * avoidDistance;

		//Add the projected point from player
		_avoidPositions.Add(brain.controller.transform.position + playerForward);
		

		//Add the projected point from player (flipped tangent)
		_avoidPositions.Add(pos - tangent);
				
		// Candidates are lifted by the pet's up vector and tried in the order added; the first one
		// moveAction validates wins.
		Vector3 up = brain.controller.GetCharOrientation() * Vector3.up; 
		foreach(Vector3 p in _avoidPositions)
		{
			AIMarker waypoint = AIMarker.CreateWaypoint(p + up, -up * avoidDistance);
			if(waypoint)
			{
				if(moveAction.ValidateWaypoint(waypoint))
				{
					brain.SetMarker(waypoint, "Waypoint");
					brain.SetVariable("Distance", 0f);
					if(moveAction.IsRunning)
					{
						brain.EndAction(moveAction);
					}
					(brain.controller as PetController).NavigationAgent.angularSpeed = 1000;	
					brain.StartAction(moveAction);
	            	(brain.controller as PetController).FacingTarget = brain.controller.SelectionMaster.transform;
					return;
				}
				else
				{
					Destroy(waypoint.gameObject);
				}
			}
		}
		
		//If we got here - we are blocked - no capability of avoiding successfully
		_blocked = true;
		brain.Signal("Blocked");
	}
	
	public override void ResetState(bool force = true)
	{
		brain.SetVariable("CloseProximityDistance", closeProximityDist);
		_distanceAdjusted = false;
	}
	
	public override void OnEnter()
	{
		if(_blocked)
		{
			brain.Signal("Blocked");
		}
		else
		{
			_PerformAvoidance();
		}
	}
	
	public override void OnExit()
	{
		// Clearing _blocked lets the next activation try to move again.
		brain.EndAction(moveAction);		
		brain.SetMarker(null, "Waypoint");		
		(brain.controller as PetController).FacingTarget = null;
		(brain.controller as PetController).NavigationAgent.angularSpeed = _defaultAgentAngularSpeed;
		_blocked = false;
	}
}
}
