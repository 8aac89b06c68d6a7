namespace JaltaVan.Shared
{
	public static class OpenFactory
	{
		public static bool PlatformCanOpen()
		{
			return true;
		}

		/// <summary>
		/// The opener for the platform the game runs on (Explorer where none matches); PlatformCanOpen
		/// always reports true.
		/// </summary>
		public static IOpen CreateOpen()
		{
			switch (UnityEngine.Application.platform)
			{
				case UnityEngine.RuntimePlatform.OSXEditor:
				case UnityEngine.RuntimePlatform.OSXPlayer:
					return new OSXOpen();
				case UnityEngine.RuntimePlatform.LinuxEditor:
				case UnityEngine.RuntimePlatform.LinuxPlayer:
					return new LinuxOpen();
			}
			return new WinOpen();
		}
	}
}
