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
  // Two more description strings that nothing reads (every caller passes null).
  public NodeDescription (string name, string category, string c, string d, string e) : this(name, category, c)
  {
  }
  // Colour given as r, g, b components instead of the "r g b" string.
  public NodeDescription (string name, string category, float r, float g, float b)
    : this(name, category, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2}", r, g, b))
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
