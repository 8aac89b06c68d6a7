/*
 * Asks Windows Explorer to open the folder holding a file with that file selected, quoting the
 * path so spaces survive.
 */
namespace JaltaVan.Shared
{
	public class WinOpen : IOpen
	{
		#region IOpen implementation
		public void OpenFolderToDisplayFile(string filePath)
		{
			filePath = "\"" + filePath + "\"";
			RuntimeProcessRunner processRunner = new RuntimeProcessRunner("explorer.exe", string.Format("/select,{0}", (object)filePath));
			processRunner.Execute();
		}
		#endregion
	}
}
