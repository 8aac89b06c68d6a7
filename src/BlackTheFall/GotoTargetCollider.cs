/*
 * Adds no members, so it behaves as its InteractionTrigger base.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class GotoTargetCollider : InteractionTrigger
	{

	}
}
