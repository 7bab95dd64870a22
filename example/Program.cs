/*
 * Runs one key in a cache named "demo" through add, get, versioned put, lock and unlock, item
 * lookup and removal, printing each result. It then adds a second key twice and prints the error
 * code if a DataCacheException is thrown.
 */
using System;

namespace Soss.Compat.WSAF.Example
{
	/// <summary>
	/// Uses a cache the way an AppFabric caller does, and prints what each call returns.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			DataCache cache = new DataCacheFactory().GetCache("demo");

			DataCacheItemVersion added = cache.Add("greeting", "hello");
			Console.WriteLine("Add greeting: {0}", added);
			Console.WriteLine("Get greeting: {0}", cache.Get("greeting"));

			DataCacheItemVersion put = cache.Put("greeting", "hello again", added);
			Console.WriteLine("Put with {0}: {1}", added, put);
			// Reuses the version that the previous Put already replaced; the object cast lets ??
			// print a label when Put returns null.
			Console.WriteLine("Put with {0} again: {1}", added, cache.Put("greeting", "stale", added) ?? (object)"null (older version)");

			DataCacheLockHandle handle;
			// The handle filled in here is what PutAndUnlock receives.
			Console.WriteLine("GetAndLock greeting: {0}", cache.GetAndLock("greeting", out handle));
			Console.WriteLine("PutAndUnlock greeting: {0}", cache.PutAndUnlock("greeting", "hello, unlocked", handle));

			DataCacheItem item = cache.GetCacheItem("greeting");
			Console.WriteLine("GetCacheItem greeting: {0}, lives {1} more", item, item.Timeout);
			Console.WriteLine("Remove greeting: {0}", cache.Remove("greeting"));
			Console.WriteLine("Get greeting: {0}", cache.Get("greeting") ?? "null");

			cache.Add("once", 1);
			try
			{
				// Only a DataCacheException is caught; any other exception ends the program.
				cache.Add("once", 2);
			}
			catch (DataCacheException ex)
			{
				Console.WriteLine("Add once twice: ErrorCode {0}: {1}", ex.ErrorCode, ex.Message);
			}
		}
	}
}
