/*
 * Each frame, places a light relative to the player: it sits at the player position plus
 * splinePosBias and aims at the player position plus splineLookBias. Both offsets are rotated by
 * the character's orientation on the spline, so the light follows turns along the path. The update
 * is skipped while the light is missing or disabled.
 */
namespace BlackTheFall {
    using UnityEngine;
    
    public class CameraLight : MonoBehaviour {
        
        public Light light;
        
        public Vector3 splinePosBias;
        
        public Vector3 splineLookBias;
        
        private void Start() {
        }
        
        private void Update() {
            if ((!light || !light.enabled)) {
                return;
            }
            BlackController ctrl = GameManager.Instance.PlayerController;
            Quaternion rot = ctrl.CharOrientationOnSpline;
            Vector3 playerPos = ctrl.transform.position;
            // Example: with an identity rotation and splinePosBias (0, 2, -3), a player at (10, 0,
            // 0) puts the light at (10, 2, -3).
            Vector3 pos = (playerPos + (rot * splinePosBias));
            Vector3 look = (playerPos + (rot * splineLookBias));
            light.transform.position = pos;
            light.transform.rotation = Quaternion.LookRotation((look - pos).normalized, Vector3.up);
        }
    }
}
