/*
 * A node that points at another graph and another GraphNode. Only the host GameObjects are
 * serialized; the components are looked up from them on first access and then cached.
 */
using UnityEngine;

namespace Flux {
[AddComponentMenu("")]
[ExecuteInEditMode()]
public class GraphNode : Node {

  [SerializeField]
  private GameObject _targetGraphHost;
  private Graph _targetGraph;

  [SerializeField]
  private GameObject _connectedNodeHost;
  private GraphNode _connectedNode;
  
  private bool _checkHierarchy = true;

  /*
   * GraphNode
   */
  public GraphNode () {
  }

  public bool CheckHierarchy {
    set { _checkHierarchy = value; }
  }

  public Graph TargetGraph {
    get {

      // Unity's null check also treats a destroyed component as missing, so a destroyed cache
      // falls back to looking it up from the host again.
      if (_targetGraph != null)
        return _targetGraph;

      if (_targetGraphHost != null)
        _targetGraph = _targetGraphHost.GetComponent<Graph>();
      return _targetGraph;
    }
    set {
      _targetGraph = value;
      // The setter reads the value's gameObject, so it needs a non-null graph.
      _targetGraphHost = _targetGraph.gameObject;
    }
  }

  public GraphNode ConnectedNode {
    get {
      if (_connectedNode != null)
        return _connectedNode;

      if (_connectedNodeHost != null)
        _connectedNode = _connectedNodeHost.GetComponent<GraphNode>();
      return _connectedNode;
    }
    set {
      _connectedNode = value;
      _connectedNodeHost = _connectedNode.gameObject;
    }
  }

  public override void ConfigurePorts ()
  {
  }
}
}
