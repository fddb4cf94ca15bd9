/*
 * Saves what a preview browser downloads under the file name it was given, asking the user where,
 * starting in the folder last chosen.
 */
using System.IO;
using CefSharp;

namespace Desktop.WebViewHandlers {
  class DownloadHandler : IDownloadHandler {
    public DownloadHandler(string fileName) {
      _fileName = fileName;
    }

    public void OnBeforeDownload(IWebBrowser browserControl, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback) {
      var fileName = IoUtils.ValidFileName(_fileName ?? downloadItem.SuggestedFileName);
      callback.Continue(Path.Combine(IoUtils.GetLastUserChosenDirectory(), fileName), showDialog: true);
    }

    readonly string _fileName;
  }
}
