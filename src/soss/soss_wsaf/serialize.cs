/*
 * Provides the accessor that the cache classes use to read and write cluster objects, turning
 * values to and from stream bytes with NetDataContractSerializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Soss.Client;


namespace Soss.Compat.WSAF
{
	//
	// Data accessor used by the cache that serializes objects with the
	// NetDataContractSerializer.
	//

	internal class CustomDataAccessor : DataAccessor
	{
		protected CustomDataAccessor(Soss.Client.StateServerKey key)
			: base(key, false)
		{

		}
		public static CustomDataAccessor CreateDataAccessor(Soss.Client.StateServerKey key)
		{
			return new CustomDataAccessor(key);
		}

		protected override void Serialize(Stream stream, Object obj)
		{
			// A new serializer is created on each call, so calls share no serializer state.
			NetDataContractSerializer serializer = new NetDataContractSerializer();
			serializer.WriteObject(stream, obj);
		}

		protected override object Deserialize(Stream stream)
		{
			NetDataContractSerializer deserializer = new NetDataContractSerializer();
			return deserializer.ReadObject(stream);
		}
	}
}
