using System;
using System.Runtime.Serialization;
using Soss.Client;

namespace Soss.Compat.WSAF
{
	/// <summary>
	/// DataCacheItemVersion class for saving versions of items in a cache
	/// </summary>
	[DataContract(Name="DataCacheItemVersion")]
	[Serializable]
	public class DataCacheItemVersion: IComparable<DataCacheItemVersion>
	{
		[DataMember]
		private int _internalVersion;


		internal int InternalVersion
		{
			get { return _internalVersion; }
			set { _internalVersion = value; }
		}

		internal int Size
		{
			// Fixed at 4, the byte size of the int version.
			get { return 4; }
		}

		internal DataCacheItemVersion(int internalVersion)
		{
			_internalVersion = internalVersion;
		}

		/// <summary>
		/// Compares two cache items versions.
		/// </summary>
		/// <param name="other"> item to compare against.
		/// </param>
		public int CompareTo(DataCacheItemVersion other)
		{
			// A null argument yields -1, so a version sorts before null.
			if (object.Equals(other, null))
			{
				return -1;
			}
			else
			{
				// SOSS_OBJ_VER_LT decides "less than", and "greater" is whatever is neither less
				// nor equal, so ordering follows that helper rather than plain int comparison.
				if (Utils.SOSS_OBJ_VER_LT(this.InternalVersion, other.InternalVersion))
				{
					return -1;
				}
				else if (this.InternalVersion == other.InternalVersion)
				{
					return 0;
				}
				else
				{
					return 1;
				}
			}
		}

		// Overrides equals and compares item versions.
		public override bool Equals(object obj)
		{
			if (object.Equals(obj, null))
			{
				return false;
			}
			else
			{
				// The cast throws InvalidCastException when obj is not a DataCacheItemVersion.
				return ((DataCacheItemVersion)obj)._internalVersion == this._internalVersion;
			}
		}

		public override int GetHashCode()
		{
			return _internalVersion.GetHashCode();
		}

		internal static bool IsEmpty(DataCacheItemVersion version)
		{
			if (version == null)
			{
				return true;
			}
			else
			{
				// 0 is treated as having no version, so versioned Put and GetIfNewer reject it.
				return version._internalVersion == 0;
			}
		}

		// Overloading operator '==' for item version comparison.
		public static bool operator ==(DataCacheItemVersion left, DataCacheItemVersion right)
		{
			if (object.Equals(left, null) && object.Equals(right, null))
			{
				return true;
			}
			if (object.Equals(left, null))
			{
				return false;
			}
			return left.Equals(right);
		}

		// Overloading operator '>' for item version comparison.
		public static bool operator >(DataCacheItemVersion left, DataCacheItemVersion right)
		{
			if (object.Equals(left, null) && object.Equals(right, null))
				return false;

			if (object.Equals(left, null))
				return false;

			return left.CompareTo(right) > 0;
		}

		// Overloading operator '!=' for item version comparison.
		public static bool operator !=(DataCacheItemVersion left, DataCacheItemVersion right)
		{
			return !(left == right);
		}

		// Overloading operator '<' for item version comparison.
		public static bool operator <(DataCacheItemVersion left, DataCacheItemVersion right)
		{
			if (object.Equals(left, null) && object.Equals(right, null))
				return false;

			// null < non-null is true, while null > anything is false.
			if (object.Equals(left, null))
				return true;

			return left.CompareTo(right) < 0;
		}

		// Returns the item version as a formatted string.
		public override String ToString()
		{
			return String.Format(System.Globalization.CultureInfo.CurrentCulture,
				"Version:{0}", _internalVersion);
		}
	}
}
