/*
 * Builds machine-dependent key strings from several loaded sources, and reads a device value
 * through WMI. The two builders run four flag-controlled steps in a fixed order. Each step appends
 * two formatted bytes taken either from a loaded source or, when its flag is off, from the key
 * built so far. A final ComputeHash over the whole string appends two more bytes. The two WMI
 * readers scan instances of one management class for the first acceptable property value, cache it
 * in static fields on the first call, and return only the part after the last backslash.
 */
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace App.Reporting
{
	internal sealed partial class ColorKeyCodec
	{
		/// <summary>
		/// The result depends only on the four flags and on what the Load... sources return, so the
		/// same inputs give the same key. Every step reads fixed indexes up to 15, so each array
		/// from EncodeBytes or ComputeHash must hold at least 16 bytes. Otherwise an
		/// IndexOutOfRangeException escapes, because nothing here catches it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string BuildKeyFromFlags(bool includeFirst, bool includeSecond, bool includeThird, bool includeFourth)
		{
			string result = "";
			// This static property moves RSACryptoServiceProvider key container storage to the
			// machine store for the whole process, not just for this call, and it stays set after
			// the method returns.
			RSACryptoServiceProvider.UseMachineKeyStore = true;

			// The first step either starts the key from bytes 3 and 11 of the secondary source's
			// array plus the separator string at index 990, or replaces the key with the fixed
			// string at index 1004. Either way, later steps build on that start.
			if (includeFirst)
			{
				byte[] firstHash = (byte[])EncodeBytes(GetEncodedBytes(GetUnicodeEncoding(), LoadSecondarySource()));
				result += firstHash[3].ToString((string)FetchByIndex(996));
				// Byte 11 uses the same format string (index 996) as byte 3, so each step adds two
				// formatted bytes followed by one separator.
				result = (string)ConcatThreeStrings(result, firstHash[11].ToString(StringResources.Resolver.GetString(996)), FetchByIndex(990));
			}
			else
			{
				result = (string)FetchByIndex(1004);
			}

			if (includeSecond)
			{
				byte[] secondHash = StringResources.Resolver.ComputeHash(((Encoding)GetUnicodeEncoding()).GetBytes((string)LoadQuaternarySource()));
				result += secondHash[3].ToString((string)FetchByIndex(996));
				result = (string)ConcatThreeStrings(result, secondHash[11].ToString(StringResources.Resolver.GetString(996)), StringResources.Resolver.GetString(990));
			}
			else
			{
				// With the flag off, the bytes come from the Unicode encoding of the key built so
				// far, so this part changes whenever the first step's output changes. Bytes 15 and
				// 7 are used here instead of 3 and 11.
				byte[] resultHash = (byte[])EncodeBytes(((Encoding)GetUnicodeEncoding()).GetBytes(result));
				result += resultHash[15].ToString((string)FetchByIndex(996));
				result = (string)ConcatThreeStrings(result, resultHash[7].ToString((string)FetchByIndex(996)), StringResources.Resolver.GetString(990));
			}

			if (includeThird)
			{
				byte[] bufferHash = (byte[])EncodeBytes(Encoding.Unicode.GetBytes((string)LoadBuffer()));
				result = (string)ConcatObjects(result, bufferHash[3].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, bufferHash[11].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}
			else
			{
				// This off branch takes bytes 2 and 14 from the running key's array.
				byte[] resultHash = (byte[])EncodeBytes(GetEncodedBytes(GetUnicodeEncoding(), result));
				result = (string)ConcatObjects(result, resultHash[2].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, resultHash[14].ToString(StringResources.Resolver.GetString(996)), FetchByIndex(990));
			}

			if (includeFourth)
			{
				byte[] fourthHash = (byte[])EncodeBytes(GetEncodedBytes(GetUnicodeEncoding(), LoadTertiarySource()));
				result = (string)ConcatObjects(result, fourthHash[3].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, fourthHash[11].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}
			else
			{
				// Unlike the other off branches, this one passes the running key through
				// ComputeHash rather than EncodeBytes, and it takes bytes 1 and 9.
				byte[] resultHash = StringResources.Resolver.ComputeHash((byte[])GetEncodedBytes(GetUnicodeEncoding(), result));
				result += resultHash[1].ToString((string)FetchByIndex(996));
				result = string.Concat(result, resultHash[9].ToString(StringResources.Resolver.GetString(996)), StringResources.Resolver.GetString(990));
			}

			// The closing pair comes from ComputeHash over everything appended so far, and unlike
			// the four steps it adds no separator, so the key ends with two formatted bytes. For
			// example, with all flags off the key is the index-1004 string, then three byte pairs
			// each followed by a separator, then one final pair.
			byte[] finalHash = StringResources.Resolver.ComputeHash(((Encoding)GetUnicodeEncoding()).GetBytes(result));
			result = (string)ConcatObjects(result, finalHash[1].ToString(StringResources.Resolver.GetString(996)));
			result += finalHash[9].ToString(StringResources.Resolver.GetString(996));
			return result;
		}

		/// <summary>
		/// Uses the same four-step layout and byte positions as BuildKeyFromFlags, with three
		/// differences: the first step reads the primary source, the fourth reads the header, and
		/// the fourth off branch uses EncodeBytes instead of ComputeHash. The two methods therefore
		/// give different keys for the same flags.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string BuildAlternateKey(bool includeFirst, bool includeSecond, bool includeThird, bool includeFourth)
		{
			string result = "";
			RSACryptoServiceProvider.UseMachineKeyStore = true;

			if (includeFirst)
			{
				byte[] firstHash = StringResources.Resolver.ComputeHash(((Encoding)GetUnicodeEncoding()).GetBytes((string)LoadPrimarySource()));
				result = (string)ConcatObjects(result, firstHash[3].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, firstHash[11].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}
			else
			{
				result = (string)FetchByIndex(1004);
			}

			if (includeSecond)
			{
				byte[] secondHash = (byte[])EncodeBytes(GetEncodedBytes(Encoding.Unicode, LoadQuaternarySource()));
				result += secondHash[3].ToString((string)FetchByIndex(996));
				result = (string)ConcatThreeStrings(result, secondHash[11].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}
			else
			{
				byte[] resultHash = (byte[])EncodeBytes(GetEncodedBytes(GetUnicodeEncoding(), result));
				result = (string)ConcatObjects(result, resultHash[15].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, resultHash[7].ToString((string)FetchByIndex(996)), StringResources.Resolver.GetString(990));
			}

			if (includeThird)
			{
				byte[] bufferHash = (byte[])EncodeBytes(GetEncodedBytes(GetUnicodeEncoding(), LoadBuffer()));
				result = (string)ConcatObjects(result, bufferHash[3].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, bufferHash[11].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}
			else
			{
				byte[] resultHash = (byte[])EncodeBytes(Encoding.Unicode.GetBytes(result));
				result = (string)ConcatObjects(result, resultHash[2].ToString(StringResources.Resolver.GetString(996)));
				result = (string)ConcatThreeStrings(result, resultHash[14].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}

			if (includeFourth)
			{
				byte[] headerHash = (byte[])EncodeBytes(GetEncodedBytes(GetUnicodeEncoding(), LoadHeader()));
				result = (string)ConcatObjects(result, headerHash[3].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, headerHash[11].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}
			else
			{
				byte[] resultHash = (byte[])EncodeBytes(GetEncodedBytes(GetUnicodeEncoding(), result));
				result = (string)ConcatObjects(result, resultHash[1].ToString((string)FetchByIndex(996)));
				result = (string)ConcatThreeStrings(result, resultHash[9].ToString((string)FetchByIndex(996)), FetchByIndex(990));
			}

			// As in BuildKeyFromFlags, the last two bytes come from ComputeHash of the complete
			// string and are appended without a separator.
			byte[] finalHash = StringResources.Resolver.ComputeHash(((Encoding)GetUnicodeEncoding()).GetBytes(result));
			result = (string)ConcatObjects(result, finalHash[1].ToString((string)FetchByIndex(996)));
			result = (string)ConcatObjects(result, finalHash[9].ToString((string)FetchByIndex(996)));
			return result;
		}

		/// <summary>
		/// The loaded flag is set before the lookup runs, so the lookup is tried only once per
		/// process. If it throws, the catch stores an empty string, and every later call returns
		/// that empty value without retrying.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string ReadManagementDeviceId()
		{
			if (CachedValue01Loaded)
			{
				return CachedValue01;
			}
			CachedValue01Loaded = true;
			try
			{
				string text = string.Empty;
				// Instances of the management class named by string 1018 are enumerated. The
				// enumerator is disposed in the finally block even when the loop ends by break or
				// by an exception.
				ManagementClass managementClass = new ManagementClass((string)FetchByIndex(1018));
				ManagementObjectCollection instances = (ManagementObjectCollection)GetManagementInstances(managementClass);
				ManagementObjectCollection.ManagementObjectEnumerator enumerator = (ManagementObjectCollection.ManagementObjectEnumerator)GetCollectionEnumerator(instances);
				try
				{
					while (MoveNextItem(enumerator))
					{
						ManagementObject item = (ManagementObject)GetCurrentItem(enumerator);
						// This per-item catch swallows errors from one instance's properties, so
						// the scan moves on to the next instance.
						try
						{
							if (text == string.Empty)
							{
								// An instance is skipped when property 1052 is absent or its value
								// is null.
								if (GetPropertyItem(GetProperties(item), FetchByIndex(1052)) == null)
								{
									continue;
								}
								if (GetPropertyValue(GetPropertyItem(item.Properties, StringResources.Resolver.GetString(1052))) == null)
								{
									continue;
								}
								text = ((PropertyData)GetPropertyItem(GetProperties(item), FetchByIndex(1052))).Value.ToString();
								// A value containing string 1078 is rejected by clearing text, and
								// the length check below then continues to the next instance.
								if (GetStringLength(text) > 0 && FindIndex(text, FetchByIndex(1078)) >= 0)
								{
									text = "";
								}
								// Property 1096 is upper-cased before the search for string 1118,
								// and a hit also rejects the instance.
								if (GetPropertyItem(item.Properties, FetchByIndex(1096)) != null
									&& GetPropertyValue(GetPropertyItem(GetProperties(item), StringResources.Resolver.GetString(1096))) != null
									&& FindIndex(ToUpperText(GetPropertyValue(item.Properties[StringResources.Resolver.GetString(1096)]).ToString()), FetchByIndex(1118)) >= 0)
								{
									text = "";
								}
								// A property 1140 value exactly equal to string 1170 or string
								// 1180 (case-sensitive comparison) also rejects the instance.
								if (GetPropertyItem(item.Properties, StringResources.Resolver.GetString(1140)) != null
									&& GetPropertyValue(item.Properties[(string)FetchByIndex(1140)]) != null)
								{
									if (GetPropertyValue(GetPropertyItem(GetProperties(item), StringResources.Resolver.GetString(1140))).ToString() == (string)FetchByIndex(1170))
									{
										text = "";
									}
									if (GetPropertyValue(GetPropertyItem(GetProperties(item), StringResources.Resolver.GetString(1140))).ToString() == (string)FetchByIndex(1180))
									{
										text = "";
									}
								}
								// Cleared text means keep scanning. Any non-empty value left here
								// is the first acceptable one and ends the loop.
								if (GetStringLength(text) == 0)
								{
									text = string.Empty;
									continue;
								}
								break;
							}
						}
						catch
						{
						}
					}
				}
				finally
				{
					if (enumerator != null)
					{
						DisposeObject(enumerator);
					}
				}
				if (AreEqual(text, string.Empty))
				{
					text = "";
				}
				CachedValue01 = text;
				// Only the text after the last backslash is kept: "A\B\C" becomes "C". A value
				// with no backslash stays whole, because Split returns it as the single element.
				if (GetStringLength(CachedValue01) > 0)
				{
					string[] parts = (string[])SplitText(CachedValue01, new char[] { '\\' });
					CachedValue01 = parts[parts.Length - 1];
				}
			}
			catch
			{
				CachedValue01 = "";
			}
			return CachedValue01;
		}

		/// <summary>
		/// Performs the same scan and once-only caching as ReadManagementDeviceId, using
		/// CachedValue02, but without the property 1096 check. An instance that method rejects for
		/// that reason can be accepted here.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string ReadManagementDeviceKey()
		{
			if (CachedValue02Loaded)
			{
				return CachedValue02;
			}
			CachedValue02Loaded = true;
			try
			{
				string text = string.Empty;
				ManagementClass managementClass = new ManagementClass((string)FetchByIndex(1018));
				ManagementObjectCollection instances = (ManagementObjectCollection)GetManagementInstances(managementClass);
				ManagementObjectCollection.ManagementObjectEnumerator enumerator = (ManagementObjectCollection.ManagementObjectEnumerator)GetCollectionEnumerator(instances);
				try
				{
					while (MoveNextItem(enumerator))
					{
						ManagementObject item = (ManagementObject)enumerator.Current;
						try
						{
							if (AreEqual(text, string.Empty))
							{
								if (((PropertyDataCollection)GetProperties(item))[StringResources.Resolver.GetString(1052)] == null)
								{
									continue;
								}
								if (GetPropertyValue(GetPropertyItem(GetProperties(item), FetchByIndex(1052))) == null)
								{
									continue;
								}
								text = GetPropertyValue(GetPropertyItem(item.Properties, FetchByIndex(1052))).ToString();
								if (GetStringLength(text) > 0 && text.IndexOf((string)FetchByIndex(1078)) >= 0)
								{
									text = "";
								}
								if (GetPropertyItem(item.Properties, StringResources.Resolver.GetString(1140)) != null
									&& ((PropertyData)GetPropertyItem(item.Properties, FetchByIndex(1140))).Value != null)
								{
									if (AreEqual(((PropertyData)GetPropertyItem(item.Properties, StringResources.Resolver.GetString(1140))).Value.ToString(), StringResources.Resolver.GetString(1170)))
									{
										text = "";
									}
									if (AreEqual(GetPropertyValue(GetPropertyItem(GetProperties(item), FetchByIndex(1140))).ToString(), StringResources.Resolver.GetString(1180)))
									{
										text = "";
									}
								}
								// The loop stops at the first instance whose property 1052 value
								// survives the filters. Otherwise text is reset and the next
								// instance is tried.
								if (GetStringLength(text) != 0)
								{
									break;
								}
								text = string.Empty;
							}
						}
						catch
						{
						}
					}
				}
				finally
				{
					if (enumerator != null)
					{
						DisposeObject(enumerator);
					}
				}
				if (AreEqual(text, string.Empty))
				{
					text = "";
				}
				CachedValue02 = text;
				if (CachedValue02.Length > 0)
				{
					// As in ReadManagementDeviceId, only the segment after the last backslash is
					// kept.
					string[] parts = (string[])SplitText(CachedValue02, new char[] { '\\' });
					CachedValue02 = parts[parts.Length - 1];
				}
			}
			catch
			{
				CachedValue02 = "";
			}
			return CachedValue02;
		}
	}
}
