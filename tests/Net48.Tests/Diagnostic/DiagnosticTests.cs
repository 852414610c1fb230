/*
 * Runs the Diagnostic program end to end and calls its bundle builder directly. The constructor
 * points DiagnosticPaths.DataDirectory at a new temporary folder holding one file per category and
 * seven recordings, each an hour older than the last. RunMain runs Program.Main on an STA thread
 * while a timer hands every newly shown form to the test, which clicks its buttons. The program
 * writes report.zip next to the application, and Cleanup removes it before and after each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Diagnostic.Bundle;
using Global.Config;
using Xunit;

namespace Net48.Tests
{
	public class DiagnosticTests : IDisposable
	{
		readonly string data = Path.Combine(Path.GetTempPath(), "diagnostic-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The location is fixed and shared by all tests, so each test must leave it empty.
		/// </summary>
		readonly string zipPath = Path.Combine(Application.StartupPath, "report.zip");

		public DiagnosticTests()
		{
			DiagnosticPaths.DataDirectory = data;
			Write(DiagnosticPaths.LogsDirectory, "app.log");
			Write(DiagnosticPaths.StackTracesDirectory, "crash.txt");
			Write(DiagnosticPaths.PerfettoDirectory, "trace.pftrace");
			for (int i = 0; i < 7; i++)
				File.SetLastWriteTimeUtc(Write(DiagnosticPaths.RecordingsDirectory, "r" + i + ".rec"), DateTime.UtcNow.AddHours(-i));
			Cleanup();
		}

		public void Dispose()
		{
			Cleanup();
			Directory.Delete(data, true);
		}

		void Cleanup()
		{
			// A folder named report.zip, left by the unwritable-output test, has to be removed as
			// well as a file.
			if (Directory.Exists(zipPath)) Directory.Delete(zipPath);
			if (File.Exists(zipPath)) File.Delete(zipPath);
		}

		static string Write(string dir, string name)
		{
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, name);
			File.WriteAllText(path, name);
			return path;
		}

		/// <summary>Runs Program.Main on an STA thread; <paramref name="onForm"/> sees each form it opens.</summary>
		static void RunMain(Action<Form> onForm)
		{
			Exception error = null;
			// The Windows Forms timer ticks on the thread that created it. It therefore fires only
			// once Main runs its message loop on this thread.
			var thread = new Thread(() =>
			{
				var seen = new System.Collections.Generic.HashSet<Form>();
				using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
				{
					timer.Tick += (s, e) =>
					{
						foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
							if (f.Visible && seen.Add(f)) onForm(f);
					};
					timer.Start();
					// An exception in Main is stored and checked on the test thread, because an
					// assertion on this thread would not fail the test.
					try { Diagnostic.Program.Main(); } catch (Exception ex) { error = ex; }
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "Main did not end");
			Assert.Null(error);
		}

		/// <summary>
		/// Looks only at the form's direct children and fails unless exactly one has this text.
		/// </summary>
		static Control Find(Form f, string text) => f.Controls.Cast<Control>().Single(c => c.Text == text);

		[Fact]
		public void Cancel_CollectsNothing()
		{
			RunMain(f =>
			{
				if (f is Diagnostic.OptionsForm) ((Button)Find(f, "Cancel")).PerformClick();
			});
			Assert.False(File.Exists(zipPath));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Collect_WritesRequestedEntries(bool stackTraces)
		{
			RunMain(f =>
			{
				if (!(f is Diagnostic.OptionsForm)) return;
				// The options form has exactly one check box, and it chooses whether stack traces
				// are collected.
				f.Controls.OfType<CheckBox>().Single().Checked = stackTraces;
				((Button)Find(f, "Collect")).PerformClick();
			});
			using (var zip = ZipFile.OpenRead(zipPath))
			{
				var names = zip.Entries.Select(e => e.FullName).ToList();
				Assert.Contains("environment.txt", names);
				Assert.Contains("logs/app.log", names);
				// Perfetto traces are never requested here, so they must be absent even though a
				// file exists.
				Assert.DoesNotContain("perfetto/trace.pftrace", names);
				Assert.Equal(stackTraces, names.Contains("stacktraces/crash.txt"));
				Assert.Equal(new[] { "r0", "r1", "r2", "r3", "r4" },
					names.Where(n => n.StartsWith("recordings/")).Select(n => Path.GetFileNameWithoutExtension(n)).OrderBy(n => n));
				using (var r = new StreamReader(zip.GetEntry("build-id.txt").Open()))
					Assert.Equal(BuildInfo.BuildId, r.ReadToEnd());
			}
		}

		[Fact]
		public void Collect_UnwritableOutput_ShowsErrorBox()
		{
			Directory.CreateDirectory(zipPath); // report.zip taken by a folder: the archive cannot be written
			string caption = null;
			RunMain(f =>
			{
				if (f is Diagnostic.OptionsForm) ((Button)Find(f, "Collect")).PerformClick();
				else if (f.Text == "Diagnostic error") { caption = f.Text; f.Close(); }
			});
			Assert.Equal("Diagnostic error", caption);
		}

		[Fact]
		public void Build_UnreadableItem_IsAnError_NotAnException()
		{
			var log = Path.Combine(DiagnosticPaths.LogsDirectory, "app.log");
			var output = Path.Combine(data, "out.zip");
			BundleResult result;
			// Opening the log with FileShare.None makes it unreadable while the bundle is built.
			using (new FileStream(log, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				result = DiagnosticBundleBuilder.Build(new BundleRequest { OutputZipPath = output, IncludeLogs = true });
			Assert.False(result.Succeeded);
			Assert.Equal(output, result.ZipPath);
			// A failed build still reports the archive path, and the error begins with the path of
			// the unreadable file.
			Assert.Contains(result.Errors, e => e.StartsWith(log));
		}

		[Fact]
		public void Build_OutputInMissingFolder_Fails()
		{
			// When the output folder does not exist no archive is written, so ZipPath is null and
			// there is exactly one error.
			var result = DiagnosticBundleBuilder.Build(new BundleRequest { OutputZipPath = Path.Combine(data, "none", "r.zip"), IncludeLogs = true });
			Assert.False(result.Succeeded);
			Assert.Null(result.ZipPath);
			Assert.Single(result.Errors);
		}
	}
}
