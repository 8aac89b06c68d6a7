using Flux;
using UnityEngine;

namespace Flux
{
	/// <summary>
	/// PREPARE is 0, so it is the default of an unset field.
	/// </summary>
	public enum RESET_STAGE
	{
		PREPARE,
		// the first stage, where graph variables go back to their start values
		INIT = PREPARE,
		RUN
	}
}
