/*
 * Plays a character's death effect and can undo it. ActivateEffect finds the configured entry for
 * a death type. For a death it hides the character's meshes at once or after a delay, switches on
 * the ragdoll or pauses the animator, and starts the entry's particle effect and sound. Passing
 * None runs the same entry lookup but restores the meshes, ragdoll and animator instead. The
 * delayed hide runs in the HideCharAfterDeath coroutine, whose handle is kept so a later restore
 * can cancel it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall {
	public class DeathEffect : MonoBehaviour {
		public List<Transform> charMeshes;
		public CommonCharController character;
		public DeathTypeEffect[] deaths;

		protected ParticleSystem _currFx;
		protected IEnumerator		HideCharIter;
		protected float					hideCharTimeout;

		/// <summary>
		/// Character meshes are switched to the opposite of hide. For the Black character, hiding
		/// turns both headgear objects off. Showing turns on the fez if the Fez achievement is
		/// unlocked, and the hat otherwise.
		/// </summary>
		protected void _HideCharMeshes(bool hide)
		{
			for (int idx=0; idx < charMeshes.Count; idx++) {
				charMeshes[idx].gameObject.SetActive(!hide);
			}
			// special case for black
			BlackController black = character as BlackController;
			if(black) {
				bool hasFez = false;

				hasFez = SteamAchievements.IsAchievementUnlocked(ConsoleEvents.Achievement.Fez);

				if(hide) {
					if (black.fezObject)
						black.fezObject.SetActive(!hide);
					if (black.hatObject)
						black.hatObject.SetActive(!hide);
				} 
				else if (hasFez)
				{
					if (black.fezObject)
						black.fezObject.SetActive(!hide);
					if (black.hatObject)
						black.hatObject.SetActive(hide);
				}
				else {
					if (black.fezObject)
						black.fezObject.SetActive(hide);
					if (black.hatObject)
						black.hatObject.SetActive(!hide);
				}
			}
		}

		public bool ActivateEffect(CommonCharController.ANIM_DEATH death, Vector3 ragdollForce)
		{
			// MaxValue marks that no entry matched, so the range check below fails and the method
			// returns false. None needs its own entry in deaths to have any effect.
			int deathIdx = System.Int32.MaxValue;
			for (int i=0; i < deaths.Length; i++) {
				if (deaths[i].type == death) {
					deathIdx = i;
					break;
				}
			}

			bool activate = true;
			if(death == CommonCharController.ANIM_DEATH.None) {
				activate = false;
			}

			if (deathIdx < deaths.Length) {
				if(!activate && HideCharIter != null) {
					StopCoroutine(HideCharIter);
					HideCharIter = null;
				}

				if(deaths[deathIdx].hideCharDelay == 0.0f || !activate) {
					_HideCharMeshes(activate);
				}
				else {
					// A delay of 100 or more never hides the meshes. Example: a delay of 1.5 waits
					// 1.5 seconds, then hides the meshes and freezes the animator.
					if(deaths[deathIdx].hideCharDelay < 100.0f) {
						hideCharTimeout = deaths[deathIdx].hideCharDelay;
						StartCoroutine(HideCharIter = HideCharAfterDeath());
					}
				}


				if(character) {
					if(activate) {
						if(deaths[deathIdx].activateRagdoll) {
							character.EnableRagdoll(true);
							character.ApplyRagdollForce(character.bip01, ragdollForce, 0.55f);
						}
					}
					else {
						character.EnableRagdoll(false);
					}
				}

				if(character) {
					if(activate) {
						if(!deaths[deathIdx].activateRagdoll && character.animator && deaths[deathIdx].pauseAnimator)
							character.animator.speed = 0.0f;
					}
					else {
						if(character.animator)
							character.animator.speed = 1.0f;
					}
				}

				if(!activate && _currFx) {
					_currFx.Stop();
					_currFx.gameObject.SetActive(false);
				}

				// The matched entry's effect plays even on restore, after any previous effect has
				// been stopped.
				if (deaths[deathIdx].fx) {
					deaths[deathIdx].fx.gameObject.SetActive(true);
					deaths[deathIdx].fx.Play();
					_currFx = deaths[deathIdx].fx;
				}

				if(deaths[deathIdx].soundClip) {
					AudioSource audioSrc = deaths[deathIdx].soundSource;
					if(audioSrc == null)
						audioSrc = GameManager.Instance.PlayerCamera.GetComponent<AudioSource>();

					if(audioSrc)
						audioSrc.PlayOneShot(deaths[deathIdx].soundClip);
				}

				return true;
			}
			
			return false;
		}

		private IEnumerator HideCharAfterDeath()
		{
			yield return new WaitForSeconds(hideCharTimeout);

			_HideCharMeshes(true);

			if(character && character.animator) {
				character.animator.speed = 0.0f;
			}
		}
	}
}
