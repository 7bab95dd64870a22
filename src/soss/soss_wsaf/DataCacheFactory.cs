using System;
using System.Collections;
using System.Threading;
using Soss.Client;
using System.Globalization;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// DataCacheFactory provides catch management operations functionality for DataCache (create namespace, create region, etc)
	/// This class also contains configuration properties for setting
	/// ngcache runtime configurations.
	/// </summary>
	public sealed class DataCacheFactory : IDisposable
	{
		/// <summary>
		/// Shared by all instances. Interlocked keeps identifiers unique when factories are
		/// constructed concurrently.
		/// </summary>
		private static int _instanceCounter;
		private int _identifier;
		// class name is the fully qualified name of the data cache component
		private string _myComponentName = "Soss.Compat.WSAF.DataCacheFactory";

		// Cache of already created/retrieved data caches.
		private Hashtable _namedCaches;

		/// <summary>
		/// Guards _namedCaches, so the lookup and the insert happen as one step and two threads
		/// cannot create two instances for one name.
		/// </summary>
		private Object _lckObject = new Object();

		/// <summary>
		/// 20 minutes, copied into each DataCache when it is created.
		/// </summary>
		private TimeSpan _defaultTimeout = new TimeSpan(0, 20, 0);

		/// <summary>
		/// Default constructor for this class.
		/// </summary>
		public DataCacheFactory()
		{
			_identifier = System.Threading.Interlocked.Increment(ref _instanceCounter);

			_namedCaches = new Hashtable();
			_myComponentName += "." + _identifier.ToString(NumberFormatInfo.InvariantInfo);
		}

		#region IDisposable Members

		/// <summary>
		/// Call this method to release resources used by this object.
		/// </summary>
		public void Dispose()
		{
			Close();
			System.GC.SuppressFinalize(this);
		}
		#endregion

		#region Methods

		// This method is used by the class and should not be called explicitly
		internal bool Close()
		{
			return true;
		}

		// ***** Cache operations (gets empty cache or a filled cache handle)

		/// <summary>
		/// GetCache returns the handle to the data cache that can be used for cache operations.
		/// Identifying parameters:
		///		cacheName - The cache to be retrieved from the cluster cache. (case-sensitive)
		///		
		/// Returns:
		///		Returns a Data cache instance matching the cacheName parameter.
		/// <exception cref="System.ArgumentNullException">
		/// cacheName cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///		Thrown when there was an operational failure encountered while initializing internal components such as opening named pipes.
		/// </exception>
		/// </summary>
		public DataCache GetCache(string cacheName)
		{
			if (cacheName == null)
			{
				throw new ArgumentNullException("cacheName");
			}

			DataCache cache;
			try
			{
				System.Threading.Monitor.Enter(_lckObject);
				// Names are compared with ordinal string equality, so "Default" and "default" give
				// separate instances.
				if (!_namedCaches.ContainsKey(cacheName))
				{
					Logger.LogVerboseMsg(string.Format("Creating a new DataCache instance: '{0}'", cacheName));
					// Construction can raise StateServerException; if it does, nothing is stored
					// for the name and a later call tries again.
					cache = CreateDataCache(cacheName);
					// Place the cache handle in the the cache hash
					_namedCaches[cacheName] = cache;
				}
				else
				{
					Logger.LogVerboseMsg(string.Format("The DataCache instance '{0}' already exists, returning it.", cacheName));
					cache = (DataCache)_namedCaches[cacheName];
				}
			}
			catch (StateServerException ssEx)
			{
				if (ssEx.StatusCode == StateServerResult.ApplicationInitializing)
				{
					throw DataCache.NewException(17,
						"There is a temporary failure. Please retry later.",
						ssEx);
				}
				throw DataCache.NewException(17016, "Internal exception occurred. Please see the inner exception for more details.", ssEx);
			}
			finally
			{
				System.Threading.Monitor.Exit(_lckObject);
			}

			return cache;
		}

		/// <summary>
		/// Convenience method only and is equivalent to calling DataCacheFactory.GetCache("default").
		/// Identifying parameters:
		///		None.
		/// 
		/// Returns:
		///		Returns a Data cache instance matching the cacheName parameter.
		/// <exception cref="DataCacheException">
		///		Thrown when there was an operational failure encountered while initializing internal components such as opening named pipes.
		/// </exception>
		/// </summary>
		public DataCache GetDefaultCache()
		{
			return GetCache("default");
		}

		private DataCache CreateDataCache(string cacheName)
		{
			SimpleCacheClient namedCache = new SimpleCacheClient(
						 cacheName, this);

			// The TTL is copied once. A later change to the factory's DefaultTTL reaches only
			// caches created afterwards, and an existing name keeps returning the same instance.
			namedCache.DefaultTTL = DefaultTTL;
			return namedCache;
		}


		#endregion

		/// <summary>
		/// Gets / sets a default TTL value. This value serves as a default TTL value for all DataCache objects created by/through
		/// the DataCacheFactory.
		/// Identifying parameters:
		///		None
		/// Other parameters:
		///		None
		/// Returns:
		///		This will be used as the default TTL value for all newly created DataCache objects. 
		///		Existing DataCache objects will not set their TTL scaling factors to the new value.
		/// Exceptions:		
		///		None.
		/// </summary>
		public TimeSpan DefaultTTL
		{
			get { return _defaultTimeout; }
			set { _defaultTimeout = value; }
		}

	}
}
