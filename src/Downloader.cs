/*
 * Downloads files into a cache folder, one file per URL. A file already there completes at once;
 * otherwise a WebClient fetches it, and the completion gets the file's path, or null when the
 * download failed. Blob downloads send the user's token; the CDN needs none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Desktop
{
    public class Downloader
    {
        /// <summary>
        /// Receives the requested URL and the cached file's path, or null when the download failed.
        /// </summary>
        public delegate void Delegate(string url, string path);

        readonly string _folder;
        readonly string _authToken;

        protected Downloader(string folder, string authToken)
        {
            _folder = folder;
            _authToken = authToken;
        }

        public string GetFilePath(string url)
        {
            using (var sha1 = SHA1.Create())
            {
                // The cache name is the SHA-1 of the URL's UTF-8 bytes as 40 uppercase hex digits,
                // plus the URL path's extension. The same URL therefore maps to the same file, and
                // a query string does not change the extension, e.g. a path ending /a/b.pdf keeps
                // .pdf.
                var hash = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "");
                return Path.Combine(_folder, hash + Path.GetExtension(new Uri(url).AbsolutePath));
            }
        }

        public void DownloadFileAsync(string url, Delegate completion)
        {
            var path = GetFilePath(url);
            // A cached file completes synchronously on the calling thread, before this method
            // returns.
            if (File.Exists(path))
            {
                completion?.Invoke(url, path);
                return;
            }
            Directory.CreateDirectory(_folder);
            // Downloaded beside the file and moved into place, so no one reads a partial file.
            var partPath = path + "." + Guid.NewGuid().ToString("N") + ".part";
            var client = IoUtils.CreateWebClient();
            if (_authToken != null)
            {
                client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + _authToken);
            }
            client.Headers.Add(HttpRequestHeader.UserAgent, Build.GetMiscUserAgent());
            client.DownloadFileCompleted += (sender, e) =>
            {
                // Each call owns its own client, so the client is disposed in its own completion.
                client.Dispose();
                if (e.Error == null && !e.Cancelled)
                {
                    try
                    {
                        // If another download of the same URL finished first, this copy is
                        // discarded, and a Move that loses that race is ignored as long as the
                        // file exists.
                        if (!File.Exists(path))
                        {
                            File.Move(partPath, path);
                        }
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                    }
                }
                else
                {
                    Logging.Error("Downloading " + url + " failed: " + e.Error?.Message);
                }
                // Runs whether or not the part file was moved; File.Delete does nothing when the
                // file is already gone.
                File.Delete(partPath);
                // Success is judged by whether the final file exists, so a lost race still
                // completes with the winner's path.
                completion?.Invoke(url, File.Exists(path) ? path : null);
            };
            client.DownloadFileAsync(new Uri(url), partPath);
        }
    }

    public class BlobDownloader : Downloader
    {
        /// <summary>
        /// One instance per user id, created under the lock. An instance keeps the token of the
        /// User it was first made with, and later calls for that id reuse it.
        /// </summary>
        static readonly Dictionary<string, BlobDownloader> Instances = new Dictionary<string, BlobDownloader>();

        BlobDownloader(User user) : base(IoUtils.GetTempFolderPath(user.UserId), user.AuthToken)
        {
        }

        public static BlobDownloader GetInstance(Syncer syncer)
        {
            lock (Instances)
            {
                BlobDownloader downloader;
                if (!Instances.TryGetValue(syncer.User.UserId, out downloader))
                {
                    downloader = new BlobDownloader(syncer.User);
                    Instances[syncer.User.UserId] = downloader;
                }
                return downloader;
            }
        }
    }

    public class CdnDownloader : Downloader
    {
        static readonly CdnDownloader Instance = new CdnDownloader();

        /// <summary>
        /// A single instance shared by all users, sending no token and caching in a Cdn temp
        /// folder.
        /// </summary>
        CdnDownloader() : base(IoUtils.GetTempFolderPath("Cdn"), null)
        {
        }

        public static CdnDownloader GetInstance()
        {
            return Instance;
        }
    }
}
