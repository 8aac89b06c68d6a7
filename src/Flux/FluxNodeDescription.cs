using System;

namespace Flux {

/*
 * NodeDescription
 */

[AttributeUsage(AttributeTargets.Class)]
public class NodeDescription : Attribute
{
  public NodeDescription (string name, string category, string c)
  {
  }
}

/*
 * RestrictedNodeDescription
 */

[AttributeUsage(AttributeTargets.Class)]
public class RestrictedNodeDescription : NodeDescription
{
  /// <summary>
  /// Adds a list of types after the three description strings. As a subclass, it also matches
  /// lookups for NodeDescription.
  /// </summary>
  public RestrictedNodeDescription (string name, string category, string c, params Type[] t) : base(name, category, c)
  {
  }
}

/*
 * AttachToObject
 */

[AttributeUsage(AttributeTargets.Class)]
public class AttachToObject : Attribute
{
  public AttachToObject (Type t)
  {
  }
}

}
