/*
 * Runs the built helper as a separate dotnet process against a fresh temporary install folder
 * holding a 2022.1/Formats directory, then checks which files and folders remain. Each test writes
 * zip packages with a single entry sub/a.txt containing "a", passes an argument template to Run,
 * and asserts on the folder afterwards. xUnit makes a new instance per test, so each test gets its
 * own folder, which Dispose deletes recursively.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace SyveTia.InstallerHelper.FormatsLegacy.Tests
{
	// Runs the built program as the installer does, on an install folder made in a temporary folder.
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so installPath is already set when
		/// formats is built from it.
		/// </summary>
		private readonly string installPath = Directory.CreateTempSubdirectory().FullName;
		private readonly string formats;

		public ProgramTests()
		{
			formats = Path.Combine(installPath, "2022.1", "Formats");
			Directory.CreateDirectory(formats);
		}

		public void Dispose()
		{
			Directory.Delete(installPath, true);
		}

		private void WritePackage(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
			using (StreamWriter writer = new StreamWriter(zip.CreateEntry("sub/a.txt").Open()))
				writer.Write("a");
		}

		private void Run(string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
			start.ArgumentList.Add("SyveTia.InstallerHelper.FormatsLegacy.dll");
			// The template's {0} becomes the install path and the result is split on spaces; ""
			// yields no arguments at all, while "/action= /installPath=X" yields "/action=" with
			// an empty value.
			foreach (string argument in string.Format(arguments, installPath).Split(' ', StringSplitOptions.RemoveEmptyEntries))
				start.ArgumentList.Add(argument);
			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				// Every test expects exit code 0, including the incomplete and unknown argument
				// cases and the broken package case.
				Assert.Equal(0, process.ExitCode);
			}
		}

		[Fact]
		public void InstallUnpacksEachPackageIntoAFolderNamedAfterIt()
		{
			WritePackage(Path.Combine(formats, "Report.wez"));

			Run("/action=install /installPath={0}");

			Assert.Equal("a", File.ReadAllText(Path.Combine(formats, "Report", "sub", "a.txt")));
		}

		[Theory]
		[InlineData("rollback")]
		[InlineData("uninstall")]
		public void RollbackAndUninstallRemoveTheFoldersOfPackagesStillThere(string action)
		{
			WritePackage(Path.Combine(formats, "Report.wez"));
			// Report's folder exists beforehand and must go, Gone has no matching package and must
			// stay, and Report.wez itself must survive.
			Directory.CreateDirectory(Path.Combine(formats, "Report", "sub"));
			Directory.CreateDirectory(Path.Combine(formats, "Gone"));

			Run("/action=" + action + " /installPath={0}");

			Assert.False(Directory.Exists(Path.Combine(formats, "Report")));
			Assert.True(File.Exists(Path.Combine(formats, "Report.wez")));
			Assert.True(Directory.Exists(Path.Combine(formats, "Gone")));
		}

		[Theory]
		[InlineData("")]
		[InlineData("/action=install")]
		[InlineData("/installPath={0}")]
		[InlineData("/action= /installPath={0}")]
		[InlineData("/Action=install /installPath={0}")]
		[InlineData("/action=repair /installPath={0}")]
		[InlineData("/action=commit /installPath={0}")]
		public void CommitAndIncompleteOrUnknownArgumentsChangeNothing(string arguments)
		{
			// kept.txt shows that nothing was deleted and the missing sub folder shows that
			// nothing was unpacked; the /Action case checks that the option name is
			// case-sensitive.
			WritePackage(Path.Combine(formats, "Report.wez"));
			string kept = Path.Combine(formats, "Report", "kept.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(kept));
			File.WriteAllText(kept, "");

			Run(arguments);

			Assert.True(File.Exists(kept));
			Assert.False(Directory.Exists(Path.Combine(formats, "Report", "sub")));
		}

		[Fact]
		public void InstallSkipsUnlistedVersionsAndVersionsWithoutFormatsFolder()
		{
			string unlisted = Path.Combine(installPath, "1999.1", "Formats");
			WritePackage(Path.Combine(unlisted, "Report.wez"));
			// This package sits directly under the version folder, with no Formats folder between
			// them.
			WritePackage(Path.Combine(installPath, "2021.1", "Report.wez"));

			Run("/action=install /installPath={0}");

			Assert.False(Directory.Exists(Path.Combine(unlisted, "Report")));
			Assert.False(Directory.Exists(Path.Combine(installPath, "2021.1", "Report")));
		}

		[Fact]
		public void InstallMatchesUpperCaseExtensionAndGoesOnPastABrokenPackage()
		{
			// A file that is not a zip must not stop the later packages from unpacking.
			File.WriteAllText(Path.Combine(formats, "Broken.wez"), "not a zip");
			WritePackage(Path.Combine(formats, "Upper.WEZ"));
			WritePackage(Path.Combine(formats, "Zed.wez"));

			Run("/action=install /installPath={0}");

			Assert.True(File.Exists(Path.Combine(formats, "Upper", "sub", "a.txt")));
			Assert.True(File.Exists(Path.Combine(formats, "Zed", "sub", "a.txt")));
		}

		[Fact]
		public void RepeatedInstallReplacesTheOldContents()
		{
			WritePackage(Path.Combine(formats, "Report.wez"));
			Run("/action=install /installPath={0}");
			// The second install must remove this file, so unpacking replaces the folder rather
			// than merging into it.
			File.WriteAllText(Path.Combine(formats, "Report", "stale.txt"), "");

			Run("/action=install /installPath={0}");

			Assert.False(File.Exists(Path.Combine(formats, "Report", "stale.txt")));
			Assert.True(File.Exists(Path.Combine(formats, "Report", "sub", "a.txt")));
		}
	}
}
