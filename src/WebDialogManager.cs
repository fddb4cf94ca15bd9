/*
 * Decides which popup URLs open as in-app web dialogs and builds the CefSharp popup browser for
 * them. The popup's request handler adds the signed-in user's credentials to the service's
 * requests. OpenWebDialog matches the LifeSpanHandler.OpenPopup signature, and
 * WebDialogRequestHandler takes the auth token from the main window's syncer.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Web;
using System.Drawing;

namespace Desktop
{
    public class WebDialogManager
    {
        public static readonly WebDialogManager Instance = new WebDialogManager();

        public static string OpenWebDialogQueryParam = "_open_web_dialog_on_windows";

        public bool ShouldOpenWebDialog(string url)
        {
            // The marker is matched anywhere in the URL string, not only as a query key.
            return Host.IsQuipUrl(url) && url.Contains(OpenWebDialogQueryParam);
        }

        public void OpenWebDialog(MainWindow mainWindow, IWebBrowser browserControl, string targetUrl, IWindowInfo windowInfo, out IWebBrowser newBrowser)
        {
            ChromiumWebBrowser browser = (ChromiumWebBrowser)browserControl;
            ChromiumWebBrowser newBrowserRef = null;
            // int.MinValue marks a dimension the popup request did not give. A missing width falls
            // back to 600 and a missing height to 800.
            var width = windowInfo.Width == int.MinValue? 600: windowInfo.Width;
            var height = windowInfo.Height == int.MinValue? 800: windowInfo.Height;
            // The control is created on the opener's UI thread. Invoke is synchronous, so
            // newBrowserRef is already set when it is copied to the out parameter.
            browser.Invoke(new Action(() => {
                newBrowserRef = new ChromiumWebBrowser(targetUrl, null) { RequestHandler = new WebDialogRequestHandler(mainWindow) };
                newBrowserRef.SetAsPopup();
                // Raised on a browser thread: the box is shown on the opener's UI thread. An aborted
                // load is no error.
                newBrowserRef.LoadError += delegate (object sender, LoadErrorEventArgs e)
                {
                    if (e.ErrorCode == CefErrorCode.Aborted)
                    {
                        return;
                    }
                    browser.BeginInvoke(new MethodInvoker(() =>
                    {
                        var message = Localization._("We encountered an unexpected error. There may be a problem with your network connection, or there may be a temporary error with the service.");
                        System.Windows.Forms.MessageBox.Show(browser.FindForm(), message, Localization._("Service Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                };
                newBrowserRef.Size = new System.Drawing.Size(width, height);
            }));
            newBrowser = newBrowserRef;
        }
    }

    class WebDialogRequestHandler : RequestHandler
    {
        public WebDialogRequestHandler(MainWindow window) : base(window) { }

        public override CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            /** We need this separate request handler to make authenticated requests
             * If this URL should be proxied through the native networking stack instead of Chrome's
             * we need to authenticate the network request and include any special headers.
             */
            if (ProxyUrls.ShouldProxy(request.Url))
            {
                AddAuthorizationAndDeviceHeaders(request);
                return CefReturnValue.Continue;
            }

            if (Host.IsQuipUrl(request.Url))
            {
                var builder = new UriBuilder(request.Url);
                var query = HttpUtility.ParseQueryString(builder.Query);
                var syncer = _windowParent.Syncer;
                if (syncer != null)
                {
                    // Added as the _api_session query parameter, replacing any value already
                    // there. Without a syncer the URL is rebuilt with only the cleanup below.
                    query["_api_session"] = syncer.User.AuthToken;
                }
                // ParseQueryString files parameters without a name under a null key, and removing
                // that key drops them before the query is rebuilt.
                query.Remove(null);
                builder.Query = query.ToString();
                request.Url = builder.ToString();
            }

            return CefReturnValue.Continue;
        }

        public override bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
        {
            // False lets every navigation go ahead.
            return false;
        }
    }
}
