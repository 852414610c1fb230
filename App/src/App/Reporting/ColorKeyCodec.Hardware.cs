/*
 * Supplies machine-specific values (two WMI device readers, machine name, processor count, OS
 * version and a network adapter's physical address), plus thin wrappers around string, encoding,
 * hashing and WMI calls. Every wrapper takes and returns object and casts inside, so passing the
 * wrong type throws InvalidCastException at the cast and is not caught at compile time. The WMI
 * wrappers form one chain: the instances of a ManagementClass, their enumerator, MoveNext and
 * Current, the Properties collection, an item by name, and finally its Value. Text pieces are
 * joined with the concat helpers, turned into UTF-16 bytes and hashed through the resolver.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Reporting
{
	internal sealed partial class ColorKeyCodec
	{
		private static bool CachedValue01Loaded;
		private static string CachedValue01;
		private static bool CachedValue02Loaded;
		private static string CachedValue02;

		// The hardware sources: the two WMI device readers, then what the framework reports about the machine.
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadPrimarySource() { return ReadManagementDeviceId(); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadSecondarySource() { return ReadManagementDeviceKey(); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadTertiarySource() { return Environment.MachineName; }

		/// <summary>
		/// The count is formatted with the current culture's ToString, giving digits such as "8".
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadQuaternarySource() { return Environment.ProcessorCount.ToString(); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadBuffer() { return Environment.OSVersion.VersionString; }

		/// <summary>The physical address of the first network adapter that has one, or "".</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadHeader()
		{
			// Any exception while listing adapters or reading an address is swallowed, so the
			// method falls through to the empty string.
			try
			{
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					// PhysicalAddress.ToString gives hex digits without separators, and an empty
					// string for an adapter that has no hardware address.
					string address = adapter.GetPhysicalAddress().ToString();
					// The first non-empty address in the framework's adapter order wins, and the
					// rest are never read.
					if (address.Length > 0) return address;
				}
			}
			catch
			{
			}
			return "";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FetchByIndex(int id) { return StringResources.Resolver.GetString(id); }

		/// <summary>
		/// Despite the name the bytes are hashed: the result is whatever the resolver's ComputeHash
		/// returns.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object EncodeBytes(object bytes) { return StringResources.Resolver.ComputeHash((byte[])bytes); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetEncodedBytes(object encoding, object text) { return ((Encoding)encoding).GetBytes((string)text); }

		/// <summary>
		/// UTF-16 little-endian with two bytes per char, so "AB" becomes 4 bytes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetUnicodeEncoding() { return Encoding.Unicode; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatThreeStrings(object first, object second, object third) { return string.Concat((string)first, (string)second, (string)third); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatObjects(object first, object second) { return string.Concat((string)first, (string)second); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetManagementInstances(object managementClass) { return ((ManagementClass)managementClass).GetInstances(); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetCollectionEnumerator(object collection) { return ((ManagementObjectCollection)collection).GetEnumerator(); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool MoveNextItem(object enumerator) { return ((ManagementObjectCollection.ManagementObjectEnumerator)enumerator).MoveNext(); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetCurrentItem(object enumerator) { return ((ManagementObjectCollection.ManagementObjectEnumerator)enumerator).Current; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetProperties(object managementObject) { return ((ManagementBaseObject)managementObject).Properties; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetPropertyItem(object collection, object name) { return ((PropertyDataCollection)collection)[(string)name]; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetPropertyValue(object propertyData) { return ((PropertyData)propertyData).Value; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetStringLength(object text) { return ((string)text).Length; }

		/// <summary>
		/// The comparison is ordinal, so culture rules never affect the match; the result is -1
		/// when value is absent.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int FindIndex(object text, object value) { return ((string)text).IndexOf((string)value, StringComparison.Ordinal); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ToUpperText(object text) { return ((string)text).ToUpperInvariant(); }

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void DisposeObject(object value) { ((IDisposable)value).Dispose(); }

		/// <summary>
		/// Static string.Equals compares ordinally and treats two nulls as equal.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool AreEqual(object first, object second) { return string.Equals((string)first, (string)second); }

		/// <summary>
		/// Each char in separators splits on its own, so adjacent separators yield empty strings in
		/// the result.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object SplitText(object text, char[] separators) { return ((string)text).Split(separators); }
	}
}
