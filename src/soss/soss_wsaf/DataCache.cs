using System;
using Soss;
using Soss.Client;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// DataCache provides CRUD operations functionality for DataCache. Get/Delete/GetAndLock can be called against
	/// both named and unnamed caches.
	/// </summary>
	public abstract class DataCache
	{
		/// <summary>
		/// Passed as the source to every DataCacheException this class builds through NewException.
		/// </summary>
		internal const string _className = "Soss.Compat.WSAF.DataCache";
		internal string _cacheName;
		internal DataCacheFactory _parentFactory;
		/// <summary>
		/// Starts at TimeSpan.MaxValue, but DataCacheFactory.CreateDataCache overwrites it with the
		/// factory's DefaultTTL right after construction, so factory-made caches begin at 20
		/// minutes unless the factory was changed.
		/// </summary>
		private TimeSpan _defaultTimeout = TimeSpan.MaxValue;
		private readonly string _clientVersion;
		/// <summary>
		/// Nothing in this class changes it, so every read asks for ReadOptions.ClientCaching.
		/// </summary>
		private bool _allowClientCaching = true;
		/// <summary>
		/// Every key passes through this namespace, so the cache name decides which stored entries
		/// a key refers to.
		/// </summary>
		private ApplicationNamespace _ns;

		// default retry count for Insert - Add or Put with no version
		private const int INSERT_RETRY_COUNT = 10;


		/// <summary>
		/// Internal so that instances come from DataCacheFactory, which also copies its DefaultTTL
		/// into the new cache.
		/// </summary>
		internal DataCache(string name, DataCacheFactory parentFactory)
		{
			Logger.LogVerboseMsg(string.Format("GenericCache: Constructing Cache: {0}", name));

			_parentFactory = parentFactory;
			_cacheName = name;
			// Read from the version resource of the file this assembly was loaded from, once per
			// instance.
			_clientVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
			// A StateServerException thrown here reaches DataCacheFactory.GetCache, which turns it
			// into a DataCacheException.
			_ns = ApplicationNamespace.GetNamespaceFor(name);
		}

		/// <summary>
		/// SimpleCacheClient leaves this empty; serialization is fixed in CustomDataAccessor.
		/// </summary>
		internal abstract void SetCustomSerialization(Serializer serializer,
			Deserializer deserializer);

		internal string ClientVersion {
			get { return _clientVersion; }
		}

		#region IDataCache<K,V> Members

		/// <summary>
		/// DataCache default indexer
		/// </summary>
		/// <param name="key">The key that corresponds to the object to be cached or retrieved</param>
		public object this[string key]
		{
			// Like Get, this returns null for a missing key rather than throwing.
			get { return Get(key); }
			set
			{
				// Assigning null removes the entry instead of storing null, because Put rejects
				// null values.
				if (value == null)
				{
					Remove(key);
				}
				else
				{
					// Unversioned Put, so an existing entry is overwritten, a missing one is
					// created, and DefaultTTL applies.
					Put(key, value);
				}
			}
		}

		/// <summary>
		/// Adds an object with the specified <i>key</i> and <i>value</i>  to the cache.
		/// If an object with the specified <i>key</i> is already exists in the cache,
		/// it will result exception.
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <returns> DataCacheItemVersion</returns>
		/// <exception cref="ArgumentNullException">
		/// key or value is null
		/// </exception>
		/// <exception cref="DataCacheException">
		/// Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		public DataCacheItemVersion Add(string key, object value)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			// Passing TimeSpan.Zero would give the same result, because AddImpl also replaces zero
			// with DefaultTTL.
			return AddImpl(key, value, DefaultTTL);
		}

		/// <summary>
		/// Adds an object with the specified <i>key</i> and <i>value</i>  to the cache and
		/// sets its time-interval <i>timeout</i>. Once the time is over the object will be automatically removed from the cache.
		/// If an object with the specified <i>key</i> is already exists in the cache,
		/// it will result in an exception.
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <param name="timeout">time-interval for which the object can remain in the cache in minutes.</param>
		/// <returns> DataCacheItemVersion</returns>
		/// <exception cref="ArgumentNullException">
		/// key or value is null
		/// </exception>
		/// <exception cref="ArgumentException">
		/// timeout is less than 0.
		/// </exception>
		/// <exception cref="DataCacheException">
		/// Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		public DataCacheItemVersion Add(string key, object value, TimeSpan timeout)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			// Zero is accepted and becomes DefaultTTL inside AddImpl; only negative spans are
			// rejected.
			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentException("Timeout parameter's value must be a non-negative number");
			}

			return AddImpl(key, value, timeout);
		}

		/// <summary>
		/// Gets the object that is specified by the <i>key</i> from the cache.
		/// </summary>
		/// <param name="key">The <i>key</i> that corresponds to the object in the cache</param>
		/// 
		/// <returns>The object of type Object that is cached with the specified key.
		/// If there is no object in the cache for the specified key, the call
		/// returns null.</returns>
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		/// Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		public object Get(string key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}

			// The version and lock handle are discarded. lockOnRead is false, so no lock is
			// requested.
			DataCacheItemVersion version;
			DataCacheLockHandle lockHandle;
			bool LockOnRead = false;

			return GetImpl(key, LockOnRead, out version, out lockHandle);
		}

		/// <summary>
		/// Gets an object from the cache using the key key.
		/// Parameters:
		///		key - The key of the object to be retrieved from the cache.
		///		version - reference to store the returned object's version
		///  Returns:
		///		The object if the key is found or null if the key is not found in the cache cluster.
		/// </summary>		
		/// <param name="key">The <i>key</i> that corresponds to the object in the cache</param>
		/// <param name="version">The version of the cached object. Local cache always contains the latest version of the cached object.</param>
		/// <returns>The object of type Object that is cached with the specified key.
		/// If there is no object in the cache for the specified key, the
		/// call returns null.</returns>
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		public object Get(string key, out DataCacheItemVersion version)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			// Stays null when the key is not found; GetIfNewer relies on that to detect a missing
			// entry.
			version = null;
			DataCacheLockHandle lockHandle;
			bool LockOnRead = false;

			return GetImpl(key, LockOnRead, out version, out lockHandle);
		}


		/// <summary>
		/// GetAndLock - gets an object from the cache cluster and atomically puts an exclusive lock on the object.
		/// Identifying parameters:
		///		key - The key corresponding to the object to retrieve.
		/// Returns:
		///		The object (either newly created or retrieved from the cache cluster),
		///		and out parameter containing a lock handle which must be passed in to a subsequent call of PutAndUnlock,
		///		Set, Remove, Clear APIs.
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>		
		public object GetAndLock(string key, out DataCacheLockHandle lockHandle)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			// Stays null when the key is absent, because GetImpl returns before a handle is built.
			lockHandle = null;
			DataCacheItemVersion version;
			// If the entry is already locked, GetImpl reports ObjectLockedException as a
			// DataCacheException with code 11.
			bool LockOnRead = true;

			return GetImpl(key, LockOnRead, out version, out lockHandle);
		}

		/// <summary>
		/// Gets a DataCacheItem that contains cached object and additional information associated with that object.
		/// Identifying parameters:
		///		key - The key of the object to be retrieved from the cache.
		/// Returns:
		///		A DataCacheItem that contains cached object and additional data associated with that object.
		///		Null if the key is not found or the item has already expired.
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>		
		public DataCacheItem GetCacheItem(string key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}

			DataCacheItemVersion version;
			DataCacheLockHandle lockHandle;
			bool LockOnRead = false;
			// Zero remains when the metadata read finds no entry.
			TimeSpan timeout = TimeSpan.Zero;

			// Data and metadata are fetched in two separate calls, so the entry can change or
			// expire between them.
			object tmpObj = GetImpl(key, LockOnRead, out version, out lockHandle);
			if (tmpObj == null)
			{
				return null;
			}
			// A null result leaves timeout at zero; after the data read succeeded this means the
			// entry was gone by the second call.
			ExtendedObjectMetadata eom = GetMetadataImpl(key);
			if (eom != null)
			{
				timeout = eom.TimeoutTimeSpan;
			}

			// version is non-null here because GetImpl always sets it before returning an object.
			// A negative timeout is clamped to zero by DataCacheItem.
			DataCacheItem item = new DataCacheItem(key, tmpObj, version.InternalVersion, _cacheName, timeout);

			return item;
		}

		/// <summary>
		/// GetIfNewer - gets object and its version from the cache if the version satisfies
		/// the parameter criterion. Note that the parameter
		/// is of IN OUT type.
		/// </summary>
		/// <param name="key">
		/// key of the entry
		/// </param>
		/// <param name="version">version to base the update on</param>
		/// <returns>
		/// the object if the version on the server was higher, null otherwise
		/// </returns>
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		public object GetIfNewer(string key, ref DataCacheItemVersion version)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			// IsEmpty covers both null and version 0, so the caller must pass a version obtained
			// from an earlier read.
			if (DataCacheItemVersion.IsEmpty(version))
			{
				throw new System.ArgumentException("version");
			}

			DataCacheItemVersion newVersion;
			// Get itself throws for a null key, but the key was already checked above.
			object obj = Get(key, out newVersion);

			// A null newVersion means the key was not found; the ref argument is left unchanged.
			if (newVersion == null)
			{
				return null;
			}

			// Only a strictly newer version updates the ref argument and returns the object. Equal
			// or older returns null and leaves the argument untouched. Ordering follows
			// SOSS_OBJ_VER_LT, not plain integer comparison.
			if (newVersion.CompareTo(version) > 0)
			{
				version = newVersion;
				return obj;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Put operation will update an object with the specified key, value in the cache.
		/// Identifying parameters:
		///		key - The key corresponding to the object to update in the cache.
		///		value - new value to be associated with the cache entry object.
		/// Other parameters:
		///		None
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value  cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <returns>DataCacheItemVersion</returns>
		public DataCacheItemVersion Put(string key, object value)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			// A null oldVersion selects the unconditional path in PutImpl, which creates the entry
			// if it is missing.
			return PutImpl(key, value, null, DefaultTTL);
		}

		/// <summary>
		/// Put operation will update an object with the specified key, value in the cache.
		/// Identifying parameters:
		///		key - The key corresponding to the object to update in the cache.
		///		value - new value to be associated with the cached object.
		///		oldVersion - specifing the version of the object being updated. This function will succeed if specified version is the latest version in the cluster.
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value  cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <param name="oldVersion">Previous version of the object</param>
		/// <returns>DataCacheItemVersion</returns>
		public DataCacheItemVersion Put(string key, object value, DataCacheItemVersion oldVersion)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			// Version 0 is rejected along with null, because a null oldVersion would turn this
			// into an unconditional put.
			if (oldVersion == null || DataCacheItemVersion.IsEmpty(oldVersion))
			{
				throw new ArgumentNullException("oldVersion");
			}
			// If the stored version differs, PutImpl returns null instead of throwing.
			return PutImpl(key, value, oldVersion, DefaultTTL);
		}


		/// <summary>
		/// Put operation will update an object with the specified key, value in the cache.
		///	In addition Put API allows to explicitly specify the timeout parameter to override
		/// the global default TTL.
		/// Identifying parameters:
		///		key - The key corresponding to the object to update in the cache.
		///		value - new value to be associated with the cid and key.		
		///		timeout - specifies the timeout to override the default TTL.
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value  cannot be null
		/// </exception>
		/// <exception cref="System.ArgumentException">
		///  timeout cannot be set to less than TimeSpan(0)
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <param name="timeout">timeout value specifying the lifetime for this cached object</param>
		/// <returns>DataCacheItemVersion</returns>
		public DataCacheItemVersion Put(string key, object value, TimeSpan timeout)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentException("Timeout parameter's value must be a non-negative number");
			}
			// Zero is allowed and means DefaultTTL in PutImpl.
			return PutImpl(key, value, null, timeout);
		}


		/// <summary>
		/// Put operation will update an object with the specified key, value in the cache.
		///	In addition Put API allows to explicitly specify the timeout parameter to override
		/// the global default TTL.
		/// Identifying parameters:
		///		key - The key corresponding to the object to update in the cache.
		///		value - new value to be associated with the object.
		///		oldVersion - specifing the version of the object being updated. This function will succeed if specified version is the latest version in the cluster.
		///		timeout - specifies the timeout to override the default TTL.
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value  cannot be null
		/// </exception>
		/// <exception cref="System.ArgumentException">
		///  timeout cannot be set to less than TimeSpan(0)
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <param name="oldVersion">Previous version of the object</param>
		/// <param name="timeout">timeout value specifying the lifetime for this cached object</param>
		/// <returns>DataCacheItemVersion</returns>
		public DataCacheItemVersion Put(string key, object value, DataCacheItemVersion oldVersion,
			TimeSpan timeout)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (oldVersion == null || DataCacheItemVersion.IsEmpty(oldVersion))
			{
				throw new ArgumentNullException("oldVersion");
			}
			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentException("Timeout parameter's value must be a non-negative number");
			}
			// As with the other versioned Put, a version mismatch yields null rather than an
			// exception.
			return PutImpl(key, value, oldVersion, timeout);
		}


		/// <summary>
		/// PutAndUnlock atomically puts a new value in the cache cluster for an entry that has previously been locked.
		/// Identifying parameters:
		///		key - The key of the object to be updated in the cache cluster. This is the same key that was provided
		///			  to a DataCacheFactory.GetAndLock call.
		///		value - The new value for the entry to be updated.
		///		lockHandle - A lock handle obtained previously through GetAndLock
		/// Other parameters:
		///		None
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value or lockHandle cannot be null
		/// </exception>
		/// <exception cref="System.ArgumentException">
		///  timeout cannot be set to less than TimeSpan(0)
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache.</param>
		/// <param name="value">Object to be cached.</param>
		/// <param name="lockHandle">Lock on the object acquired by the user</param>
		/// <returns>DataCacheItemVersion</returns>
		public DataCacheItemVersion PutAndUnlock(string key, object value, DataCacheLockHandle lockHandle)
		{
			// TimeSpan.Zero is replaced with DefaultTTL inside PutAndUnlockImpl.
			return PutAndUnlock(key, value, lockHandle, TimeSpan.Zero);
		}

		/// <summary>
		/// PutAndUnlock atomically puts a new value in the cache cluster for an entry that has previously been locked.
		/// Identifying parameters:
		///		key - The key of the object to be updated in the cache cluster. This is the same key that was provided
		///			  to a DataCacheFactory.GetAndLock call.
		///		value - The new value for the entry to be updated.
		///		lockHandle - A lock handle obtained previously through GetAndLock
		///		timeout - specifies the timeout interval after which the entry will expire. By default
		///					takes into account default entry timeout.
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value or lockHandle cannot be null
		/// </exception>
		/// <exception cref="System.ArgumentException">
		///  timeout cannot be set to less than TimeSpan(0)
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache.</param>
		/// <param name="value">Object to be cached.</param>
		/// <param name="lockHandle">Lock on the object acquired by the user</param>
		/// <param name="timeout">timeout value specifying the lifetime for this cached object</param>
		/// <returns>DataCacheItemVersion</returns>
		public DataCacheItemVersion PutAndUnlock(string key, object value, DataCacheLockHandle lockHandle,
			TimeSpan timeout)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (lockHandle == null)
			{
				throw new ArgumentNullException("lockHandle");
			}
			if (timeout < TimeSpan.Zero)
			{
				throw new ArgumentException("Timeout parameter's value must be a non-negative number");
			}
			// key is checked but not used afterwards; the entry written is the one the handle's
			// accessor points at.
			return PutAndUnlockImpl(key, value, lockHandle, timeout);
		}

		/// <summary>
		/// Removes the object that is specified by the <i>key</i> from the cache cluster.
		/// Identifying parameters:
		///		key - The key corresponding to the object to delete form the cache cluster.
		///
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">The <i>key</i> that uniquely identifies the object in the cache.</param>
		/// <returns>true if the item was successfully removed, otherwise false. An expired item is not removed nor an item that does not exist in the cache cluster.
		/// False if the item was not successfully removed.</returns>
		public bool Remove(string key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			// No version and no lock handle, so this is a plain delete through an accessor built
			// from key.
			return RemoveImpl(key, null, null);
		}



		/// <summary>
		/// Removes the object that is specified by the <i>key</i> from the cluster cache.
		/// Identifying parameters:
		///		key - The key corresponding to the object to delete form the cache cluster.
		///		lockHandle - Previously obtained lock handle. Must be specified to override any locks.
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">The <i>key</i> that uniquely identifies the object in the cache.</param>
		/// <param name="lockHandle">Previously obtained handle on the lock</param>
		/// <returns>true if the item was successfully removed, otherwise false. An expired item is not removed nor an item that does not exist in the cache cluster.
		/// False if the item was not successfully removed.</returns>
		public bool Remove(string key, DataCacheLockHandle lockHandle)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (lockHandle == null)
			{
				throw new ArgumentNullException("lockHandle");
			}
			// The delete runs through the accessor stored in the handle, not one built from key.
			return RemoveImpl(key, null, lockHandle);
		}

		/// <summary>
		/// Unlock the object that is specified by the key.
		/// Identifying parameters:
		///		key - The key corresponding to the object to unlock.
		///		lockHandle - Lock handle that was returned, must be specified to override any locks.
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache.</param>
		/// <param name="lockHandle">Lock handle</param>
		public void Unlock(string key, DataCacheLockHandle lockHandle)
		{
			// There are no argument checks. With a null lockHandle the release goes through a new
			// accessor built from key. UnlockImpl swallows not-locked and not-found errors, so
			// this returns normally in those cases.
			UnlockImpl(key, lockHandle);
		}

		#endregion IDataCache Members


		#region Implementation

		/// <summary>
		///  AddImpl implements adding an object to the cache cluster nad sets its timeout to TTL.
		/// <exception cref="System.ArgumentNullException">
		/// key or value cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <param name="timeout">timeout value specifying the lifetime for this cached object</param>
		/// <returns>The version of the cached object.</returns>
		protected DataCacheItemVersion AddImpl(string key, object value, TimeSpan timeout)
		{
			// A fresh accessor is built for each call from the namespace-qualified key.
			CustomDataAccessor da = CustomDataAccessor.CreateDataAccessor(_ns.CreateKey(key));

			PutParams p = new PutParams();
			// Never returned as -1: success assigns it, and every caught failure throws.
			int ver = -1;

			// Create only, so an existing key produces KeyAlreadyExists, which is mapped to code 8
			// below.
			p.PutOptions = PutOptions.Create;

			// 0 timeout means that the default timeout will be used, which is set to be equal
			// to the lifetime of the namespace.
			if (timeout == TimeSpan.Zero)
			{
				// The class default is TimeSpan.MaxValue, so factory-made caches normally hold a
				// finite value here.
				timeout = DefaultTTL;
			}

			bool preload = true;
			// Place max priority on the object since it ensures quite 
			// a bit for it to be kept in cache - separately from this client,
			// managed components, like WAS and SQL provider, will control 
			// the priority on objects that they place it the cache.
			ObjectPreemptionPriority priority = ObjectPreemptionPriority.High;
			// The second argument is false here, while PutImpl passes createIfMissing true in the
			// same position.
			p.CreateInfo = new CreateInfo(timeout, false, priority, null, preload);

			try
			{
				// Put takes p by ref and writes back ObjectVersion, which becomes the returned
				// version.
				da.Put(ref p, value);
				ver = p.ObjectVersion;
			}
			catch (Soss.Client.TimeoutException timeoutEx)
			{
				// Error codes reach callers through DataCacheException.ErrorCode and may be
				// compared there, so they must stay stable.
				throw DataCache.NewException(18,
					"Communications with the cache cluster has experienced a delay past the timeout value",
					timeoutEx);

			}
			catch (StateServerException ssEx)
			{
				// ApplicationInitializing is reported separately with a retry message. Every other
				// status, besides KeyAlreadyExists, becomes 17016.
				if (ssEx.StatusCode == StateServerResult.KeyAlreadyExists)
				{
					throw DataCache.NewException(8,
						"Key referred already exists", ssEx);
				}
				else if (ssEx.StatusCode == StateServerResult.ApplicationInitializing)
				{
					throw DataCache.NewException(17,
						"There is a temporary failure. Please retry later", ssEx);
				}
				throw DataCache.NewException(17016,
					"Internal exception occurred", ssEx);
			}

			return new DataCacheItemVersion(ver);
		}

		/// <summary>
		///  GetImpl implements getting an object from cache. LockOnRead parameter
		///	can be specified to be true in which case the object retrieved from
		/// the cluster will have an exlusive lock on it. 
		/// Identifying parameters:
		///		key - The key corresponding to the object to retrieve from the cache cluster.
		///		LockOnRead - whether or not lock the object on it after the read.
		/// Returns:
		///		The object of type object that is cached with the specified key (if any).
		///		The version of the item that was retrieved.
		///		A lock handle to be used for unlocking locked object.
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="lockOnRead">Whether or not to lock the object</param>
		/// <param name="version">A version of the object that has been retrieved.</param>
		/// <param name="lockHandle">Lock handle of the object that has been retrieved.</param>
		/// <returns>The value of the object of type object that is cached with the specified key.
		///	If there is no object in the cache for the specified key, the
		/// call returns null.</returns>
		protected object GetImpl(string key, bool lockOnRead, out DataCacheItemVersion version,
			out DataCacheLockHandle lockHandle)
		{
			// Defaults are set first so that the early return on a missing key leaves both outputs
			// null.
			version = null;
			lockHandle = null;

			// Get the accessor rooted at the specific key
			CustomDataAccessor da = CustomDataAccessor.CreateDataAccessor(
					_ns.CreateKey(key));

			// Options are flags combined with |=, so client caching and locking can be requested
			// together.
			ReadOptions opts = ReadOptions.DataOnly;

			if (_allowClientCaching)
			{
				opts |= ReadOptions.ClientCaching;
			}
			if (lockOnRead)
			{
				opts |= ReadOptions.Lock;
			}
			else
			{
				// Plain reads set LockWhenReading to false. Locking reads leave that property
				// alone and request the lock through ReadOptions.Lock.
				da.LockWhenReading = false;
			}

			ReadResult result;

			try
			{
				object tmpObj = da.ReadObject(opts, out result);

				// A null result is treated as a missing key rather than an error.
				// ObjectNotFoundException is still mapped to code 6 below, so a missing key can
				// surface either way.
				if (tmpObj == null)
					return null;

				// Built only for a found object, which is why GetCacheItem can dereference version
				// after a non-null result.
				version = new DataCacheItemVersion(result.ObjectVersion);

				if (lockOnRead)
				{
					// The handle keeps this same accessor, so PutAndUnlock, Remove and Unlock act
					// through the accessor that took the lock.
					lockHandle = new DataCacheLockHandle(
						da, result.ObjectVersion);
				}

				return tmpObj;
			}
			catch (Soss.Client.TimeoutException timeoutEx)
			{
				// Only timeout, not-found and locked failures are translated here; any other
				// exception leaves GetImpl as it was thrown.
				throw DataCache.NewException(18,
					"Communications with the cache cluster has experienced a delay past the timeout value",
					timeoutEx);
			}
			catch (ObjectNotFoundException onfEx)
			{
				throw DataCache.NewException(6,
					"Key referred to does not exist",
					onfEx);

			}
			catch (ObjectLockedException objLckEx)
			{
				throw DataCache.NewException(11,
					"Object locked",
					objLckEx);
			}
		}

		/// <summary>
		///  GetMetadataImpl implements getting an object metadata from cache.
		/// Identifying parameters:
		///		key - The key corresponding to the object to retrieve from the cache cluster.
		/// Returns:
		///		Returns object metadata.
		/// <exception cref="System.ArgumentNullException">
		/// key cannot be null
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <returns>Object metadata.</returns>
		protected ExtendedObjectMetadata GetMetadataImpl(string key)
		{

			// Get the accessor rooted at the specific key
			CustomDataAccessor da = CustomDataAccessor.CreateDataAccessor(
					_ns.CreateKey(key));

			ReadOptions opts = ReadOptions.DataOnly;

			// Metadata reads never request a lock.
			da.LockWhenReading = false;

			if (_allowClientCaching)
			{
				opts |= ReadOptions.ClientCaching;
			}

			try
			{
				ReadMetadataResult result = da.ReadMetadata(opts);

				// NoSuchObject returns null, and GetCacheItem then keeps a zero timeout.
				if (result.Status == StateServerResult.NoSuchObject)
				{
					return null;
				}

				return result.Metadata;
			}
			catch (Soss.Client.TimeoutException timeoutEx)
			{
				throw DataCache.NewException(18,
					"Communications with the cache cluster has experienced a delay past the timeout value",
					timeoutEx);
			}
			catch (ObjectNotFoundException onfEx)
			{
				throw DataCache.NewException(6,
					"Key referred to does not exist",
					onfEx);

			}
			catch (ObjectLockedException objLckEx)
			{
				throw DataCache.NewException(11,
					"Object locked",
					objLckEx);
			}
		}

		/// <summary>
		///  PutImpl implements putting an object atomically to the cache.
		///	to be specified to override the locks. Parameter oldVersion can be used to ensure atomic read/modify/write cycle - in this
		/// the call will succeed if the specified oldVersion corresponds
		/// to the latest version stored in the cluster.
		/// If oldVersion parameter is not specified, the object will be updated without any version check.
		/// Identifying parameters:
		///		key - The key corresponding to the object to add to the cache.
		///		value - Object to be cached.
		///		oldVersion - version of the object that is being updated. This function garuantees atomicity by performing a check that specified oldVersion is equal to the latest version of the object on the server side..
		///		timeout -  specifies the timeout to override the default TTL.
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value or lockHandle cannot be null
		/// </exception>
		/// <exception cref="System.ArgumentException">
		///  timeout cannot be set to less than TimeSpan(0)
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <param name="oldVersion">Version of the object being updated</param>
		/// <param name="timeout">timeout value specifying the lifetime for this cached object</param>
		/// <returns>DataCacheItemVersion</returns>
		protected DataCacheItemVersion PutImpl(string key, object value, DataCacheItemVersion oldVersion,
			TimeSpan timeout)
		{
			// Every successful path assigns ver, so null comes back only from the version-mismatch
			// path.
			DataCacheItemVersion ver = null;

			// Use a straight Put optimistic-lock-checking or just a blanket put
			PutParams p = new PutParams();

			// 0 timeout means that the default timeout will be used, which is set to be equal
			// to the lifetime of the namespace.
			if (timeout == TimeSpan.Zero)
			{
				timeout = DefaultTTL;
			}

			// simulate Put and Insert
			bool preload = true;
			// Place max priority on the object since it ensures quite 
			// a bit for it to be kept in cache - separately from this client,
			// managed components, like WAS and SQL provider, will control
			// the priority on objects that they place it the cache.
			bool createIfMissing = true;
			ObjectPreemptionPriority priority = ObjectPreemptionPriority.High;
			// createIfMissing is true so that the unconditional put can insert a new entry.
			p.CreateInfo = new CreateInfo(timeout, createIfMissing, priority, null, preload);

			try
			{
				CustomDataAccessor da = CustomDataAccessor.CreateDataAccessor(_ns.CreateKey(key));

				// A null oldVersion writes without any version check.
				if (oldVersion == null)
				{
					da.Put(ref p, value);
					ver = new DataCacheItemVersion(p.ObjectVersion);
				}
				else
				{
					// The expected version travels in ObjectVersion; on success Put overwrites it
					// with the new version.
					p.ObjectVersion = oldVersion.InternalVersion;
					// |= keeps any options already set on PutParams while adding the version check
					// and the update-only flag.
					p.PutOptions |= PutOptions.DupCheck | PutOptions.Update;

					// A version mismatch is not reported as an error: ver stays null and the
					// method returns null.
					try
					{
						da.Put(ref p, value);
						ver = new DataCacheItemVersion(p.ObjectVersion);
					}
					catch (OptimisticLockException)
					{
						// fall-through
					}
				}
			}
			catch (Soss.Client.TimeoutException timeoutEx)
			{
				throw DataCache.NewException(18,
					"Communications with the cache cluster has experienced a delay past the timeout value",
					timeoutEx);

			}
			catch (ObjectNotFoundException onfEx)
			{
				// A missing entry on the versioned path ends here with code 6 instead of returning
				// null.
				throw DataCache.NewException(6,
					"Key referred to does not exist",
					onfEx);
			}
			catch (StateServerException ssEx)
			{
				// Any other StateServerException is reported as code 17016 with the original
				// exception inside.
				throw DataCache.NewException(17016,
					"Internal exception occurred",
					ssEx);
			}

			return ver;
		}

		/// <summary>
		///  PutAndUnlockImpl implements putting an object atomically to the cache.
		///	Since the locking is doen atomically this API takes lockHandle parameter.
		/// Identifying parameters:
		///		key - The key corresponding to the object to add to the cache.
		///		value - Object to be cached.
		///		lockHandle - lock handle that has been returned earlier.
		///		timeout - specifies the timeout value in TimeSpan.
		/// Returns:
		///		The version of the cached object.
		/// <exception cref="System.ArgumentNullException">
		/// key or value or lockHandle cannot be null
		/// </exception>
		/// <exception cref="System.ArgumentException">
		///  timeout cannot be set to less than TimeSpan(0)
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="value">Object to be cached</param>
		/// <param name="lockHandle">Lock handle for the object thatis locked by the user</param>
		/// <param name="timeout">timeout value specifying the lifetime for this cached object</param>
		/// <returns>DataCacheItemVersion</returns>
		protected DataCacheItemVersion PutAndUnlockImpl(string key, object value, DataCacheLockHandle lockHandle,
			TimeSpan timeout)
		{
			DataCacheItemVersion ver = null;

			PutParams p = new PutParams();
			// Update without create, together with false in CreateInfo below, makes a missing
			// entry fail rather than be inserted. Unlock releases the lock as part of the same
			// put.
			p.PutOptions = PutOptions.LockCheck | PutOptions.Update | PutOptions.Unlock;

			// 0 timeout means that the default timeout will be used, which is set to be equal
			// to the lifetime of the namespace.
			if (timeout == TimeSpan.Zero)
			{
				// Same zero-means-default rule as AddImpl and PutImpl.
				timeout = DefaultTTL;
			}


			bool preload = true; // load the item into the state server before returning
			p.CreateInfo = new CreateInfo(timeout, false, ObjectPreemptionPriority.High, null, preload);

			try
			{
				// The put runs against the accessor that took the lock in GetAndLock.
				CustomDataAccessor da = lockHandle.LockHandle;
				da.Put(ref p, value);
				ver = new DataCacheItemVersion(p.ObjectVersion);
			}
			catch (Soss.Client.TimeoutException timeoutEx)
			{
				throw DataCache.NewException(18,
					"Communications with the cache cluster has experienced a delay past the timeout value",
					timeoutEx);
			}
			catch (StateServerException ssEx)
			{
				// InvalidObject maps to code 6; every other StateServerException is reported as
				// code 13.
				if (ssEx.StatusCode == StateServerResult.InvalidObject)
				{
					throw DataCache.NewException(6,
						"Key referred to does not exist",
						ssEx);
				}
				throw DataCache.NewException(13,
					"Invalid cache lock handle",
					ssEx);
			}

			return ver;
		}

		/// <summary>
		///  RemoveImpl implements removing an object atomically from the cache
		/// Identifying parameters:
		///		key - The key corresponding to the object to remove from the cache.
		///		version - version of the object being deleted, if specified - the remove will succeed only if this check passess.
		///		lockHandle - Lock handle  - can be provided to override existing locks.
		/// Returns:
		///		true if the object was removed previously or did not exist - false if could not remove due to version mismatch or lock handle.
		/// <exception cref="System.ArgumentNullException">
		/// key or value or lockHandle cannot be null
		/// </exception>
		/// <exception cref="System.ArgumentException">
		///  timeout cannot be set to less than TimeSpan(0)
		/// </exception>
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="version">Version of the object being updated</param>
		/// <param name="lockHandle">Lock handle. Must be specified to override existing lock.</param>
		/// <returns>true if the object was removed from the cache, otherwise false.</returns>
		protected bool RemoveImpl(string key, DataCacheItemVersion version, DataCacheLockHandle lockHandle)
		{
			CustomDataAccessor da;

			bool fRes = false;

			// Determine which function we are performing
			if (lockHandle != null)
			{
				// With a handle, the handle's accessor is used for the delete and key only matters
				// for the version read below.
				da = lockHandle.LockHandle;
			}
			else
			{
				da = CustomDataAccessor.CreateDataAccessor(
						_ns.CreateKey(key));
			}

			DataCacheItemVersion verGot;
			DataCacheLockHandle lockHandleGot;

			object objGot;
			if (version != null)
			{
				objGot = GetImpl(key, false, out verGot, out lockHandleGot);
				// When a version is given, a missing entry counts as removed.
				if (objGot == null)
				{
					return true;
				}
				else
				{
					// Only an exact version match deletes; any other version returns false.
					if (version.CompareTo(verGot) == 0)
					{
						DeleteResult res = da.Delete(DeleteOptions.Delete);
						switch (res)
						{
							// Expired counts as success because the entry is gone either way. Any
							// other result returns false without throwing.
							case DeleteResult.Success:
							case DeleteResult.Expired:
								fRes = true;
								break;
							default:
								fRes = false;
								break;
						}
					}
					else
					{
						fRes = false;
					}
				}
			}
			else
			{
				// Without a version, the delete is attempted directly with no prior read.
				DeleteResult r = da.Delete(DeleteOptions.Delete);
				switch (r)
				{
					case DeleteResult.Success:
					case DeleteResult.Expired:
						fRes = true;
						break;
					default:
						fRes = false;
						break;
				}
			}

			return fRes;
		}

		/// <summary>
		///  UnlockImpl releases the lock held on an object in the cache
		/// Identifying parameters:
		///		key - The key corresponding to the object to unlock.
		///		lockHandle - Lock handle  - can be provided to override existing locks.
		/// <exception cref="DataCacheException">
		///  Thrown when there was an operational failure encountered.
		/// </exception>
		/// <exception cref="DataCacheOfflineException">
		/// Thrown when a failure encountered while communicating with cache cluster.
		/// </exception>
		/// </summary>
		/// <param name="key">Object key which uniquely identifies the object in the cache</param>
		/// <param name="lockHandle">Lock handle. Must be specified to override existing lock.</param>
		protected void UnlockImpl(string key, DataCacheLockHandle lockHandle)
		{
			CustomDataAccessor da;
			// Determine which function we are performing
			if (lockHandle != null)
			{
				da = lockHandle.LockHandle;
			}
			else
			{
				da = CustomDataAccessor.CreateDataAccessor(_ns.CreateKey(key));
			}
			try
			{
				// Releasing an entry that is not locked, or no longer exists, returns silently,
				// and nothing tells the caller which of the two happened.
				da.ReleaseLock();
			}
			catch (ObjectLockedException)
			{
				// Precondition: Object must be locked for this call to succeed.
			}
			catch (ObjectNotFoundException)
			{
				// nothing to do here
			}
		}

		#endregion

		#region Factory Methods

		/// <summary>
		/// Create a DataCacheException from an error code and some optionally available data.
		/// <param name="errCode">The error code to associate with the new exception</param>
		/// <param name="message">An additional message to use during exception creation</param>
		/// <param name="innerException">An innerException to use when constructing the new DataCacheException</param>
		/// </summary>
		internal static DataCacheException NewException(int errCode)
		{
			// Empty message and no inner exception; the constructor chain passes logFlag false, so
			// nothing is logged.
			return new DataCacheException(_className, errCode, "");
		}
		internal static DataCacheException NewException(int errCode, String message, Exception innerException)
		{
			return new DataCacheException(_className, errCode, message, innerException);
		}
		internal static DataCacheException NewException(int errCode, string message, Exception innerException, System.Collections.IDictionary exceptionData)
		{
			return NewException(errCode, message, innerException);
		}


		/// <summary>
		/// Used at the API boundary to build a DataCacheException that we wish to log internally. Relying on a well-built DataCacheException
		/// from a static helper could lead to multiple log entries caused by the same original error condition.
		/// <param name="errCode">An error code to associate with the new DataCacheException</param>
		/// <param name="errMsg">An error message to set on the new DataCacheException</param>
		/// </summary>
		internal static DataCacheException NewExceptionWithLogMessage(int errCode, String errMsg)
		{
			// logFlag true makes the constructor write the log entry here. The other NewException
			// overloads never log.
			return new DataCacheException(_className, errCode, errMsg, true);
		}

		/// <summary>
		/// Clear will remove all objects from the cache.
		/// Identifying parameters:
		///		None
		/// Other parameters:
		///		None
		/// Returns:
		///		Nothing.
		/// Exceptions:		
		///		Cluster failure.
		///		Access failure.
		/// </summary>
		public void Clear()
		{
			// Acts on the whole namespace, so every entry under this cache name is affected, not
			// only those written through this instance.
			_ns.Clear();
		}

		/// <summary>
		/// Gets / sets a TTL value. This value serves as a default TTL for objects added/stored in the a DataCache.
		/// Identifying parameters:
		///		None
		/// Other parameters:
		///		None
		/// Exceptions:		
		///		None.
		/// </summary>
		public TimeSpan DefaultTTL
		{
			// Used whenever no timeout or a zero timeout is given. Setting it is not validated, so
			// the value reaches CreateInfo as it is.
			get { return _defaultTimeout; }
			set { _defaultTimeout = value; }
		}

		#endregion
	}
}
