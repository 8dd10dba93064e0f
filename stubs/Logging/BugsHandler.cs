// Replacement for the Logging library: one line a log entry on standard error.
namespace Logging
{
	using System;
	using CyreZo;

	/// <summary>
	/// Writes log entries.
	/// </summary>
	public class BugsHandler
	{
		public void Log(LogInfoLevel level, string message, string category)
		{
			write(category, message);
		}

		public void Log(Exception err, string category)
		{
			write(category, err.GetType().Name + ": " + err.Message);
		}

		private static void write(string category, string text)
		{
			Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + category + " " + text);
		}
	}
}
