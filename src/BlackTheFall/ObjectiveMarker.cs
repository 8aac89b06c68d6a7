using UnityEngine;

namespace BlackTheFall
{
public class ObjectiveMarker : MonoBehaviour
{
	public float scanTime = 0;	///The marker can have its own scane time which supercedes any scanner default

	void Awake()
	{
		// The scanner accepts only objects with this tag.
		tag = "ObjectiveMarker";
	}
}
}
