/*
 * Stand-in for the HockeyApp crash-report client (a crash-report service, not rebuilt): a report
 * is kept as a text file in the crash folder, and nothing is sent, as there is no service to send
 * to.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.HockeyApp
{
    public interface IHockeyClient { }

    public class HockeyClient : IHockeyClient
    {
        public static IHockeyClient Current { get; } = new HockeyClient();

        public Task HandleExceptionAsync(Exception exception)
        {
            return Task.Run(() =>
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HockeyApp", "Crashes");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "crash-" + Guid.NewGuid() + ".log"), exception.ToString());
            });
        }
    }

    public static class HockeyClientWPFExtensions
    {
        public static Task<bool> SendCrashesAsync(this IHockeyClient client, bool sendAutomatically)
        {
            return Task.FromResult(false);
        }
    }
}
