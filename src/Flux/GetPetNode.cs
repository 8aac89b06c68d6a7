/*
 * Flux node that links the graph to the pet. Its output data ports supply the pet object and its
 * marker, fold and unfold objects. Its input ports pass an enemy, an annoyed flag and a speed
 * scale on to the pet controller. The Event command fires when the pet raises the event selected
 * in m_event. A coroutine waits until GameManager and its PetController exist before subscribing,
 * and OnDestroy unsubscribes; each port handler looks up PetController again on every call.
 */
using UnityEngine;
using System.Collections;
using Flux;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Pet", "Actors", "1 0.62 0.226")]
    public class GetPetNode : Node
    {
        [InputCommandPort("Destroy", "OnDestroyPet")]
		CommandPort destroyPet;
        
        [OutputDataPort("Pet", "OnParamPet")]
		GameObjectPort petObject;
		
		[OutputCommandPort("Event")]
        CommandPort petEvent;

        /// <summary>
        /// Selects which pet event activates the Event output; OnPetEvent ignores every other event
        /// value.
        /// </summary>
        public CommonCharController.E_CHAR_EVENT_CALLBACK m_event;
		
		[OutputDataPort("Marker", "OnMarker")]
		GameObjectPort petMarker;
		
		[OutputDataPort("FoldMarker", "OnParamFold")]
		GameObjectPort foldObject;
		
		[OutputDataPort("UnfoldMarker", "OnParamUnfold")]
		GameObjectPort unfoldObject;
		
		[InputDataPort("Enemy", "OnEnemy")]
		GameObjectPort enemyObject;
		
		[InputDataPort("Annoyed", "OnAnnoyed")]
		DataPort<bool> annoyed;

		[InputDataPort("Speed", "OnSpeed")]
		DataPort<float> speed;

		protected override void _Init()
		{
			StartCoroutine (LateInit ());
		}

		IEnumerator LateInit()
		{
			// Polls once per frame; if the manager or pet never appears, the coroutine keeps
			// waiting and no handler is attached.
			while (GameManager.Instance == null || GameManager.Instance.PetController == null)
				yield return null;

			// Removing before adding leaves exactly one subscription even if LateInit runs more
			// than once.
			GameManager.Instance.PetController.CharEventCallbackHandler -= OnPetEvent;
			GameManager.Instance.PetController.CharEventCallbackHandler += OnPetEvent;
        }


        public void OnPetEvent(CommonCharController.E_CHAR_EVENT_CALLBACK callback) {
            if (callback == m_event) {
			    petEvent.Activate();
		    }
        }

		public void OnDestroy() {
			// Uses Unity's object truth test, so a destroyed manager or controller counts as
			// absent and no unsubscribe is attempted.
			if (GameManager.Instance && GameManager.Instance.PetController) {
                GameManager.Instance.PetController.CharEventCallbackHandler -= OnPetEvent;
		    }
		}
        
        private void OnParamPet()
		{
			if (GameManager.Instance.PetController != null)
			{
				petObject.Value = GameManager.Instance.PetController.gameObject;
			}
			else
			{
				petObject.Value = null;
			}
		}

		private void OnParamFold()
		{
			if (GameManager.Instance.PetController != null)
			{
				foldObject.Value = GameManager.Instance.PetController.FoldMarker.gameObject;
			}
			else
			{
				foldObject.Value = null;
			}
		}

		private void OnParamUnfold()
		{
			if (GameManager.Instance.PetController != null)
			{
				unfoldObject.Value = GameManager.Instance.PetController.UnfoldMarker.gameObject;
			}
			else
			{
				unfoldObject.Value = null;
			}
		}

		private void OnMarker()
		{
			if (GameManager.Instance.PetController != null)
			{
				// With no pet controller, each output is set to null rather than keeping a stale
				// object from an earlier read.
				petMarker.Value = GameManager.Instance.PetController.marker.gameObject;
			}
			else
			{
				petMarker.Value = null;
			}
		}

		private void OnDestroyPet()
		{
			if (GameManager.Instance.PetController != null)
			{
				GameManager.Instance.PetController.Despawn();
			}
		}
		
		private void OnEnemy()
		{
			if (GameManager.Instance.PetController != null)
			{
				// An empty Enemy port clears the enemy by passing null instead of a transform.
				GameManager.Instance.PetController.SetEnemy(enemyObject.Value ? enemyObject.Value.transform : null);
			}
		}

		private void OnAnnoyed()
		{
			if (GameManager.Instance.PetController != null)
			{
				GameManager.Instance.PetController.Bark(annoyed.Value);
			}
		}
		
		private void OnSpeed()
		{
			if (GameManager.Instance.PetController != null)
			{
				// Writes the Speed input straight into ForcedSpeedScale on every port update.
				GameManager.Instance.PetController.ForcedSpeedScale = speed.Value;
			}
		}
    }
}
