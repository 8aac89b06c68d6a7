using System;
using UnityEngine;
using System.Reflection;
using System.Collections.Generic;

namespace Flux
{
	// Defines a direction for how a port connection is made.  Input to output or vice versa.
	public enum PORT_DIRECTION
	{
		INPUT, OUTPUT
	}

    /// <summary>
    /// Base of all ports. connections holds only the outgoing side recorded by Connect.
    /// </summary>
    public class Port
	{
		public System.Action activationAction;
		// List of ports connected to this port
		public List<Port> connections;

		// The field name the port is linked to.
		public FieldInfo portField;
		public MethodInfo portActivator;
		public PORT_DIRECTION direction;
		public Node node;

		public Port(Node node)
		{
			connections = new List<Port>();
			this.node = node;
			portField = null;
			portActivator = null;
		}

		public bool Connected { get { return connections != null && connections.Count > 0; } }

        public virtual bool CanConnect(Port otherPort)
        {
            // Exact runtime type equality is required, so DataPort<int> cannot connect to
            // DataPort<float>, and subclasses do not match their base.
            if (GetType() != otherPort.GetType())
            {
                // port cannot connect to different types
                return false;
            }

            if (direction == otherPort.direction)
            {
                // cannot conenct two ports with same direction
                return false;
            }

            return true;
        }

        public virtual void Connect(Port otherPort)
        {
			// Duplicates are not checked, so connecting the same pair twice adds it twice.
			connections.Add(otherPort);
		}

		public virtual void Disconnect(Port otherPort)
		{
			connections.Remove(otherPort);
		}
		
		/// <summary>Resets the port's internal data.  This is usually done at the start of runtime.</summary>
        /// <remarks>For data ports this usually means setting their value to the initial value.</remarks>
        /// <remarks>For command ports this usually means removing links used during runtime.</remarks>
		public virtual void ResetPort() { }
		


		public static Port CreatePort(Type type, Node node)
		{
			// Known port types are created directly. Anything else is logged and falls back to
			// reflection, which needs a public constructor taking a single Node.
			if (type == typeof(CommandPort)) { return new CommandPort(node); }
			if (type == typeof(GameObjectPort)) { return new GameObjectPort(node); }
			if (type == typeof(DataPort<bool>)) { return new DataPort<bool>(node); }
			if (type == typeof(DataPort<int>)) { return new DataPort<int>(node); }
			if (type == typeof(DataPort<float>)) { return new DataPort<float>(node); }
		    if (type == typeof(DataPort<Vector3>)) { return new DataPort<Vector3>(node); }
		    if (type == typeof(DataPort<Quaternion>)) { return new DataPort<Quaternion>(node); }
		    if (type == typeof(DataPort<Color>)) { return new DataPort<Color>(node); }
				

            Debug.LogError("Node factory cannot create node for type: " + type);
            return (Port)Activator.CreateInstance(type, new object[]{node});
		}
	}
}
