/*
 * Pairs a checkpoint with a target transform that ResetCharacter.Run uses instead of its stored
 * pose.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ResetCharacterPosition : MonoBehaviour
    {
        public PlayerCheckpoint checkpoint;
        public Transform position;
    }
}
