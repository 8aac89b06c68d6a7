/*
 * In debug builds only, registers this object's PlayerCheckpoint with its scene manager; otherwise
 * Checkpoint stays null.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class CheckpointAdvance : MonoBehaviour
    {
        private PlayerCheckpoint _checkpoint;
        public PlayerCheckpoint Checkpoint { get { return _checkpoint; } }

		void Awake()
		{
            if (!Debug.isDebugBuild)
                return;

            _checkpoint = GetComponent<PlayerCheckpoint>();
            _checkpoint.sceneManager.RegisterCheckpointAdvance(this);
		}
	}
}
