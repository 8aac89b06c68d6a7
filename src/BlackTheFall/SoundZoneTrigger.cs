/*
 * Switches the audio mix and ambient loop when the player's trigger enters the zone, and fades the
 * clip out again on exit.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace BlackTheFall
{
    public class SoundZoneTrigger : MonoBehaviour
    {
        public AudioMixerSnapshot snapshot;
        public AudioClip envAudioClip;
        public float envAudioFadeIn;
        public float envAudioFadeOut;

        public float transitionDuration = 1.0f;

        void Awake() {
            // The zone trigger layer is forced in Awake, overriding whatever layer was set in the
            // scene.
            gameObject.layer = Utils.c_layer_ZoneTrigger;
        }

        void OnTriggerEnter(Collider other) {
            if (other.CompareTag("PlayerTrigger")) {
                // With no snapshot assigned, the mixer's Default snapshot is looked up and kept in
                // the field, so later entries reuse it.
                if (snapshot == null)
                    snapshot = EnvManager.Instance.audioMixer.FindSnapshot("Default");

                if (snapshot) {
                    SoundManager.Instance.SetMixerSnapshot(snapshot, transitionDuration);
                }

                SoundManager.Instance.EnvAudioFadeIn(envAudioClip, envAudioFadeIn, this);
            }
        }

        void OnTriggerExit(Collider other) {
            if (other.CompareTag("PlayerTrigger") && envAudioClip) {
                SoundManager.Instance.EnvAudioFadeOut(envAudioClip, envAudioFadeOut, this);
            }
        }
    }
}
