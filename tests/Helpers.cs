// What the tests share: a local HTTP server standing for the service, a signed-in session whose
// service URLs point at it, and small fakes of the browser's request types.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace Desktop.Tests
{
    // Answers every request with "ok" (and a cookie); paths with "missing" get 404, and paths
    // with "hold" wait until the server is released or disposed.
    class LocalServer : IDisposable
    {
        /// <summary>
        /// Started in the constructor and closed by Dispose; Serve keeps accepting only while the
        /// listener is listening.
        /// </summary>
        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Set by Dispose, or by a test, to let requests whose URL contains "hold" answer; until
        /// then such a request waits up to 30 seconds and then answers anyway.
        /// </summary>
        public readonly ManualResetEventSlim Released = new ManualResetEventSlim();
        /// <summary>
        /// Holds the absolute URL of every request with a copy of its headers, in arrival order.
        /// Nothing removes entries, so a path seen once stays findable by WaitForRequest.
        /// </summary>
        public readonly ConcurrentQueue<KeyValuePair<string, NameValueCollection>> Requests = new ConcurrentQueue<KeyValuePair<string, NameValueCollection>>();
        /// <summary>
        /// Field initializers run before the constructor body, so the prefix added there already
        /// has the port.
        /// </summary>
        public readonly int Port = FreePort();

        public LocalServer()
        {
            _listener.Prefixes.Add(string.Format("http://+:{0}/", Port));
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Binds to port 0 so the OS assigns a free loopback port, reads that port and releases it
        /// so HttpListener can bind it.
        /// </summary>
        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public string Url(string host)
        {
            return string.Format("http://{0}:{1}", host, Port);
        }

        /// <summary>
        /// Accept loop run on a pool thread; each request is answered on its own task, so a held
        /// request does not block the next accept.
        /// </summary>
        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync fails once Dispose closes the listener, which ends the loop.
                    return;
                }
                var task = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            var url = context.Request.Url.AbsoluteUri;
            // Recorded before any hold, so a test can see a held request arrive while its response
            // is still pending.
            Requests.Enqueue(new KeyValuePair<string, NameValueCollection>(url, new NameValueCollection(context.Request.Headers)));
            // Matches anywhere in the absolute URL, query included, and the "missing" check below
            // does the same.
            if (url.Contains("hold"))
            {
                Released.Wait(TimeSpan.FromSeconds(30));
            }
            var body = Encoding.UTF8.GetBytes("ok");
            // For example ".../2/blob/missing" gets 404, still with the body "ok"; every other URL
            // gets 200.
            context.Response.StatusCode = url.Contains("missing") ? 404 : 200;
            // No idle connections are left to close while a later test runs.
            context.Response.KeepAlive = false;
            // Every response sets this cookie, which lets tests check that the browser stores
            // cookies.
            context.Response.Headers.Add("Set-Cookie", "session=1; Path=/");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Polls the recorded requests every 20 ms for one whose path and query equal path exactly,
        /// and returns its headers; fails the test after 10 seconds. "/a" does not match a request
        /// for "/a?x=1".
        /// </summary>
        public NameValueCollection WaitForRequest(string path)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (true)
            {
                var found = Requests.FirstOrDefault(r => new Uri(r.Key).PathAndQuery == path);
                // With no match, FirstOrDefault gives a default pair whose Value is null.
                if (found.Value != null)
                {
                    return found.Value;
                }
                Assert.True(DateTime.Now < deadline, "No request for " + path);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Releases held requests first, so their handlers can finish before the listener
            // closes.
            Released.Set();
            _listener.Close();
        }
    }

    // A local service as the proto host, and a signed-in main window for one user.
    class Session : IDisposable
    {
        /// <summary>
        /// Each session has its own server and so its own port.
        /// </summary>
        public readonly LocalServer Server = new LocalServer();
        public User User { get; private set; }
        public readonly MainWindow Window;
        /// <summary>
        /// Web, Api and Cdn are full URLs, while Elements is host and port only, with no scheme.
        /// </summary>
        public readonly string Web, Api, Cdn, Elements;

        /// <summary>
        /// Points the program's service URLs at the local server, then adds a fresh account and
        /// shows a main window on the UI thread. With signedIn false the account is still added,
        /// but the window gets no user.
        /// </summary>
        public Session(bool signedIn = true)
        {
            Web = Server.Url("localhost");
            Api = Server.Url("127.0.0.1");
            Cdn = Server.Url("127.0.0.2");
            Elements = "127.0.0.3:" + Server.Port;
            var host = string.Format("web_base_url={0}\napi_base_url={1}\ncdn_base_url={2}\nelements_base_host={3}\n", Web, Api, Cdn, Elements);
            // Saved as base64 of newline-separated key=value lines, and also set in memory below
            // so it applies without reading the file back.
            Host.Instance.SaveProto(Convert.ToBase64String(Encoding.UTF8.GetBytes(host)));
            Host.Instance.ProtoHost = new Dictionary<string, string> { { "web_base_url", Web }, { "api_base_url", Api }, { "cdn_base_url", Cdn }, { "elements_base_host", Elements } };
            // Settings are written on the main thread, as the program does.
            Window = Ui.Run(() =>
            {
                // A random user name keeps the accounts of different tests apart.
                User = Accounts.AddAccount("user" + Guid.NewGuid().ToString("N"), "token", "folder", "ws://127.0.0.1:1/ws", "ws://127.0.0.1:1/notify", false, false, null);
                var window = new MainWindow(signedIn ? User : null);
                window.Show();
                return window;
            });
        }

        public ChromiumWebBrowser Browser
        {
            // Single throws unless the window holds exactly one browser control.
            get { return Window.Controls.OfType<ChromiumWebBrowser>().Single(); }
        }

        public void Dispose()
        {
            // Calls DoSignOut on the UI thread, then closes every open form, download windows and
            // dialogs included, before the server stops.
            Ui.Run(() => ApplicationController.Instance.DoSignOut(true, false));
            Ui.Run(() => Application.OpenForms.OfType<Form>().ToList().ForEach(f => f.Close()));
            Server.Dispose();
        }
    }

    class FakeRequest : IRequest
    {
        public FakeRequest(string url, string method = "GET")
        {
            Url = url;
            Method = method;
            // Starts with the User-Agent "Chrome", so tests can see whether a handler appends to
            // it or keeps it.
            Headers = new NameValueCollection { { "User-Agent", "Chrome" } };
        }

        public string Url { get; set; }
        public string Method { get; set; }
        public NameValueCollection Headers { get; set; }
    }

    class FakeCallback : IRequestCallback, ICallback
    {
        /// <summary>
        /// Continue sets this, so a test can wait for an asynchronous handler to call back.
        /// </summary>
        public readonly ManualResetEventSlim Continued = new ManualResetEventSlim();
        public void Continue() { Continued.Set(); }
        public void Dispose() { }
    }

    class FakeFrame : IFrame
    {
        public string Url { get; set; }
        public IFrame Parent { get; set; }
        public bool IsMain { get; set; }
    }

    class FakeNode : IDomNode
    {
        public ReadOnlyCollection<string> AttributeNames { get; set; }
    }

    class FakeWindowInfo : IWindowInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    class CookieCounter : ICookieVisitor
    {
        /// <summary>
        /// Visit adds one for each cookie it is given.
        /// </summary>
        public int Count;

        // The cookies the browser holds now.
        public static int Browsers()
        {
            var counter = new CookieCounter();
            Cef.GetGlobalCookieManager().VisitAllCookies(counter);
            return counter.Count;
        }
        /// <summary>
        /// Returns true to keep visiting and leaves deleteCookie false, so counting removes no
        /// cookies.
        /// </summary>
        public bool Visit(CefSharp.Cookie cookie, int count, int total, ref bool deleteCookie) { Count++; return true; }
        public void Dispose() { }
    }
}
