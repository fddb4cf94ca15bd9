/*
 * Checks that Registry.UpdateRegistry writes URL protocol handlers, an icon, a file association
 * and a crash dump count under the current user's hive, pointing them at the newest installed app
 * folder. With no installed folder, the login protocol points at the running test assembly. The
 * uninstall switch passed to ApplicationController.Start removes both protocol keys.
 */
using System;
using System.IO;
using Xunit;
using Win32Registry = Microsoft.Win32.Registry;

namespace Desktop.Tests
{
    public class RegistryTests
    {
        /// <summary>
        /// Reads a value under the current user's hive, returning null when the key is missing; a
        /// null name reads the key's default value.
        /// </summary>
        static object Value(string key, string name = null)
        {
            using (var regKey = Win32Registry.CurrentUser.OpenSubKey(key))
            {
                return regKey == null ? null : regKey.GetValue(name);
            }
        }

        [Fact]
        public void RegistersTheNewestBuildAndUninstallRemovesIt()
        {
            // Without an installed build the login protocol runs this exe.
            Registry.UpdateRegistry();
            // The command has the form "\"<exe>\" \"%1\"", where %1 is the URL passed to the
            // program.
            Assert.Equal(string.Format("\"{0}\" \"%1\"", typeof(Registry).Assembly.Location), Value(@"Software\Classes\Jaltetra-Login\shell\open\command"));

            var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltetra");
            Directory.CreateDirectory(Path.Combine(appDir, "app-1.2.3"));
            // 1.10.0 must be chosen over 1.2.3, so versions are compared as numbers; compared as
            // text, "1.2.3" would sort after "1.10.0".
            Directory.CreateDirectory(Path.Combine(appDir, "app-1.10.0"));
            try
            {
                Registry.UpdateRegistry();
            }
            finally
            {
                // The folders are removed after registration; the registry keeps paths into them,
                // which the asserts compare as strings only.
                Directory.Delete(appDir, true);
            }
            var exe = Path.Combine(appDir, "app-1.10.0", "Jaltetra.exe");
            var command = string.Format("\"{0}\" \"%1\"", exe);
            Assert.Equal("Jaltetra", Value(@"Software\Classes\Jaltetra"));
            Assert.Equal("", Value(@"Software\Classes\Jaltetra", "URL Protocol"));
            Assert.Equal(command, Value(@"Software\Classes\Jaltetra\shell\open\command"));
            Assert.Equal(command, Value(@"Software\Classes\Jaltetra-Login\shell\open\command"));
            Assert.Equal(Path.Combine(appDir, "app-1.10.0", "app.ico"), Value(@"Software\Classes\Jaltetra\DefaultIcon"));
            // Mono reads the empty value back as missing: the key shows it was written.
            Assert.NotNull(Win32Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.docx\OpenWithProgids"));
            Assert.Equal(10, Value(Registry.WerPaths[1] + @"\Jaltetra.exe", "DumpCount"));

            // Start returns false for the uninstall switch.
            Assert.False(Ui.Run(() => ApplicationController.Instance.Start(new[] { "--squirrel-uninstall" })));
            Assert.Null(Value(@"Software\Classes\Jaltetra"));
            Assert.Null(Value(@"Software\Classes\Jaltetra-Login"));
        }
    }
}
