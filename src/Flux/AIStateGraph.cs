/*
 * Flux graph that, after base initialization, caches the AIState on its GameObject. It also stores
 * a pending AIMarker and a validity flag for other code to set and read.
 */
namespace Flux
{
using UnityEngine;

public class AIStateGraph : Flux.Graph
{
	/// <summary>
	/// This value is initialized in the _Init() method. 
	/// </summary>
	[HideInInspector]
	public BlackTheFall.AIState state;

  BlackTheFall.AIMarker _pendingMarker;
  public BlackTheFall.AIMarker PendingMarker { get { return _pendingMarker; } set { _pendingMarker = value; } }

  bool _markerValid;
	public bool ValidMarker { get { return _markerValid; } set { _markerValid = value; } }

	protected override void _Init()
	{
        base._Init();
        
        state = GetComponent<BlackTheFall.AIState>();
	}
}
}
