/*
 * Tests for the cache API in Soss.Compat.WSAF: creating caches by name, adding, reading,
 * replacing, version checks, expiry, locking, removal, clearing, tracing, exception serialization
 * and argument checks. Each test opens a cache through Open, changes it, and asserts on the
 * returned values, versions or the ErrorCode carried by a DataCacheException, which Error
 * captures. Expected codes are taken as given: for example, a duplicate Add must give 8.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Xunit;

namespace Soss.Compat.WSAF.Tests
{
	/// <summary>
	/// Marked serializable because GetReturnsACopyOfTheStoredValue expects the cache to hand back a
	/// separate copy built from stored data, not the instance that was added.
	/// </summary>
	[Serializable]
	public class Order
	{
		public string Customer;
		public int Quantity;
	}

	// Every test opens caches of its own names: the stand-in's store is shared by the whole process.
	public class DataCacheTests
	{
		/// <summary>
		/// Uses a new factory on every call, so tests don't share factory settings such as
		/// DefaultTTL.
		/// </summary>
		private static DataCache Open(string name)
		{
			return new DataCacheFactory().GetCache(name);
		}

		/// <summary>
		/// Assert.Throws matches the exact type, so a subclass of DataCacheException would fail
		/// here. The exception is returned so the caller can check its ErrorCode.
		/// </summary>
		private static DataCacheException Error(Action call)
		{
			return Assert.Throws<DataCacheException>(() => call());
		}

		[Fact]
		public void GetCacheGivesOneInstanceAndStorePerName()
		{
			DataCacheFactory factory = new DataCacheFactory();
			DataCache a = factory.GetCache("open-a");
			DataCache b = factory.GetCache("open-b");
			// The same factory must return the same instance for a name, and the default cache
			// must be the one named "default". A new cache starts with a 20-minute DefaultTTL.
			Assert.Same(a, factory.GetCache("open-a"));
			Assert.Same(factory.GetCache("default"), factory.GetDefaultCache());
			Assert.Equal(TimeSpan.FromMinutes(20), a.DefaultTTL);

			a.Add("k", "in a");
			// The key added to open-a must not be visible through open-b, so each name has its own
			// store.
			Assert.Null(b.Get("k"));

			factory.DefaultTTL = TimeSpan.FromMinutes(3);
			// open-c is a name not used before, so it is created after the change and must pick up
			// the factory's 3-minute DefaultTTL.
			Assert.Equal(TimeSpan.FromMinutes(3), factory.GetCache("open-c").DefaultTTL);
			Assert.Throws<ArgumentNullException>(() => factory.GetCache(null));
		}

		[Fact]
		public void AddStoresNewKeysAndRefusesAKeyThatIsThere()
		{
			DataCache cache = Open("add");
			Assert.NotNull(cache.Add("one", 1));
			Assert.NotNull(cache.Add("two", 2, TimeSpan.FromMinutes(5)));
			Assert.Equal(1, cache.Get("one"));
			Assert.Equal(2, cache.Get("two"));

			Assert.Equal(8, Error(() => cache.Add("one", 3)).ErrorCode);
			Assert.Equal(1, cache.Get("one"));
		}

		[Fact]
		public void GetReturnsACopyOfTheStoredValue()
		{
			DataCache cache = Open("get");
			Order order = new Order { Customer = "Ada", Quantity = 3 };
			DataCacheItemVersion added = cache.Add("order", order);
			cache["count"] = 7;

			DataCacheItemVersion read;
			Order back = (Order)cache.Get("order", out read);
			// NotSame proves a copy came back, while equal fields prove the round trip kept the
			// data. The version read back must equal the one Add returned.
			Assert.NotSame(order, back);
			Assert.Equal("Ada", back.Customer);
			Assert.Equal(3, back.Quantity);
			Assert.Equal(added, read);
			Assert.Equal("Ada", ((Order)cache["order"]).Customer);
			Assert.Equal(7, cache["count"]);
			Assert.Null(cache.Get("missing"));

			// Assigning null through the indexer must leave Get returning null.
			cache["count"] = null;
			Assert.Null(cache.Get("count"));
		}

		[Fact]
		public void PutReplacesAndChecksTheVersionItIsGiven()
		{
			DataCache cache = Open("put");
			DataCacheItemVersion first = cache.Put("k", "a");
			DataCacheItemVersion second = cache.Put("k", "b");
			Assert.True(second > first);

			DataCacheItemVersion third = cache.Put("k", "c", second);
			Assert.True(third > second);
			Assert.Equal("c", cache.Get("k"));

			// A Put that carries an out-of-date version returns null instead of throwing, and the
			// stored value stays unchanged.
			Assert.Null(cache.Put("k", "stale", second));
			Assert.Equal("c", cache.Get("k"));

			// A versioned Put on a key that was never stored fails with code 6.
			Assert.Equal(6, Error(() => cache.Put("missing", "x", third)).ErrorCode);
		}

		[Fact]
		public void ItemsExpireAfterTheirTimeout()
		{
			DataCache cache = Open("expiry");
			cache.Add("added", 1, TimeSpan.FromSeconds(1));
			cache.Put("put", 2, TimeSpan.FromSeconds(1));
			cache.Add("kept", 3, TimeSpan.FromMinutes(10));
			cache.DefaultTTL = TimeSpan.FromSeconds(1);
			// TimeSpan.Zero is expected to fall back to the cache's DefaultTTL, which is now 1
			// second.
			cache.Add("default", 4, TimeSpan.Zero);

			// Four seconds is well past the 1-second timeouts but far short of the 10-minute one,
			// so only "kept" may survive.
			Thread.Sleep(TimeSpan.FromSeconds(4));
			Assert.Null(cache.Get("added"));
			Assert.Null(cache.Get("put"));
			Assert.Null(cache.Get("default"));
			Assert.Equal(3, cache.Get("kept"));
		}

		[Fact]
		public void GetCacheItemDescribesTheStoredItem()
		{
			DataCache cache = Open("item");
			DataCacheItemVersion version = cache.Add("k", "v", TimeSpan.FromMinutes(10));

			DataCacheItem item = cache.GetCacheItem("k");
			Assert.Equal("k", item.Key);
			Assert.Equal("v", item.Value);
			Assert.Equal(version, item.Version);
			Assert.Equal("item", item.CacheName);
			Assert.InRange(item.Timeout, TimeSpan.FromTicks(1), TimeSpan.FromMinutes(10));
			// The expected text requires the first Add of a key to give version 1.
			Assert.Equal("item:k:v:Version:1", item.ToString());
			Assert.Null(cache.GetCacheItem("missing"));
		}

		[Fact]
		public void GetIfNewerReturnsOnlyANewerVersion()
		{
			DataCache cache = Open("ifnewer");
			DataCacheItemVersion old = cache.Add("k", "a");
			DataCacheItemVersion current = cache.Put("k", "b");

			DataCacheItemVersion known = old;
			Assert.Equal("b", cache.GetIfNewer("k", ref known));
			Assert.Equal(current, known);
			// known is already current, so the second call returns null and leaves known
			// unchanged.
			Assert.Null(cache.GetIfNewer("k", ref known));
			Assert.Equal(current, known);
		}

		[Fact]
		public void GetAndLockHoldsTheItemUntilItIsUnlocked()
		{
			DataCache cache = Open("lock");
			cache.Add("k", "a");
			cache.Add("gone", "x");

			DataCacheLockHandle handle;
			Assert.Equal("a", cache.GetAndLock("k", out handle));
			DataCacheLockHandle other;
			// While the first handle holds the lock, a second GetAndLock fails with code 11, but a
			// plain Get can still read the value.
			Assert.Equal(11, Error(() => cache.GetAndLock("k", out other)).ErrorCode);
			Assert.Equal("a", cache.Get("k"));

			cache.PutAndUnlock("k", "b", handle);
			Assert.Equal("b", cache.GetAndLock("k", out handle));
			cache.Unlock("k", handle);
			Assert.Equal("b", cache.GetAndLock("k", out handle));

			cache.GetAndLock("gone", out handle);
			// Remove with the holding handle deletes a locked item.
			Assert.True(cache.Remove("gone", handle));
			Assert.Null(cache.Get("gone"));
		}

		[Fact]
		public void PutAndUnlockRefusesAHandleThatLostItsLock()
		{
			DataCache cache = Open("lost-lock");
			cache.Add("k", "a");
			DataCacheLockHandle handle;
			cache.GetAndLock("k", out handle);
			cache.PutAndUnlock("k", "b", handle);

			// After PutAndUnlock has released the lock, reusing the same handle fails with code
			// 13. Once the key is removed, the same call fails with code 6 instead.
			Assert.Equal(13, Error(() => cache.PutAndUnlock("k", "c", handle)).ErrorCode);
			cache.Remove("k");
			Assert.Equal(6, Error(() => cache.PutAndUnlock("k", "c", handle)).ErrorCode);
		}

		[Fact]
		public void RemoveTellsWhetherTheKeyWasThere()
		{
			DataCache cache = Open("remove");
			cache.Add("k", "v");
			Assert.True(cache.Remove("k"));
			Assert.Null(cache.Get("k"));
			Assert.False(cache.Remove("k"));
		}

		[Fact]
		public void ClearEmptiesOnlyThatCache()
		{
			DataCache cleared = Open("clear-a");
			DataCache other = Open("clear-b");
			cleared.Add("one", 1);
			cleared.Add("two", 2);
			other.Add("one", 1);

			cleared.Clear();
			Assert.Null(cleared.Get("one"));
			Assert.Null(cleared.Get("two"));
			Assert.Equal(1, other.Get("one"));
		}

		[Fact]
		public void VersionsOrderAsTheCacheMadeThem()
		{
			DataCache cache = Open("versions");
			DataCacheItemVersion older = cache.Add("k", 1);
			DataCacheItemVersion newer = cache.Put("k", 2);
			DataCacheItemVersion same;
			cache.Get("k", out same);

			Assert.True(older < newer);
			Assert.False(newer < older);
			Assert.True(newer > older);
			Assert.False(older > newer);
			Assert.True(newer == same);
			Assert.True(older != newer);
			Assert.True(newer.Equals(same));
			Assert.False(older.Equals(newer));
			Assert.True(older.CompareTo(newer) < 0);
			Assert.True(newer.CompareTo(older) > 0);
			Assert.Equal(0, newer.CompareTo(same));
		}

		[Fact]
		public void VerboseLevelTracesNewCaches()
		{
			StringWriter output = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(output);
			// Trace listeners are process-wide, so the finally block removes this listener and
			// resets the log level even if Open throws. This keeps other tests from writing into
			// this output.
			Trace.Listeners.Add(listener);
			try
			{
				DataCacheClientLogManager.ChangeLogLevel(TraceLevel.Verbose);
				Open("logged");
				DataCacheClientLogManager.ChangeLogLevel(TraceLevel.Off);
				Open("not-logged");
				// Flushes every listener so all traced text is in the StringWriter before the
				// assertions read it.
				Trace.Flush();
			}
			finally
			{
				DataCacheClientLogManager.ChangeLogLevel(TraceLevel.Off);
				Trace.Listeners.Remove(listener);
			}
			Assert.Contains("Creating a new DataCache instance: 'logged'", output.ToString());
			Assert.DoesNotContain("not-logged", output.ToString());
		}

		[Fact]
		public void ErrorCodeAndInnerExceptionSurviveSerialization()
		{
			DataCache cache = Open("errors");
			cache.Add("k", 1);
			DataCacheException thrown = Error(() => cache.Add("k", 2));
			Assert.StartsWith("Error code: 8, ", thrown.Message);

			BinaryFormatter formatter = new BinaryFormatter();
			MemoryStream stream = new MemoryStream();
			// A BinaryFormatter round trip must keep the ErrorCode, the message prefix, and the
			// type and message of the inner exception.
			formatter.Serialize(stream, thrown);
			stream.Position = 0;
			DataCacheException back = (DataCacheException)formatter.Deserialize(stream);

			Assert.Equal(8, back.ErrorCode);
			Assert.StartsWith("Error code: 8, ", back.Message);
			Assert.IsType(thrown.InnerException.GetType(), back.InnerException);
			Assert.Equal(thrown.InnerException.Message, back.InnerException.Message);
		}

		[Fact]
		public void ArgumentsAreChecked()
		{
			DataCache cache = Open("arguments");
			Assert.Throws<ArgumentNullException>(() => cache.Add(null, 1));
			Assert.Throws<ArgumentNullException>(() => cache.Add("k", null));
			Assert.Throws<ArgumentException>(() => cache.Add("k", 1, TimeSpan.FromSeconds(-1)));
			Assert.Throws<ArgumentException>(() => cache.Put("k", 1, TimeSpan.FromSeconds(-1)));
			DataCacheItemVersion empty = null;
			Assert.Throws<ArgumentException>(() => cache.GetIfNewer("k", ref empty));
			// None of the rejected calls above may store anything under "k".
			Assert.Null(cache.Get("k"));
		}
	}
}
