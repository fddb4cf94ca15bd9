/*
 * Stand-in for CefSharp's DefaultRequestHandler (CEF's default answers, every member virtual) and
 * its resource handlers, which answer a request from a stream or from bytes.
 */
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CefSharp.Handler
{
    public class DefaultRequestHandler : IRequestHandler
    {
        public virtual bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback) { return false; }
        public virtual IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response) { return null; }
        public virtual bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect) { return false; }
        public virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) { return CefReturnValue.Continue; }
        public virtual bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback) { return false; }
        public virtual bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture) { return false; }
        public virtual void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath) { }
        public virtual bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url) { return false; }
        public virtual bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback) { return false; }
        public virtual void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status) { }
        public virtual void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser) { }
        public virtual void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength) { }
        public virtual void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl) { }
        public virtual bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response) { return false; }
        public virtual bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback) { return false; }
    }
}

namespace CefSharp
{
    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType = "text/html", Stream stream = null)
        {
            MimeType = mimeType;
            Stream = stream;
            StatusCode = 200;
            StatusText = "OK";
            Headers = new NameValueCollection();
        }

        public int StatusCode { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }
        public Stream Stream { get; set; }
        public NameValueCollection Headers { get; private set; }

        public virtual bool ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Continue();
            return true;
        }

        public Stream GetResponse(IResponse response)
        {
            response.StatusCode = StatusCode;
            response.StatusText = StatusText;
            response.MimeType = MimeType;
            response.Headers = Headers;
            return Stream;
        }

        public static ResourceHandler FromStream(Stream stream, string mimeType = "text/html")
        {
            return new ResourceHandler(mimeType, stream);
        }

        public static IResourceHandler FromString(string text, Encoding encoding = null, bool includePreamble = true, string mimeType = "text/plain")
        {
            encoding = encoding ?? Encoding.UTF8;
            var preamble = includePreamble ? encoding.GetPreamble() : new byte[0];
            var body = encoding.GetBytes(text);
            var data = new byte[preamble.Length + body.Length];
            preamble.CopyTo(data, 0);
            body.CopyTo(data, preamble.Length);
            return new ByteArrayResourceHandler(mimeType, data);
        }

        /// <summary>
        /// Here the extension must bring its dot, since "file" + "png" is no known name and maps to
        /// application/octet-stream, and null gives that type too. CefSharp adds a missing dot
        /// itself and throws on null.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            return System.Web.MimeMapping.GetMimeMapping("file" + extension);
        }
    }

    public class ByteArrayResourceHandler : IResourceHandler
    {
        public ByteArrayResourceHandler(string mimeType, byte[] data)
        {
            MimeType = mimeType;
            Data = data;
        }

        public string MimeType { get; private set; }
        public byte[] Data { get; private set; }

        public bool ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Continue();
            return true;
        }

        public Stream GetResponse(IResponse response)
        {
            response.StatusCode = 200;
            response.StatusText = "OK";
            response.MimeType = MimeType;
            return new MemoryStream(Data);
        }
    }
}
