/*
 * Tests which links DownloadWindow fetches itself, what a download request carries and how a
 * download ends, and which navigations PdfPreviewRequestHandler lets through. The download test
 * runs against the session's local server: it reads the request headers the server saw, closes
 * each window with its only button, then saves one file through the Save As dialog and answers the
 * error dialog of a missing one.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharp;
using Desktop.WebViewHandlers;
using Xunit;

namespace Desktop.Tests
{
    public class DownloadWindowTests
    {
        [Fact]
        public void DownloadsMessageBlobsAndCdnFiles()
        {
            // As these cases show, /blob/a/b is fetched, but not with a #noloop fragment, with a
            // single segment (/blob/a), under /file, or on port 8443; on the CDN host a single
            // segment (/abc) is fetched but two (/a/b) are not.
            Assert.True(DownloadWindow.ShouldDownloadUrl("https://app.example/blob/a/b"));
            Assert.False(DownloadWindow.ShouldDownloadUrl("https://app.example/blob/a/b#noloop"));
            Assert.False(DownloadWindow.ShouldDownloadUrl("https://app.example/blob/a"));
            Assert.False(DownloadWindow.ShouldDownloadUrl("https://app.example/file/a/b"));
            Assert.False(DownloadWindow.ShouldDownloadUrl("https://app.example:8443/blob/a/b"));
            Assert.True(DownloadWindow.ShouldDownloadUrl("https://cdn.app.example/abc"));
            Assert.False(DownloadWindow.ShouldDownloadUrl("https://cdn.app.example/a/b"));
        }

        [Fact]
        public void SendsTheHeadersThenSavesTheFileOrShowsTheError()
        {
            using (var session = new Session(signedIn: false))
            {
                // Once against the API base and once against the web base, so that only the API
                // request is expected to carry the bearer token.
                foreach (var url in new[] { session.Api + "/hold/a", session.Web + "/hold/b" })
                {
                    var window = Ui.Run(() =>
                    {
                        var download = new DownloadWindow(session.User, "42", url, "Report.PDF");
                        download.Show();
                        return download;
                    });
                    var headers = session.Server.WaitForRequest(new System.Uri(url).AbsolutePath);
                    Assert.Equal(url.StartsWith(session.Api) ? "Bearer token" : null, headers["Authorization"]);
                    Assert.Equal(Build.GetMiscUserAgent(), headers["User-Agent"]);
                    // The device version header carries the second constructor argument, here 42.
                    Assert.Equal("42", headers["X-Jaltetra-Device-Version"]);

                    // Pressing the window's only button must make the window dispose itself.
                    Ui.Run(() => window.Controls.OfType<Button>().Single().PerformClick());
                    Ui.WaitFor(() => window.IsDisposed);
                }

                // A finished download is offered for saving under its name, where the user last saved.
                var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                // Sets the folder the save dialog starts in, so the accepted file lands in this
                // temporary folder.
                Ui.Run(() => IoUtils.SetLastUserChosenDirectory(folder));
                var offered = false;
                Download(session, session.Web + "/file", "Save As", dialog =>
                {
                    // The dialog's file-name box is looked up among its combo boxes and must
                    // already hold the download's name.
                    offered = dialog.Controls.OfType<ComboBox>().Any(box => box.Text == "Report.PDF");
                    dialog.AcceptButton.PerformClick();
                });
                Assert.True(offered);
                var saved = Path.Combine(folder, "Report.PDF");
                Ui.WaitFor(() => File.Exists(saved));
                Assert.Equal("ok", File.ReadAllText(saved));
                Directory.Delete(folder, true);

                // The missing path brings up the Download Error dialog instead of Save As, and it
                // is simply closed.
                Download(session, session.Web + "/missing", "Download Error", dialog => dialog.Close());
            }
        }

        // Shows a download from the window, as MainWindow.DownloadFileUri does, and answers the
        // dialog with this title once it shows.
        static void Download(Session session, string url, string title, Action<Form> answer)
        {
            Ui.Answer(title, answer, () => new DownloadWindow(session.User, "42", url, "Report.PDF").Show(session.Window));
        }
    }

    public class PdfPreviewRequestHandlerTests
    {
        [Fact]
        public void AllowsOnlyThePreviewedFile()
        {
            // OnBeforeBrowse returns true to cancel: only the exact previewed file URL is let
            // through, the comparison is case-sensitive (A.pdf is blocked), and a handler built
            // with null blocks everything.
            var handler = new PdfPreviewRequestHandler("file:///tmp/a.pdf");
            Assert.False(handler.OnBeforeBrowse(null, null, null, new FakeRequest("file:///tmp/a.pdf"), false));
            Assert.True(handler.OnBeforeBrowse(null, null, null, new FakeRequest("file:///tmp/A.pdf"), false));
            Assert.True(handler.OnBeforeBrowse(null, null, null, new FakeRequest("https://app.example/"), false));
            Assert.True(new PdfPreviewRequestHandler(null).OnBeforeBrowse(null, null, null, new FakeRequest("file:///tmp/a.pdf"), false));
            // New tabs are always refused, external protocols are not run, and authentication
            // prompts are cancelled by returning false.
            Assert.True(handler.OnOpenUrlFromTab(null, null, null, "file:///tmp/a.pdf", WindowOpenDisposition.NewForegroundTab, true));
            Assert.False(handler.OnProtocolExecution(null, null, "mailto:a@example.com"));
            Assert.False(handler.GetAuthCredentials(null, null, null, false, "example.com", 443, "", "basic", null));
        }
    }
}
