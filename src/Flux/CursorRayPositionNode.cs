/*
 * Lets the cursor pick a point on a plane that passes through the Object and faces along its
 * forward axis, and outputs that point. Activate turns on the shared InputController cursor and
 * builds the plane. If Start pos is connected, it is projected onto the plane and converted to
 * screen space to place the cursor. While active, each cursor movement casts a camera ray onto the
 * plane and pushes the hit out to a fixed distance from the object. The cursor is snapped to that
 * point when it is on screen, and the point is written to Position.
 */
using UnityEngine;
using System;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Cursor 3D pos", "Transform", "0.5 0.7 1")]
    public class CursorRayPositionNode : Node
    {
        [InputCommandPort("Activate", "OnActivate")]
        private CommandPort activate;
        [InputCommandPort("Deactivate", "OnDeactivate")]
        private CommandPort deactivate;
		[InputDataPort("Object")]
		private GameObjectPort obj;
		[InputDataPort("Start pos")]
		private DataPort<Vector3> startPos;
		[OutputDataPort("Position")]
		private DataPort<Vector3> pos;

		public bool showCursor = true;
		/// <summary>
		/// Radius of the circle around the object's position that the output point is held to.
		/// </summary>
		public float distance = 3.0f;

		protected bool _active;

		/// <summary>
		/// Stays null until _Initialize finds an object; _PickPlane does nothing while it is null.
		/// </summary>
		Transform _pickPlaneTransform;
		Plane _pickPlane;

        public CursorRayPositionNode()
        {
		}


		protected override void _Reset() {
			_active = false;
			_pickPlaneTransform = null;
		}


		void OnActivate() {
			_Initialize();
			_active = true;
			// OnDeactivate clears each flag set here. CursorVisible is changed in both only when
			// showCursor is true; otherwise the node leaves cursor visibility as it was.
			InputController.Instance.CursorActive = true;
			if (showCursor) {
				InputController.Instance.CursorVisible = true;
			}
			InputController.Instance.SecThumbstickForCursor = true;
		}


		void OnDeactivate() {
			_active = false;
			InputController.Instance.CursorActive = false;
			if (showCursor) {
				InputController.Instance.CursorVisible = false;
			}
			InputController.Instance.SecThumbstickForCursor = false;
		}

		
		void _Initialize() {
			if (obj.Value != null) {
				_pickPlaneTransform = obj.Value.transform;
				// The plane passes through the object's position, with its normal along the
				// object's forward axis.
				_pickPlane = new Plane(_pickPlaneTransform.forward, _pickPlaneTransform.position);

				if (startPos.Connected) {
					// The start position is moved along the plane normal onto the plane and
					// converted to screen space, so the cursor starts over it. The output takes
					// the start value as given.
					var ray = new Ray(startPos.EvaluateValue, _pickPlane.normal);
					var dist = 0.0f;
					_pickPlane.Raycast(ray, out dist);
					Vector3 worldPos = ray.GetPoint(dist);
					Vector3 screenPos;
					BTFCamera.WorldToScreenPoint(worldPos, out screenPos);
					InputController.Instance.CursorPos = screenPos;

					pos.Value = startPos.Value;
				}
			}
		}

		void _PickPlane(bool output) {
			if (_pickPlaneTransform == null) {
				return;
			}

			Ray ray;
			BTFCamera.ScreenPointToRay(InputController.Instance.CursorPos, out ray);
			var distance = 0.0f;
			Vector3 worldPos = new Vector3();

			if (_pickPlane.Raycast(ray, out distance)) {
				worldPos = ray.GetPoint(distance);
				// The hit point is replaced by the point exactly `distance` from the object's
				// centre in the same direction. For example, with distance 3, a hit 1.5 units to
				// the right becomes a point 3 units to the right, so the result moves on a circle.
				worldPos = _pickPlaneTransform.position + (worldPos-_pickPlaneTransform.position).normalized*this.distance;

				Vector3 screenPos;
				BTFCamera.WorldToScreenPoint(worldPos, out screenPos);
				// The cursor is moved only if the constrained point falls inside the camera's
				// pixel rect; otherwise it stays where it was. The output is still updated either
				// way.
				if (screenPos.x >= BTFCamera.pixelRect.xMin && screenPos.x < BTFCamera.pixelRect.xMax && screenPos.y >= BTFCamera.pixelRect.yMin && screenPos.y < BTFCamera.pixelRect.yMax) {

					InputController.Instance.CursorPos = screenPos;
				}

				if (output) {
					pos.Value = worldPos;
				}
			}
		}


		void Update() {
			if (_active) {

				// The plane is picked only on frames when the cursor moved, so Position keeps its
				// last value in between.
				if (BlackTheFall.InputController.Instance.CursorPosChanged) {
					_PickPlane(true);
				}

			}
		}
	}
}
