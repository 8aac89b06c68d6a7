/*
 * A character item whose light and meshes start switched off. Awake requires a Light, turns it off
 * and hides the optional Handle and Head child meshes. Show and Hide change only the meshes and
 * Activate changes only the light, so a visible flashlight can be dark.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class Flashlight : CharacterItem
    {
        public Light light;

        private MeshRenderer _handleMesh;
        private MeshRenderer _headMesh;

        // Use this for initialization
        void Awake()
        {
            // With no light assigned, Awake throws before hiding the meshes.
            if (light == null)
                throw new System.Exception("The Flashlight does not have the beam line renderer configured!");

            light.enabled = false;

            Transform handleTransform = transform.FindChild("Handle");
            GameObject handle = handleTransform != null ? handleTransform.gameObject : null;

            // Either child may be missing; the null checks on the mesh fields in Show and Hide
            // then skip it.
            if (handle)
            {
                _handleMesh = handle.GetComponent<MeshRenderer>();
                _handleMesh.enabled = false;
            }

            Transform headTransform = transform.FindChild("Head");
            GameObject head = headTransform != null ? headTransform.gameObject : null;

            if (head)
            {
                _headMesh = head.GetComponent<MeshRenderer>();
                _headMesh.enabled = false;
            }
        }

        /// <summary>
        /// The inventory matches this type against its registered slots, accepting a slot of this
        /// class or of a subclass.
        /// </summary>
        public override System.Type GetUsageSlotType()
        {
            return typeof(AngularAimSlot);
        }

        public override void Show()
        {
            if (_headMesh)
            {
                _headMesh.enabled = true;
            }

            if (_handleMesh)
            {
                _handleMesh.enabled = true;
            }
        }

        public override void Hide()
        {
            if (_headMesh)
            {
                _headMesh.enabled = false;
            }

            if (_handleMesh)
            {
                _handleMesh.enabled = false;
            }
        }

        public override void Activate(bool value, bool silent = false)
        {
            _isActive = value;

            light.enabled = _isActive;
        }
    }
}
