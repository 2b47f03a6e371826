using System;
using System.IO;
using System.Web;

namespace ASP
{
	/// <summary>
	/// Appends messages, one a line, to ErrorLog.txt in the site's root.
	/// </summary>
	public static class LogWriter
	{
		private static readonly object fileLock = new object();

		public static void WriteLog(string message)
		{
			lock (fileLock)
			{
				File.AppendAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "ErrorLog.txt"), message + Environment.NewLine);
			}
		}
	}
}
