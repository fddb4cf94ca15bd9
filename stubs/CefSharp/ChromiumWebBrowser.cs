/*
 * Stand-in for CefSharp's WinForms ChromiumWebBrowser and its global cookie manager. There is no
 * Chromium here: nothing is drawn and no script runs. Load does the host's part of a navigation on
 * a worker thread, as CEF calls its handlers off the UI thread: the request handler's
 * OnBeforeBrowse and OnBeforeResourceLoad, then the resource handler factory, else the file is
 * read from disk or the http(s) URL fetched with the request's headers. Redirects go through the
 * chain again. Then FrameLoadEnd, or LoadError on failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        const int MaxRedirects = 20;
        static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(100);

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            Address = address;
            Scripts = new List<string>();
            JsObjects = new Dictionary<string, object>();
        }

        public string Address { get; private set; }
        public bool IsBrowserInitialized { get; private set; }
        // What the page was asked to run and the objects bound to it; there is no JS engine.
        public List<string> Scripts { get; private set; }
        public Dictionary<string, object> JsObjects { get; private set; }

        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;

        // A popup is shown by its opener's host window; there is none to tell here.
        public void SetAsPopup()
        {
        }

        /// <summary>
        /// Only stored in JsObjects, so the page never reaches the object; CefSharp exposes it to
        /// the page's JavaScript under this name.
        /// </summary>
        public void RegisterJsObject(string name, object objectToBind)
        {
            JsObjects[name] = objectToBind;
        }

        /// <summary>
        /// Only records the script; CefSharp runs it in the page's main frame.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
            lock (Scripts)
            {
                Scripts.Add(script);
            }
        }

        /// <summary>
        /// The browser counts as initialized as soon as the control's handle exists, and the event
        /// is raised on the WinForms thread; CefSharp raises it after the CEF browser is created,
        /// on the CEF UI thread.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (IsBrowserInitialized)
            {
                return;
            }
            IsBrowserInitialized = true;
            IsBrowserInitializedChanged?.Invoke(this, new IsBrowserInitializedChangedEventArgs(true));
            if (!string.IsNullOrEmpty(Address))
            {
                Load(Address);
            }
        }

        // Before the browser is initialized the address is kept and loaded once it is.
        public void Load(string url)
        {
            Address = url;
            if (IsBrowserInitialized)
            {
                Task.Run(() => Navigate(url));
            }
        }

        /// <summary>
        /// Only the top-level URL is fetched and its body is thrown away, so no subresources load.
        /// OnResourceRedirect, OnResourceResponse and OnResourceLoadComplete, which Chromium calls,
        /// are never called here. Handlers also get null where CefSharp passes the IBrowser.
        /// </summary>
        void Navigate(string url)
        {
            var frame = new Frame(url);
            try
            {
                var request = new Request(url);
                for (var redirects = 0; redirects <= MaxRedirects; redirects++)
                {
                    if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, null, frame, request, redirects > 0))
                    {
                        LoadError?.Invoke(this, new LoadErrorEventArgs(frame, CefErrorCode.Aborted, "Navigation cancelled", request.Url));
                        return;
                    }
                    var response = Fetch(frame, request);
                    if (response == null)
                    {
                        LoadError?.Invoke(this, new LoadErrorEventArgs(frame, CefErrorCode.Aborted, "Request cancelled", request.Url));
                        return;
                    }
                    if (response.RedirectUrl == null)
                    {
                        FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(frame, response.StatusCode));
                        return;
                    }
                    request = new Request(response.RedirectUrl);
                }
                throw new WebException("Too many redirects");
            }
            catch (Exception e)
            {
                var code = e is FileNotFoundException || e is DirectoryNotFoundException ? CefErrorCode.FileNotFound
                    : e is TimeoutException ? CefErrorCode.TimedOut
                    : e is NotSupportedException ? CefErrorCode.UnknownUrlScheme : CefErrorCode.Failed;
                LoadError?.Invoke(this, new LoadErrorEventArgs(frame, code, e.Message, frame.Url));
            }
        }

        // Returns null when the request is cancelled.
        Response Fetch(Frame frame, Request request)
        {
            // ContinueAsync is treated like Continue and the load goes on at once; in CefSharp it
            // waits for the callback.
            if (RequestHandler != null &&
                RequestHandler.OnBeforeResourceLoad(this, null, frame, request, new RequestCallback()) == CefReturnValue.Cancel)
            {
                return null;
            }
            frame.Url = request.Url;
            var handler = ResourceHandlerFactory != null && ResourceHandlerFactory.HasHandlers
                ? ResourceHandlerFactory.GetResourceHandler(this, null, frame, request) : null;
            if (handler != null)
            {
                return FromHandler(handler, request);
            }
            var uri = new Uri(request.Url);
            if (uri.IsFile)
            {
                File.ReadAllBytes(uri.LocalPath);
                return new Response { StatusCode = 200 };
            }
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                return FetchHttp(uri, request);
            }
            throw new NotSupportedException("Unknown URL scheme: " + uri.Scheme);
        }

        static Response FromHandler(IResourceHandler handler, Request request)
        {
            using (var ready = new ManualResetEventSlim())
            {
                if (!handler.ProcessRequestAsync(request, new Callback(ready)))
                {
                    return null;
                }
                if (!ready.Wait(ResourceTimeout))
                {
                    throw new TimeoutException("No response for " + request.Url);
                }
            }
            var response = new Response();
            using (var stream = handler.GetResponse(response))
            {
                stream?.CopyTo(Stream.Null);
            }
            return response;
        }

        static Response FetchHttp(Uri uri, Request request)
        {
            var web = (HttpWebRequest)WebRequest.Create(uri);
            web.Method = request.Method;
            web.AllowAutoRedirect = false;
            // Only cookies from this stub's own earlier responses are sent; Chromium keeps one
            // store that also holds cookies set by script.
            web.CookieContainer = Cef.Cookies.Container();
            foreach (string name in request.Headers)
            {
                if (string.Equals(name, "User-Agent", StringComparison.OrdinalIgnoreCase))
                {
                    web.UserAgent = request.Headers[name];
                }
                else if (string.Equals(name, "Accept", StringComparison.OrdinalIgnoreCase))
                {
                    web.Accept = request.Headers[name];
                }
                else
                {
                    web.Headers[name] = request.Headers[name];
                }
            }
            HttpWebResponse answer;
            try
            {
                answer = (HttpWebResponse)web.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                answer = (HttpWebResponse)e.Response;
            }
            using (answer)
            {
                Cef.Cookies.Keep(answer.Cookies);
                var code = (int)answer.StatusCode;
                var location = answer.Headers[HttpResponseHeader.Location];
                return new Response
                {
                    StatusCode = code,
                    RedirectUrl = code >= 300 && code < 400 && location != null ? new Uri(uri, location).AbsoluteUri : null,
                };
            }
        }

        class Frame : IFrame
        {
            public Frame(string url)
            {
                Url = url;
            }

            public string Url { get; set; }
            public IFrame Parent { get { return null; } }
            public bool IsMain { get { return true; } }
        }

        class Request : IRequest
        {
            NameValueCollection _headers = new NameValueCollection { { "User-Agent", "Mozilla/5.0 (Windows NT 10.0) Chrome" } };

            public Request(string url)
            {
                Url = url;
                Method = "GET";
            }

            public string Url { get; set; }
            public string Method { get; private set; }
            public NameValueCollection Headers
            {
                get { return new NameValueCollection(_headers); }
                set { _headers = new NameValueCollection(value); }
            }
        }

        class Response : IResponse
        {
            public int StatusCode { get; set; }
            public string StatusText { get; set; }
            public string MimeType { get; set; }
            public NameValueCollection Headers { get; set; }
            public string RedirectUrl;
        }

        class RequestCallback : IRequestCallback
        {
            public void Dispose() { }
        }

        class Callback : ICallback
        {
            readonly ManualResetEventSlim _ready;

            public Callback(ManualResetEventSlim ready)
            {
                _ready = ready;
            }

            public void Continue()
            {
                _ready.Set();
            }
        }
    }
}

namespace CefSharp
{
    public interface ICookieManager
    {
        bool VisitAllCookies(ICookieVisitor visitor);
    }

    public static class Cef
    {
        internal static readonly CookieStore Cookies = new CookieStore();

        public static ICookieManager GetGlobalCookieManager()
        {
            return Cookies;
        }
    }

    // The cookies that the browser's fetches received, sent again with later fetches.
    class CookieStore : ICookieManager
    {
        readonly List<System.Net.Cookie> _cookies = new List<System.Net.Cookie>();

        internal CookieContainer Container()
        {
            var container = new CookieContainer();
            lock (_cookies)
            {
                _cookies.ForEach(container.Add);
            }
            return container;
        }

        internal void Keep(CookieCollection received)
        {
            lock (_cookies)
            {
                foreach (System.Net.Cookie cookie in received)
                {
                    _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                    _cookies.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Runs the visitor at once on the calling thread and always returns true; CefSharp visits
        /// later on the CEF IO thread and returns false when the cookies cannot be reached.
        /// </summary>
        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            using (visitor)
            {
                List<System.Net.Cookie> cookies;
                lock (_cookies)
                {
                    cookies = _cookies.ToList();
                }
                for (var i = 0; i < cookies.Count; i++)
                {
                    var cookie = cookies[i];
                    var delete = false;
                    var more = visitor.Visit(new Cookie { Name = cookie.Name, Value = cookie.Value, Domain = cookie.Domain, Path = cookie.Path }, i, cookies.Count, ref delete);
                    if (delete)
                    {
                        lock (_cookies)
                        {
                            _cookies.Remove(cookie);
                        }
                    }
                    if (!more)
                    {
                        break;
                    }
                }
            }
            return true;
        }
    }
}
