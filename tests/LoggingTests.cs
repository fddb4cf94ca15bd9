/*
 * Covers Logging and Localization. Each Logging level writes a tagged line to standard error. A
 * logged exception produces exactly one error line and, later, a crash report file that contains
 * its message. Localization picks a catalogue language from the thread's UI culture, falls back to
 * English or to the text as written, and fills named placeholders. LocalizationTests records the
 * UI culture when it is built and restores it in Dispose, because each test changes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Desktop.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LevelsReachTheHostLogAndExceptionsAreReported()
        {
            // This is the folder where the crash report for the logged exception is expected to
            // appear.
            var crashes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HockeyApp", "Crashes");
            var log = new StringWriter();
            var error = Console.Error;
            // Standard error is swapped for a StringWriter to capture the log lines; it is put
            // back in finally even if a logging call throws.
            Console.SetError(log);
            try
            {
                Logging.Data("a data line");
                Logging.Info("an info line");
                Logging.Warn("a warning");
                Logging.Error("an error");
                Logging.NoCommit("a reminder");
                Logging.Exception(new ArgumentException("reported " + Guid.NewGuid()));
            }
            finally
            {
                Console.SetError(error);
            }
            var lines = log.ToString().Split('\n');
            // Data lines carry the caller's file name, then the member name and the message,
            // ending in "LevelsReachTheHostLogAndExceptionsAreReported: a data line".
            Assert.Contains(lines, l => l.Contains("DATA LoggingTests.cs:") && l.EndsWith("LevelsReachTheHostLogAndExceptionsAreReported: a data line"));
            Assert.Contains(lines, l => l.Contains("INFO") && l.Contains("an info line"));
            Assert.Contains(lines, l => l.Contains("WARN") && l.Contains("a warning"));
            Assert.Contains(lines, l => l.Contains("ERROR") && l.Contains("an error"));
            Assert.Contains(lines, l => l.Contains("NOCOMMIT") && l.Contains("a reminder"));
            // Single requires exactly one error line for the reported exception, and that line
            // names a type nested in Logging.
            var reported = lines.Single(l => l.Contains("ERROR") && l.Contains("Exception: Desktop.Logging+NonFatalException"));
            // Takes the text after "ArgumentException: " up to the line end; the Guid in it makes
            // the message unique, so the search below cannot match a report left by another run.
            var message = log.ToString().Split(new[] { "ArgumentException: " }, StringSplitOptions.None)[1].Split('\n')[0].Trim();

            var deadline = DateTime.Now.AddSeconds(10);
            // Polls every 20 ms for up to 10 seconds until some file in the folder contains the
            // message; the folder may not exist at first.
            while (!Directory.Exists(crashes) || !Directory.GetFiles(crashes).Any(f => File.ReadAllText(f).Contains(message)))
            {
                Assert.True(DateTime.Now < deadline, "No crash report");
                Thread.Sleep(20);
            }
        }
    }

    public class LocalizationTests : IDisposable
    {
        /// <summary>
        /// Captured when xUnit builds the instance, before the test changes the culture.
        /// </summary>
        readonly CultureInfo _culture = Thread.CurrentThread.CurrentUICulture;

        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = _culture;
        }

        [Fact]
        public void TranslatesIntoTheUiLanguage()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            // German gives the two-letter code "de", while Simplified Chinese below gives "zh_CN"
            // with an underscore.
            Assert.Equal("de", Localization.Language());
            Assert.Equal("Abbrechen", Localization._("Cancel"));
            Assert.Equal("%(file_name)s wird heruntergeladen…", Localization._("Downloading %(file_name)s…"));

            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            Assert.Equal("zh_CN", Localization.Language());
            Assert.Equal("取消", Localization._("Cancel"));
        }

        [Fact]
        public void FallsBackToTheTextAsWritten()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            // French is a supported language, but a string missing from its catalogue comes back
            // unchanged.
            Assert.Equal("Not in any catalogue", Localization._("Not in any catalogue"));

            Thread.CurrentThread.CurrentUICulture = new CultureInfo("sv-SE");
            // Swedish and zh-TW have no catalogue, so Language reports "en" and strings stay
            // English.
            Assert.Equal("en", Localization.Language());
            Assert.Equal("Cancel", Localization._("Cancel"));
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
            Assert.Equal("en", Localization.Language());
        }

        [Fact]
        public void FormatFillsNamedPlaceholders()
        {
            // Values come from the anonymous object's properties, and a placeholder with no
            // matching property is left as written.
            Assert.Equal("Version 5 of a.pdf, %(missing)s",
                Localization.Format("Version %(version)s of %(file_name)s, %(missing)s", new { version = 5, file_name = "a.pdf" }));
        }
    }
}
