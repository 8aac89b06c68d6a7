/*
 * Keeps an NPC's named state and the goto marker it is bound to. The State setter only records the
 * previous value and marks the brain dirty. Update then raises OnSetStateHandler once with the
 * current state, so several changes in one frame give one call with the last value. SetMarker
 * binds or releases markers and updates each marker's list of NPCs.
 */
using UnityEngine;

namespace BlackTheFall
{
public class NPCBrain : MonoBehaviour
{
	//Delegates
	public delegate void OnSetState(string stateName);

	//allows external states to plugin via scripting code for activities such as blend out
	//when we know the FSM has changed to a new state
    public event OnSetState             OnSetStateHandler = null;

	public string				startState						= null;

	private bool                _dirty                          = false;
	private string				_currentState                   = string.Empty;
	private string				_previousState                  = string.Empty;
	private NPCGotoMarker       _marker                         = null;
	private BaseSplineNPCController                 _controller = null;

	public string State
	{
		get { return _currentState; }
		set
		{
			if (_currentState != value)
			{
				_previousState = _currentState;        
				_dirty = true;
				_currentState = value;
			}
		}
	}

	public string PrevState
	{
		get { return _previousState; }
	}

	public NPCGotoMarker Marker
	{
		get { return _marker; }
	}
	
	/// <summary>
	/// Binding a new marker first releases the old one, which also sets Idle, so a failed nav mesh
	/// check returns false with no marker left. The agent is enabled only for the path query, and
	/// with no agent the check passes.
	/// </summary>
	public bool SetMarker(NPCGotoMarker marker, string nextState = "", bool useNavMesh = false)
	{    
		if(marker == null)
		{
			if (_marker)
			{            
				_marker.SetNPC(this, false);                                
			}

			_marker = null;                    

			State = "Idle";
			
			return true;
		}

		if(_marker != null)
		{
			SetMarker(null, string.Empty);
		}

		//If we are to use nav mesh - is there a direct path there?
		if(useNavMesh)
		{
			bool validated = true;
			UnityEngine.AI.NavMeshAgent agent = _controller.NavigationAgent;
			if(agent)
			{
				agent.enabled = true;
				UnityEngine.AI.NavMeshPath path = new UnityEngine.AI.NavMeshPath();
				if(agent.CalculatePath(marker.transform.position, path) == false)
				{
					validated = false;
				}
				agent.enabled = false;
			}
			if(validated == false)
				return false;
		}

		if(_controller)
			_controller.Use(false);

		_marker = marker;        
		_marker.SetNPC(this, true);    
    
		if (nextState != string.Empty)
		{			
			State = nextState;
		}
		
		return true;
	}
	
	//
	//Unity MonoBehaviour functions
	//
	
	void Awake()
	{
		// Dirty from the start, so the first Update announces startState.
		_dirty = true;
		_currentState = startState;
		_previousState = string.Empty;
		_marker = null;
		_controller = GetComponent<BaseSplineNPCController>();
	}
    
	void Update()
	{
		if (_dirty)
		{
			_dirty = false;

			if(OnSetStateHandler != null)
			{
				OnSetStateHandler.Invoke(_currentState);
			}
		}
	}

	void OnDestroy()
	{
		if (_marker)		
		{
			SetMarker(null, string.Empty);
		}        
	}
}
}
