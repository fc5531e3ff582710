/*
 * Acts as a command-line helper driven by /action= and /installPath= arguments that extracts or
 * removes .wez archives in the Formats subfolder of each listed version folder under the install
 * path. "install" extracts each .wez archive into a sibling folder named after the file without
 * its extension, "rollback" and "uninstall" delete those folders and keep the archives, and
 * "commit" does nothing. Both directions build paths from GetLegacyDirectoryList and the same
 * naming rule, so removal finds exactly what expansion created. Most errors are caught and
 * ignored, so one bad archive does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace SyveTia.InstallerHelper.FormatsLegacy
{
	class Program
	{
		static void Main(string[] args)
		{
			// With no arguments the helper exits without touching the disk.
			if (args.Length == 0) return;

			string operation = ParseArgument(args, "action");
			string installPath = ParseArgument(args, "installPath");

			// ParseArgument returns an empty string for a missing or valueless option, so both
			// options must carry a value.
			if (string.IsNullOrEmpty(operation) || string.IsNullOrEmpty(installPath)) return;

			// Matching is case-sensitive, so "Install" falls through to the default branch and
			// does nothing.
			switch (operation)
			{
				case "install":
					Install(installPath);
					break;
				case "commit":
					Commit(installPath);
					break;
				case "rollback":
					Rollback(installPath);
					break;
				case "uninstall":
					Uninstall(installPath);
					break;
				default:
					// Ignore all other operations
					break;
			}
		}

		private static void Install(string installPath)
		{
			ExpandLegacyFormats(installPath);
		}

		private static void Commit(string installPath)
		{
		}

		private static void Rollback(string installPath)
		{
			DeleteLegacyFormats(installPath);
		}

		private static void Uninstall(string installPath)
		{
			DeleteLegacyFormats(installPath);
		}

		/// <summary>
		/// Names are relative to the install path; adding one here makes both expansion and
		/// deletion cover it.
		/// </summary>
		private static List<string> GetLegacyDirectoryList()
		{
			return new List<string>
			{
				"9.2.2",
				"9.3",
				"2008.1",
				"2008.2",
				"2008.3",
				"2008.4",
				"2009.1",
				"2009.2",
				"2009.3",
				"2009.4",
				"2010.1",
				"2010.2",
				"2010.3",
				"2010.4",
				"2011.1",
				"2011.2",
				"2011.3",
				"2011.4",
				"2012.1",
				"2012.2",
				"2012.3",
				"2012.4",
				"2013.1",
				"2013.2",
				"2013.3",
				"2014.1",
				"2015.1",
				"2016.1",
				"2017.1",
				"2018.1",
				"2018.2",
				"2019.1",
				"2019.2",
				"2020.1",
				"2021.1",
				"2022.1"
			};
		}

		private static void ExpandLegacyFormats(string installPath)
		{
			List<string> directoryList = GetLegacyDirectoryList();

			foreach (string directory in directoryList)
			{
				// For example, installPath C:\App and "2010.1" give C:\App\2010.1\Formats.
				string directoryPath = Path.Combine(Path.Combine(installPath, directory), "Formats");

				if (Directory.Exists(directoryPath))
				{
					// Source and target are the same folder, so the extracted folders sit beside
					// their archives.
					ExpandDirectoryWEZFiles(directoryPath, directoryPath);
				}
			}
		}

		private static void DeleteLegacyFormats(string installPath)
		{
			List<string> directoryList = GetLegacyDirectoryList();

			foreach (string directory in directoryList)
			{
				string directoryPath = Path.Combine(Path.Combine(installPath, directory), "Formats");

				if (Directory.Exists(directoryPath))
				{
					DeleteDirectoryWEZFiles(directoryPath);
				}
			}
		}

		/// <summary>
		/// The first argument that starts with the tag wins, so "/action=install" yields "install"
		/// and later duplicates are ignored.
		/// </summary>
		private static string ParseArgument(string[] args, string option)
		{
			string value = string.Empty;
			string optionTag = $"/{option}=";

			foreach (string arg in args)
			{
				if (arg.StartsWith(optionTag))
				{
					// A bare "/action=" leaves the value empty.
					if (optionTag.Length >= arg.Length)
						break;

					value = arg.Substring(optionTag.Length);
					break;
				}
			}

			return value;
		}

		private static void ExpandDirectoryWEZFiles(string sourceDirectoryPath, string targetDirectoryPath)
		{
			try
			{
				if (Directory.Exists(sourceDirectoryPath))
				{
					DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirectoryPath);
					FileInfo[] filesInDirectory = directoryInfo.GetFiles();

					foreach (FileInfo file in filesInDirectory)
					{
						if (string.Compare(file.Extension, ".wez", StringComparison.OrdinalIgnoreCase) == 0)
						{
							ExpandSingleWEZFile(file.FullName, targetDirectoryPath);
						}
					}
				}
			}
			catch
			{
			}
		}

		private static void DeleteDirectoryWEZFiles(string sourceDirectoryPath)
		{
			try
			{
				if (Directory.Exists(sourceDirectoryPath))
				{
					DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirectoryPath);
					FileInfo[] filesInDirectory = directoryInfo.GetFiles();

					foreach (FileInfo file in filesInDirectory)
					{
						if (string.Compare(file.Extension, ".wez", StringComparison.OrdinalIgnoreCase) == 0)
						{
							// This mirrors the naming in ExpandSingleWEZFile (Foo.wez maps to
							// Formats\Foo), so only folders whose .wez archive is still present
							// are removed.
							string expandedFormatDirectory = Path.Combine(sourceDirectoryPath, Path.GetFileNameWithoutExtension(file.Name));
							RemoveDirectory(expandedFormatDirectory);
						}
					}
				}
			}
			catch
			{
			}
		}

		private static void ExpandSingleWEZFile(string wezFilePath, string targetDirectoryPath)
		{
			try
			{
				if (File.Exists(wezFilePath))
				{
					string expandedDirectoryPath = Path.Combine(targetDirectoryPath, Path.GetFileNameWithoutExtension(wezFilePath));

					// ExtractToDirectory throws if a target file already exists, so the old folder
					// is cleared first and a repeated install replaces its contents.
					if (Directory.Exists(expandedDirectoryPath))
						Directory.Delete(expandedDirectoryPath, true);

					Directory.CreateDirectory(expandedDirectoryPath);

					ZipFile.ExtractToDirectory(wezFilePath, expandedDirectoryPath);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// A missing folder is a no-op, and deletion failures are ignored.
		/// </summary>
		private static void RemoveDirectory(string directoryPath)
		{
			try
			{
				if (Directory.Exists(directoryPath))
				{
					Directory.Delete(directoryPath, true);
				}
			}
			catch
			{
			}
		}
	}
}
