/*
 * Switches a named component on a target object on or off, driven by the Enable and Disable
 * commands. The object comes from the inspector field or, when that is empty, from the Object data
 * port. The component is looked up by its type name. Its enabled flag is then set through
 * reflection, trying a public field first and then a property, so any component type exposing
 * either one can be toggled.
 */
using UnityEngine;
using System.Reflection;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Enable Behaviour", "Components", 1.0f, 0.82f, 0.026f)]
    public class EnableBehaviourNode : Node { 
        /// <summary>
        /// The second attribute argument matches the handler method name below; the same pairing is
        /// used by every command and data port in these nodes.
        /// </summary>
        [InputCommandPort("Enable","OnEnableBehaviour")]
        private CommandPort enable;
        [InputCommandPort("Disable", "OnDisableBehaviour")]
        private CommandPort disable;        
	[InputDataPort("Object","OnObject")]
	private GameObjectPort objTarget;

	/// <summary>
	/// Once set, this stays until OnObject replaces it; a null port value leaves the current object
	/// in place.
	/// </summary>
	public GameObject obj;
        public string behaviourName;

	/// <summary>
	/// Resolves the object lazily, finds the component by type name, and writes the bool through
	/// reflection. A missing object returns silently, while a missing component or enabled member
	/// logs an error naming the object.
	/// </summary>
	protected void _EnableBehaviour(bool enable)
	{
		if (obj == null)
		{
			OnObject();

			if (obj == null)
			{
				return;
			}
		}

		var component = obj.GetComponent(behaviourName);

		if(component)
		{
			var type = component.GetType();
			// GetField without binding flags only sees public instance fields; on Unity Behaviours
			// enabled is a property, so the property branch usually handles those.
			var field = type.GetField("enabled".ToLower());

			if (field == null)
			{
				var prop = type.GetProperty("enabled".ToLower());
				
				if (prop != null)
				{
					prop.SetValue(component, enable, null);
				}
				else
				{
					Debug.LogError("[NODE ERROR] Missing enabled property " + behaviourName + " on object " + obj.name);
				}
			}
			else
			{
				field.SetValue(component, enable);
			}
		}
		else
		{
			Debug.LogError("[NODE ERROR] Missing component " + behaviourName + " on object " + obj.name);
		}
	}

        private void OnEnableBehaviour() {
		_EnableBehaviour(true);
        }

        private void OnDisableBehaviour() {
		_EnableBehaviour(false);
        }

	private void OnObject()
	{
		if (objTarget.Value != null)
		{
			obj = objTarget.Value;
		}
	}
    }
} // namespace
