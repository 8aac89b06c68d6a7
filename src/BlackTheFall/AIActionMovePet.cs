/*
 * Drives a pet character toward the brain's "Waypoint" marker. It plans a chain of move steps
 * across the NavMesh, ledge-grab anchors and moving dynamic navigation surfaces, then carries them
 * out one tick at a time. ValidateWaypoint runs _CalculatePath, which pairs candidate start steps
 * with candidate end steps, keeps the first pair that can be joined, and stores the resulting plan
 * in _validStepList. OnStart needs that plan and only arms _checkStartMove. The first Run in which
 * the controller is free of ledge transitions and jumps copies the plan and hooks the controller
 * events. Each Run then dispatches on _currentMode; jumps and ledge moves switch to WAIT, and the
 * controller's traverse, land and ledge events advance the step index until "Arrived" is
 * signalled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

using BlackTheFall;

namespace BlackTheFall
{
    public class AIActionMovePet : AIAction 
    {

		/// <summary>
		/// How the current step is carried out. WAIT is set while a jump or ledge move is in
		/// flight, so Move does nothing and the controller events decide what happens next.
		/// </summary>
		public enum MOVE_MODE
		{
			NAVMESH,
			NAVMESH_TO_LEDGE_ANCHOR,
			DETACH_LEDGE,
			LEDGE_ANCHOR_TO_LEDGE,
			DYNNAV,
			NAVMESH_TO_DYNNAV,
			DYN_LINK_TO_NAV,
			DYN_LINK_TO_DYN,
			ADJUST,

			WAIT
		}

		/// <summary>
		/// One planned leg: target is the transform the pet heads for; owner is the object whose
		/// LedgeGrab, DynamicNavLink or DynamicNavSurface component the step reads, and is null for
		/// plain NAVMESH and start-side DYNNAV steps.
		/// </summary>
		public class MoveStep
		{
			public MOVE_MODE mode;
			public Transform target;
			public GameObject owner;

			public MoveStep( MOVE_MODE mode, Transform target, GameObject owner )
			{
				this.mode = mode;
				this.target = target;
				this.owner = owner;
			}
		}

		private NavMeshAgent _agent;

		/// <summary>
		/// Usually copies _currentMoveStep.mode but is overwritten with WAIT or ADJUST while a step
		/// is underway; _CalculatePath reads WAIT to learn that a plan was interrupted mid-step.
		/// </summary>
		private MOVE_MODE _currentMode;

		/// <summary>
		/// Working copy of _validStepList made in _StartMove, so bridge steps inserted at runtime
		/// leave the validated plan untouched.
		/// </summary>
		private List<MoveStep> _moveStepList;
		private MoveStep _currentMoveStep;

		/// <summary>
		/// -1 means before the first step, because _NextMoveStep increments before reading.
		/// </summary>
		private int _currentMoveStepIdx = -1;
		/// <summary>
		/// Starts true so the first start is allowed; Move will not call _StartMove again until
		/// _UnhookEvents or ResetMovement has set it back to true.
		/// </summary>
		private bool _actionEnded = true;

		/// <summary>
		/// Distance to the waypoint below which lowSpeed is used; for example, 2.0 &lt; 2.5 gives
		/// 0.28, while 4.0 gives 0.86.
		/// </summary>
		[Range(1, 10)]
		public float dynSpeedThreshold = 2.5f;
		public float lowSpeed = 0.28f;
		public float highSpeed = 0.86f;

		private List<MoveStep> _validStepList;

		/// <summary>
		/// Candidate start and end steps in order of preference; the pair search tries them front
		/// to back.
		/// </summary>
		private List<MoveStep> _startSteps;
		private List<MoveStep> _endSteps;

		/// <summary>
		/// Scratch lists reused by _CalculatePath; they are cleared on every call and hold nothing
		/// between calls.
		/// </summary>
		private List<DynamicNavLink> _orderedLinks;
		private List<DynamicNavLink> _orderedLinksInactive;
		private List<Transform> _orderedAnchors;


		/// <summary>
		/// Set by OnStart so that _StartMove is deferred to the first Move in which the controller
		/// is not grabbing, transitioning or jumping.
		/// </summary>
		private bool _checkStartMove;

		/// <summary>
		/// Set by OnEnd when the action ends during WAIT; the pending traverse or ledge event then
		/// unhooks the handlers once the in-flight move completes.
		/// </summary>
		private bool _waitForEvents;
		/// <summary>
		/// True from _InsertDynamicNavBridgeSteps until the crossing finishes; while it is set,
		/// OnEnd and _StartMove complete the off-mesh link and warp the agent in place.
		/// </summary>
		private bool _crossingDynamicBridge;

		/// <summary>
		/// Helper object created lazily and reused; it is parented like the jump target so it
		/// follows that target's parent if the parent moves.
		/// </summary>
		private GameObject _currentJumpTarget;

		private Vector3 _adjustTargetPos;

		/// <summary>
		/// Set when _NextMoveStep selects a step and cleared at the start of the next Move; while
		/// it is set, _CalculatePath refuses to rebuild the plan.
		/// </summary>
		private bool _nextMoveStepPending;

		/// <summary>
		/// Resets the step index to the start of a fresh copy of the plan, clears any half-finished
		/// off-mesh link, and hooks the controller events; _waitForEvents is still false here
		/// because _UnhookEvents cleared it.
		/// </summary>
		private void _StartMove()
		{
			// Resume navigation
			_moveStepList = new List<MoveStep>( _validStepList );
			_currentMoveStepIdx = -1;
			_NextMoveStep();

			if( _agent.enabled )
			{
				// If the agent was left on a link, the link is completed and the agent warped to
				// its current position, so ResetPath starts from where the pet really is.
				if( _crossingDynamicBridge || _agent.isOnOffMeshLink )
				{
					Vector3 cPos = _agent.transform.position;
					_crossingDynamicBridge = false;
					if( _agent.enabled )
					{
						_agent.CompleteOffMeshLink();
					}
					_agent.Warp( cPos );
				}
				_agent.ResetPath();
				// The agent moves the transform but does not rotate it.
				_agent.updatePosition = true;
				_agent.updateRotation = false;
			}

			// Hook events
			brain.controller.LedgeGrabEventHandler += LedgeGrabEvent;
			brain.controller.OnLandEventHandler += LandEvent;
			( brain.controller as PetController ).TraverseEventHandler += TraverseEndEvent;

			_actionEnded = false;
			_waitForEvents = false;

			_checkStartMove = false;
		}

		/// <summary>
		/// Unhooks the handlers like _UnhookEvents, but always forces NAVMESH and leaves the
		/// pending flag and the jump target as they are.
		/// </summary>
		public void ResetMovement()
		{
			brain.controller.LedgeGrabEventHandler -= LedgeGrabEvent;
			brain.controller.OnLandEventHandler -= LandEvent;
			( brain.controller as PetController ).TraverseEventHandler -= TraverseEndEvent;

			_actionEnded = true;
			_waitForEvents = false;

			_currentMode = MOVE_MODE.NAVMESH;
		}

		/// <summary>
		/// Fails with "Error" when there is no controller, no agent, or no plan, so
		/// ValidateWaypoint must have succeeded first.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			if( brain.controller == null )
			{
				EndSignal( "Error" );
				return;
			}
			_agent = ( brain.controller as NavCharController ).NavigationAgent;
			if( _agent == null )
			{
				EndSignal( "Error" );
				return;
			}

			if( _validStepList == null || _validStepList.Count == 0 )
			{
				EndSignal( "Error" );
				return;
			}

			_checkStartMove = true;
		}

		public override void OnEnd( bool reset )
		{
			base.OnEnd( false );
			if( brain.controller == null || _agent == null )
				return;

			// Same link cleanup as in _StartMove, so a pet interrupted on a link is not left stuck
			// on it.
			if( _crossingDynamicBridge || _agent.isOnOffMeshLink )
			{
				Vector3 cPos = _agent.transform.position;
				_crossingDynamicBridge = false;
				if( _agent.enabled )
				{
					_agent.CompleteOffMeshLink();
				}				
				_agent.Warp( cPos );
			}
			// A reset leaves the agent and controller moving; only a normal end stops them.
			if( !reset && _agent.enabled )
				_agent.Stop();

			// Ending mid-jump keeps the handlers hooked so the landing or grab event can finish
			// the move and unhook afterwards.
			if( _currentMode != MOVE_MODE.WAIT )
			{
				_UnhookEvents();
			}
			else
			{
				_waitForEvents = true;
			}

			if( !reset )
				( brain.controller as NavCharController ).StopMove();
		}

		private void _UnhookEvents()
		{
			// Unhook events
			brain.controller.LedgeGrabEventHandler -= LedgeGrabEvent;
			brain.controller.OnLandEventHandler -= LandEvent;
			( brain.controller as PetController ).TraverseEventHandler -= TraverseEndEvent;

			_actionEnded = true;
			_waitForEvents = false;
			// A disabled agent means the pet is on a dynamic surface or mid-jump, so the next plan
			// starts in DYNNAV rather than NAVMESH.
			_currentMode = _agent.enabled ? MOVE_MODE.NAVMESH : MOVE_MODE.DYNNAV;
			_nextMoveStepPending = false;

			_SetCurrentJumpTarget( null );
		}

		/// <summary>
		/// Moves to the next step, or, past the last one, tells the waypoint it was reached and
		/// ends with "Arrived". It does nothing while not running or while waiting for events.
		/// </summary>
		private void _NextMoveStep()
		{
			if( !IsRunning || _waitForEvents )
				return;

			_currentMoveStepIdx++;
			if( _currentMoveStepIdx == _moveStepList.Count )
			{
				AIMarker waypoint = brain.GetMarker( "Waypoint" );
				if( waypoint != null )
				{
					waypoint.Reached( brain );
				}
				EndSignal( "Arrived" );
				return;
			}

			_currentMoveStep = _moveStepList[ _currentMoveStepIdx ];
			_currentMode = _currentMoveStep.mode;
			_nextMoveStepPending = true;
		}

		/// <summary>
		/// Fired by PetController when a traversal ends; what follows depends on the step that
		/// caused it.
		/// </summary>
		private void TraverseEndEvent( PetController.TRAVERSE_EVENT id )
		{
			// The pet landed on a link's moving anchor, so the link's surface becomes the
			// controller's dynamic navigation.
			if( _currentMoveStep.mode == MOVE_MODE.DYN_LINK_TO_DYN )
			{
				DynamicNavLink link = _currentMoveStep.owner.GetComponent<DynamicNavLink>();
				( brain.controller as PetController ).DynamicNavigation = link.parentSurface;
				NavLinkAnchor anchor = _currentMoveStep.target.GetComponent<NavLinkAnchor>();
				anchor.OnPetArrived();
				_NextMoveStep();
			}
			else if( _currentMoveStep.mode == MOVE_MODE.DYN_LINK_TO_NAV )
			{
				( brain.controller as NavCharController ).MoveNavigationAgent( _currentMoveStep.target.position, true );
				( brain.controller as PetController ).DynamicNavigation = null;
				if( _crossingDynamicBridge )
				{
					_agent.CompleteOffMeshLink();
					_crossingDynamicBridge = false;
				}
				NavLinkAnchor anchor = _currentMoveStep.target.GetComponent<NavLinkAnchor>();
				anchor.OnPetArrived();
				_NextMoveStep();
			}
			else if( _currentMoveStep.mode == MOVE_MODE.DYNNAV )
			{
				// The traverse on a surface is done, so the Jump request is consumed and the plan
				// moves on.
				brain.SetVariable( "Jump", false );
				_NextMoveStep();
			}
			else if( _currentMode == MOVE_MODE.ADJUST )
			{
				// Tested on _currentMode rather than the step mode, because ADJUST never appears
				// as a step.
				_currentMode = _currentMoveStep.mode;
				( brain.controller as NavCharController ).MoveNavigationAgent( _adjustTargetPos, true );
			}
			else
			{
				// A NavMesh jump ended. The step is not advanced; the agent moves to the landing
				// point and the mode is restored so the next Run resumes walking the same step.
				bool jump = false;
				brain.GetVariable( "Jump", ref jump );
				( brain.controller as NavCharController ).MoveNavigationAgent( _currentJumpTarget.transform.position, false );
				// Only jumps taken from an off-mesh link leave the agent on a link that must be
				// completed; jumps requested through the "Jump" variable do not.
				if( !jump )
				{
					_agent.CompleteOffMeshLink();
				}
				_currentMode = _currentMoveStep.mode;
				brain.SetVariable( "Jump", false );
			}

			if( _waitForEvents )
			{
				_UnhookEvents();
			}
		}

		/// <summary>
		/// A landing outside WAIT means the pet fell or was knocked off its route, so the action
		/// stops.
		/// </summary>
		private void LandEvent( Collider col )
		{
			if( _currentMode == MOVE_MODE.WAIT )
				return;

			if( IsRunning )
			{
				_crossingDynamicBridge = false;
				EndSignal( "Stop" );
			}
		}

		private void LedgeGrabEvent( CommonCharController.LEDGE_EVENT id, Transform grabber )
		{
			// BEGIN_HANGING completes a LEDGE_ANCHOR_TO_LEDGE grab started by _Move_Ledge.
			if( id == CommonCharController.LEDGE_EVENT.BEGIN_HANGING )
			{
				if( _currentMode == MOVE_MODE.WAIT )
				{
					_currentMode = MOVE_MODE.NAVMESH;
					_NextMoveStep();
				}
				if( _waitForEvents )
				{
					_UnhookEvents();
				}
			}

			// Leaving the ledge completes DETACH_LEDGE; the agent is placed at the anchor, and its
			// path is reset and resynced before the plan moves on.
			if( id == CommonCharController.LEDGE_EVENT.EXIT_DOWN || id == CommonCharController.LEDGE_EVENT.EXIT_UP )
			{
				if( _currentMode == MOVE_MODE.WAIT )
				{
					( brain.controller as NavCharController ).MoveNavigationAgent( _currentMoveStep.target.position, false );
					_agent.nextPosition = _currentMoveStep.target.position;
					_agent.ResetPath();
					_agent.updatePosition = true;
					_agent.updateRotation = false;
					_NextMoveStep();
					if( _waitForEvents )
					{
						_UnhookEvents();
					}
				}
			}
		}

		/// <summary>
		/// Copies the target's pose into the helper and then reparents it. Assigning
		/// transform.parent keeps the world pose, so the copied position and rotation survive the
		/// reparenting. A null target only detaches the helper.
		/// </summary>
		private void _SetCurrentJumpTarget( Transform t )
		{
			if( t != null )
			{
				if( _currentJumpTarget == null )
				{
					_currentJumpTarget = new GameObject( "PetJumpTarget" );
				}
				_currentJumpTarget.transform.position = t.position;
				_currentJumpTarget.transform.rotation = t.rotation;
				_currentJumpTarget.transform.localScale = t.localScale;
				_currentJumpTarget.transform.parent = t.parent;
			}
			else if( _currentJumpTarget != null )
			{
				_currentJumpTarget.transform.parent = null;
			}
		}

		/// <summary>
		/// Builds _validStepList in four stages: start candidates, end candidates, the first
		/// joinable pair, then plan expansion. Returns false on any gap.
		/// </summary>
		private bool _CalculatePath( AIMarker marker )
		{
			if( _nextMoveStepPending )
				return false;

			if( _startSteps == null )
				_startSteps = new List<MoveStep>();
			_startSteps.Clear();
			if( _endSteps == null )
				_endSteps = new List<MoveStep>();
			_endSteps.Clear();

			if( _validStepList == null )
				_validStepList = new List<MoveStep>();
			_validStepList.Clear();

			if( _orderedLinks == null )
				_orderedLinks = new List<DynamicNavLink>();
			_orderedLinks.Clear();
		
			if( _orderedLinksInactive == null )
				_orderedLinksInactive = new List<DynamicNavLink>();
			_orderedLinksInactive.Clear();

			if( _orderedAnchors == null )
				_orderedAnchors = new List<Transform>();
			_orderedAnchors.Clear();

			bool adjustToPoints = false;

			GameObject ledgeGrabOwner = null;
			DynamicNavSurface dynamicNavigationSurface = null;

			// Get start point(s)
			Transform startPosition = null;
			DynamicNavLink link = null;

			// When interrupted mid-step, the start is inferred from where that step will leave the
			// pet. For example, DYN_LINK_TO_NAV and DETACH_LEDGE fall through to a plain NAVMESH
			// start from their anchor.
			if( _currentMode == MOVE_MODE.WAIT )
			{
				// We interrupted another action mid way

				switch ( _currentMoveStep.mode )
				{
					
					case MOVE_MODE.NAVMESH:
					case MOVE_MODE.NAVMESH_TO_LEDGE_ANCHOR:
					case MOVE_MODE.DYNNAV:
					case MOVE_MODE.NAVMESH_TO_DYNNAV:
						startPosition = _currentJumpTarget.transform;
						break;

					case MOVE_MODE.DYN_LINK_TO_NAV:
						link = _currentMoveStep.owner.GetComponent<DynamicNavLink>();
						startPosition = link.fixedAnchor;
						break;

					case MOVE_MODE.DETACH_LEDGE:
						startPosition = _currentMoveStep.target;
						break;

					case MOVE_MODE.LEDGE_ANCHOR_TO_LEDGE:
						ledgeGrabOwner = _currentMoveStep.owner;
						startPosition = _currentMoveStep.target;
						break;

					case MOVE_MODE.DYN_LINK_TO_DYN:
						link = _currentMoveStep.owner.GetComponent<DynamicNavLink>();
						if( link == null )
							return false;
						dynamicNavigationSurface = link.parentSurface;
						if( dynamicNavigationSurface == null )
							return false;
						startPosition = _currentMoveStep.target;
						break;
				}
			}
			else
			{
				if( brain.controller.IsInLedgeGrab() )
				{
					ledgeGrabOwner = brain.controller.TargetLedgeGrabber.gameObject;
				}
				else if( ( brain.controller as PetController ).DynamicNavigation != null )
				{
					dynamicNavigationSurface = ( brain.controller as PetController ).DynamicNavigation;
					startPosition = brain.controller.transform;
				}
				else
				{
					startPosition = brain.controller.transform;
				}
			}

			if( ledgeGrabOwner != null )
			{
				LedgeGrab ledgeGrab = ledgeGrabOwner.GetComponent<LedgeGrab>();
				if( ledgeGrab == null )
					return false;

				if( ledgeGrab.anchors != null )
				{
					for( int i = 0, len = ledgeGrab.anchors.Length; i < len; ++i )
					{
						Transform t = ledgeGrab.anchors[ i ];
						NavLinkAnchor anchor = t.GetComponent<NavLinkAnchor>();
						if( anchor != null && anchor.gameObject.activeInHierarchy && anchor.usable )
						{
							_orderedAnchors.Add( t );
						}
					}
				}
				// Start anchors are sorted by horizontal distance to the waypoint, so detaching at
				// the anchor nearest the goal is tried first.
				_orderedAnchors.Sort( new AnchorComparer( marker.WaypointTransform.position, 100f ) );

				for( int i = 0, len = _orderedAnchors.Count; i < len; ++i )
				{
					Transform anchorTransform = _orderedAnchors[ i ];
					_startSteps.Add( new MoveStep(
						MOVE_MODE.DETACH_LEDGE,
						anchorTransform,
						ledgeGrabOwner
					));
				}
			}
			else if( dynamicNavigationSurface != null )
			{
				// Check if this is the same surface as the waypoint
				DynamicNavSurface tSurface = null;
				if( marker.owner != null )
				{
					tSurface = DynamicNavSurface.GetComponent( marker.owner );
				}

				// The waypoint is on the surface the pet already stands on, so no link crossing is
				// needed.
				if( tSurface != null && tSurface == dynamicNavigationSurface )
				{
					_startSteps.Add( new MoveStep(
						MOVE_MODE.DYNNAV,
						startPosition,
						null
					));
					adjustToPoints = true;
				}
				else
				{
					// Active links with usable anchors are preferred; inactive ones are appended
					// afterwards as fallbacks, each group sorted by how close its fixed anchor is
					// to the waypoint.
					for( int i = 0, len = dynamicNavigationSurface.links.Length; i < len; ++i )
					{
						DynamicNavLink testLink = dynamicNavigationSurface.links[ i ];
						if( testLink.HasUsableAnchors )
						{
							if( testLink.active )
								_orderedLinks.Add( testLink );
							else
								_orderedLinksInactive.Add( testLink );
						}
					}
					_orderedLinks.Sort( new LinkComparer( marker.WaypointTransform.position ) );
					_orderedLinksInactive.Sort( new LinkComparer( marker.WaypointTransform.position ) );

					for( int i = 0, count = _orderedLinks.Count; i < count; ++i )
					{
						DynamicNavLink testLink = _orderedLinks[ i ];
						_startSteps.Add( new MoveStep(
							MOVE_MODE.DYN_LINK_TO_NAV,
							testLink.fixedAnchor,
							testLink.gameObject
						));
					}
					for( int i = 0, count = _orderedLinksInactive.Count; i < count; ++i )
					{
						DynamicNavLink testLink = _orderedLinksInactive[ i ];
						_startSteps.Add( new MoveStep(
							MOVE_MODE.DYN_LINK_TO_NAV,
							testLink.fixedAnchor,
							testLink.gameObject
						));
					}
				}
			}
			else
			{
				_startSteps.Add( new MoveStep(
					MOVE_MODE.NAVMESH,
					startPosition,
					null
				));
				adjustToPoints = true;
			}

			// Get end points
			if( marker.owner != null && marker.owner.CompareTag( "LedgeGrab" ) )
			{
				LedgeGrab dstLedgeGrab = marker.owner.GetComponent<LedgeGrab>();
				if( dstLedgeGrab == null )
					return false;

				// Grabbing the ledge the pet is already on is rejected.
				if( dstLedgeGrab.gameObject == ledgeGrabOwner )
					return false;

				_orderedAnchors.Clear();
				if( dstLedgeGrab.anchors != null )
				{
					for( int i = 0, len = dstLedgeGrab.anchors.Length; i < len; ++i )
					{
						Transform t = dstLedgeGrab.anchors[ i ];
						NavLinkAnchor anchor = t.GetComponent<NavLinkAnchor>();
						if( anchor != null && anchor.usable )
						{
							_orderedAnchors.Add( t );
						}
					}
				}
				_orderedAnchors.Sort( new AnchorComparer( brain.controller.transform.position, 100f ) );

				for( int i = 0, len = _orderedAnchors.Count; i < len; ++i )
				{
					Transform anchorTransform = _orderedAnchors[ i ];
					_endSteps.Add( new MoveStep(
						MOVE_MODE.NAVMESH_TO_LEDGE_ANCHOR,
						anchorTransform,
						marker.owner
					));
				}
			}
			else
			{
				DynamicNavSurface tSurface = null;
				if( marker.owner != null )
				{
					tSurface = DynamicNavSurface.GetComponent( marker.owner );
					if( tSurface )
					{
						// Same dynamic surface?
						if( tSurface == dynamicNavigationSurface )
						{
							_endSteps.Add( new MoveStep(
								MOVE_MODE.DYNNAV,
								marker.WaypointTransform,
								tSurface.gameObject
							));
						}
						else
						{
							_orderedLinks.Clear();
							_orderedLinksInactive.Clear();

							// Unlike the start side, a link that is inactive or lacks usable
							// anchors still goes into the fallback list here.
							for( int i = 0, len = tSurface.links.Length; i < len; ++i )
							{
								DynamicNavLink testLink = tSurface.links[ i ];
								if( testLink.active && testLink.HasUsableAnchors )
									_orderedLinks.Add( testLink );
								else
									_orderedLinksInactive.Add( testLink );
							}
							_orderedLinks.Sort( new LinkComparer( brain.controller.transform.position ) );

							for( int i = 0, count = _orderedLinks.Count; i < count; ++i )
							{
								DynamicNavLink testLink = _orderedLinks[ i ];
								_endSteps.Add( new MoveStep(
									MOVE_MODE.NAVMESH_TO_DYNNAV,
									testLink.fixedAnchor,
									testLink.gameObject
								));
							}
							_orderedLinksInactive.Sort( new LinkComparer( brain.controller.transform.position ) );
							for( int i = 0, count = _orderedLinksInactive.Count; i < count; ++i )
							{
								DynamicNavLink testLink = _orderedLinksInactive[ i ];
								_endSteps.Add( new MoveStep(
									MOVE_MODE.NAVMESH_TO_DYNNAV,
									testLink.fixedAnchor,
									testLink.gameObject
								));
							}
						}
					}
				}

				// The marker has no dynamic surface, so the end is plain NavMesh at the waypoint.
				if( tSurface == null )
				{
					_endSteps.Add( new MoveStep(
						MOVE_MODE.NAVMESH,
						marker.WaypointTransform,
						null
					));
				}
			}

			if( _startSteps.Count == 0 || _endSteps.Count == 0 )	// No target found
				return false;

			// Calculate path
			MoveStep startMoveStep = null;
			MoveStep endMoveStep = null;
			NavMeshPath path = new NavMeshPath();
			// Nested search in preference order; for example, with starts [A, B] and ends [X, Y]
			// it tries A-X, A-Y, B-X, B-Y and keeps the first pair that works. Two DYNNAV steps
			// are on the same surface, so they skip the NavMesh check.
			for( int i = 0, count = _startSteps.Count; i < count; ++i )
			{
				MoveStep startPoint = _startSteps[ i ];
				for( int j = 0, k = _endSteps.Count; j < k; ++j )
				{
					MoveStep endPoint = _endSteps[ j ];
					if( ( ( startPoint.mode == MOVE_MODE.DYNNAV && endPoint.mode == MOVE_MODE.DYNNAV ) || NavMesh.CalculatePath( startPoint.target.position, endPoint.target.position, NavMesh.AllAreas, path ) && path.status == NavMeshPathStatus.PathComplete ) )
					{
						startMoveStep = startPoint;
						endMoveStep = endPoint;
						break;
					}
				}
				if( startMoveStep != null )
					break;
			}

			if( startMoveStep == null )
				return false;

			// For a NAVMESH or same-surface start the pet is already there, so the start step is
			// dropped. A DYN_LINK_TO_NAV start is preceded by a DYNNAV walk to that link's moving
			// anchor.
			if( !adjustToPoints )
			{
				if( startMoveStep.mode == MOVE_MODE.DYN_LINK_TO_NAV )
				{
					DynamicNavLink dl = startMoveStep.owner.GetComponent<DynamicNavLink>();
					if( !dl )
						return false;

					_validStepList.Add( new MoveStep(
						MOVE_MODE.DYNNAV,
						dl.movingAnchor,
						dl.parentSurface.gameObject
					));
				}
				_validStepList.Add( startMoveStep );
			}
			_validStepList.Add( endMoveStep );

			// Entering a surface expands into a jump onto the link's moving anchor, then a DYNNAV
			// walk to the waypoint. From surface S1 to surface S2 the plan becomes DYNNAV,
			// DYN_LINK_TO_NAV, NAVMESH_TO_DYNNAV, DYN_LINK_TO_DYN, DYNNAV.
			if( endMoveStep.mode == MOVE_MODE.NAVMESH_TO_DYNNAV )
			{
				DynamicNavLink dl = endMoveStep.owner.GetComponent<DynamicNavLink>();
				if( !dl )
					return false;

				_validStepList.Add( new MoveStep(
					MOVE_MODE.DYN_LINK_TO_DYN,
					dl.movingAnchor,
					dl.gameObject
				));

				_validStepList.Add( new MoveStep(
					MOVE_MODE.DYNNAV,
					marker.WaypointTransform,
					marker.owner
				));
			}
			else if( endMoveStep.mode == MOVE_MODE.NAVMESH_TO_LEDGE_ANCHOR )
			{
				_validStepList.Add( new MoveStep(
					MOVE_MODE.LEDGE_ANCHOR_TO_LEDGE,
					endMoveStep.owner.transform,
					endMoveStep.owner
				));
			}

			return true;
		}

		/// <summary>
		/// Public entry for planning; on success the plan is stored for the next OnStart.
		/// </summary>
		public bool ValidateWaypoint( AIMarker marker )
		{
			return _CalculatePath( marker );
		}


		// Moving

		public class LinkComparer : IComparer<DynamicNavLink>
		{
			Vector3 _position;
			public LinkComparer( Vector3 pos ) { _position = pos; }
			/// <summary>
			/// Nearest first, by straight-line distance from the link's fixed anchor to the
			/// reference point.
			/// </summary>
			public int Compare( DynamicNavLink a, DynamicNavLink b )
			{
				return Vector3.Distance( a.fixedAnchor.position, _position ).CompareTo( Vector3.Distance( b.fixedAnchor.position, _position ) );
			}
		}

		public class AnchorComparer : IComparer<Transform>
		{
			Vector3 _position;
			private float verticalBias;
			public AnchorComparer( Vector3 pos, float verticalBias )
			{
				_position = pos;
				this.verticalBias = verticalBias;
			}
			/// <summary>
			/// Both anchors are flattened to the reference height, so only horizontal distance
			/// decides the order.
			/// </summary>
			public int Compare( Transform a, Transform b )
			{
				Vector3 aPos = a.position;
				aPos.y = _position.y;
				Vector3 bPos = b.position;
				bPos.y = _position.y;

				return Vector3.Distance( aPos, _position ).CompareTo( Vector3.Distance( bPos, _position ) );
			}
		}

		/// <summary>
		/// One tick of NavMesh walking: set the destination, choose a speed, handle off-mesh links
		/// and jump requests, and detect arrival.
		/// </summary>
		private void _Move_NavMesh()
		{
			if( !_agent.enabled )
			{
				EndSignal( "Stop" );
				return;
			}

			// Set the target
			bool setPathSuccess = true;

			// The destination is only reissued when the target moved, so the agent is not
			// re-pathed every tick.
			if( ( _currentMode == MOVE_MODE.NAVMESH || _currentMode == MOVE_MODE.NAVMESH_TO_LEDGE_ANCHOR || _currentMode == MOVE_MODE.NAVMESH_TO_DYNNAV ) && _currentMoveStep.target.position != _agent.destination )
				setPathSuccess = _agent.SetDestination( _currentMoveStep.target.position );
				
			// A path that has finished computing but is partial or invalid ends the action with
			// "Blocked".
			if( ( !setPathSuccess || ( !_agent.pathPending && _agent.pathStatus != NavMeshPathStatus.PathComplete ) ) )
			{
				EndSignal( "Blocked" );
				return;
			}
			AIMarker marker = brain.GetMarker( "Waypoint" );

			// Set the move variables
			_agent.Resume();
			// A nonzero ForcedSpeedScale overrides the distance-based speed.
			if( GameManager.Instance.PetController.ForcedSpeedScale != 0f )
			{
				brain.controller.Move( GameManager.Instance.PetController.ForcedSpeedScale, 0, false );
			}
			else
			{
				float speed = 1f;
				float distanceToMarker = Vector3.Distance( _agent.transform.position, marker.WaypointTransform.position );
				speed = distanceToMarker < dynSpeedThreshold ? lowSpeed : highSpeed;

				brain.controller.Move( speed, 0f, false );
			}

			if( _agent.isOnOffMeshLink )
			{
				OffMeshLinkData linkData = _agent.currentOffMeshLinkData;
				( brain.controller as NavCharController ).StopMove();

				DynamicNavBridge bridge = linkData.offMeshLink.GetComponent<DynamicNavBridge>();
				if( bridge != null )
				{
					Transform entryAnchor = linkData.offMeshLink.startTransform;
					// If the link's end is its start transform, the agent is crossing it in
					// reverse, so the entry anchor is the opposite end.
					if( linkData.endPos == linkData.offMeshLink.startTransform.position )
						entryAnchor = linkData.offMeshLink.endTransform;

					_InsertDynamicNavBridgeSteps( bridge, entryAnchor );
					// Runs immediately because _InsertDynamicNavBridgeSteps moved the index back
					// by one, so this selects the first inserted step.
					_NextMoveStep();
				}
				else
				{
					// The agent is disabled during the jump; TraverseEndEvent moves it to the
					// landing point afterwards.
					_agent.enabled = false;

					if( linkData.endPos == linkData.offMeshLink.startTransform.position )
					{
						_SetCurrentJumpTarget( linkData.offMeshLink.startTransform );
						( brain.controller as PetController ).Jump( _currentJumpTarget.transform, null );
					}
					else
					{
						_SetCurrentJumpTarget( linkData.offMeshLink.endTransform );
						( brain.controller as PetController ).Jump( _currentJumpTarget.transform, null );
					}

					_currentMode = MOVE_MODE.WAIT;
				}
			}
			else if( !_agent.pathPending )
			{
				bool jump = false;
				brain.GetVariable( "Jump", ref jump );
				// A "Jump" request skips walking and leaps straight at the waypoint.
				if( jump )
				{
					_agent.enabled = false;
					_SetCurrentJumpTarget( marker.WaypointTransform );
					( brain.controller as PetController ).Jump( _currentJumpTarget.transform, null );

					_currentMode = MOVE_MODE.WAIT;
				}
				else
				{
					// Check the distance to the target
					float stopDistance = _agent.stoppingDistance;
					// The larger stop distances apply only to the step that targets the waypoint
					// itself. For example, an agent distance of 0.5, a marker distance of 1.2 and
					// a "Distance" of 0 give 1.2.
					if( _currentMoveStep.target == marker.WaypointTransform )
					{
						float extraDistance = 0f;
						brain.GetVariable( "Distance", ref extraDistance );
						stopDistance = Mathf.Max( stopDistance, marker.stopDistance );
						stopDistance = Mathf.Max( stopDistance, extraDistance );
					}
					bool distanceArrived = _GetRemainingDistance() < stopDistance;

					if( distanceArrived )
					{
						_NextMoveStep();
					}
				}
			}
		}

		/// <summary>
		/// Sums the lengths of the path's corner segments; for example, (0,0,0), (3,0,0), (3,0,4)
		/// gives 3 + 4 = 7. With fewer than two corners it returns 0, which counts as arrived.
		/// </summary>
		private float _GetRemainingDistance()
		{
			float result = 0;
			Vector3[] list = _agent.path.corners;
			for( int i = 0; i < list.Length - 1; ++i )
			{
				result += Mathf.Abs( ( list[ i ] - list[ i + 1 ] ).magnitude );
			}
			return result;
		}

		/// <summary>
		/// Chooses the crossing direction from the entry anchor, then inserts three steps at the
		/// current index: jump onto the surface, walk across it, jump off. For example, at index 2
		/// they take 2, 3 and 4, the old step moves to 5, and the index drops to 1.
		/// </summary>
		private void _InsertDynamicNavBridgeSteps( DynamicNavBridge bridge, Transform entry )
		{
			DynamicNavLink incomingLink = bridge.leftLink;
			DynamicNavLink exitLink = bridge.rightLink;
			if( entry == bridge.rightLink.fixedAnchor )
			{
				incomingLink = bridge.rightLink;
				exitLink = bridge.leftLink;
			}

			_moveStepList.Insert( _currentMoveStepIdx, new MoveStep(
				MOVE_MODE.DYN_LINK_TO_DYN,
				incomingLink.movingAnchor,
				incomingLink.gameObject
			));
			_moveStepList.Insert( _currentMoveStepIdx + 1, new MoveStep(
				MOVE_MODE.DYNNAV,
				exitLink.movingAnchor,
				incomingLink.parentSurface.gameObject
			));
			_moveStepList.Insert( _currentMoveStepIdx + 2, new MoveStep(
				MOVE_MODE.DYN_LINK_TO_NAV,
				exitLink.fixedAnchor,
				exitLink.gameObject
			));

			_currentMoveStepIdx--;	// Set to "before" this step and handle the following ones right away
			_crossingDynamicBridge = true;
		}

		private void _Move_Ledge()
		{
			if( _currentMode == MOVE_MODE.DETACH_LEDGE )
			{
				// A missing or deactivated anchor aborts with Denied set rather than detaching
				// into nothing.
				NavLinkAnchor anchor = _currentMoveStep.target.GetComponent<NavLinkAnchor>();
				if( anchor == null || !anchor.gameObject.activeInHierarchy )
				{
					brain.controller.Denied = true;
					EndSignal( "Abort" );
					return;
				}

				( brain.controller as PetController ).ExitLedgeGrab( _currentMoveStep.target );
				_currentMode = MOVE_MODE.WAIT;
			}
			else if( _currentMode == MOVE_MODE.LEDGE_ANCHOR_TO_LEDGE )
			{
				// The agent stays off while hanging; the EXIT event in LedgeGrabEvent restores it.
				_agent.enabled = false;
				( brain.controller as PetController ).LedgeGrab( _currentMoveStep.target );
				_currentMode = MOVE_MODE.WAIT;
			}
		}

		/// <summary>
		/// Surface movement: DYNNAV walks with MoveTo every tick, and its advance happens in
		/// TraverseEndEvent's DYNNAV branch, not here. The two link modes jump, aborting with
		/// Denied when the link is inactive.
		/// </summary>
		private void _Move_DynNavMesh()
		{
			if( _currentMode == MOVE_MODE.DYNNAV )
			{
				DynamicNavSurface dSurface = _currentMoveStep.owner.GetComponent<DynamicNavSurface>();
				// Only reassigned when it differs, so the controller is not told to switch
				// surfaces every tick.
				if( ( brain.controller as PetController ).DynamicNavigation != dSurface )
				{
					( brain.controller as PetController ).DynamicNavigation = dSurface;
				}

				// Check the distance to the target
				float stopDistance = _agent.stoppingDistance;
				AIMarker marker = brain.GetMarker( "Waypoint" );
				if( _currentMoveStep.target == marker.WaypointTransform )
				{
					float extraDistance = 0f;
					brain.GetVariable( "Distance", ref extraDistance );
					stopDistance = Mathf.Max( stopDistance, marker.stopDistance );
					stopDistance = Mathf.Max( stopDistance, extraDistance );
				}

				float speed = 1f;
				if( GameManager.Instance.PetController.ForcedSpeedScale != 0f )
				{
					speed = GameManager.Instance.PetController.ForcedSpeedScale;
				}
				else
				{
					float distanceToMarker = Vector3.Distance( brain.controller.GetCharPos(), marker.WaypointTransform.position );
					speed = distanceToMarker < dynSpeedThreshold ? lowSpeed : highSpeed;
				}

				bool jump = false;
				brain.GetVariable( "Jump", ref jump );
				if( jump )
				{
					( brain.controller as PetController ).Jump( marker.WaypointTransform, null );
					_SetCurrentJumpTarget( marker.WaypointTransform );
					_currentMode = MOVE_MODE.WAIT;
				}
				else
				{
					( brain.controller as NavCharController ).MoveTo( _currentMoveStep.target.position, speed, stopDistance );
				}
			}
			else if( _currentMode == MOVE_MODE.DYN_LINK_TO_DYN )
			{
				DynamicNavLink link = _currentMoveStep.owner.GetComponent<DynamicNavLink>();
				if( !link.active )
				{
					brain.controller.Denied = true;
					EndSignal( "Abort" );
					return;
				}

				_agent.enabled = false;
				( brain.controller as PetController ).Jump( _currentMoveStep.target, link.parentSurface );
				_currentMode = MOVE_MODE.WAIT;
			}
			else if( _currentMode == MOVE_MODE.DYN_LINK_TO_NAV )
			{
				DynamicNavLink link = _currentMoveStep.owner.GetComponent<DynamicNavLink>();
				if( !link.active )
				{
					brain.controller.Denied = true;
					EndSignal( "Abort" );
					return;
				}

				( brain.controller as PetController ).Jump( _currentMoveStep.target, null );
				_currentMode = MOVE_MODE.WAIT;
			}
		}

		private void _Move_Adjust()
		{
			( brain.controller as PetController ).MoveTo( _adjustTargetPos, 1f, _agent.stoppingDistance );
		}

		/// <summary>
		/// Per-tick driver: performs any deferred start, then checks the marker and the folded
		/// state before dispatching.
		/// </summary>
		private void Move()
		{
			if( _checkStartMove )
			{
				if( !_actionEnded || brain.controller.IsInLedgeGrabTransition() || brain.controller.IsJumping() )
					return;
				_StartMove();
			}

			AIMarker marker = brain.GetMarker( "Waypoint" );
			if( marker == null )
			{
				EndSignal( "Error" );
				return;
			}
			if( ( brain.controller as PetController ).IsFolded() )
			{
				EndSignal( "Stop" );
				return;
			}

			// Different behaviour depending on the current movement mode
			_nextMoveStepPending = false;
			// WAIT has no case, so while waiting nothing happens here and the controller events
			// take over.
			switch( _currentMode )
			{
				case MOVE_MODE.NAVMESH:
				case MOVE_MODE.NAVMESH_TO_LEDGE_ANCHOR:
				case MOVE_MODE.NAVMESH_TO_DYNNAV:
					_Move_NavMesh();
					break;
				case MOVE_MODE.DETACH_LEDGE:
				case MOVE_MODE.LEDGE_ANCHOR_TO_LEDGE:
					_Move_Ledge();
					break;
				case MOVE_MODE.DYNNAV:
				case MOVE_MODE.DYN_LINK_TO_NAV:
				case MOVE_MODE.DYN_LINK_TO_DYN:
					_Move_DynNavMesh();
					break;
				case MOVE_MODE.ADJUST:
					_Move_Adjust();
					break;
			}
		}

		/// <summary>
		/// Called every tick while the action runs; all movement flows from here through Move.
		/// </summary>
		public override void Run()
		{
			base.Run();

			Move();
		}

    }
}
