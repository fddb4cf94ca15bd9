/*
 * Stand-in for CefSharp, the embedded Chromium engine (not to be had here, and not rebuilt): the
 * interfaces, enums and event arguments that the program implements or receives, with the members
 * it uses. ChromiumWebBrowser.cs does the host's part of a page load.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace CefSharp
{
    /// <summary>
    /// These have no members here; in CefSharp, IWebBrowser, IBrowser and the callbacks carry the
    /// browser's API and their own methods.
    /// </summary>
    public interface IWebBrowser { }
    public interface IBrowser { }
    public interface IRequestContext { }
    public interface IBrowserSettings { }
    public interface IPopupFeatures { }
    public interface IMenuModel { }
    public interface IRunContextMenuCallback { }
    public interface IAuthCallback { }
    public interface IResponseFilter { }
    public interface ISslInfo { }
    public interface ISelectClientCertificateCallback { }

    /// <summary>
    /// Only three of CefSharp's IFrame members; nothing here can run script in a frame or load into
    /// it.
    /// </summary>
    public interface IFrame
    {
        string Url { get; }
        IFrame Parent { get; }
        bool IsMain { get; }
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; }
        // A copy: changes take effect when the collection is assigned back.
        NameValueCollection Headers { get; set; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string StatusText { get; set; }
        string MimeType { get; set; }
        NameValueCollection Headers { get; set; }
    }

    /// <summary>
    /// No Continue or Cancel here, unlike CefSharp, so a handler cannot finish an asynchronous
    /// decision.
    /// </summary>
    public interface IRequestCallback : IDisposable { }

    public interface ICallback
    {
        void Continue();
    }

    public interface IWindowInfo
    {
        int Width { get; }
        int Height { get; }
    }

    public interface IDomNode
    {
        ReadOnlyCollection<string> AttributeNames { get; }
    }

    public interface IContextMenuParams
    {
        string SelectionText { get; }
        int XCoord { get; }
        int YCoord { get; }
    }

    public enum CefReturnValue { Cancel, Continue, ContinueAsync }
    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }
    public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed }
    public enum UrlRequestStatus { Unknown, Success, IoPending, Canceled, Failed }
    public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }
    public enum CefMenuCommand { NotFound = -1, Copy = 111 }
    /// <summary>
    /// Only the codes that ChromiumWebBrowser.cs raises, out of CEF's long list; the numbers are
    /// Chromium's network error numbers.
    /// </summary>
    public enum CefErrorCode { None = 0, Failed = -2, Aborted = -3, FileNotFound = -6, TimedOut = -7, UnknownUrlScheme = -302 }

    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 1 << 1, ControlDown = 1 << 2, AltDown = 1 << 3 }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
    }

    public interface ICookieVisitor : IDisposable
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface IRequestHandler
    {
        bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect);
        CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
        bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath);
        bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url);
        bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status);
        void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser);
        void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
        void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl);
        bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser browserControl, IBrowser browser);
        bool DoClose(IWebBrowser browserControl, IBrowser browser);
        void OnBeforeClose(IWebBrowser browserControl, IBrowser browser);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IRenderProcessMessageHandler
    {
        void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node);
        void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame);
    }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public interface IResourceHandler
    {
        // True takes the request; the response is ready once the callback is continued.
        bool ProcessRequestAsync(IRequest request, ICallback callback);
        // Fills the response's status and headers and returns the body.
        Stream GetResponse(IResponse response);
    }

    public interface IResourceHandlerFactory
    {
        bool HasHandlers { get; }
        IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request);
    }

    /// <summary>
    /// Two of CefSharp's DownloadItem properties; sizes, paths and progress are missing.
    /// </summary>
    public class DownloadItem
    {
        public string Url { get; set; }
        public string SuggestedFileName { get; set; }
    }

    public interface IBeforeDownloadCallback
    {
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser browserControl, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
    }

    /// <summary>
    /// This class and FrameLoadEndEventArgs lack CefSharp's Browser property, so the frame is all a
    /// handler gets.
    /// </summary>
    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(IFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
        {
            Frame = frame;
            ErrorCode = errorCode;
            ErrorText = errorText;
            FailedUrl = failedUrl;
        }

        public IFrame Frame { get; private set; }
        public CefErrorCode ErrorCode { get; private set; }
        public string ErrorText { get; private set; }
        public string FailedUrl { get; private set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame, int httpStatusCode)
        {
            Frame = frame;
            Url = frame.Url;
            HttpStatusCode = httpStatusCode;
        }

        public IFrame Frame { get; private set; }
        public string Url { get; private set; }
        public int HttpStatusCode { get; private set; }
    }

    public class IsBrowserInitializedChangedEventArgs : EventArgs
    {
        public IsBrowserInitializedChangedEventArgs(bool isBrowserInitialized)
        {
            IsBrowserInitialized = isBrowserInitialized;
        }

        public bool IsBrowserInitialized { get; private set; }
    }
}
