/*
 * Flux node that links the graph to the player. Its data outputs supply BlackController's object
 * and marker, and its Event command fires when PlayerController raises the event selected in
 * m_event. The subscription is made once GameManager and PlayerController both exist, and it is
 * removed on destroy.
 */
using UnityEngine;
using System.Collections;
using Flux;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Player", "Actors", "1 0.62 0.226")]
    public class GetPlayerNode : Node
    {
        [OutputDataPort("Player", "OnParam")]
		GameObjectPort playerObject;
		
		[OutputDataPort("Marker", "OnMarker")]
		GameObjectPort playerMarker;
		
		[OutputCommandPort("Event")]
        CommandPort playerEvent;

		public CommonCharController.E_CHAR_EVENT_CALLBACK m_event;

		protected override void _Init()
		{
			StartCoroutine (LateInit ());
		}

		IEnumerator LateInit()
		{
			while (GameManager.Instance == null || GameManager.Instance.PlayerController == null)
				yield return null;

			// Unsubscribing first keeps a repeated LateInit from adding a duplicate handler.
			GameManager.Instance.PlayerController.CharEventCallbackHandler -= OnPlayerEvent;
			GameManager.Instance.PlayerController.CharEventCallbackHandler += OnPlayerEvent;
		}

		public void OnPlayerEvent(CommonCharController.E_CHAR_EVENT_CALLBACK callback) {
			if (callback == m_event) {
			    playerEvent.Activate();
		    }
        }

		public void OnDestroy() {
			if (GameManager.Instance && GameManager.Instance.PlayerController) {
                GameManager.Instance.PlayerController.CharEventCallbackHandler -= OnPlayerEvent;
			}
		}

		private void OnParam()
		{
			// Reads BlackController, not the PlayerController that the event hookup uses.
			playerObject.Value = GameManager.Instance.BlackController.gameObject;
		}

		private void OnMarker()
		{
			playerMarker.Value = GameManager.Instance.BlackController.marker.gameObject;
		}
    }
}
