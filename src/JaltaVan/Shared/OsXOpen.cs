/*
 * Runs macOS open with -R to reveal the quoted file in Finder, and -n to ask for a new instance.
 */
namespace JaltaVan.Shared
{
	public class OSXOpen : IOpen
	{
		#region IOpen implementation
		public void OpenFolderToDisplayFile(string filePath)
		{
			filePath = "\"" + filePath + "\"";
			RuntimeProcessRunner processRunner = new RuntimeProcessRunner("open", string.Format("-n -R {0}", (object)filePath));
			processRunner.Execute();
		}
		#endregion
	}
}
