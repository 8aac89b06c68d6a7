/*
 * A graph is a node whose child objects each carry a Node. It resets those children on request,
 * lists the graphs reached through its GraphNode children, and joins a reset context shared with
 * other graphs.
 */
using System.Collections.Generic;

using UnityEngine;

using Object = UnityEngine.Object;

namespace Flux {
public class Graph : Node {

  public bool asyncInit = false;

  [HideInInspector][SerializeField]
  public VariableContainer varContainer;

  [HideInInspector]
  public GameObject resetContextOwner = null;

  ResetContext _resetContext = null;

  public Graph () {}

  void OnDrawGizmos ()
  {
    Gizmos.DrawIcon (transform.position, "FluxGraph.png", true);
  }

  /// <summary>
  /// Can be set only once: assignments are ignored when a context is already held or when the value
  /// is null. A successful set also adds this graph to the context's graphs list.
  /// </summary>
  public ResetContext ResetContext {
    get {
      return _resetContext;
    }
    set {
      if (_resetContext != null || value == null)
        return;
      _resetContext = value;
      _resetContext.graphs.Add (this);
    }
  }

  /// <summary>
  /// The INIT stage also resets the graph's variables, and every direct child is reset with the
  /// same stage. In the RUN stage, every GraphResetNode anywhere below is then run.
  /// </summary>
  public void PerformReset (RESET_STAGE stage)
  {
    if (stage == RESET_STAGE.INIT)
    {
      if (varContainer != null)
        varContainer.ResetVariables ();
    }
    foreach (Transform child in transform)
    {
      var node = child.gameObject.GetComponent<Node> ();
      if (node)
        node.PerformReset (stage);
      else NodeError ("Invalid child found on graph hierarchy!");
    }
    
    if (stage == RESET_STAGE.RUN) {
      var resetNodes = GetComponentsInChildren<GraphResetNode>();
      foreach (var n in resetNodes) {
        n.Run();
      }
    }
  }

  public List<Graph> GetConnectedGraphs ()
  {
    List<Graph> result = new List<Graph>();
    foreach (Transform child in transform)
    {
      var node = child.gameObject.GetComponent<Node> ();
      if (node != null) {
        // The type must match exactly, so subclasses of GraphNode are not listed; a target graph
        // appears only once.
        if (node.GetType () == typeof(GraphNode)) {
          GraphNode graphNode = node as GraphNode;
          if (!result.Contains(graphNode.TargetGraph)) {
            result.Add (graphNode.TargetGraph);
          }
        }
      }
    }
    return result;
  }

  protected override void _Init ()
  {
    // Uses the context registered for the owner with the runtime manager. If none is registered
    // yet, the lookup returns null and the setter ignores it.
    if (resetContextOwner != null)
      ResetContext = GraphRuntimeManager.Instance.GetResetContext (resetContextOwner);
  }

  // overridden
  public override void ConfigurePorts ()
  {
  }
}
}
