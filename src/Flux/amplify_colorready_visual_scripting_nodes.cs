using Flux;
using UnityEngine;

namespace Flux
{
	public enum PORT_DIRECTION
	{
		INPUT,
		OUTPUT
	}

	/// <summary>
	/// PREPARE is 0, so it is the default of an unset field.
	/// </summary>
	public enum RESET_STAGE
	{
		PREPARE,
		RUN
	}
}
