/*
 * Hooks CefSharp request callbacks to adjust, redirect, cancel or allow browser traffic. Every
 * resource load first gets a user-agent suffix and a locale header, then passes through an ordered
 * chain where the first matching rule decides: API blob and proxied requests get auth headers; CDN
 * and file URLs pass; web-app entry pages are redirected to the desktop login page;
 * open-in-browser links go to the system browser; a blocked pattern cancels; a login-complete URL
 * is parsed and cancelled while the result is posted to the UI thread. OnBeforeBrowse separately
 * checks navigations against an allow-list when EnforceBrowseWhitelist is set. Urls holds the
 * string and URI tests the chain uses.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Web;
using CefSharp;
using CefSharp.Handler;
using Desktop.WebViewHandlers;

namespace Desktop
{
    class RequestHandler : DefaultRequestHandler
    {
        /// <summary>
        /// Invoked on the dispatcher with the new account, or with null when login failed, lacked
        /// fields or hit the blocked pattern.
        /// </summary>
        public LoginDelegate LoginDelegate;
        /// <summary>
        /// When false, OnBeforeBrowse allows every navigation except those cancelled by other
        /// hooks.
        /// </summary>
        public bool EnforceBrowseWhitelist;

        protected readonly MainWindow _windowParent;

        public RequestHandler(MainWindow mainWindow)
        {
            _windowParent = mainWindow;
        }

        void UpdateHeaders(IRequest request)
        {
            var headers = request.Headers;

            // Add suffix to native user agent instead of overriding it.
            headers["User-Agent"] = String.Format("{0} {1}", headers["User-Agent"], Build.GetTinyUserAgent());

            // Use the system's preferred locale.
            headers["Accept-Language"] = Build.GetLocale();

            // The edited collection is written back through the setter so the changes reach the
            // outgoing request.
            request.Headers = headers;
        }

        public override CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser,
            IFrame frame, IRequest request, IRequestCallback callback)
        {
            // The using block disposes the callback once the decision returns, because no path
            // here defers the decision through it.
            using (callback)
            {
                return DoOnBeforeResourceLoad(browserControl, browser, frame, request, callback);
            }
        }

        CefReturnValue DoOnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser,
            IFrame frame, IRequest request, IRequestCallback callback)
        {
            // CEF calls this off the UI thread, so anything touching accounts or the delegate is
            // posted to the dispatcher below.
            Check.NotMainThread();

            UpdateHeaders(request);

            // Backend API calls require authentication (when logged in).
            if (Host.IsApiBlobUrl(request.Url))
            {
                // This is checked before the CDN and file test so blob calls on the API host
                // always carry the bearer token.
                AddAuthorizationAndDeviceHeaders(request);
                return CefReturnValue.Continue;
            }

            // Proxy requests to other servers.
            if (ProxyUrls.ShouldProxy(request.Url))
            {
                AddAuthorizationAndDeviceHeaders(request);
                return CefReturnValue.Continue;
            }

            // Let CDN and local file requests through unchanged.
            if (request.Url.StartsWith(Host.CdnBaseUrl) || request.Url.StartsWith("file:///"))
            {
                return CefReturnValue.Continue;
            }

            // Intercept main document requests.
            if (IsWebAppUrl(request.Method, request.Url))
            {
                // The request keeps going but to a different URL. The embedded view lands on the
                // desktop login page instead of the root or the plain login page.
                request.Url = String.Format("{0}/account/desktop-login", Host.WebBaseUrl);
                return CefReturnValue.Continue;
            }

            // Launch <a quip-open-in-browser /> clicks in default web browser.
            if (IsBrowserLoginUrl(request.Url))
            {
                // The system browser opens the full link. The embedded view then loads the
                // fragment's waiting_url when it is valid, and otherwise cancels so it stays on
                // its current page.
                Process.Start(request.Url);
                var waitingUrl = ParseWaitingUrl(request.Url);
                if (waitingUrl != null)
                {
                    request.Url = waitingUrl;
                    return CefReturnValue.Continue;
                }
                else
                {
                    return CefReturnValue.Cancel;
                }
            }

            if (Urls.IsIllegalUrl(request.Url))
            {
                // A blocked URL counts as a failed login: the delegate gets null on the UI thread
                // and the load is cancelled.
                ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
                {
                    LoginDelegate?.Invoke(null);
                });
                return CefReturnValue.Cancel;
            }

            // Intercept login markers on the service's own URLs.
            if (Urls.IsLoginCompleteUrl(request.Url) && Host.IsQuipUrl(request.Url))
            {
                // Required fields are user_id, oauth_token, desktop_folder_id, websocket_url,
                // notify_websocket_url and host, while multi_account_id may be absent. The
                // employee and trusted_tester flags default to false when missing, but any present
                // value other than true or false makes bool.Parse throw.
                var uri = new Uri(request.Url);
                var parameters = HttpUtility.ParseQueryString(uri.Query);
                var userId = parameters["user_id"];
                var oauthToken = parameters["oauth_token"];
                var desktopFolderId = parameters["desktop_folder_id"];
                var webSocketUrl = parameters["websocket_url"];
                var notifyWebSocketUrl = parameters["notify_websocket_url"];
                var multiAccountId = parameters["multi_account_id"];
                var hostMessage = parameters["host"];
                var employee = bool.Parse(parameters["employee"] ?? bool.FalseString);
                var tester = bool.Parse(parameters["trusted_tester"] ?? bool.FalseString);

                ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
                {
                    if (LoginDelegate != null)
                    {
                        // Chekc for backend or whitelist error
                        if (userId != null && oauthToken != null && desktopFolderId != null && webSocketUrl != null && notifyWebSocketUrl != null && hostMessage != null)
                        {
                            // Logging in under a different multi-account id first signs out the
                            // current session. When no id is stored yet, this step is skipped.
                            if (Accounts.Instance.MultiAccountId != null && multiAccountId != Accounts.Instance.MultiAccountId)
                            {
                                ApplicationController.Instance.DoSignOut(true, false);   
                            }
                            // The host message is saved before the account is added. SaveProto
                            // also clears the in-memory proto map.
                            Host.Instance.SaveProto(hostMessage);
                            LoginDelegate(Accounts.AddAccount(userId, oauthToken, desktopFolderId, webSocketUrl, notifyWebSocketUrl, employee, tester, multiAccountId));
                        }
                        else 
                        {
                            LoginDelegate(null);
                        }
                    }
                });

                // Cancelled whatever the parameters held, so the completion page itself never
                // loads.
                return CefReturnValue.Cancel;
            }

            return CefReturnValue.Continue;
        }

        /// <summary>
        /// Only GET requests to the web host or a subdomain qualify. Because &amp;&amp; binds
        /// tighter than ||, the root path matches whatever the query holds, while /account/login
        /// matches only without desktop_user_id. For example, /account/login?desktop_user_id=5 is
        /// left alone.
        /// </summary>
        private static bool IsWebAppUrl(string method, string url)
        {
            var uri = new Uri(url);
            var host = new Uri(Host.WebBaseUrl);
            if (method == "GET" && (uri.Host == host.Host || uri.Host.EndsWith("." + host.Host)))
            {
                return uri.AbsolutePath == "/" ||
                    uri.AbsolutePath == "/account/login" && !uri.Query.Contains("desktop_user_id=");
            }
            return false;
        }

        private static bool IsBrowserLoginUrl(string url)
        {
            var uri = new Uri(url);
            return Host.IsQuipUrl(url) &&
                uri.Fragment.Contains("quip-open-in-browser");
        }

        private static string ParseWaitingUrl(string url)
        {
            var uri = new Uri(url);
            var fragment = uri.Fragment;
            var pairs = fragment.Split('&');
            foreach (var pair in pairs)
            {
                if (pair.StartsWith("waiting_url="))
                {
                    var waitingUrl = pair.Substring("waiting_url=".Length);
                    Uri waitingUri;
                    if (Uri.TryCreate(waitingUrl, UriKind.Absolute, out waitingUri) && Host.IsQuipUrl(waitingUrl))
                    {
                        return waitingUrl;
                    }
                    return null;
                }
            }
            return null;
        }

        // Enforces navigation restrictions for web views. If this returns false,
        // then the request proceeds. If it returns true, the request cancels.
        public override bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
        {
            Check.NotMainThread();

            // Every URL must parse as an absolute Uri here, before any of the allow rules run.
            Uri uri = new Uri(request.Url);

            // Enable user to use developer tools fully.
            if (request.Url.StartsWith("chrome-devtools://devtools/"))
            {
                return false;
            }

            if (EnforceBrowseWhitelist)
            {
                // A file URL passes only if it equals one of the embedded pages in Urls. Any other
                // local file falls through to the block below.
                if (uri.IsFile)
                {
                    // Allow embedded HTML and JavaScript resources.
                    if (Urls.IsEmbeddedResourceUrl(uri))
                    {
                        return false;
                    }
                }
                else
                {
                    // Allow navigation to payment authorization page for monetization flows.
                    if (uri.Scheme == "https" && uri.Host == "checkout.stripe.com")
                    {
                        return false;
                    }

                    // Download URLs are handed to the parent window and the navigation is
                    // cancelled, so the view keeps its current page.
                    if (DownloadWindow.ShouldDownloadUrl(request.Url))
                    {
                        _windowParent.DownloadFileUri(request.Url);
                        return true;
                    }

                    // Allow navigation to other development origins when enabled.
                    if (uri.Host == Host.LocalBaseUrl || uri.Host.EndsWith("." + Host.LocalBaseUrl) ||
                        // Accept login requests
                        (uri.Scheme == "https" && uri.Host == "desktop-staging.app.example"))
                    {
                        return false;
                    }

                    // For blob, where data and image processing is performed on desktop client.
                    if (request.Url.StartsWith("blob:"))
                    {
                        return false;
                    }

                    // Requests that load an element frame, and navigations happening inside one,
                    // both pass. This lets element iframes and the frames nested in them load.
                    var isElementFrameRequest = ResourceHandlerFactory.IsElementFrameRequest(request);
                    if (isElementFrameRequest)
                    {
                        return false;
                    }

                    var isInsideFrame = ResourceHandlerFactory.IsInsideElementFrame(frame);
                    if (isInsideFrame)
                    {
                        // Nested iframes should be allowed
                        return false;
                    }

                    if (Host.IsApiUrl(request.Url))
                    {
                        // Of all API URLs, only this one picker path may be navigated to.
                        if (uri.AbsolutePath == "/-/bitmoji/picker")
                        {
                            return false;
                        }
                    }
                }

                // Reaching here means no allow rule matched. The URL and host are logged, and
                // returning true cancels the navigation.
                Logging.Warn("Blocking navigation to URL: " + request.Url);
                Logging.Warn("Request host: " + uri.Host);
                return true;
            }

            return false;
        }

        protected void AddAuthorizationAndDeviceHeaders(IRequest request)
        {
            var headers = request.Headers;

            // Without a syncer, the request still gets the device version header but goes out with
            // no Authorization header.
            var syncer = _windowParent.Syncer;
            if (syncer != null)
            {
                headers.Set("Authorization", String.Format("Bearer {0}", syncer.User.AuthToken));
            }

            headers.Set("X-Quip-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
            request.Headers = headers;
        }

        public override bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            // Returning true cancels opening the link in a new tab or window, so navigation stays
            // in the current view.
            return true;
        }
    }

    /// <summary>
    /// Substring and URI checks shared by the request handler.
    /// </summary>
    class Urls
    {
        /// <summary>
        /// Built once when Urls is first used. Matching uses Uri equality, so a different path or
        /// query does not match.
        /// </summary>
        static readonly Uri[] EmbeddedResourceUris = {
            new Uri(Localization.GetHtmlPath()),
            new Uri(System.IO.Path.Combine(Host.EmbeddedWebDir, "surveys.html")),
        };

        public static bool IsLoginCompleteUrl(string url)
        {
            // These are plain substring tests, so they match anywhere in the URL, including the
            // query.
            return url.Contains("/account/desktop-login/complete");
        }

        public static bool IsIllegalUrl(string url)
        {
            return url.Contains("slack.com/messages");
        }

        public static bool IsEmbeddedResourceUrl(string url)
        {
            return IsEmbeddedResourceUrl(new Uri(url));
        }

        public static bool IsEmbeddedResourceUrl(Uri uri)
        {
            return EmbeddedResourceUris.Any(resourceUri => uri.Equals(resourceUri));
        }
    }
}
