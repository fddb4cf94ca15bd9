/*
 * Drives the main window's CefSharp handlers directly with fakes. Each test gets a fresh Session
 * from the field initializer, disposed in Dispose. The tests check sign-in wiring, headers added
 * to API requests, rewriting of web-app addresses to the desktop login page, the navigation
 * whitelist, popups opened as web dialogs, tracking of editable focus, and the native bridge.
 * Handlers are called on pool threads as CEF calls them, while window work goes through Ui.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Desktop.WebViewHandlers;
using Xunit;

namespace Desktop.Tests
{
    public class MainWindowTests : IDisposable
    {
        readonly Session _session = new Session();

        public void Dispose()
        {
            _session.Dispose();
        }

        // Runs the request handler of the window's browser off the main thread, as CEF does.
        FakeRequest BeforeResourceLoad(string url, CefReturnValue expected = CefReturnValue.Continue)
        {
            var request = new FakeRequest(url);
            var browser = _session.Browser;
            // Result blocks the test thread until the pool thread is done; the frame and the
            // request's browser are passed as null.
            Assert.Equal(expected, Task.Run(() => browser.RequestHandler.OnBeforeResourceLoad(browser, null, null, request, new FakeCallback())).Result);
            return request;
        }

        bool BeforeBrowse(string url, IFrame frame = null)
        {
            var browser = _session.Browser;
            // In CefSharp, a true return from OnBeforeBrowse cancels the navigation and false lets
            // it go on, so in the tests below False means allowed.
            return Task.Run(() => browser.RequestHandler.OnBeforeBrowse(browser, null, frame, new FakeRequest(url), false)).Result;
        }

        [Fact]
        public void SigningInJoinsTheSyncerToTheBrowser()
        {
            var window = _session.Window;
            var browser = _session.Browser;
            Assert.Equal(_session.User.UserId, window.Syncer.User.UserId);
            Assert.True(window.Syncer.Active);
            Assert.IsType<ResourceHandlerFactory>(browser.ResourceHandlerFactory);
            Assert.NotNull(((NativeBridgeWrapper)browser.JsObjects["nativeBridge"]).Instance);
            Assert.Equal(Host.ReactAppUrl, browser.Address);
            // True here means a navigation to an unknown outside site is cancelled in the main
            // browser.
            Assert.True(BeforeBrowse("https://elsewhere.example/"));
        }

        [Fact]
        public void SignedOutWindowLoadsTheLoginPage()
        {
            using (var session = new Session(signedIn: false))
            {
                // A window opened without a user has no syncer.
                Assert.Null(session.Window.Syncer);
                Assert.Equal(session.Web, session.Browser.Address);
                // RequestHandler turns the web app's address into the desktop login page, which the
                // browser then fetches with the cookie it sets.
                session.Server.WaitForRequest("/account/desktop-login");
                // The cookie counted here comes from the local server's Set-Cookie on the login
                // page response.
                Ui.WaitFor(() => CookieCounter.Browsers() > 0);
            }
        }

        [Fact]
        public void ApiRequestsCarryTheUsersCredentials()
        {
            foreach (var url in new[] { _session.Api + "/1/threads", _session.Api + "/2/blob/a/b" })
            {
                var headers = BeforeResourceLoad(url).Headers;
                // The existing "Chrome" value is kept and a short user agent is appended after a
                // space.
                Assert.Equal("Chrome " + Build.GetTinyUserAgent(), headers["User-Agent"]);
                Assert.Equal(Build.GetLocale(), headers["Accept-Language"]);
                Assert.Equal("Bearer token", headers["Authorization"]);
                Assert.Equal(DeviceVersion.Instance().GetDeviceVersion(), headers["X-Quip-Device-Version"]);
            }
            // CDN and file URLs get no Authorization header.
            Assert.Null(BeforeResourceLoad(_session.Cdn + "/a.css").Headers["Authorization"]);
            Assert.Null(BeforeResourceLoad("file:///tmp/a.html").Headers["Authorization"]);
        }

        [Fact]
        public void WebAppAddressesBecomeTheDesktopLoginPage()
        {
            var login = _session.Web + "/account/desktop-login";
            // The root and a login URL with "next" are both rewritten, while a login URL that
            // already names desktop_user_id, and any other path, are left as they are.
            Assert.Equal(login, BeforeResourceLoad(_session.Web + "/").Url);
            Assert.Equal(login, BeforeResourceLoad(_session.Web + "/account/login?next=/").Url);
            var known = _session.Web + "/account/login?desktop_user_id=1";
            Assert.Equal(known, BeforeResourceLoad(known).Url);
            Assert.Equal(_session.Web + "/doc", BeforeResourceLoad(_session.Web + "/doc").Url);
            // A login marker on another host signs no one in.
            var foreign = "https://elsewhere.example/account/desktop-login/complete?user_id=u&oauth_token=t&desktop_folder_id=f&websocket_url=w&notify_websocket_url=n&host=h";
            Assert.Equal(foreign, BeforeResourceLoad(foreign).Url);
        }

        [Fact]
        public void TheWhitelistAllowsOnlyKnownNavigations()
        {
            // The localized HTML page may load, while other file URLs are cancelled.
            Assert.False(BeforeBrowse(new Uri(Localization.GetHtmlPath()).AbsoluteUri));
            Assert.True(BeforeBrowse("file:///etc/passwd"));
            // Whitelisted hosts must match exactly: the same name used as the start of another
            // domain is cancelled.
            Assert.False(BeforeBrowse("https://checkout.stripe.com/pay"));
            Assert.True(BeforeBrowse("https://checkout.stripe.com.elsewhere.example/pay"));
            Assert.True(BeforeBrowse("https://desktop-staging.app.example.elsewhere.example/"));
            Assert.False(BeforeBrowse("http://dev.local.example:10000/"));
            Assert.False(BeforeBrowse("http://" + _session.Elements + "/x/element/view-frame"));
            // The outer frame is an elements controller frame under the main frame. A navigation
            // in its child frame to a web page is allowed, while the same page in the main browser
            // is cancelled.
            var inside = new FakeFrame { Url = "http://" + _session.Elements + "/x/element/controller-frame", Parent = new FakeFrame { IsMain = true } };
            Assert.False(BeforeBrowse(_session.Web + "/nested", new FakeFrame { Parent = inside }));
            // On the API host only the bitmoji picker path is allowed.
            Assert.False(BeforeBrowse(_session.Api + "/-/bitmoji/picker"));
            Assert.True(BeforeBrowse(_session.Api + "/-/other"));
            Assert.True(BeforeBrowse(_session.Web + "/doc"));

            // A download is handed to the window, which shows its progress.
            Assert.True(BeforeBrowse(_session.Web + "/blob/hold/file"));
            Ui.WaitFor(() => Application.OpenForms.OfType<DownloadWindow>().Any());
        }

        [Fact]
        public void PopupsOpenAsWebDialogsThatCarryTheSession()
        {
            var browser = _session.Browser;
            // The bare "stray" flag is dropped when the dialog's request is rewritten below, and
            // _api_session with the user's token is appended.
            var url = _session.Web + "/settings?_open_web_dialog_on_windows=1&stray";
            IWebBrowser popup = null;
            var blocked = Task.Run(() =>
            {
                var noJavascriptAccess = false;
                // OnBeforePopup returns false to let the popup open, giving its browser in popup.
                return browser.LifeSpanHandler.OnBeforePopup(browser, null, null, url, "", WindowOpenDisposition.NewPopup, true, null,
                    new FakeWindowInfo { Width = int.MinValue, Height = 500 }, null, ref noJavascriptAccess, out popup);
            }).Result;
            Assert.False(blocked);
            var dialog = (ChromiumWebBrowser)popup;
            // The width of int.MinValue becomes 600, while the height of 500 is kept.
            Assert.Equal(new System.Drawing.Size(600, 500), dialog.Size);

            var request = new FakeRequest(url);
            dialog.RequestHandler.OnBeforeResourceLoad(dialog, null, null, request, new FakeCallback());
            Assert.Equal(_session.Web + "/settings?_open_web_dialog_on_windows=1&_api_session=token", request.Url);
            request = new FakeRequest(_session.Api + "/1/x");
            dialog.RequestHandler.OnBeforeResourceLoad(dialog, null, null, request, new FakeCallback());
            Assert.Equal("Bearer token", request.Headers["Authorization"]);
            // In the dialog, false lets a navigation to an outside site go on.
            Assert.False(dialog.RequestHandler.OnBeforeBrowse(dialog, null, null, new FakeRequest("https://elsewhere.example/"), false));

            // A load error, raised off the main thread, shows its box on the main thread.
            var onMainThread = false;
            Ui.Answer("Service Error", box => { onMainThread = !box.InvokeRequired; box.Close(); }, () =>
            {
                // Reading Handle creates the control's window handle before the load. The page
                // path is a random temp name that is never created here, so the load fails and the
                // error box is shown.
                var unused = dialog.Handle;
                dialog.Load(new Uri(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html")).AbsoluteUri);
            });
            Assert.True(onMainThread);

            // Only URLs on the web host that carry the flag open as web dialogs.
            Assert.False(WebDialogManager.Instance.ShouldOpenWebDialog(_session.Web + "/settings"));
            Assert.False(WebDialogManager.Instance.ShouldOpenWebDialog("https://elsewhere.example/?_open_web_dialog_on_windows=1"));
        }

        [Fact]
        public void FocusOnEditableContentIsReported()
        {
            var browser = _session.Browser;
            var editable = new FakeNode { AttributeNames = new ReadOnlyCollection<string>(new[] { "class", "contenteditable" }) };
            // Focus counts as editable when the node's attribute names include contenteditable;
            // another node or a null node sets it back to false.
            browser.RenderProcessMessageHandler.OnFocusedNodeChanged(browser, null, null, editable);
            Assert.True(_session.Window.FocusEditableContent);
            browser.RenderProcessMessageHandler.OnFocusedNodeChanged(browser, null, null, new FakeNode { AttributeNames = new ReadOnlyCollection<string>(new[] { "class" }) });
            Assert.False(_session.Window.FocusEditableContent);
            browser.RenderProcessMessageHandler.OnFocusedNodeChanged(browser, null, null, editable);
            browser.RenderProcessMessageHandler.OnFocusedNodeChanged(browser, null, null, null);
            Assert.False(_session.Window.FocusEditableContent);
        }

        [Fact]
        public void TheBridgeForwardsUntilTheWindowCloses()
        {
            var wrapper = (NativeBridgeWrapper)_session.Browser.JsObjects["nativeBridge"];
            string opened = null;
            // Replaces the link opener so the test can capture the URL the bridge hands on.
            wrapper.Instance.OpenLinkDelegate = url => opened = url;
            wrapper.handleMessagePbLiteWithCode("[\"https://example.com/a\"]", 1);
            Assert.Equal("https://example.com/a", opened);

            // Messages from the sync core run in the user's windows.
            _session.Window.Syncer.WebSocket.MessageDelegate(_session.Window.Syncer.WebSocket, new byte[] { 1, 2 });
            Ui.WaitFor(() => _session.Browser.Scripts.Any(s => s.Contains("'AQI='")));

            // After the window closes the wrapper's Instance is null, and later bridge calls
            // neither throw nor reach the old link opener.
            Ui.Run(() => _session.Window.Close());
            Assert.Null(wrapper.Instance);
            wrapper.handleMessagePbLiteWithCode("[\"https://example.com/b\"]", 1);
            wrapper.jsInitialized();
            Assert.Equal("https://example.com/a", opened);
        }
    }
}
