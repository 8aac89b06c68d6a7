using UnityEngine;

namespace BlackTheFall
{
/// <summary>
/// Tuning values for how an NPC picks and holds its focus. Higher weights make a point less likely
/// to be focused.
/// </summary>
public class InterestPoint : MonoBehaviour
{
	public enum INTEREST_POINT_TYPE
	{
		DESIGNATOR_TARGET,
		USER_DEFINED
	}
	public float occludedWeight = 0;
	public Transform		customInterestPointTransform = null;

	public INTEREST_POINT_TYPE type = INTEREST_POINT_TYPE.DESIGNATOR_TARGET;
	public float importance = 0.5f; //high importance - need to defocus bad - low importance - easy to run for focusing something else
	/// <summary>
	/// Raising this after each look lowers the chance of focusing the same point again.
	/// </summary>
	public float alreadyLookAtWeight = 1; //Gets increased after each looks - this way we can force rediscovery of the item
	public float minLookAtTime = 3; //Minimal time where we are GUARANTEED still keeping attent
	public float maxLookAtTime = 10; //Maximum time of where we are GUARANTEED not to look at this object until we return from something else
	public float inbetweenMinTime = 3; //This is the MINIMUM time we will necessarily fixate on another target
	public float distanceWeight = 0.25f; //How much weight the distance in meters adds to object due to the distance
	public float behindWeight = 2; //Weight added due to coming from behind - higher value means less likelyhood of focusing
}
}
