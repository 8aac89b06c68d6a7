using UnityEngine;

namespace Flux
{
    // Variable nodes contain a pre-defined name for the
    // node that must be available within the look up tree
    // available to it to initialize and fetch data
    [AddComponentMenu("")]
    public class VariableNode : Node
    {
        /// <summary>
        /// Lookup order is: the graph if one is set, otherwise global when flagged, otherwise the
        /// scene of this GameObject.
        /// </summary>
        public Graph graph;     // The graph hosting the node
        public bool global;     // Is the variable this node targets global?
        public string varName = string.Empty;     // Our initial var data we'll use to find a reference to our variable container
        protected VariableData _varData;          // holds our local reference to the requested variable data

		/// <summary>
		/// Runs once from InitializeNode, so a variable added afterwards is not picked up.
		/// </summary>
		protected override void _Init()
		{
            // Find and cache our reference to the variable data.  The target variable data should be
            // declared in the scope of the graph we're attached to in order to function.
            if (graph != null)
            {
                if (graph.varContainer != null)
                {
                    _varData = graph.varContainer.GetVariable(varName);
                }
            }
            else if (global)
            {
                // find the global variable
                if (GraphRuntimeManager.Instance.globalContainerComponent != null)
                {
                    _varData = GraphRuntimeManager.Instance.globalContainerComponent.varContainer.GetVariable(varName);
                }
            }
            else
            {
                // find the variable in the scene that this node resides in
                SceneData sceneData = GraphRuntimeManager.Instance.GetSceneData(gameObject.scene, false);
                // The false argument is passed through to GetSceneData, and a null result means no
                // scene variables are searched.
                if (sceneData != null && sceneData.varContainer != null)
                {
                    _varData = sceneData.varContainer.GetVariable(varName);
                }
            }
			
			// report that we could not find a graph variable with the name given
            if (_varData == null)
                NodeError("Cannot obtain the Variable with the name: " + varName);
        }
    }
}
