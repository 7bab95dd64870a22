// Stand-in for the ScaleOut StateServer client library and the StateServer service behind it:
// a small in-process store, written from what src/soss/soss_wsaf calls. It is not the real product.
using System;
using System.IO;

namespace Soss.Client
{
	/// <summary>
	/// Reads, writes, locks and deletes the object under one key. The accessor that locks an
	/// object is its lock holder until it unlocks it.
	/// </summary>
	public abstract class DataAccessor
	{
		private readonly StateServerKey _key;
		private bool _lockWhenReading;

		protected DataAccessor(StateServerKey key, bool lockWhenReading)
		{
			_key = key;
			_lockWhenReading = lockWhenReading;
		}

		/// <summary>
		/// Whether every read locks the object, as ReadOptions.Lock does.
		/// </summary>
		public bool LockWhenReading
		{
			get { return _lockWhenReading; }
			set { _lockWhenReading = value; }
		}

		protected abstract void Serialize(Stream stream, object obj);

		protected abstract object Deserialize(Stream stream);

		/// <summary>
		/// Stores the value as its options say, and returns its new version in p.ObjectVersion.
		/// </summary>
		public void Put(ref PutParams p, object value)
		{
			MemoryStream stream = new MemoryStream();
			Serialize(stream, value);
			lock (ApplicationNamespace.StoreLock)
			{
				StoredObject obj = _key.Find();
				if (obj != null && (p.PutOptions & PutOptions.Create) != 0)
				{
					throw new StateServerException(StateServerResult.KeyAlreadyExists);
				}
				if (obj == null && (p.PutOptions & PutOptions.Update) != 0)
				{
					if ((p.PutOptions & PutOptions.LockCheck) != 0)
					{
						throw new StateServerException(StateServerResult.InvalidObject);
					}
					throw new ObjectNotFoundException();
				}
				if (obj != null && (p.PutOptions & PutOptions.DupCheck) != 0 && obj._version != p.ObjectVersion)
				{
					throw new OptimisticLockException();
				}
				if (obj != null && (p.PutOptions & PutOptions.LockCheck) != 0 && obj._locker != this)
				{
					throw new StateServerException(StateServerResult.NotLockHolder);
				}
				if (obj == null)
				{
					obj = new StoredObject();
					_key.Store(obj);
				}
				obj._data = stream.ToArray();
				obj._version++;
				// a timeout past the end of time (TimeSpan.MaxValue) never expires
				DateTime now = DateTime.UtcNow;
				obj._expires = p.CreateInfo.Timeout >= DateTime.MaxValue - now ? DateTime.MaxValue : now + p.CreateInfo.Timeout;
				if ((p.PutOptions & PutOptions.Unlock) != 0)
				{
					obj._locker = null;
				}
				p.ObjectVersion = obj._version;
			}
		}

		/// <summary>
		/// Returns the stored value, or null when there is none; with ReadOptions.Lock it also locks it.
		/// </summary>
		public object ReadObject(ReadOptions options, out ReadResult result)
		{
			result = new ReadResult();
			byte[] data;
			lock (ApplicationNamespace.StoreLock)
			{
				StoredObject obj = _key.Find();
				if (obj == null)
				{
					return null;
				}
				if ((options & ReadOptions.Lock) != 0 || _lockWhenReading)
				{
					if (obj._locker != null && obj._locker != this)
					{
						throw new ObjectLockedException();
					}
					obj._locker = this;
				}
				result.ObjectVersion = obj._version;
				data = obj._data;
			}
			return Deserialize(new MemoryStream(data));
		}

		/// <summary>
		/// Returns the object's metadata: how long it still has to live.
		/// </summary>
		public ReadMetadataResult ReadMetadata(ReadOptions options)
		{
			ReadMetadataResult result = new ReadMetadataResult();
			lock (ApplicationNamespace.StoreLock)
			{
				StoredObject obj = _key.Find();
				if (obj == null)
				{
					result.Status = StateServerResult.NoSuchObject;
				}
				else
				{
					result.Metadata = new ExtendedObjectMetadata(obj._expires == DateTime.MaxValue
						? TimeSpan.MaxValue : obj._expires - DateTime.UtcNow);
				}
			}
			return result;
		}

		/// <summary>
		/// Deletes the object, locked or not.
		/// </summary>
		public DeleteResult Delete(DeleteOptions options)
		{
			lock (ApplicationNamespace.StoreLock)
			{
				StoredObject obj = _key.Remove();
				if (obj == null)
				{
					return DeleteResult.NotFound;
				}
				return obj._expires > DateTime.UtcNow ? DeleteResult.Success : DeleteResult.Expired;
			}
		}

		/// <summary>
		/// Frees the lock that this accessor holds on the object.
		/// </summary>
		public void ReleaseLock()
		{
			lock (ApplicationNamespace.StoreLock)
			{
				StoredObject obj = _key.Find();
				if (obj == null || obj._locker != this)
				{
					throw new ObjectLockedException();
				}
				obj._locker = null;
			}
		}
	}
}
