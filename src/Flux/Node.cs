using System;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

namespace Flux
{
	/// <summary>
	/// Base class for all graph nodes. Ports are created by reflection over the subclass's private
	/// Port fields, so a node is usable only after ConfigureNode has run.
	/// </summary>
	[AddComponentMenu("")]
	public class Node : MonoBehaviour
	{
		// Helper function for formatting hierarchy path information in node errors
		public static string GetObjectHierarchyPath(GameObject obj)
		{
			// Walks up to the scene root, prepending each ancestor. Names of 20 or more characters
			// are shortened to their first and last 8 characters.
			string hierarchy_path = obj.name;
			while (obj.transform.parent != null)
			{
				obj = obj.transform.parent.gameObject;
				if (obj.name.Length < 20)
				{
					hierarchy_path = obj.name + " / " + hierarchy_path;
				}
				else
				{
					// Names shorter than 20 take the other branch, so Substring with length 8
					// always has at least 16 characters to work with here.
					hierarchy_path = obj.name.Substring(0, 8) + " ... " + obj.name.Substring(obj.name.Length - 8, 8) + "/" + hierarchy_path;
				}
			}
			return hierarchy_path;
		}

		/// <summary>
		/// Shared across all node types. It is filled once per type by ScanNodeType, and later
		/// instances reuse it instead of reflecting again.
		/// </summary>
		[HideInInspector]
		public static Dictionary<Type, List<PortField>> portMap = new Dictionary<Type, List<PortField>>();

		public bool isInitializing { get { return _initializing; } }

		[HideInInspector]
		public Dictionary<string, Port> ports;
		[HideInInspector]
		public List<NodeLink> links;
		[HideInInspector]
		public Graph parentGraph;

		bool _initializing = false;

		private void Awake()
		{
			// Only nodes owned by a graph take part in async initialization. Standalone nodes
			// configure immediately.
			if (parentGraph != null)
			{
				_initializing = true;

				// settings the hide flags to DontSave causes strange behavior if this is the root node of a prefab
				// this flag normally gets copied to the instantiated node root causing it to persist longer than intended
				hideFlags = HideFlags.None;
				// Both the component and its GameObject are cleared, so a prefab root does not
				// carry DontSave into its instances.
				gameObject.hideFlags = HideFlags.None;

				if (parentGraph.asyncInit)
				{
					// Disabling here makes the following OnEnable skip initialization. The runtime
					// manager is then responsible for calling ConfigureNode and InitializeNode
					// later.
					GraphRuntimeManager.Instance.EnqueueAsyncNodeInitialization(this);
					enabled = false;
					return;
				}
			}

			ConfigureNode();
		}

		private void OnEnable()
		{
			// While an async node is still queued, the manager must run InitializeNode, not
			// OnEnable.
			if (parentGraph != null && parentGraph.asyncInit && _initializing)
			{
				return;
			}

			InitializeNode();
		}

		// Constructs the node's ports and links from the current reference state
		public void ConfigureNode()
		{
			// Ports must exist before InitLinks looks them up by field name.
			ConfigurePorts();
			InitLinks();
		}

		// Called after ConfigureNode to finish initializing the node's state for runtime
		public void InitializeNode()
		{
			// _Init runs before _Reset, so resets can rely on references cached in _Init, such as
			// VariableNode's variable lookup.
			_Init();
			_Reset();

			// From here on, a later OnEnable re-runs InitializeNode even for async graphs.
			_initializing = false;
		}

