/*
 * Serializable record of one connection from a named port on the source node to a named port on
 * the node attached to dstNodeHost.
 */
using UnityEngine;

namespace Flux {
[System.Serializable ()]
public class NodeLink {

  public NodeLink (string srcPort, string dstPort, 
      GameObject dstNodeHost)
  {
    this.srcPort = srcPort;
    this.dstPort = dstPort;
    this.dstNodeHost = dstNodeHost;
  }

  public string srcPort;

  public string dstPort;
  public GameObject dstNodeHost;
}
}
