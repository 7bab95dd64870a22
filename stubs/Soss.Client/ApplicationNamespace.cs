// Stand-in for the ScaleOut StateServer client library and the StateServer service behind it:
// a small in-process store, written from what src/soss/soss_wsaf calls. It is not the real product.
using System;
using System.Collections.Generic;

namespace Soss.Client
{
	/// <summary>
	/// A named store of objects, shared by every accessor in the process.
	/// </summary>
	public sealed class ApplicationNamespace
	{
		// One lock guards every namespace and every stored object.
		internal static readonly object StoreLock = new object();
		private static readonly Dictionary<string, ApplicationNamespace> _namespaces = new Dictionary<string, ApplicationNamespace>();

		private readonly Dictionary<string, StoredObject> _objects = new Dictionary<string, StoredObject>();

		private ApplicationNamespace()
		{
		}

		/// <summary>
		/// Returns the namespace of that name, made on first use.
		/// </summary>
		public static ApplicationNamespace GetNamespaceFor(string name)
		{
			lock (StoreLock)
			{
				ApplicationNamespace ns;
				if (!_namespaces.TryGetValue(name, out ns))
				{
					ns = new ApplicationNamespace();
					_namespaces[name] = ns;
				}
				return ns;
			}
		}

		/// <summary>
		/// Returns the key of an object in this namespace.
		/// </summary>
		public StateServerKey CreateKey(string key)
		{
			return new StateServerKey(_objects, key);
		}

		/// <summary>
		/// Removes every object of this namespace.
		/// </summary>
		public void Clear()
		{
			lock (StoreLock)
			{
				_objects.Clear();
			}
		}
	}

	/// <summary>
	/// The key of one object in a namespace. Its members are called under ApplicationNamespace.StoreLock.
	/// </summary>
	public sealed class StateServerKey
	{
		private readonly Dictionary<string, StoredObject> _objects;
		private readonly string _name;

		internal StateServerKey(Dictionary<string, StoredObject> objects, string name)
		{
			_objects = objects;
			_name = name;
		}

		// The live object under this key, or null; an expired one is dropped.
		internal StoredObject Find()
		{
			StoredObject obj;
			if (_objects.TryGetValue(_name, out obj) && obj._expires <= DateTime.UtcNow)
			{
				_objects.Remove(_name);
				obj = null;
			}
			return obj;
		}

		internal void Store(StoredObject obj)
		{
			_objects[_name] = obj;
		}

		// Takes the object out, expired or not; null when there is none.
		internal StoredObject Remove()
		{
			StoredObject obj;
			if (_objects.TryGetValue(_name, out obj))
			{
				_objects.Remove(_name);
			}
			return obj;
		}
	}

	// One stored object: the bytes its accessor serialized, its version, expiry and lock holder.
	internal sealed class StoredObject
	{
		internal byte[] _data;
		internal int _version;
		internal DateTime _expires;
		internal DataAccessor _locker;
	}
}