		// Scans a node type for ports and builds a port map for the type
		public static void ScanNodeType(Type nodeType, Node node = null)
		{
			// Only non-public instance fields are scanned, so a public Port field never becomes a
			// port.
			List<PortField> portFields = new List<PortField>();

			// Find all ports and construct them.
			FieldInfo[] fields = nodeType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
			for (int i = 0, iEnd = fields.Length; i < iEnd; i++)
			{
				FieldInfo field = fields[i];
				if (!field.FieldType.IsSubclassOf(typeof(Port)))
				{
					continue;
				}

				Port port = null;
				MethodInfo portMethod = null;
				PORT_DIRECTION direction = PORT_DIRECTION.INPUT;

				// Search for input port attribute, can be either data port or command port.
				InputDataPort[] inputDataAttribs = field.GetCustomAttributes(typeof(InputDataPort), false) as InputDataPort[];
				if (inputDataAttribs.Length > 0)
				{
					direction = PORT_DIRECTION.INPUT;
					if (inputDataAttribs[0].Activator != string.Empty)
					{
						portMethod = nodeType.GetMethod(inputDataAttribs[0].Activator, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
						if (portMethod == null)
							Debug.LogError(string.Format("Node type {0} cannot find activator for port {1}", nodeType.ToString(), field.Name));
					}
				}

				// Search for output data port attribute.
				OutputDataPort[] outputDataAttribs = field.GetCustomAttributes(typeof(OutputDataPort), false) as OutputDataPort[];
				if (outputDataAttribs.Length > 0)
				{
					direction = PORT_DIRECTION.OUTPUT;
				}

				// Search for input command port attribute.
				InputCommandPort[] inputCommandAttribs = field.GetCustomAttributes(typeof(InputCommandPort), false) as InputCommandPort[];
				if (inputCommandAttribs.Length > 0)
				{
					direction = PORT_DIRECTION.INPUT;
					if (inputCommandAttribs[0].Activator != string.Empty)
					{
						portMethod = nodeType.GetMethod(inputCommandAttribs[0].Activator, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
						if (portMethod == null)
							Debug.LogError(string.Format("Node type {0} cannot find activator for port {1}", nodeType.ToString(), field.Name));
					}
				}

				// Search for output command port attribute.
				OutputCommandPort[] outputCommandAttribs = field.GetCustomAttributes(typeof(OutputCommandPort), false) as OutputCommandPort[];
				if (outputCommandAttribs.Length > 0)
				{
					direction = PORT_DIRECTION.OUTPUT;
				}

				// if a valid node reference was passed in, try to create a port object
				if (node)
				{
					// Passing a node both builds the shared map and fills this instance's ports in
					// one pass. Without it, only the map is built.
					port = Port.CreatePort(field.FieldType, node);
					field.SetValue(node, port);
					port.portField = field;
					port.direction = direction;
					port.portActivator = portMethod;

					node.ports.Add(field.Name, port);
				}

				// the port map used in ConfigureNode only needs the info we can calculate
				// on the class type so we use a lightweight PortField structure
				PortField portField = new PortField();
				portField.fieldInfo = field;
				portField.activator = portMethod;
				portField.direction = direction;

				portFields.Add(portField);
			}

			// Dictionary.Add throws if the type was already scanned, so this must run at most once
			// per type.
			portMap.Add(nodeType, portFields);
		}

		public virtual void ConfigurePorts()
		{
			// ports are only configured once per node
			if (ports != null)
				return;

			ports = new Dictionary<string, Port>();

			// Check if we have a cached port map for this type and just use that if we do.
			List<PortField> portFields;
			if (portMap.TryGetValue(GetType(), out portFields))
			{
				for (int i = 0, iEnd = portFields.Count; i < iEnd; i++)
				{
					PortField portField = portFields[i];
					// A fresh Port is created per instance. Only the reflection data in the map is
					// shared between instances.
					Port port = Port.CreatePort(portField.fieldInfo.FieldType, this);
					portField.fieldInfo.SetValue(this, port);
					port.portField = portField.fieldInfo;
					port.portActivator = portField.activator;
					port.direction = portField.direction;
					ports.Add(portField.fieldInfo.Name, port);
				}
			}
			else
			{
				// No port map was available, scan the node type and pass in this node to create ports.
				ScanNodeType(this.GetType(), this);
			}
		}

		// Initialize links to other nodes from a list of routes.
		public void InitLinks()
		{
			// A null links list is valid. An empty list behaves the same.
			if (links == null)
				// Node has no linked routes! True for event source nodes.
				return;

			// Start iterating over route definitions.
			for (int i = 0, iEnd = links.Count; i < iEnd; i++)
			{
				NodeLink link = links[i];
				if (link.dstNodeHost != null)
				{
					// Try to find the node referenced on the Game Object referenced.
					Node destinationNode = link.dstNodeHost.GetComponent<Node>();
					if (destinationNode != null)
					{
						// ensure the node that is being linked to has initialized ports
						destinationNode.ConfigurePorts();

						// initialize the route from the two node ports.
						Port srcPort;
						Port dstPort;
						// Links naming a port that no longer exists, or with mismatched type or
						// direction, are skipped silently. Only a missing host or component is
						// reported.
						if (ports.TryGetValue(link.srcPort, out srcPort) && destinationNode.ports.TryGetValue(link.dstPort, out dstPort))
						{
							if (srcPort.CanConnect(dstPort))
							{
								// Only the source side records the connection, so the
								// destination's connections list stays unchanged.
								srcPort.Connect(dstPort);
							}
						}
					}
					else
					{
						NodeError("Node link has missing destination node component!");
					}
				}
				else
				{
					NodeError("Node link has null destination node host!");
				}
			}
		}

		public void NodeError(string msg)
		{
			// Errors are logged only in debug builds. Release builds stay silent.
			if (Debug.isDebugBuild)
			{
				Debug.LogError("[NODE ERROR] " + GetObjectHierarchyPath(gameObject) + " : " + msg);
			}
		}

		/// <summary>
		/// PREPARE resets all port data, and every other stage runs _Reset. ResetContext runs
		/// PREPARE on all graphs before any RUN.
		/// </summary>
		public void PerformReset(RESET_STAGE stage)
		{
			if (stage == Flux.RESET_STAGE.PREPARE)
			{
				// reset port data first in case other nodes
				// trigger or pull data on us during reset.
				foreach (Port port in ports.Values)
				{
					port.ResetPort();
				}
			}
			else
			{
				// reset custom node logic
				try
				{
					// _Reset should be overridden in subclasses and used to set node
					// properties to their initial state before the graph starts at runtime.
					_Reset();
				}
				catch (Exception)
				{
					// The exception is swallowed, so one failing node does not stop the remaining
					// nodes from resetting.
					NodeError(" Exception caught during node reset! Check the objects targeted in the node parameters for invalid scripts or components.");
				}
			}
		}

		protected virtual void _Init() { }
		protected virtual void _Reset() { }
	}
}
