/*
 * Graph node that forwards the start, run and end events of the AIAction on its AIActionGraph to
 * three output command ports.
 */
namespace Flux
{
using System;

using UnityEngine;

/// <summary>  
/// Listens for events from the action system.
/// </summary>
[AddComponentMenu("")]
[RestrictedNodeDescription("Action events", "AI", "0.7 0.8 1", new Type[] { typeof(AIActionGraph) })]
public class AIActionEventsNode: Node
{
	 [OutputCommandPort("Start")]
   private CommandPort    start;     
   
   [OutputCommandPort("Run")]
   private CommandPort    run;     
   
   [OutputCommandPort("End")]
   private CommandPort    end;     
	  
    protected override void _Init()
    {
    	// The parent must be an AIActionGraph, since its action supplies the events. Each handler
    	// is removed before it is added, so calling _Init more than once still leaves a single
    	// subscription.
    	if (parentGraph.GetType() != typeof(AIActionGraph))
				NodeError("Incorrect parent graph type for AI node!");
			
			(parentGraph as AIActionGraph).action.OnActionStartEvent -= OnStart;
			(parentGraph as AIActionGraph).action.OnActionStartEvent += OnStart;
			
			(parentGraph as AIActionGraph).action.OnActionEndEvent -= OnEnd;
			(parentGraph as AIActionGraph).action.OnActionEndEvent += OnEnd;
			
			(parentGraph as AIActionGraph).action.OnRunEvent -= OnRun;
			(parentGraph as AIActionGraph).action.OnRunEvent += OnRun;
    }
    
    private void OnStart()
    {
    	start.Activate();
    }
    
    private void OnEnd()
    {
    	end.Activate();
    }
    
    private void OnRun()
    {
    	run.Activate();
    }
 }
}
