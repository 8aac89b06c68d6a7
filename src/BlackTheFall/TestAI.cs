/*
 * Sends a fixed waypoint marker to the pet's AIBrain, both every frame and whenever a "Pet"-tagged
 * collider enters this trigger. The brain is looked up again among the pet's children on each
 * call, and the marker is added with no sensor, like a direct command.
 */
namespace BlackTheFall {
    
    public class TestAI : UnityEngine.MonoBehaviour {
        
        public AIBrain brain;
        
        public UnityEngine.GameObject markerPrefab;
        
        public AIMarker waypoint;
        
        private void PetWaypoint() {
            PetController pet = GameManager.Instance.PetController;
            brain = pet.GetComponentInChildren<AIBrain>();
            brain.AddMarker(waypoint, null);
        }
        
        private void OnTriggerEnter(UnityEngine.Collider other) {
            if ((other.tag == "Pet")) {
                PetWaypoint();
            }
        }
        
        private void Update() {
            // Runs every frame, so the waypoint is added again each frame.
            PetWaypoint();
        }
    }
}
