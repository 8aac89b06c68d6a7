using UnityEngine;

namespace BlackTheFall
{
	// NOTE: THIS COMPONENT IS USED TO DISABLE A A NAV MESH FOLDER AS FAR AS THE RUNTIME
	// IS CONCERNED
	// THIS SHOULD BE ADDED TO ANY PREFABS THAT HOLD A NAVMESH FOLDER AND CONTAINED 
	// WITHIN A 'triggerable' PrefabInstanceSpawnEvent THAT IS DISABLED BY DEFAULT
	// (also potentially in other situations, but that was the single case encountered)

	// THIS GUARANTEES THAT ANY AbstractSteeringController THAT _ISN'T ADDED
	// BEFORE RUNTIME_ IS NOT MISTAKENLY ADDED TO AGENTS IN THE NAVMESH FOLDER....
	// IE, SCARE CROWS IN THE BUCK EVENT

	public class DummyNavMeshFolder : MonoBehaviour {
	
		/// <summary>
		/// Disabling the object in Awake means it is never active at runtime, so its children do
		/// not start as active.
		/// </summary>
		void Awake () {
			gameObject.SetActive(false);
		}
	}
}
