// Stand-in for the ScaleOut StateServer client library and the StateServer service behind it:
// a small in-process store, written from what src/soss/soss_wsaf calls. It is not the real product.
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Soss.Client
{
	public delegate void Serializer(Stream stream, object obj);

	public delegate object Deserializer(Stream stream);

	/// <summary>
	/// How DataAccessor.Put treats an object that is, or is not, there. No options: insert or replace.
	/// </summary>
	[Flags]
	public enum PutOptions
	{
		// fail when the object is there
		Create = 1,
		// fail unless the stored version is PutParams.ObjectVersion
		DupCheck = 2,
		// fail when the object is not there
		Update = 4,
		// fail unless this accessor holds the object's lock
		LockCheck = 8,
		// free the lock
		Unlock = 16
	}

	[Flags]
	public enum ReadOptions
	{
		DataOnly = 0,
		// accepted; the in-process store has no client cache
		ClientCaching = 1,
		Lock = 2
	}

	public enum DeleteOptions
	{
		Delete
	}

	public enum DeleteResult
	{
		Success,
		Expired,
		NotFound
	}

	// Kept for the callers; the in-process store keeps every object until it expires.
	public enum ObjectPreemptionPriority
	{
		High
	}

	public enum StateServerResult
	{
		Success,
		ApplicationInitializing,
		KeyAlreadyExists,
		InvalidObject,
		NoSuchObject,
		NotLockHolder
	}

	public struct PutParams
	{
		public PutOptions PutOptions { get; set; }
		public CreateInfo CreateInfo { get; set; }
		public int ObjectVersion { get; set; }
	}

	/// <summary>
	/// How a put object lives: only its timeout counts in the in-process store.
	/// </summary>
	public class CreateInfo
	{
		private readonly TimeSpan _timeout;

		public CreateInfo(TimeSpan timeout, bool createIfMissing, ObjectPreemptionPriority priority,
			object dependencies, bool preload)
		{
			_timeout = timeout;
		}

		public TimeSpan Timeout
		{
			get { return _timeout; }
		}
	}

	public struct ReadResult
	{
		public int ObjectVersion { get; set; }
	}

	public struct ReadMetadataResult
	{
		public StateServerResult Status { get; set; }
		public ExtendedObjectMetadata Metadata { get; set; }
	}

	public class ExtendedObjectMetadata
	{
		private readonly TimeSpan _timeoutTimeSpan;

		internal ExtendedObjectMetadata(TimeSpan timeoutTimeSpan)
		{
			_timeoutTimeSpan = timeoutTimeSpan;
		}

		/// <summary>
		/// The time the object still has to live.
		/// </summary>
		public TimeSpan TimeoutTimeSpan
		{
			get { return _timeoutTimeSpan; }
		}
	}

	public static class Utils
	{
		/// <summary>
		/// Whether object version a is older than version b.
		/// </summary>
		public static bool SOSS_OBJ_VER_LT(int a, int b)
		{
			return a < b;
		}
	}

	[Serializable]
	public class StateServerException : Exception
	{
		private readonly StateServerResult _statusCode;

		public StateServerException(StateServerResult statusCode)
			: base("StateServer status: " + statusCode)
		{
			_statusCode = statusCode;
		}

		protected StateServerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			_statusCode = (StateServerResult)info.GetInt32("StatusCode");
		}

		public StateServerResult StatusCode
		{
			get { return _statusCode; }
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("StatusCode", (int)_statusCode);
		}
	}

	// Not thrown in-process: there is no network to wait on.
	[Serializable]
	public class TimeoutException : Exception
	{
	}

	[Serializable]
	public class ObjectNotFoundException : Exception
	{
		public ObjectNotFoundException() : base("No such object") { }
		protected ObjectNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class ObjectLockedException : Exception
	{
		public ObjectLockedException() : base("Object locked by another accessor, or not locked by this one") { }
		protected ObjectLockedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class OptimisticLockException : Exception
	{
		public OptimisticLockException() : base("Object version changed") { }
		protected OptimisticLockException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
