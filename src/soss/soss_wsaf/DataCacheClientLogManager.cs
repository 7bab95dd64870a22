using System.Diagnostics;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// Helper class to allow for easy switching of event level log output within Data Cache. Standard log switchable level
	/// semantics are used (Critical is the most important level, Verbose contains logs from all levels, as examples).
	/// </summary>
	public static class DataCacheClientLogManager
	{
		/// <summary>
		/// The static tracelevel with which logging takes place
		/// </summary>
		public static TraceSwitch traceLevel = new System.Diagnostics.TraceSwitch("Soss.Compat.WSAF", "Send log messages from the WSAF component to the assigned logger.");

		/// <summary>
		/// Helper method that allows any custom client to switch the logging level at runtime.
		/// </summary>
		///<param name="level">
		/// Current trace level being employed by the client logging mechanism. Must be set prior to first Add.
		/// </param>
		/// <returns>
		/// Returns the trace level if it was successful modified.
		/// </returns>
		public static TraceLevel ChangeLogLevel(TraceLevel level)
		{
			// Logger reads this switch on every call, so the change applies to the next message.
			// Returns its argument, not the previous level.
			traceLevel.Level = level;
			return level;
		}

	}
}
