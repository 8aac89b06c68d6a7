/*
 * Component-wise Vector3 helpers that write into an out parameter instead of returning a new
 * vector.
 */
using UnityEngine;

namespace BlackTheFall {
	public class VectorMath {
		
		/// <summary>
		/// k is clamped to 0–1 and weights a, not b: k = 1 yields a and k = 0 yields b, the reverse
		/// of Vector3.Lerp; a = (10,0,0), b = (0,0,0), k = 0.25 gives (2.5,0,0).
		/// </summary>
		public static void Vector3LerpClamped(Vector3 a, Vector3 b, float k, out Vector3 result) {
			if(k < 0)
				k = 0;
			else if (k > 1)
				k = 1;
			
			float invK = 1-k;
			result.x = a.x * k + b.x * invK;
			result.y = a.y * k + b.y * invK;
			result.z = a.z * k + b.z * invK;
		}
		/// <summary>
		/// Same weighting without the clamp, so k outside 0–1 extrapolates; k = 2 gives 2a − b.
		/// </summary>
		public static void Vector3Lerp(Vector3 a, Vector3 b, float k, out Vector3 result) {
			float invK = 1-k;
			result.x = a.x * k + b.x * invK;
			result.y = a.y * k + b.y * invK;
			result.z = a.z * k + b.z * invK;
		}

		public static void Vector3Add(Vector3 a, Vector3 b, out Vector3 result) {
			result.x = a.x + b.x;
			result.y = a.y + b.y;
			result.z = a.z + b.z;
		}

		public static void Vector3Sub(Vector3 a, Vector3 b, out Vector3 result) {
			result.x = a.x - b.x;
			result.y = a.y - b.y;
			result.z = a.z - b.z;
		}
	}
}
