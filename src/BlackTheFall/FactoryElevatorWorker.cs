/*
 * Plays clip 1 after a random delay, switches to clip 2 while a PlayerTrigger is inside this
 * trigger, and back to clip 1 when it leaves.
 */
using UnityEngine;
using System.Collections;

namespace BlackTheFall
{
    public class FactoryElevatorWorker : MonoBehaviour
    {
        public MeshAnimator meshAnimator;

		void Start()
		{
			if (meshAnimator)
			{
				StartCoroutine(_RandomPlayAnim());
			}
		}

		IEnumerator _RandomPlayAnim()
		{
			// Waits between 0 and 2 seconds.
			yield return new WaitForSeconds(Random.value * 2);
			meshAnimator.Crossfade(1, 0.35f, false);
		}
        
		void OnTriggerEnter(Collider other)
		{
			if (other.tag == "PlayerTrigger" && meshAnimator)
			{
				meshAnimator.Crossfade(2, 0.35f, false);
			}
		}

		void OnTriggerExit(Collider other)
		{
			if (other.tag == "PlayerTrigger" && meshAnimator)
			{
				meshAnimator.Crossfade(1, 0.35f, false);
			}
		}

		#region Update

		void Update()
		{
			
		}

		#endregion
	}
}
