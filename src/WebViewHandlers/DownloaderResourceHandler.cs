/*
 * CEF resource handler that holds a response until a Downloader finishes. On success it streams
 * the downloaded file with status 200; if the download reports a null path, it answers 400.
 */
using CefSharp;
using System.IO;

namespace Desktop.WebViewHandlers {
  // This class downloads content on demand and serves the downloaded file
  // once the download has finished.
  public class DownloaderResourceHandler : ResourceHandler {
    public DownloaderResourceHandler(Downloader downloader) : base(mimeType: "text/html") {
      _downloader = downloader;
    }

    // Download the requested file and serve it up once the download completes.
    public override bool ProcessRequestAsync(IRequest request, ICallback callback) {
      // Status and stream are filled in the completion callback, and callback.Continue then tells
      // CEF the response is ready; returning true below keeps the request pending until then.
      _downloader.DownloadFileAsync(request.Url, (url, path) => {
        if (path == null) {
          StatusCode = 400;
          StatusText = "Download failed";
        } else {
          StatusCode = 200;
          StatusText = path;
          Stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        callback.Continue();
      });
      return true;
    }

    Downloader _downloader;
  }
}
