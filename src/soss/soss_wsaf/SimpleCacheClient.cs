using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using Soss.Client;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// SimpleCacheClient provides methods to manipulate DataCache objects. 
	/// </summary>
	internal sealed class SimpleCacheClient : DataCache
	{
		// class name is the fully qualified name of the data cache component
		internal const string ComponentName = "Soss.Compat.WSAF.SimpleCacheClient";
		/// <summary>
		/// Adds nothing to DataCache; it exists because DataCache is abstract.
		/// </summary>
		internal SimpleCacheClient(string name, DataCacheFactory factory)
			: base(name, factory)
		{
		}

		/// <summary>
		/// Serialization is fixed in CustomDataAccessor, so the arguments here change nothing.
		/// </summary>
		internal override void SetCustomSerialization(Serializer cacheSerializer,
			Deserializer cacheDeserializer)
		{
		}
	}
}
