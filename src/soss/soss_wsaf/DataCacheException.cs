using System;
using System.Globalization;
using System.Text;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// DataCacheException objects represent exceptional conditions encountered at runtime by
	/// Data Cache. Currently these exceptions include things such as cluster connectivity problems,
	/// client-side errors, and general bad behavior (such as calling ReleaseLock without holding
	/// a lock). Some of these exceptions can be analyzed programmatically by comparing ErrorCodes
	/// to a value known to map to a particular condition (e.g. a failed object lock request).
	/// </summary>
	[Serializable]
	public class DataCacheException : System.Exception, ISerializable
	{
		/// <summary>
		/// Get the DataCacheErrorCode for this exception, if one is available.
		/// </summary>
		public int ErrorCode
		{
			// -1 when built through the public constructors. Only the internal constructors and
			// deserialization set a code.
			get { return _errorCode; }
		}

		/// <summary>
		/// Override for the Message to enhance its value with details from this exception.
		/// </summary>
		public override string Message
		{
			get
			{
				// Always prefixes the code. For example, code 6 with "Key referred to does not
				// exist" reads "Error code: 6, Message: Key referred to does not exist. Please
				// look at the inner exception for more details."
				StringBuilder msgBuilder = new StringBuilder();
				msgBuilder.Append(string.Format("Error code: {0}, ", _errorCode));
				msgBuilder.Append(string.Format("Message: {0}. Please look at the inner exception for more details.", base.Message));
				return msgBuilder.ToString();
			}
		}
		#region Ctors

		/// <summary>
		/// Public constructors for this class. The internal constructors assemble an error that may also be logged internally
		/// with additional process details.
		/// </summary>
		public DataCacheException()
		{
		}
		public DataCacheException(string message)
			: base(message)
		{
		}
		public DataCacheException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// The internal constructors default logFlag to false; only NewExceptionWithLogMessage
		/// passes true.
		/// </summary>
		internal DataCacheException(string source, int errorCode, string message)
			: this(source, errorCode, message, false)
		{
		}

		internal DataCacheException(string source, int errorCode, string message, bool logFlag)
			: this(source, errorCode, message, null, logFlag)
		{
		}

		internal DataCacheException(string source, int errorCode, string message, Exception innerException)
			: this(source, errorCode, message, innerException, false)
		{
		}

		internal DataCacheException(string source, int errorCode, string message, Exception innerException, bool logFlag)
			: base(message, innerException)
		{
			_errorCode = errorCode;
			if (logFlag)
			{
				// Logging happens at construction, so an exception built with logFlag true writes
				// one entry whether or not it is thrown.
				LogException(FormatLogMsg(source, errorCode, message, innerException));
			}
		}

		/// <summary>
		/// Deserialization ctor - combined with the GetObjectData pattern to provide serialization
		/// support. Cost of serialization should be well-understood by IL generators - make sure new
		/// fields are covered by the existing GetObjectData pattern.
		/// <param name="info">The serialized data from a remote machine.</param>
		/// <param name="context">The surrounding context and WCF behavior to apply automatically during serialization</param>
		/// </summary>
		protected DataCacheException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Reads the key that GetObjectData writes. Data without an ErrorCode entry makes
			// GetInt32 throw.
			_errorCode = info.GetInt32("ErrorCode");
		}

		#endregion

		#region Utility

		// Build the text of a log entry for an error.
		private static string FormatLogMsg(string source, int errorCode, string message, Exception innerException)
		{
			StringBuilder strBuilder = new StringBuilder();
			string errStack = null;

			if (innerException != null)
			{
				errStack = GetErrorStack(innerException);
			}

			strBuilder.Append("ErrorCode: ");
			strBuilder.Append(errorCode);
			strBuilder.Append(", Message: ");
			strBuilder.Append(message);
			strBuilder.Append(", Timestamp: ");
			DateTime timeStamp = DateTime.UtcNow;
			// Only the date part of the UTC time is written, in the current culture's short date
			// format.
			strBuilder.Append(timeStamp.ToShortDateString()).Append("\n");
			// errStack is null without an inner exception; appending null adds nothing, so that
			// line stays empty.
			strBuilder.Append(errStack).Append("\n");
			return strBuilder.ToString();
		}

		// Create a new string that has the string representations of all of the items in the additional data field.
		private string GetAdditionalInformationString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (object k in Data.Keys)
			{
				if (Data[k] == null)
				{
					sb.Append(k);
				}
				else
				{
					sb.AppendFormat(CultureInfo.CurrentUICulture, "{0}, {1}", k, Data[k]);
				}

			}

			return sb.ToString();
		}

		// Return a string-format of the exception stack.
		private static string GetErrorStack(Exception innerException)
		{
			StringBuilder sb = new StringBuilder();

			// Numbering starts at 1 with the given exception and follows InnerException inward.
			// For example, an outer with one inner produces (1) outer message, then (2) inner
			// message.
			int index = 1;
			Exception ex = innerException;

			sb.Append("Error Stack: \n");
			while (ex != null)
			{
				sb.Append("\t(");
				sb.Append(index);
				sb.Append(")");
				sb.Append(ex.Message);
				sb.Append("\n");
				ex = ex.InnerException;
				index++;
			}

			sb.Append("Stack Trace: \n");
			// Only the first exception's stack trace is included. It is null if that exception was
			// never thrown, and then nothing is appended.
			sb.Append(innerException.StackTrace);
			return sb.ToString();
		}
		#endregion

		#region ISerializable Members
		/// <summary>
		/// Serialization support.
		/// </summary>
		/// <param name="info">The serialized data from a remote machine.</param>
		/// <param name="context">The surrounding context and WCF behavior to apply automatically during serialization</param>
		// inherited from Exception
		[SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null) throw new System.ArgumentNullException("info");
			GetObjectData(info, context);
		}

		/// <summary>
		/// Actual serialization implementation.
		/// </summary>
		/// <param name="info">The serialized data from a remote machine.</param>
		/// <param name="context">The surrounding context and WCF behavior to apply automatically during serialization</param>
		[SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
		protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// The key name must match the one read by the deserialization constructor.
			info.AddValue("ErrorCode", _errorCode);
		}
		#endregion

		/// <summary>
		/// Logs the data cache exception.
		/// </summary>
		/// <param name="source">The source string corresponds to either 
		/// the data member function where the exception is logged or the 
		/// class in which the exception is logged.</param>
		internal void Log(string source)
		{
			// An exception that was never thrown has a null StackTrace and is not logged.
			if (StackTrace != null)
			{
				string errorMsg = FormatLogMsg(source, _errorCode, Message, InnerException);

				StringBuilder sb = new StringBuilder();
				sb.Append("DataCacheException\n");
				sb.Append(StackTrace);
				sb.Append("\n");
				LogException(sb.ToString());
			}
		}
		private static void LogException(string errorLogMsg)
		{
			Logger.LogError(errorLogMsg);
		}

		// IMPLEMENTATION DETAILS
		private int _errorCode = -1;
	}
}
