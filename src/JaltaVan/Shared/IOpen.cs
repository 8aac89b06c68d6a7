/*
 * Contract for opening a folder so that a given file path is shown.
 */
namespace JaltaVan.Shared
{
	public interface IOpen
	{
		void OpenFolderToDisplayFile(string filePath);
	}
}
