using System;
using System.IO;

namespace Global.Config
{
	/// <summary>Where the product keeps the files a diagnostic bundle collects.</summary>
	public static class DiagnosticPaths
	{
		/// <summary>The product's data folder; every folder below lies under it.</summary>
		public static string DataDirectory { get; set; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Program");

		public static string LogsDirectory { get { return Path.Combine(DataDirectory, "Logs"); } }
		public static string TracesDirectory { get { return Path.Combine(DataDirectory, "Traces"); } }
		public static string CountersDirectory { get { return Path.Combine(DataDirectory, "Counters"); } }
		public static string PerfettoDirectory { get { return Path.Combine(DataDirectory, "Perfetto"); } }
		public static string MiniDumpsDirectory { get { return Path.Combine(DataDirectory, "CrashDumps"); } }
		public static string StackTracesDirectory { get { return Path.Combine(DataDirectory, "StackTraces"); } }
		/// <summary>Files of older product versions (settings and logs left by them).</summary>
		public static string LegacyExtrasDirectory { get { return Path.Combine(DataDirectory, "Legacy"); } }
		public static string RecordingsDirectory { get { return Path.Combine(DataDirectory, "Recordings"); } }
	}
}
