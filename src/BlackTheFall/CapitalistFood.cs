/*
 * Bobs the food up and down on a sine wave around its starting height and carries the slot counts
 * Capitalist uses to limit figures going for it.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class CapitalistFood : MonoBehaviour
    {
		public uint maxCapitalists = 5;
		public uint currCapitalists;
		public float animateSpeed = 1;
		public float animateDistance = 1;

		protected float initialPos;
		protected float timeBias;

		#region Init

		void Awake()
		{
			initialPos = transform.position.y;
			// A random phase offset in radians.
			timeBias = Random.value * 2 * Mathf.PI;
		}

		#endregion

		#region Update

		void Update()
		{
			if (animateSpeed != 0)
			{
				Vector3 pos = transform.position;
				pos.y = initialPos + animateDistance * Mathf.Sin(timeBias + animateSpeed * Time.time);
				transform.position = pos;
			}
		}

		#endregion
	}
}
