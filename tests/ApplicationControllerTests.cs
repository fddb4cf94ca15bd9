/*
 * Drives ApplicationController through whole sessions. The first test moves a signed-in window,
 * opens and closes a second one for the same user and checks the single saved window entry. It
 * then starts again with a login link and expects the saved window back with the same syncer and
 * bounds, plus a signed-out window holding the link. The second test signs out and checks that the
 * window, websocket, accounts, host data and the user's data folder are gone and the cookie
 * counter reads zero. Window work runs on the UI thread through Ui.Run, while assertions on plain
 * values run on the test thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using Desktop.Properties;
using Xunit;

namespace Desktop.Tests
{
    public class ApplicationControllerTests
    {
        [Fact]
        public void OpenWindowsAreSavedAndOpenedAgainByTheNextStart()
        {
            using (var session = new Session())
            {
                var first = session.Window;
                var syncer = first.Syncer;
                Ui.Run(() =>
                {
                    first.Location = new Point(40, 50);
                    first.Size = new Size(800, 600);
                    var second = new MainWindow(session.User);
                    second.Show();
                    second.Close();
                });
                // Exactly one entry is saved after the second window was opened and closed, and it
                // carries the user's id and the bounds set on the first window.
                var saved = Settings.Default.WindowState.OpenWindows.Single();
                Assert.Equal(session.User.UserId, saved.UserId);
                Assert.Equal(new Point(40, 50), saved.Location);
                Assert.Equal(new Size(800, 600), saved.Size);

                // A login given at start goes to a signed-out window, whose browser does not block it.
                var login = session.Web + "/account/desktop-login/complete?user_id=u";
                // Start gets the login link as its only argument and returns true; the saved
                // window is then found as the one that is neither the first window nor signed out.
                Assert.True(Ui.Run(() => ApplicationController.Instance.Start(new[] { login })));
                var restored = Ui.Run(() => Application.OpenForms.OfType<MainWindow>().Single(w => w != first && w.Syncer != null));
                // Same instance: the restored window reuses the user's running syncer rather than
                // making another.
                Assert.Same(syncer, restored.Syncer);
                Assert.Equal(new Rectangle(40, 50, 800, 600), Ui.Run(() => restored.Bounds));
                var browser = Ui.Run(() => Application.OpenForms.OfType<MainWindow>().Single(w => w.Syncer == null)
                    .Controls.OfType<ChromiumWebBrowser>().Single());
                Assert.Equal(login, browser.Address);
                // In CefSharp, OnBeforeBrowse returning true cancels the navigation, so false
                // means the login page is let through; the handler is called here from a worker
                // thread, not the UI thread.
                Assert.False(Task.Run(() => browser.RequestHandler.OnBeforeBrowse(browser, null, null, new FakeRequest(login), false)).Result);

                // The user's last window closing sends the syncer to the background.
                Ui.Run(() => first.Close());
                Assert.True(syncer.Active);
                Ui.Run(() => restored.Close());
                Assert.False(syncer.Active);
            }
        }

        [Fact]
        public void SigningOutForgetsTheUsersAndTheirData()
        {
            using (var session = new Session(signedIn: false))
            {
                var signedIn = Ui.Run(() =>
                {
                    var window = new MainWindow(session.User);
                    window.Show();
                    return window;
                });
                var syncer = signedIn.Syncer;
                var data = Path.Combine(Build.GetBaseDataPath(), session.User.UserId);
                Assert.True(Directory.Exists(data));
                // Waits until a browser holds cookies, so the zero asserted after sign-out shows
                // they were removed, not that they were never set.
                Ui.WaitFor(() => CookieCounter.Browsers() > 0);

                Ui.Run(() => ApplicationController.Instance.DoSignOut(true, true));
                Assert.True(signedIn.IsDisposed);
                Assert.Null(syncer.WebSocket);
                Assert.Empty(Accounts.Instance.Users);
                Assert.Null(Host.HostData);
                Assert.False(Directory.Exists(data));
                Assert.Equal(0, CookieCounter.Browsers());
                // A signed-out window for the next login.
                Assert.Equal(2, Ui.Run(() => Application.OpenForms.OfType<MainWindow>().Count(w => w.Syncer == null)));
            }
        }
    }
}
