using System;
using System.Runtime.Serialization;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// Class that represents a cache item. Expands over the cache item obtainable from the app API because
	/// cache item version is needed in very few places in the code
	/// </summary>
	[DataContract(Name = "DataCacheItem")]
	[Serializable]
	public sealed class DataCacheItem
	{
		[DataMember]
		internal string _key;
		[DataMember]
		internal int _version;
		[DataMember]
		internal string _appName;
		[DataMember]
		private TimeSpan _timeout;
		[DataMember]
		private object _value;
		[DataMember]
		private DataCacheItemVersion _userCacheItemVersion;

		/// <summary>
		/// Cache to which the object belongs.
		/// </summary>
		public string CacheName
		{
			get
			{
				return _appName;
			}
			internal set
			{
				_appName = value;
			}
		}

		/// <summary>
		/// Key/Identifier of the cached object.
		/// </summary>
		public string Key
		{
			get
			{
				return _key;
			}
		}

		/// <summary>
		/// Timeout value along with the object cached. The value is the remanining time for which the object can live in the cache.
		/// </summary>
		public TimeSpan Timeout
		{
			get
			{
				return _timeout;
			}
		}

		/// <summary>
		/// Returns the object added to the cache.
		/// </summary>
		public object Value
		{
			get
			{
				return _value;
			}
		}

		/// <summary>
		/// Enables the user to check the version of a cache item.
		/// </summary>
		public DataCacheItemVersion Version
		{
			get
			{
				if (_userCacheItemVersion == null)
				{
					// CompareExchange publishes only the first version object created, so
					// concurrent callers all get the same instance.
					System.Threading.Interlocked.CompareExchange<DataCacheItemVersion>(
						ref _userCacheItemVersion,
						new DataCacheItemVersion(_version),
						null);
				}

				return _userCacheItemVersion;
			}
		}

		/// <summary>
		/// Creates an empty cache item.
		/// </summary>
		public DataCacheItem()
		{
		}

		internal DataCacheItem(string key, object value, int ver, string cacheName,
			TimeSpan timeout)
		{
			_key = key;
			_value = value;
			_version = ver;
			_appName = cacheName;
			_timeout = timeout;
			// Negative remaining time is clamped; for example, -5 seconds becomes a Timeout of
			// 00:00:00.
			if (_timeout < TimeSpan.Zero)
				_timeout = TimeSpan.Zero;
		}

		/// <summary>
		/// Get the string representation of a DataCacheItem. The string consists of cache name, key, value and version.
		/// Identifying parameters:
		///		None
		/// Other parameters:
		///		None
		/// Returns:
		///		The cache item specific string representing the item (including cachename, key, value and version).
		/// Exceptions:		
		///		None.
		/// </summary>	
		public override String ToString()
		{
			return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}",
				this.CacheName, this.Key, this.Value, this.Version);
		}
	}
}
