/*
 * Only stores a Spline reference that can be assigned in the Inspector; it defines no behaviour of
 * its own.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class ReflectionSpline : MonoBehaviour {

        public Spline spline;

	}
}
