/*
 * Always reports that opening is possible and returns a WinOpen, whatever the platform.
 */
namespace JaltaVan.Shared
{
	public static class OpenFactory
	{
		public static bool PlatformCanOpen()
		{
			return true;
		}

		public static IOpen CreateOpen()
		{
			return new WinOpen();
		}
	}
}
