/*
 * File and web helpers for the windows: opening links in the default browser, web clients on the
 * system proxy, safe file names, the folder last chosen for saving, and per-user temp folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Desktop.Properties;

namespace Desktop
{
    static class IoUtils
    {
        /// <summary>
        /// The characters ValidFileName keeps besides letters and digits.
        /// </summary>
        const string FileNameSymbols = ".-_ ()";

        public static void OpenLink(IWin32Window owner, string url)
        {
            try
            {
                // Given a URL, Process.Start hands it to the shell, which opens the default
                // handler.
                Process.Start(url);
            }
            catch (Exception e)
            {
                Logging.Error("Could not open link " + url + ": " + e.Message);
                MessageBox.Show(owner, Localization._("The link could not be opened."), Localization._("Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static WebClient CreateWebClient()
        {
            var proxy = WebRequest.GetSystemWebProxy();
            // Uses the system proxy with the current Windows user's credentials, for proxies that
            // require authentication.
            proxy.Credentials = CredentialCache.DefaultCredentials;
            return new WebClient { Proxy = proxy, UseDefaultCredentials = true };
        }

        public static string ValidFileName(string fileName)
        {
            // Every other character, path separators and colons included, becomes '_' and the
            // length is kept: "a/b:c.txt" becomes "a_b_c.txt".
            return new string(fileName.Select(c => char.IsLetterOrDigit(c) || FileNameSymbols.IndexOf(c) >= 0 ? c : '_').ToArray());
        }

        public static string GetLastUserChosenDirectory()
        {
            var directory = Settings.Default.LastUserChosenDirectory;
            // A folder that was never saved or has since been deleted falls back to My Documents.
            return !string.IsNullOrEmpty(directory) && Directory.Exists(directory)
                ? directory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public static void SetLastUserChosenDirectory(string directory)
        {
            Settings.Default.LastUserChosenDirectory = directory;
            Settings.Default.Save();
        }

        public static string GetTempFolderPath(string userId)
        {
            // A per-user folder under the system temp path; the downloaders cache their files
            // here.
            return Path.Combine(Path.GetTempPath(), "Jaltetra", userId);
        }
    }
}
