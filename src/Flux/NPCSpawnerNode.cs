/*
 * On each Spawn command, spawns an NPC from the assigned NPCSpawn, passing the configured state,
 * and publishes the spawned GameObject on the NPC port.
 */
using BlackTheFall;
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("NPC Spawner", "AI/Old", "0.7 0.7 0.8")]
	public class NPCSpawnerNode : Node {
		[InputCommandPort("Spawn",  "OnSpawn")]
		private CommandPort spawn;
		
		[OutputDataPort("NPC", "")]
		private GameObjectPort npcObject;

		public string state;
		public NPCSpawn spawner;
		
		protected override void _Init() {
			// Reported at init, so a missing spawner shows up before the first Spawn.
			if(spawner == null) {
				NodeError("The spawner is not configured!");
			}
		}
		
		private void OnSpawn() {
			// Each Spawn overwrites the NPC port with the newest instance.
			npcObject.Value = spawner.Spawn ( state );

			CommonCharController _npcController = npcObject.Value.GetComponentInChildren<CommonCharController>();
		}
	}
}
