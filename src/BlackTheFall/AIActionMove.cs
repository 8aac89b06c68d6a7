using UnityEngine;
using UnityEngine.AI;

namespace BlackTheFall
{
	//! \brief The AIActionMove class allows for following a series of way points
	//!
	//! AIActionMove bases its move decisions based on the character controller's character controller + navigation mesh.
	//! It is capable of reaching a destination as well as keeping track of the distance left to it. 
	//! Way points can be added via the AIBrain's Markers.
	//! A marker corresponds to where the destination is and what to do when arrived.
	public class AIActionMove : AIAction
	{
	    NavMeshAgent _agent;

		public bool dynSpeed = false;
		public AnimationCurve speedCurve;

		public override void OnStart()
		{
			base.OnStart();
			if (brain.controller == null) { EndSignal("Error"); return; }

			_agent = (brain.controller as NavCharController).NavigationAgent;

			if (_agent == null) { EndSignal("Error"); return; }

            if (dynSpeed && speedCurve == null) { speedCurve = AnimationCurve.EaseInOut(1f, 1f, 2f, 2f); }
			AIMarker marker = brain.GetMarker("Waypoint");

		    _agent.ResetPath();

		    _agent.updatePosition = true;
		    // Only the agent's position is updated, so the character controller keeps control of
		    // facing.
		    _agent.updateRotation = false;
		    
		    Move();
		}

		public override void OnEnd(bool reset)
		{
			base.OnEnd(false);
			if (brain.controller != null) brain.controller.Move(0f, 0f, false);
            if (_agent != null) _agent.Stop();
		}

		public bool ValidateWaypoint(AIMarker marker)
		{
		    NavMeshPath path = new NavMeshPath();
            _agent = (brain.controller as NavCharController).NavigationAgent;

		    if (_agent)
		    {
		        // A partial path counts as unreachable, matching the "Blocked" check in Move.
		        if (_agent.CalculatePath(marker.WaypointTransform.position, path) == false || path.status == NavMeshPathStatus.PathPartial)
		        {
		            return false;
		        }
		    }
		    else
		    {
		        return false;
		    }

		    return true;
		}
		
		private void Move()
		{
			AIMarker marker = brain.GetMarker("Waypoint");

			if (marker != null)
			{
				if (marker.warpTo) //teleport directly to marker
				{
					// The character is placed first and the agent is then warped to the
					// character's actual position, so the agent and the controller agree.
					brain.controller.SetCharPos(marker.WaypointTransform.position);
                    _agent.Resume();
					_agent.Warp(brain.controller.transform.position);
					marker.Reached(brain);
					EndSignal("Arrived");
				}
				else
				{
                    bool setDestinationResult = true;

                    if (marker.WaypointTransform.position != _agent.destination)
                    {
                        //Call setDestination only if we really need to. Otherwise it can happend that the agent loses the path since the destination is already set.
                        setDestinationResult = _agent.SetDestination(marker.WaypointTransform.position);
                    }

                    //Stop and discard the marker right away if we can't reach it, i.e. no path is available.
                    if (setDestinationResult == false || (_agent.pathPending == false && _agent.pathStatus == NavMeshPathStatus.PathPartial))
					{
                        //We discard the marker straight away since we could not reach it. Otherwise it could cause an infinit loop of new decisions.
                        //This would happen if the AI would decide to go to this marker while not clearing the marker.
                        EndSignal("Blocked");
                        return;
					}

                    _agent.Resume();

                    //We reset the move to zero so that we don't move by accident.
                    //This causes a minor issue, until the nav meshes complete the path, the agent will be stuck.
                    //This is since the navmesh agent will continually postpone the path to be completed because it thinks the character has move.
					brain.controller.Move(0f, 0f, false);

					// Speed and arrival are only checked once a path exists. Until then, corners
					// and desiredVelocity do not yet reflect the new destination.
					if (_agent.pathPending == false) //if path is not being calculated
					{
						float distance = _GetRemainingDistance();

					    float speed = 1f;
                        // The curve is sampled by remaining path distance. The default curve set
                        // in OnStart eases from 1 at distance 1 to 2 at distance 2 and clamps
                        // outside that range.
                        if (dynSpeed) { speed = speedCurve.Evaluate(distance); }
					    float agentMovement = _agent.desiredVelocity.magnitude;

					    if (agentMovement != 0f)
					    {
					        // desiredVelocity divided by agent speed gives a 0..1 fraction of full
					        // speed, which the curve result then scales. For example, a desired
					        // speed of 1.75 with an agent speed of 3.5 and a curve value of 2
					        // gives a forward input of 1.0.
					        brain.controller.Move(speed*agentMovement/_agent.speed, 0f, false);
					    }
					    
					    float variableStopDistance = 0f;
                        brain.GetVariable<float>("Distance", ref variableStopDistance);

                        // The largest of the brain's "Distance" variable, the agent's
                        // stoppingDistance and the marker's stopDistance wins. If the brain has no
                        // such variable, the value stays 0 and only the other two apply.
                        variableStopDistance = Mathf.Max(variableStopDistance, _agent.stoppingDistance);
                        variableStopDistance = Mathf.Max(variableStopDistance, marker.stopDistance);

						if (distance < variableStopDistance)
						{
							marker.Reached(brain);
							EndSignal("Arrived");
						}
					}
				}
			}
		}

		private float _GetRemainingDistance()
		{
            float value = 0f;
            
            //Corners have been chosen by the navmesh agent, theses corners are the enviroment based points in the path that the agent wants to take.
            //The last coorner value is the destination, seen from the navagent's point of view. 
            Vector3[] corners = _agent.path.corners;
            // Sums the straight segments between consecutive corners. For corners (0,0,0), (3,0,0)
            // and (3,0,4) this gives 3 + 4 = 7. With fewer than two corners the loop never runs
            // and the result is 0, which counts as arrived against any positive stop distance.
            for(int i = 0; i < corners.Length - 1; ++i)
            {
                value += Mathf.Abs((corners[i] - corners[i + 1]).magnitude);
            }

            return value;
		}
        
		public override void Run()
		{
			base.Run();
			Move();
		}
	}
}
