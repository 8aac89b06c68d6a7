namespace JaltaVan.Shared
{
	using System;
	using System.Diagnostics;

	/// <summary>
	/// Starts a program with the given arguments and leaves it running; a program that cannot be
	/// started is reported in the log.
	/// </summary>
	public class RuntimeProcessRunner
	{
		private readonly string _executable;
		private readonly string _arguments;

		public RuntimeProcessRunner(string executable, string arguments)
		{
			_executable = executable;
			_arguments = arguments;
		}

		public bool Execute()
		{
			try
			{
				ProcessStartInfo info = new ProcessStartInfo(_executable, _arguments);
				info.UseShellExecute = false;
				info.CreateNoWindow = true;
				using (Process process = Process.Start(info))
				{
					return process != null;
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogError("Could not run " + _executable + " " + _arguments + ": " + e.Message);
				return false;
			}
		}
	}
}
