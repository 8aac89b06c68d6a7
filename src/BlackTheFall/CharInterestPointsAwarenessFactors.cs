/*
 * Holds tunable float factors for how a character weighs interest points; every factor defaults to
 * 1.0.
 */
using UnityEngine;

namespace BlackTheFall {
	public class CharInterestPointsAwarenessFactors {
		public float importance = 1.0f;
		public float alreadyLookAtWeight = 1.0f;
		public float minLookAtTime = 1.0f;
		public float maxLookAtTime = 1.0f;
		public float inbetweenMinTime = 1.0f;
		public float distanceWeight = 1.0f;
		public float behindWeight = 1.0f;
		public float occludedWeight = 1.0f;
	}
}
