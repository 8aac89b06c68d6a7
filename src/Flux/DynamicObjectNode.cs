/*
 * Switches a dynamic object between driven by physics and held still. Enable makes sure the object
 * has a convex MeshCollider and a non-kinematic Rigidbody set up from its DynamicObject settings,
 * and clears Idle. It then either moves the object to its reset marker or fires End. Disable makes
 * the Rigidbody kinematic and fires End.
 */
using UnityEngine;
using System;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Dynamic object", "Physics", "0.8 0.62 1")]
	public class DynamicObjectNode : Node
    {
		[InputCommandPort("Enable", "OnEnableObject")]
		private CommandPort enable;
		[InputCommandPort("Disable", "OnDisableObject")]
		private CommandPort disable;
		[OutputCommandPort("End")]
		private CommandPort end;
		[InputDataPort("Object")]
		private GameObjectPort obj;

        public DynamicObjectNode()
        {
		}


		void OnEnableObject() {
			// A missing object returns quietly, while a missing DynamicObject component throws.
			if (obj.Value == null) {
				return;
			}
			var dynObj = obj.Value.GetComponent<DynamicObject>();
			if (dynObj == null) {
				throw new System.Exception("Dynamic Object cannot be enabled: could not find dynamic object component!");
			}

			// An existing collider is kept unchanged; only a newly added one gets the mesh and
			// material. It is made convex because Unity requires convex mesh colliders on
			// non-kinematic rigidbodies.
			if (obj.Value.GetComponent<MeshCollider>() == null) {
				var col = obj.Value.AddComponent<MeshCollider>();
				col.sharedMesh = dynObj.collisionMesh;
				col.sharedMaterial = dynObj.collisionMaterial;
				col.convex = true;
			}

			var rb = obj.Value.GetComponent<Rigidbody>();
			if (rb == null) {
				rb = obj.Value.AddComponent<Rigidbody>();
				rb.mass = dynObj.mass;
				rb.drag = dynObj.friction;
				rb.angularDrag = 0.0f;

				// Freeze flags combine per axis; for example, freezeX and freezeZ give
				// FreezeRotationX | FreezeRotationZ. Constraints are set only on a newly added
				// body.
				RigidbodyConstraints constraints = RigidbodyConstraints.None;
				if (dynObj.freezeX)
					constraints |= RigidbodyConstraints.FreezeRotationX;
				if (dynObj.freezeY)
					constraints |= RigidbodyConstraints.FreezeRotationY;
				if (dynObj.freezeZ)
					constraints |= RigidbodyConstraints.FreezeRotationZ;
				rb.constraints = constraints;

			}
			else {
				// A body reused after Disable is switched back to non-kinematic, and its mass and
				// drag are refreshed.
				rb.isKinematic = false;
				rb.mass = dynObj.mass;
				rb.drag = dynObj.friction;
				rb.angularDrag = 0.0f;
			}

			dynObj.Idle = false;

			// With a reset marker, the object is moved there and End is not fired; End fires only
			// when there is no marker.
			if (dynObj.resetPos != null) {
				obj.Value.transform.position = dynObj.resetPos.transform.position;
			}
			else {
				end.Activate();
			}
		}


		void OnDisableObject() {
			var rb = obj.Value.GetComponent<Rigidbody>();
			if (rb != null) {
				rb.isKinematic = true;
			}
			end.Activate();
		}
	}
}
