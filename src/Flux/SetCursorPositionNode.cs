/*
 * Set moves the shared input cursor to the screen projection of Object's position. It does nothing
 * when the object is unset or no InputController instance exists.
 */
using UnityEngine;
using System;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Set Cursor Pos", "Transform", "0.5 0.7 1")]
    public class SetCursorPositionNode : Node
    {
        [InputCommandPort("Set", "OnSet")]
        private CommandPort set;
        [InputDataPort("Object")]
        private GameObjectPort obj;
        
        public SetCursorPositionNode()
        {
		}


		void OnSet() {
			if (obj.Value != null && InputController.Instance) {
				Vector3 screenPos;
				BTFCamera.WorldToScreenPoint(obj.Value.transform.position, out screenPos);
				InputController.Instance.CursorPos = screenPos;
			}
		}
	}
}
