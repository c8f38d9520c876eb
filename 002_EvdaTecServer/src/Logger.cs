/*
 * Writes log lines to the console; Initialize only computes a log file path in the temp directory.
 */
using System.IO;

namespace EvdaTec.Server
{
	static class Logger
	{
		private static string _logFilePath;

		public static void Initialize ()
		{
			var tempPath = Path.GetTempPath ();
			_logFilePath = Path.Combine (tempPath, "xfl.log");
		}

		public static void WriteLine (string line)
		{
			System.Console.WriteLine (line);
		}
	}
}
