/*
 * Object nodes for the graph: a source that gives a fixed or tag-found GameObject, a child search,
 * a parent lookup, a setter that writes float or Color values into a named component member by
 * reflection, and a reparenting command. Each data node computes its output in the handler named
 * on its ports. The reflection node finds its target once in _Init and reuses it for every write.
 */
using UnityEngine;
using System.Reflection;

namespace Flux
{
	[AddComponentMenu("")]
	[AttachToObject(typeof(GameObject))]
	[NodeDescription("GameObject", "Data/Objects", "0.8 0.84 0.8")]
	public class GameObjectNode : Node
	{
		[OutputDataPort("", "GetObject")]
		private GameObjectPort output;
		
		public GameObject obj;
        public string tag;
		
	    public GameObjectNode() : base()
		{
		}
		
		protected override void _Init() 
		{
            // The tag lookup runs only when no object is assigned, so an assigned obj always wins.
            if (obj == null && tag != string.Empty)
            {
                obj = GameObject.FindWithTag(tag);
            }

            if (obj == null)
            {
                NodeError("GameObject node has null object!");
            }
		}
		
		public void GetObject() 
		{
			output.Value = obj;
		}
	}

	[AddComponentMenu("")]
	[NodeDescription("Child", "Data/Objects", "0.8 0.84 0.8")]
	public class ObjectChildNode : Node
	{
		public string name;
		public string tag;

		[InputDataPort("Object", "OnParam")]
		private GameObjectPort input;
		[OutputDataPort("Child", "OnParam")]
		private GameObjectPort output;

	    public ObjectChildNode() : base()
		{
		}

		/// <summary>
		/// Searches depth-first and checks obj itself before its children, so the input object is
		/// returned when its own name or tag matches. Either a name match or a tag match is enough.
		/// The first hit in child order wins, and the result is null when nothing matches.
		/// </summary>
		private GameObject _FindChild(GameObject obj)
		{
			if ((name != string.Empty && obj.name == name) || (tag != string.Empty && obj.CompareTag(tag)))
			{
				return obj;
			}

			foreach (Transform child in obj.transform)
			{
				GameObject found = _FindChild(child.gameObject);
				if (found != null)
				{
					return found;
				}
			}

			return null;
		}

		private void OnParam()
		{
			// A null input leaves the previous output in place rather than clearing it.
			if (input.Value != null)
			{
				output.Value = _FindChild(input.Value);
			}
		}
	}

	[AddComponentMenu("")]
	[NodeDescription("Parent", "Data/Objects", "0.8 0.84 0.8")]
	public class ObjectParentNode : Node
	{
		[InputDataPort("Object", "OnParam")]
		private GameObjectPort input;
		[OutputDataPort("Parent", "OnParam")]
		private GameObjectPort output;

	    public ObjectParentNode() : base()
		{
		}

		private void OnParam()
		{
			if (input.Value != null)
			{
				// A root object gives a null output.
				output.Value = input.Value.transform.parent != null ? input.Value.transform.parent.gameObject : null;
			}
		}
	}

	[AddComponentMenu("")]
	[NodeDescription("Set Component Param", "Data/Objects", "0.8 0.84 0.8")]
	public class SetComponentParamNode : Node
	{
		[InputCommandPort("Set", "SetParam")]
		private CommandPort set;
		[InputDataPort("Float", "OnFloatParam")]
		private DataPort<float> floatParam;
		[InputDataPort("Color", "OnColorParam")]
		private DataPort<Color> colorParam;

		public GameObject obj;
		public string component;
		public string parameter;
		public bool continuous;

		/// <summary>
		/// At most one of _field and _property is set, because the property is looked up only when
		/// no public field of that name exists.
		/// </summary>
		protected FieldInfo _field;
		protected PropertyInfo _property;
		protected Component _component;

	    public SetComponentParamNode() : base()
		{
		}

		protected override void _Init()
		{
			if (obj != null && component != string.Empty && parameter != string.Empty)
			{
				_component = obj.GetComponent(component);
				if (_component)
				{
					_field = _component.GetType().GetField(parameter);
					if (_field == null)
					{
						_property = _component.GetType().GetProperty(parameter);
					}
				}
			}
		}

		private void OnFloatParam()
		{
			// Without continuous, changes on the data inputs are ignored, and values are written
			// only by the Set command.
			if (!continuous)
			{
				return;
			}

			if ((_field != null || _property != null) && _component != null)
			{
				if (_field != null)
				{
					// A member of any other type is skipped without an error.
					if (_field.FieldType == typeof(float))
					{
						_field.SetValue(_component, floatParam.Value);
					}
				}
				else if (_property.PropertyType == typeof(float))
				{
					_property.SetValue(_component, floatParam.Value, null);
				}
			}
		}

		private void OnColorParam()
		{
			if (!continuous)
			{
				return;
			}

			if ((_field != null || _property != null) && _component != null)
			{
				if (_field != null)
				{
					if (_field.FieldType == typeof(Color))
					{
						_field.SetValue(_component, colorParam.Value);
					}
				}
				else if (_property.PropertyType == typeof(Color))
				{
					_property.SetValue(_component, colorParam.Value, null);
				}
			}
		}

		private void SetParam()
		{
			if ((_field != null || _property != null) && _component != null)
			{
				if (_field != null)
				{
					// When both inputs are connected, the member's type decides which one is
					// written. A member that is neither float nor Color is left unchanged.
					if (floatParam.Connected && _field.FieldType == typeof(float))
					{
						_field.SetValue(_component, floatParam.Value);
					}
					else if (colorParam.Connected && _field.FieldType == typeof(Color))
					{
						_field.SetValue(_component, colorParam.Value);
					}
				}
				else if (floatParam.Connected && _property.PropertyType == typeof(float))
				{
					_property.SetValue(_component, floatParam.Value, null);
				}
				else if (colorParam.Connected && _property.PropertyType == typeof(Color))
				{
					_property.SetValue(_component, colorParam.Value, null);
				}
			}
		}
	}

	[AddComponentMenu("")]
	[NodeDescription("Set child", "Data/Objects", "0.8 0.84 0.8")]
	public class SetObjectChildNode : Node
	{
		[InputCommandPort("Set", "SetChild")]
		private CommandPort set;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Parent", "")]
		private GameObjectPort parent;

	    public SetObjectChildNode() : base()
		{
		}

		private void SetChild()
		{
			if (obj.Value != null)
			{
				// A null or destroyed parent detaches obj to the scene root. The Unity parent
				// setter keeps the object's world position.
				obj.Value.transform.parent = parent.Value ? parent.Value.transform : null;
			}
		}
	}
}
