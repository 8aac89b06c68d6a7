/*
 * Implements IIOHelper by forwarding file existence checks to System.IO.File.Exists.
 */
namespace JaltaVan.Shared
{
	using System.IO;
	
	public class IOHelper : IIOHelper
	{
		public bool FileExists(string file)
		{
			return File.Exists(file);
		}
	}
}
