/*
 * Groups the reflected field, activator method and direction that describe one port.
 */
using System.Reflection;

using UnityEngine;

namespace Flux {
public class PortField {

  public PortField () {}

  public FieldInfo fieldInfo;
  public MethodInfo activator;
  public PORT_DIRECTION direction;
}
}
