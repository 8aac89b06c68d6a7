/*
 * OnEnter aims with a nav mesh raycast, so the waypoint lands where the straight nav mesh line
 * from NPC to player first stops, and moveAction runs with Distance set to stopDistance. On any of
 * the four end signals, OnSignal resets Distance, casts a physics ray from the NPC's head to the
 * player's marker, reports the result, and clears the waypoint and the brain state.
 */
using System;
using UnityEngine;

namespace BlackTheFall
{
//This state moves the NPC along the nav mesh towards the player. When the move ends
//it tests whether the player is visible and signals the result.

[Serializable]
public class AIStateBetrayPlayer : AIState
{
	//Events
	public AIActionMove							moveAction						= null;

	public float									stopDistance					= 1;	

	public override void OnSignal(string name)
	{
		bool exit = false;
		if( name == "Arrived" ||
		   name == "Stop" ||
		   name == "Blocked" ||
		   name == "Abort")
		{
			brain.SetVariable("Distance", 0f);
			exit = true;

			//Test visibility
			bool visible = false;
			// The ray hits occluders, markers and floor; the player counts as visible only when
			// the first hit is the player's marker itself, and dist stops the ray at that marker.
			int layer = (1 << LayerMask.NameToLayer("Occluders")) | (1 << LayerMask.NameToLayer("Markers")) | (1 << LayerMask.NameToLayer("Floor"));
			RaycastHit hit; 
			Ray ray = new Ray();
			ray.origin = brain.controller.headTarget.transform.position;
			Vector3 dir = GameManager.Instance.PlayerController.marker.transform.position - ray.origin;
			float dist = dir.magnitude;
			ray.direction = dir;
			if(Physics.Raycast(ray, out hit, dist, layer) && (hit.transform.gameObject == GameManager.Instance.PlayerController.marker.gameObject))
			{
				visible = true;
			}

			//Send signal
			if(visible)
			{
				Signal("PlayerVisible");
			}
			else
			{
				Signal("PlayerNotVisible");
			}
		}
		
		if(exit)
		{
			brain.SetMarker(null, "Waypoint");
			brain.State = null;
		}
	}

	public override void OnEnter()
	{
		//Setup state target        
		UnityEngine.AI.NavMeshHit navMeshHit = new UnityEngine.AI.NavMeshHit();
        UnityEngine.AI.NavMesh.Raycast(brain.controller.GetCharPos(), GameManager.Instance.PlayerController.GetCharPos(), out navMeshHit, -1);
        AIMarker marker = AIMarker.CreateWaypoint(navMeshHit.position);
		if(marker)
		{
			Vector3 pos = GameManager.Instance.PlayerController.headTarget.transform.position;
			// Stores the player's head position as it was when the move started.
			brain.SetVariable("PlayerPosition", pos);
			brain.SetMarker(marker, "Waypoint");
			brain.SetVariable("Distance", stopDistance);
			if(moveAction.IsRunning)
			{
				brain.EndAction(moveAction);
			}
			brain.StartAction(moveAction);        
		}
		else
		{
			Signal("Blocked");
		}
	}

	public override void OnExit()
	{
		brain.EndAction(moveAction);
	}
}
}
