/*
 * Fires its Out command once, from Unity's Start. When the parent graph uses asynchronous init, it
 * first waits frame by frame until the runtime manager no longer reports init as pending.
 */
using UnityEngine;
using System.Collections;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Graph start", "Events", 1.0f, 0.84f, 0.62f)]
    public class GraphStartNode : Node { 
        [OutputCommandPort("Out")]
        private CommandPort output;
    
    	private void Start() {
    		if (parentGraph.asyncInit) {
    			StartCoroutine(WaitForInit());
    		}
    		else {			
    			output.Activate();
    		}
    	}
    
    	/// <summary>
    	/// Polls once per frame; Out fires on the first frame the pending flag reads false, which
    	/// can be the very first check.
    	/// </summary>
    	private IEnumerator WaitForInit() {
    		while (GraphRuntimeManager.Instance.AsyncInitPending) {
    			yield return null;
    		}
    
    		output.Activate();
    	}
    }
} // namespace
