/*
 * Runs the collector as a sequence: set the culture, ask for options, build report.zip in the
 * startup folder under a splash, then select the archive in Explorer or list the build errors.
 * Exceptions inside the try are shown in an error box.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Diagnostic.Bundle;
using Diagnostic.Properties;

using Global.Config;

namespace Diagnostic
{
	/// <summary>Entry point of the Diagnostic collector (QA-tool).</summary>
	internal static class Program
	{
		/// <summary>
		/// Console entry: options → pack into <c>report.zip</c> next to itself → open the folder.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			// Runs before any form so resource strings use the product culture. It sits outside
			// the try, so an invalid culture name is not caught here.
			ApplyProductCulture();
			try
			{
				Application.EnableVisualStyles();
				bool includeStackTraces;
				using (var options = new OptionsForm())
				{
					// Cancelling or closing the dialog ends the program with nothing collected.
					if (options.ShowDialog() != DialogResult.OK) return;

					// Copied out before the using block disposes the form.
					includeStackTraces = options.IncludeStackTraces;
				}

				BundleResult result;
				// The splash stays up only for the Build call and is disposed when Build returns
				// or throws.
				using (var splash = new Global.SpecialForms.Splash(Strings.SplashAnalyzing, true))
				result = DiagnosticBundleBuilder.Build(new BundleRequest
				{
					OutputZipPath = Path.Combine(Application.StartupPath, "report.zip"),
					BuildId = BuildInfo.BuildId,
					IncludeEnvironment = true,
					IncludeLogs = true,
					IncludeTraces = true,
					IncludeCounters = true,
					IncludePerfetto = false,
					IncludeMiniDumps = true,
					IncludeLegacyExtras = true,
					IncludeRecentRecordings = true,
					RecordingsDirectory = DiagnosticPaths.RecordingsDirectory,
					IncludeStackTraces = includeStackTraces,
				});
				// Passing /select with the quoted path opens the folder with the archive
				// highlighted, and the quotes keep paths that contain spaces intact.
				if (result.Succeeded)
					try { Process.Start("explorer.exe", "/select, \"" + result.ZipPath + "\""); }
					catch (Exception) { /* the archive is collected, the folder just did not open */ }
				else
					MessageBox.Show(Strings.ArchiveError + Environment.NewLine + string.Join(Environment.NewLine, result.Errors),
						Strings.DiagnosticErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), Strings.DiagnosticErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error,
					MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// Applies the product culture to the current thread.
		/// </summary>
		internal static void ApplyProductCulture()
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(BuildInfo.ProductCulture);
			System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(BuildInfo.ProductUICulture);
		}
	}
}
