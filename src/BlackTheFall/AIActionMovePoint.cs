namespace BlackTheFall
{
	/// <summary>
	/// Move requests to a point, as kept in a brain's "PendingWaypoint" int variable. NONE is 0 so
	/// a brain that never set the variable has no request pending.
	/// </summary>
	public static class AIActionMovePoint
	{
		public enum REQ_TYPE
		{
			NONE,
			DIRECT		// a waypoint given directly, which following the master only overrides from far away
		}
	}
}
