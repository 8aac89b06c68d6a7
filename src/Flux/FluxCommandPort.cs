/*
 * Defines attributes that mark methods or fields as input or output command ports, plus the port
 * that fires commands. Activating an input port calls its node's activator method; activating an
 * output port passes the activation on to every connected port, which in turn runs their
 * activators.
 */
using System;

namespace Flux {
[AttributeUsage (AttributeTargets.Method | AttributeTargets.Field)]
public class InputCommandPort : Attribute {
  public string Label {
    get;
    set;
  }
  public string Activator {
    get;
    set;
  }
  public InputCommandPort (string label, string activator)
  {
    Label = label;
    Activator = activator;
  }
}

[AttributeUsage (AttributeTargets.Method | AttributeTargets.Field)]
public class OutputCommandPort : Attribute {
  public string Label {
    get;
    set;
  }
  public OutputCommandPort (string label)
  {
    Label = label;
  }
}

/*
 * CommandPort
 */

public class CommandPort : Port {
  public CommandPort (Node node) : base(node) 
  {
  }

  public void Activate ()
  {
    // Activations during node initialization are ignored.
    if (node.isInitializing)
      return;

    if (direction == PORT_DIRECTION.INPUT) {
      if (activationAction != null)
        activationAction.Invoke();
      else {
        // The first activation calls the method through reflection, then caches a delegate bound
        // to the node so later activations skip reflection.
        portActivator.Invoke(node, null);
        activationAction = (Action)Delegate.CreateDelegate(typeof(Action), node, portActivator);
      }
    } else {
      for (int i = 0, icount = connections.Count; i < icount; ++i) {
        var port = connections[i] as CommandPort;
        port.Activate();
      }
    }
  }
}
}
