/*
 * Platform Check fires one of PC, XBOX or PS4 on each Check. A debugOverride other than
 * DontOverride forces the matching output; otherwise PC is always chosen.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Platform Check", "Flow", "0.65 0.85 0.2")]
	public class PlatformNode : Node
	{
		public enum DebugOverrideOption
		{
			DontOverride,
			PC,
			XBOX,
			PS4
		}

		[InputCommandPort("Check", "OnCheck")]
		CommandPort input;

		[OutputCommandPort("PC")]
		CommandPort outPc;

		[OutputCommandPort("XBOX")]
		CommandPort outXbox;

		[OutputCommandPort("PS4")]
		CommandPort outPs4;

		public DebugOverrideOption debugOverride = DebugOverrideOption.DontOverride;

		void OnCheck()
		{
			if (debugOverride != DebugOverrideOption.DontOverride)
			{
				switch (debugOverride)
				{
				case DebugOverrideOption.PC:
					outPc.Activate();
					break;

				case DebugOverrideOption.XBOX:
					outXbox.Activate();
					break;

				case DebugOverrideOption.PS4:
					outPs4.Activate();
					break;

				}
				// Returning here keeps the default PC output from firing as well.
				return;
			}

			outPc.Activate();
		}
	}

}
