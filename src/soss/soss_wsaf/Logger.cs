/*
 * Filters log messages by the shared DataCacheClientLogManager.traceLevel switch and writes each
 * message that passes through Trace.WriteLine, tagged with a local timestamp and its level name.
 * Each public method checks the switch flags from its own severity upward, so raising the switch
 * level lets more kinds of message through.
 */
using System;
using System.Diagnostics;

namespace Soss.Compat.WSAF
{
	internal static class Logger
	{
		// Log an Error
		public static void LogError(string message)
		{
			// Each of these flags is true only when the level is at least Error, so errors are
			// written unless the switch is Off.
			if (DataCacheClientLogManager.traceLevel.TraceError ||
				DataCacheClientLogManager.traceLevel.TraceWarning ||
				DataCacheClientLogManager.traceLevel.TraceInfo ||
				DataCacheClientLogManager.traceLevel.TraceVerbose)
			{
				WriteEntry(message, "Error");
			}
		}

		// Log a Warning
		public static void LogWarning(string message)
		{
			if (DataCacheClientLogManager.traceLevel.TraceWarning ||
						DataCacheClientLogManager.traceLevel.TraceInfo ||
						DataCacheClientLogManager.traceLevel.TraceVerbose)
			{
				WriteEntry(message, "Warning");
			}
		}

		// Log Information
		public static void LogInfo(string message)
		{
			if (DataCacheClientLogManager.traceLevel.TraceInfo ||
				DataCacheClientLogManager.traceLevel.TraceVerbose)
			{
				WriteEntry(message, "Info");
			}
		}

		// Log some Verbose information 
		public static void LogVerboseMsg(string message)
		{
			if (DataCacheClientLogManager.traceLevel.TraceVerbose)
			{
				WriteEntry(message, "Verbose");
			}
		}

		// Just another helper function
		private static void WriteEntry(string message, string type)
		{
			System.Diagnostics.Trace.WriteLine(
				string.Format("{0} ({1})\t{2}\n",
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
				type,
				message)
				);
		}
	}
}
