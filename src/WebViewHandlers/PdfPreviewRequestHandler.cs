/*
 * CEF request handler for a preview browser. Navigation is cancelled unless the URL matches the
 * allowed URI exactly, and links that would open a new tab or window are cancelled. Authentication
 * prompts, certificate errors, quota requests and external protocols are all refused. The
 * remaining hooks keep CEF's default behaviour.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

using CefSharp;
using System.Windows.Forms.Integration;

namespace Desktop.WebViewHandlers {
  // This class can be used for controlling the web browser. It restricts navigation
  // to the single allowed URI and blocks opening new tabs.
  class PdfPreviewRequestHandler : IRequestHandler {
    public PdfPreviewRequestHandler(string allowUri) {
      _allowUri = allowUri;
    }

    public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback) {
      // Returning false cancels the authentication request instead of asking for credentials.
      return false;
    }

    public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response) {
      return null;
    }
    public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect) {
      // Returning true cancels the navigation, so a null allowed URI blocks every navigation, and
      // any difference from the allowed string, even case or a trailing slash, is refused.
      return _allowUri == null || !(string.Equals(request.Url, _allowUri));
    }
    public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) {
      return CefReturnValue.Continue;
    }
    public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback) {
      // Returning false cancels a request whose certificate is invalid.
      return false;
    }
    public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture) {
      // Returning true cancels the new-tab or new-window navigation.
      return true;
    }
    public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath) {
    }
    public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url) {
      // Returning false keeps external protocol handlers from being launched.
      return false;
    }
    public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback) {
      // Returning false denies any storage quota increase.
      return false;
    }
    public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status) {
    }
    public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser) {
    }
    public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength) {
    }
    public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl) {
    }
    public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response) {
      return false;
    }
    public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback) {
      return false;
    }

    /// <summary>
    /// Set only by the constructor and compared by ordinal string equality against each navigation
    /// URL.
    /// </summary>
    string _allowUri;
  }
}
