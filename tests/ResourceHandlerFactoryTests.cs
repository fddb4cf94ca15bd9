/*
 * Exercises the browser's resource handler factory for API blobs, CDN files and the elements host,
 * against a fresh Session served by the local server. Cached files are planted at the paths the
 * downloaders and the syncer report, and bodies are read from the returned handler's stream. A
 * null handler leaves the request to the browser's normal loading.
 */
using System;
using System.IO;
using CefSharp;
using Desktop.WebViewHandlers;
using Xunit;

namespace Desktop.Tests
{
    public class ResourceHandlerFactoryTests : IDisposable
    {
        readonly Session _session = new Session();

        public void Dispose()
        {
            _session.Dispose();
        }

        IResourceHandler Get(string url, string method = "GET")
        {
            var browser = _session.Browser;
            return browser.ResourceHandlerFactory.GetResourceHandler(browser, null, null, new FakeRequest(url, method));
        }

        static string Body(IResourceHandler handler)
        {
            // Reading to the end disposes the stream, so each handler's body can be read only
            // once.
            using (var reader = new StreamReader(((ResourceHandler)handler).Stream))
            {
                return reader.ReadToEnd();
            }
        }

        static string Cache(Downloader downloader, string url, string content)
        {
            // Writes content where the downloader looks for url, creating the folders first.
            var path = downloader.GetFilePath(url);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void BlobsComeFromTheCacheOrAreDownloadedWithTheUsersToken()
        {
            // A random path means no cache entry from an earlier run can match.
            var blob = _session.Api + "/2/blob/" + Guid.NewGuid();
            // An OPTIONS preflight is answered at once, allowing the Authorization header.
            var preflight = (ResourceHandler)Get(blob, "OPTIONS");
            Assert.Contains("Authorization", preflight.Headers["Access-Control-Allow-Headers"]);

            var downloading = (DownloaderResourceHandler)Get(blob);
            Assert.Equal("*", downloading.Headers["Access-Control-Allow-Origin"]);
            var callback = new FakeCallback();
            // ProcessRequestAsync returns true to say it will answer, then calls Continue once the
            // download ends.
            Assert.True(downloading.ProcessRequestAsync(new FakeRequest(blob), callback));
            Assert.True(callback.Continued.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(200, downloading.StatusCode);
            Assert.Equal("ok", Body(downloading));
            // The local server saw the user's token on the blob fetch; the blob URL has no query,
            // so matching by path is enough.
            Assert.Equal("Bearer token", _session.Server.WaitForRequest(new Uri(blob).AbsolutePath)["Authorization"]);

            // Now cached.
            var cached = (ResourceHandler)Get(blob);
            // The second request for the same blob is served from the file that the download
            // wrote.
            Assert.IsNotType<DownloaderResourceHandler>(cached);
            Assert.Equal("ok", Body(cached));
            Assert.NotNull(cached.Headers["Access-Control-Expose-Headers"]);

            var failing = (DownloaderResourceHandler)Get(_session.Api + "/2/blob/missing");
            callback = new FakeCallback();
            failing.ProcessRequestAsync(new FakeRequest(_session.Api + "/2/blob/missing"), callback);
            Assert.True(callback.Continued.Wait(TimeSpan.FromSeconds(10)));
            // The local server's 404 for a "missing" path shows up here as 400.
            Assert.Equal(400, failing.StatusCode);
        }

        [Fact]
        public void CdnFilesComeFromTheCacheElseDownloadInTheBackground()
        {
            var name = Guid.NewGuid().ToString("N");
            Cache(CdnDownloader.GetInstance(), _session.Cdn + "/" + name + ".css", "body {}");
            // The planted CDN file is served straight from disk, with its mime type taken from the
            // .css extension.
            var css = (ResourceHandler)Get(_session.Cdn + "/" + name + ".css");
            Assert.Equal("text/css", css.MimeType);
            Assert.Equal("body {}", Body(css));
            Assert.Equal("true", css.Headers["Access-Control-Allow-Credentials"]);

            var missing = _session.Cdn + "/" + name;
            // With no cache entry the factory returns null and the file is then fetched into the
            // cache; once on disk, the file without an extension is served as text/html.
            Assert.Null(Get(missing));
            Ui.WaitFor(() => File.Exists(CdnDownloader.GetInstance().GetFilePath(missing)));
            Assert.Equal("text/html", ((ResourceHandler)Get(missing)).MimeType);
        }

        [Fact]
        public void ElementsHostServesResourcesFontsApiFilesAndFrames()
        {
            var elements = "http://" + _session.Elements;
            var syncer = _session.Window.Syncer;
            // Element resources sit at a path built from the element id, a hash and the relative
            // path.
            var resource = syncer.GetElementResourceFilePath("el", "sha", "css/a.css");
            Directory.CreateDirectory(Path.GetDirectoryName(resource));
            File.WriteAllText(resource, "a {}");
            var fonts = Path.Combine(Host.EmbeddedWebDir, "fonts");
            Directory.CreateDirectory(fonts);
            File.WriteAllText(Path.Combine(fonts, "a.woff"), "font");
            File.WriteAllText(Path.Combine(Host.EmbeddedWebDir, "elements_api.js"), "api");
            try
            {
                var css = (ResourceHandler)Get(elements + "/x/element/resource/el/sha/css/a.css");
                Assert.Equal("a {}", Body(css));
                Assert.Equal("text/css", css.MimeType);
                Assert.Equal("public, max-age=315360000", css.Headers["Cache-Control"]);
                // Missing resources, fonts and API files, and unknown element paths, all return
                // null.
                Assert.Null(Get(elements + "/x/element/resource/el/sha/css/b.css"));

                Assert.Equal("font", Body(Get(elements + "/x/element/api/fonts/a.woff")));
                Assert.Null(Get(elements + "/x/element/api/fonts/b.woff"));
                Assert.Equal("api", Body(Get(elements + "/x/element/api/elements_api.js")));
                Assert.Null(Get(elements + "/x/element/api/missing.js"));
                Assert.Null(Get(elements + "/x/element/other"));
            }
            finally
            {
                Directory.Delete(fonts, true);
                File.Delete(Path.Combine(Host.EmbeddedWebDir, "elements_api.js"));
            }

            // Frame pages are generated rather than read from disk: the config id and frame type
            // go into attributes, retina=True picks the retina stylesheet, and the
            // Content-Security-Policy lists the web and API URLs.
            var frame = (ResourceHandler)Get(elements + "/x/element/view-frame?element_config_id=cfg&retina=True");
            var page = Body(frame);
            Assert.Contains("data-element-config-id=\"cfg\"", page);
            Assert.Contains("data-frame-type=\"view-frame\"", page);
            Assert.Contains(Host.ElementsCssRetinaUrl, page);
            Assert.Contains(_session.Web + " " + _session.Api, frame.Headers["Content-Security-Policy"]);
            Assert.Equal("public, max-age=315360000", frame.Headers["Cache-Control"]);
            // With lowercase retina=true the controller frame holds the plain stylesheet URL; the
            // closing quote makes the match exact.
            Assert.Contains(Host.ElementsCssUrl + "\"", Body(Get(elements + "/x/element/controller-frame?retina=true")));
        }
    }
}
