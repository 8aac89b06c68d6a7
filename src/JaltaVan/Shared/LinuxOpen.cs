/*
 * Passes the quoted file path to the nautilus file manager in a separate process.
 */
namespace JaltaVan.Shared
{
	public class LinuxOpen : IOpen
	{
		#region IOpen implementation
		public void OpenFolderToDisplayFile(string filePath)
		{
			filePath = "\"" + filePath + "\"";
			RuntimeProcessRunner processRunner = new RuntimeProcessRunner("nautilus", string.Format("{0}", (object)filePath));
			processRunner.Execute();
		}
		#endregion
	}
}
