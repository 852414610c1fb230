using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace Global.GlobalSettings
{
	/// <summary>The product's settings.</summary>
	public static class GlobalSettings
	{
		public static SettingsFile Settings { get; } = new SettingsFile();
	}

	/// <summary>
	/// An INI file: <c>[section]</c> lines, then <c>group.key = value</c> lines. It is read on every call, so
	/// changes apply without a restart.
	/// </summary>
	public sealed class SettingsFile
	{
		public string FilePath { get; set; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Program", "settings.ini");

		/// <summary>The value of <paramref name="key"/>, or <paramref name="defaultValue"/> when it is missing or,
		/// unless <paramref name="throwOnError"/>, when it cannot be read as <typeparamref name="T"/>.</summary>
		public T ReadSetting<T>(string section, string group, string key, T defaultValue, bool throwOnError)
		{
			try
			{
				if (!File.Exists(FilePath)) return defaultValue;
				string current = null, name = group + "." + key;
				foreach (var raw in File.ReadAllLines(FilePath))
				{
					var line = raw.Trim();
					if (line.StartsWith("[") && line.EndsWith("]"))
						current = line.Substring(1, line.Length - 2).Trim();
					else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') > 0
						&& string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), name, StringComparison.OrdinalIgnoreCase))
						return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, line.Substring(line.IndexOf('=') + 1).Trim());
				}
				return defaultValue;
			}
			catch (Exception) when (!throwOnError)
			{
				return defaultValue;
			}
		}
	}
}
