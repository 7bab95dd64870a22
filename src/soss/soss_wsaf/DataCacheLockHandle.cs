using System;
using System.Runtime.Serialization;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// Item lock handle to be passed while performing unlocking operations on
	/// a item.
	/// </summary>
	[DataContract(Name = "DataCacheLockHandle", Namespace = "http://schemas.microsoft.com/velocity/namespace")]
	public class DataCacheLockHandle
	{
		[DataMember]
		private CustomDataAccessor _lckTicket;
		[DataMember]
		private int? _version;

		internal CustomDataAccessor LockHandle
		{
			get { return _lckTicket; }
			set { _lckTicket = value; }
		}

		internal int? Version
		{
			get { return _version; }
			set { _version = value; }
		}

		/// <summary>
		/// Holds the accessor that took the lock in GetAndLock. version is the object version from
		/// that read.
		/// </summary>
		internal DataCacheLockHandle(CustomDataAccessor lockHandle, int? version)
		{
			_lckTicket = lockHandle;
			_version = version;
		}

		// Returns the lock handle as a formatted string.
		public override String ToString()
		{
			// Throws NullReferenceException if the accessor was never set.
			return String.Format(System.Globalization.CultureInfo.CurrentCulture,
				"{0}:{1}", _version, _lckTicket.ToString());
		}
	}
}
