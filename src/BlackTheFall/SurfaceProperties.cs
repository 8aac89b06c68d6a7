using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
    /// <summary>
    /// Per-surface movement and collision settings, looked up by GameObject through a static table
    /// of enabled instances.
    /// </summary>
    public class SurfaceProperties : MonoBehaviour
    {
        /// <summary>
        /// Holds only the instances that are currently enabled. Disabling one removes it, so
        /// lookups return null.
        /// </summary>
        private static Dictionary<GameObject, SurfaceProperties> _activeComponents = null;

        public bool reflectBullets;
        public GameObject impactFx;
        public AudioClipSet soundSet;
        public float surfaceMoveSpeed;
        public float weightForceFactor = 1.0f;
        public float fallLandWeightFactor = 1.0f;
        public float jumpPushWeightFactor = 1.0f;
        public Transform surfaceMoveDirection;
        public bool useNormalForWeight;
        public float ledgeGrabWeightFactor;
        public float slideVelocity = 0.25f;
        public float slideStartAngle = 15.0f;
        public float slideNoMoveAngle = 15.0f;
        public float slideInertiaTime = 0.1f;
        public float slideInertiaFactor = 0.8f ;  // Should be less than 1.0
        public float forceSlope = -1.0f; // If value is not negative, it overrides the slope where the 
                                         // platform can be climbed for this surface only.
        public bool smallBox;
        public float smallBoxHeightBias;

        // If this is applied to a spline-wielding platform, this determines whether the platform can
        // be climbed up from below.
        public bool canBeWall = true;

        // This influences whether the platform kicks off a wall run after colliding with a wall, or doesn't.
        public bool stopWallAnimation = true;

        public float smallBoxHeightFactor = 1.0f;
        public bool crusher;
        public bool petFloor;
        public bool playerOnlyFloor;  // Used by the camera
        public bool isWater;
        public bool backwardCollide = true;
        public bool floorSnap;
        public bool linearSpline;
        public bool splineOptimization = true;

        /// <summary>
        /// Returns null when no instance has ever been enabled or when go has no enabled entry.
        /// </summary>
        public static SurfaceProperties GetComponent(GameObject go)
        {
            if (_activeComponents == null)
            {
                return null;
            }

            SurfaceProperties retVal;
            _activeComponents.TryGetValue(go, out retVal);
            return retVal;
        }

        private void OnEnable()
        {
            if (_activeComponents == null)
            {
                _activeComponents = new Dictionary<GameObject, SurfaceProperties>();
            }

            // Dictionary.Add throws if the same GameObject already has an enabled
            // SurfaceProperties, so each object allows at most one.
            _activeComponents.Add(gameObject, this);
        }

        private void OnDisable()
        {
            if (_activeComponents != null)
            {
                _activeComponents.Remove(gameObject);
            }
        }
    }
}
