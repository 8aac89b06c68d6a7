namespace Flux
{
using UnityEngine;

public class AIActionGraph : Flux.Graph
{
	/// <summary>
	/// This value is initialized in the _Init() method. 
	/// </summary>
	[HideInInspector]
	public BlackTheFall.AIAction action;

	protected override void _Init()
	{
    base._Init();
    
    // Expects an AIAction on the same object; null if absent.
    action = GetComponent<BlackTheFall.AIAction>();
	}
}
}
