/*
 * Serializable settings pairing a death animation type with its ragdoll, particles, sound, hide
 * delay and animator pause.
 */
using UnityEngine;

namespace BlackTheFall
{
    [System.Serializable]
    public class DeathTypeEffect
    {
        public CommonCharController.ANIM_DEATH type;
        public bool activateRagdoll;
        public ParticleSystem fx;
        public AudioClip soundClip;
        public AudioSource soundSource;
        public float hideCharDelay = 0.5f;
        public bool pauseAnimator = true;
    }
}
