/*
 * Writes per-user (HKCU) registry entries: URL-protocol ProgIds under Software\Classes, Open With
 * entries for each import extension, and Windows Error Reporting local-dump settings.
 * UpdateRegistry picks the exe for each ProgId and calls DoUpdateRegistry. That method writes each
 * key through EditKey, which opens or creates the key once per change. GetProdExePath finds the
 * highest installed build, and RemoveProgId deletes the ProgId trees again. Failures are only
 * logged.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Linq;

namespace Desktop
{
	class Registry
	{
		internal static readonly string[] CrashDumpExes = new string[] {
			"CefSharp.BrowserSubprocess.exe",
			"Jaltetra.exe"
		};
		/// <summary>
		/// The native and the 32-bit WOW6432Node views of LocalDumps get the same settings.
		/// </summary>
		internal static readonly string[] WerPaths = new string[] {
			@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps",
			@"SOFTWARE\WOW6432Node\Microsoft\Windows\Windows Error Reporting\LocalDumps"
		};

		internal static void UpdateRegistry()
		{
			try
			{
				// The command to run should point to the parent-most exe, so it's able to do updates.
				// By default, we use the location of our own exe, since the current process might
				// be a child of an updated parent anyway.
				var runExe = Assembly.GetExecutingAssembly().Location;
				// Update the registry to the /current/ exe if there is one., since we want logging in
				// to use the updated one, not the one that happens to be c# used to do the login.
				// This won't really be valid for dev builds, where there could be /Release/Jaltetra.exe
				// AND /Debug/Jaltetra.exe. What do we want both?
				if (!Build.IsDevBuild() && GetProdExePath() != null)
				{
					// Non-dev builds point the login protocol at the newest installed exe instead
					// of the running assembly.
					runExe = GetProdExePath();
				}

				// Update the "proper" mime associations for jaltetra and jaltetra-login protocols for both the
				// prod and dev apps. The prod app can overwrite what the other writes just by virtue
				// of not having IsDevBuild() checks.
				DoUpdateRegistry("Jaltetra", "Jaltetra-Login", string.Format("\"{0}\" \"%1\"", runExe));
				// Jaltetra is registered only when an installed build exists; a dev build also
				// registers JaltetraDev against its own exe.
				if (GetProdExePath() != null)
				{
					DoUpdateRegistry("Jaltetra", "Jaltetra", string.Format("\"{0}\" \"%1\"", GetProdExePath()));
				}

				// Give special overrides to the registry for dev builds
				if (Build.IsDevBuild())
				{
					DoUpdateRegistry("Jaltetra (Dev)", "JaltetraDev",
						string.Format("\"{0}\" \"%1\"", Assembly.GetExecutingAssembly().Location));
				}
			}
			catch (Exception e)
			{
				// A failure skips the remaining writes; keys already written stay.
				Logging.Exception(e, "UpdateRegistry");
			}
		}

		internal static void RemoveProgId()
		{
			try
			{
				// Each tree is deleted only if present, since DeleteSubKeyTree throws for a
				// missing key.
				EditKey(@"Software\Classes", (key) =>
				{
					if (key.OpenSubKey("Jaltetra") != null)
					{
						key.DeleteSubKeyTree("Jaltetra");
					}
					if (key.OpenSubKey("JaltetraDev") != null)
					{
						key.DeleteSubKeyTree("JaltetraDev");
					}
					if (key.OpenSubKey("Jaltetra-Login") != null)
					{
						key.DeleteSubKeyTree("Jaltetra-Login");
					}
				});
			}
			catch (Exception e)
			{
				Logging.Exception(e, "RemoveProgId");
			}
		}

		private static void DoUpdateRegistry(string friendlyName, string progId, string startupCommand)
		{
			// Add a command for the jaltetra protocol. The actual executable will parse further command
			// line arguments to figure out the most up-to-date version of itself and run that to maintain
			// Chrome toolbar configuration across updates.
			var key = string.Format(@"Software\Classes\{0}", progId);
			EditKey(key, (regKey) =>
				{
					// The default value is the display name; the empty "URL Protocol" value is
					// what marks the ProgId as a URL scheme.
					regKey.SetValue(null, friendlyName);
				});
			EditKey(key, (regKey) =>
				{
					regKey.SetValue("URL Protocol", "");
				});
			// Default icons
			key = string.Format(@"Software\Classes\{0}\DefaultIcon", progId);
			if (GetProdExePath() != null)
			{
				EditKey(key, (regKey) =>
				{
					regKey.SetValue(null, Path.Combine(new FileInfo(GetProdExePath()).DirectoryName, "app.ico"));
				});
			}
			key = string.Format(@"Software\Classes\{0}\shell\open", progId);
			EditKey(key, (regKey) =>
				{
					regKey.SetValue("FriendlyAppName", friendlyName);
				});
			// The command looks like "C:\...\Jaltetra.exe" "%1"; Windows puts the opened URL in
			// place of %1.
			key = string.Format(@"Software\Classes\{0}\shell\open\command", progId);
			EditKey(key, (regKey) =>
				{
					regKey.SetValue(null, startupCommand);
				});


			// Add an entry to each file extension in the "Open With" list, to help users
			// locate their build or location of their updater. This only matters if their
			// default program is set to notepad for DAT files or something.
			foreach (var extension in ApplicationController.ImportFileExtensions)
			{
				UpdateFileExtension(extension, progId);
			}
			// Runs on every DoUpdateRegistry call and writes the same values each time.
			SetWERSettings();
		}

		private static void UpdateFileExtension(string extension, string progId)
		{
			var key = string.Format(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}\OpenWithProgids", extension);
			EditKey(key, (regKey) =>
			{
				regKey.SetValue(progId, new byte[0]);
			});
		}

		private static void SetWERSettings()
		{
			// The Windows Error Reporting configuration that tells Windows to dump core for our executable
			// https://msdn.microsoft.com/en-us/library/windows/desktop/bb787181

			foreach (var path in WerPaths)
			{
				foreach (var exe in CrashDumpExes)
				{
					// e.g. ...\LocalDumps\Jaltetra.exe; DumpCount 10 caps how many dumps Windows
					// keeps for that exe.
					var key = string.Format(@"{0}\{1}", path, exe);
					EditKey(key, (regKey) =>
					{
						regKey.SetValue("DumpCount", 10, RegistryValueKind.DWord);
					});
					EditKey(key, (regKey) =>
					{
						regKey.SetValue("DumpType", 1, RegistryValueKind.DWord);
					});
				}
			}
		}

		/// <summary>
		/// Opens the key writable, creating it under HKCU if missing. It runs the action, then
		/// closes the key when the using block ends.
		/// </summary>
		private static bool EditKey(string key, Action<RegistryKey> action)
		{
			using (RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				if (key == null)
				{
					Logging.Error("Could not open registry key: " + regKey);
					return false;
				}
				action.Invoke(regKey);
				return true;
			}
		}

		private static int DirToBuildNumber(string dir)
		{
			// Folder app-1.2.3 yields "1.2.3" for Version.Parse; a remainder that is not a version
			// makes Parse throw.
			var buildString = Path.GetFileName(dir).Substring("app-".Length);
			return Build.GetBuildNumber(Version.Parse(buildString));
		}
		private static string GetProdExePath()
		{
			var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			var appDir = Path.Combine(localAppData, "Jaltetra");

			// No installed application folder means no installed build.
			if (!Directory.Exists(appDir))
			{
				return null;
			}
			var appDirs = Directory.GetDirectories(appDir, "app-*");

			// Takes the folder with the highest build number; with no app-* folders the result is
			// null.
			var dir = appDirs.OrderBy(DirToBuildNumber).LastOrDefault();
			if (dir != null)
			{
				return Path.Combine(dir, "Jaltetra.exe");
			}
			else
			{
				return null;
			}
		}

	}
}
