/*
 * Typed data ports that carry values between nodes. Input ports pull: reading Value asks connected
 * output ports to run their node's activator, and the result is kept until the port is reset.
 * Output ports push: setting Value hands the value to every connected input, which stores it and
 * runs its own activator. The _evaluating flag stops an output from pushing the value it assigns
 * inside its own activator while it is being pulled.
 */
using System;

using UnityEngine;

namespace Flux {
[AttributeUsage (AttributeTargets.Method | AttributeTargets.Field)]
public class InputDataPort : Attribute {
  public string Label {
    get;
    set;
  }
  public string Activator {
    get;
    set;
  }
  public InputDataPort (string label, string activator)
  {
    Label = label;
    Activator = activator;
  }
  public InputDataPort (string label) : this(label, string.Empty)
  {
  }
}

[AttributeUsage (AttributeTargets.Method | AttributeTargets.Field)]
public class OutputDataPort : InputDataPort {
  public OutputDataPort (string label, string activator) : base(label, activator)
  {
  }
  public OutputDataPort (string label) : base(label)
  {
  }
}

public class BaseDataPort : Port {
  public BaseDataPort (Node node) : base(node) {}

  public virtual Type GetParameterType ()
  {
    return null;
  }
}

public class DataPort<T> : BaseDataPort where T : new () {
  protected T _value;
  protected bool _updated;
  protected bool _evaluating;

  public DataPort (Node node) : base(node)
  {
    // Constructing a GameObject would create a scene object, so GameObject ports start at the
    // default null instead.
    if (typeof(T) != typeof(GameObject))
      _value = new T ();
    _updated = false;
    _evaluating = false;
  }

  public override Type GetParameterType ()
  {
    return typeof(T);
  }

  public void Reset (T value)
  {
      _value = value;
  }

  public override void ResetPort ()
  {
    if (typeof(T) != typeof(GameObject))
      _value = new T ();
    _updated = false;
    _evaluating = false;
  }

  public T Value {
    get {
      // Pulls only once: after the first successful evaluation, _updated stays true until
      // ResetPort, so later reads return the stored value. The first connection that has an
      // activator supplies the value.
      if (direction == PORT_DIRECTION.INPUT && !_updated) {
        for (int i = 0, icount = connections.Count; i < icount; ++i) {
          var port = connections[i] as DataPort<T>;
          if (port._EvaluateValue (ref _value)) {
            _updated = true;
            break;
          }
        }
      }
      return _value;
    }
    set {
      _value = value;
      // While this port's activator runs inside _EvaluateValue, an assignment only stores the
      // value; the pulling input copies it afterwards.
      if (_evaluating || node.isInitializing)
        return;
        if (direction == PORT_DIRECTION.OUTPUT) {
          // send value
          for (int i = 0, icount = connections.Count; i < icount; ++i) {
            var port = connections[i] as DataPort<T>;
            port._SetValue(_value);
          }
        }
    }
  }
  /// <summary>
  /// Works like Value but ignores _updated, so it re-evaluates the connected outputs on every read.
  /// </summary>
  public T EvaluateValue {
    get {
      if (direction == PORT_DIRECTION.INPUT) {
        for (int i = 0, icount = connections.Count; i < icount; ++i) {
          var port = connections[i] as DataPort<T>;
          if (port._EvaluateValue (ref _value)) {
            _updated = true;
            break;
          }
        }
      }
      return _value;
    }
  }

  public override bool CanConnect (Port otherPort)
  {
    if (!base.CanConnect (otherPort))
      return false;

    // type check
    if ((otherPort as DataPort<T>).GetParameterType () != GetParameterType ())
      return false;

    return true;
  }

  /// <summary>
  /// Called on an output port by a connected input. It returns false when this port has no
  /// activator, so the input tries the next connection. Otherwise it runs the activator, which is
  /// expected to assign this port's Value, and copies the result into the caller's storage.
  /// </summary>
  private bool _EvaluateValue (ref T value)
  {
    if (portActivator == null)
      return false;

    _evaluating = true;
    if (activationAction != null)
      activationAction.Invoke ();
    else {
      portActivator.Invoke (node, null);
      activationAction = (Action)Delegate.CreateDelegate(typeof(Action), node, portActivator);
    }
    _evaluating = false;

    value = _value;
    return true;
  }

  private void _SetValue (T value)
  {
    if (direction == PORT_DIRECTION.OUTPUT)
      throw new Exception ("DataPort._SetValue should only be called on Input ports!");

    _value = value;
    // Marking the port updated makes later Value reads on this input return the pushed value
    // without pulling.
    _updated = true;

    if (portActivator == null)
      return;

    if (activationAction != null)
      activationAction.Invoke ();
    else {
      portActivator.Invoke (node, null);
      activationAction = (Action)Delegate.CreateDelegate(typeof(Action), node, portActivator);
    }
  }
}
}
