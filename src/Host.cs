/*
 * Decides which server endpoints the app talks to and classifies URLs against them. ServerType
 * picks one of three sources in order: the local-server setting, a saved proto host map, or the
 * production default. Each base-URL property then switches on that type, and the Is...Url helpers
 * compare a URL with the chosen base. The proto host message is stored as an XML-serialized string
 * in proto.dat under the data folder. All reads and writes of that file and of the in-memory map
 * go through one shared lock. Editor resources come either from files beside the executable or
 * from a development server on port 10000, chosen once from settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Desktop
{
    class Host
    {
        // Local configuration.
        public const string Localhost = "http://local.example";
        public const string LocalBaseUrl = "local.example";
        public const string LocalApiHost = "http://api.local.example";
        public const string LocalS3Host = "http://public.local.example";
        public const string LocalElementsHost = "elements.local.example";

        /// <summary>
        /// This is the absolute Web folder beside the executable. Urls uses it to recognise the
        /// embedded surveys page.
        /// </summary>
        public static readonly string EmbeddedWebDir = Path.Combine(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory), "Web");

        // https://csharpindepth.com/articles/singleton#lazy
        static readonly Lazy<Host> Lazy = new Lazy<Host>(() => new Host());

        /// <summary>
        /// One static lock guards both the in-memory proto map and proto.dat, so a save, clear or
        /// read never interleaves with another.
        /// </summary>
        static readonly object key = new object();

        Dictionary<string, string> _protoHost;
        /// <summary>
        /// Read once when the type initializes, so later changes to UseEmbeddedEditor are not seen
        /// by this process.
        /// </summary>
        static readonly ResourcesType EditorType = Properties.Settings.Default.UseEmbeddedEditor ? ResourcesType.ResourcesEmbedded : ResourcesType.ResourcesLive;

        /// <summary>
        /// Null means no proto host is active, and ServerType then falls back to the settings or to
        /// production.
        /// </summary>
        public Dictionary<string, string> ProtoHost 
        {
            get
            {
                lock (key)
                {
                    return _protoHost;
                }
            }
            set
            {
                lock (key)
                {
                    _protoHost = value;
                }
            }
        }

        /// <summary>
        /// Reads proto.dat, undoes the XML string wrapping that SaveProto applied, and
        /// Base64-decodes the text, so the stored message must be Base64. A missing file gives
        /// null. Any read, XML or Base64 error deletes the file so the bad data is not read again,
        /// logs the error, and also gives null.
        /// </summary>
        public static byte[] HostData 
        {
            get
            {
                lock (key)
                {
                    try
                    {
                        var path = ProtoFilePath();
                        if (File.Exists(path))
                        {
                            var data = File.ReadAllBytes(path);
                            var serializer = new XmlSerializer(typeof(string));
                            using(var stream = new MemoryStream(data))
                            {
                                var value = (string) serializer.Deserialize(stream);
                                return Convert.FromBase64String(value);
                            }
                        }
                        return null;
                    }
                    catch (Exception e)
                    {
                        File.Delete(ProtoFilePath());
                        Logging.Error("Failed to load Proto Host: " + e.Message, "HostData");
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the map's entries with semicolons. Each entry is rendered by KeyValuePair.ToString
        /// as [key, value].
        /// </summary>
        public string ProtoDescription
        {
            get
            {
                var protoHost = Host.Instance.ProtoHost;
                if (protoHost != null) 
                {
                    return String.Join(";", protoHost);
                }
                return "Not Available";
            }
        }

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialization, so concurrent first calls still
        /// build a single Host.
        /// </summary>
        public static Host Instance => Lazy.Value;

        public static string ProtoFilePath()
        {
            // Going through GetBaseDataPath creates the data folder if needed, so the file can be
            // written straight away.
            var dataPath = Build.GetBaseDataPath();
            return Path.Combine(dataPath, "proto.dat");
        }

        /// <summary>
        /// Clears the in-memory map before writing, so a map built from an earlier message is not
        /// used alongside the new file. The message is stored XML-wrapped but otherwise as given,
        /// and HostData later expects it to be Base64 text. Write errors are logged rather than
        /// thrown, and the map stays null either way.
        /// </summary>
        public void SaveProto(string hostMessage)
        {
            lock (key)
            {
                try
                {
                    _protoHost = null;
                    var stream = new MemoryStream();
                    var serializer = new XmlSerializer(typeof(string));
                    serializer.Serialize(stream, hostMessage);
                    stream.Position = 0;
                    var data = stream.ToArray();
                    File.WriteAllBytes(ProtoFilePath(), data);
                }
                catch (Exception e)
                {
                    Logging.Error("Failed to save Proto Host: " + e.Message, "SaveProto");
                }
            }
        }

        public void ClearProto()
        {
            lock (key)
            {
                _protoHost = null;
                // File.Delete does not throw for an absent file, so clearing works even when
                // nothing was saved.
                File.Delete(ProtoFilePath());
            }
        }


        static bool AreSettingsEnabled()
        {
            return Properties.Settings.Default.UseLocalServer;
        }

        static HostType SettingsServerType 
        {
            get
            {
                if (Properties.Settings.Default.UseLocalServer)
                {
                    return HostType.HostLocal;
                }
                else
                {
                    return HostType.HostProduction;
                }
            }
        }

        static HostType ProtoServerType 
        {
            get
            {
                return HostType.HostProto;
            }
        }

        static HostType DefaultServerType
        {
            get
            {
                return HostType.HostProduction;
            }
        }

        /// <summary>
        /// The local-server setting takes precedence over a proto map, which takes precedence over
        /// production. No branch here yields HostStaging.
        /// </summary>
        static HostType ServerType
        {
            get
            {
                if (AreSettingsEnabled())
                {
                    return SettingsServerType;
                } 
                if (Instance.ProtoHost != null)
                {
                    return ProtoServerType;
                }
                return DefaultServerType;
            }
        }

        // Return the URL of the <embedded /> container, which is what normal <iframe />s will reference.
        public static string ReactAppUrl
        {
            get
            {
                switch (EditorType)
                {
                case ResourcesType.ResourcesEmbedded:
                    return String.Format("file:///{0}", Localization.GetHtmlPath().Replace("\\", "/"));
                case ResourcesType.ResourcesLive:
                default:
                    return String.Format("{0}:10000/{1}", Localhost, "tools/desktop.html");
                }
            }
        }

        /// <summary>
        /// Embedded mode returns a root-relative path that the page resolves against its own
        /// origin. Live mode points at the development server on port 10000 instead.
        /// </summary>
        static string ElementsUrl(string embeddedName, string serverPath)
        {
            switch (EditorType)
            {
            case ResourcesType.ResourcesEmbedded:
                return String.Format("/-/element/api/{0}", embeddedName);
            case ResourcesType.ResourcesLive:
            default:
                return String.Format("{0}:10000/{1}", Localhost, serverPath);
            }
        }

        public static string ElementsJsUrl
        {
            get { return ElementsUrl("elements_api.js", "-/static-script-files?resource_bundle_name=elements_api"); }
        }

        public static string ElementsAncillaryJsUrl
        {
            get { return ElementsUrl("elements_api_ancillary.js", "-/static-script-files?resource_bundle_name=elements_api_ancillary"); }
        }

        public static string ElementsCssUrl
        {
            get { return ElementsUrl("elements_api.css-win", "-/static/less/stylesheet/-?less=elements/elements.less&retina=False&mode=normal"); }
        }

        public static string ElementsCssRetinaUrl
        {
            get { return ElementsUrl("elements_api.css-win-2x", "-/static/less/stylesheet/-?less=elements/elements.less&retina=True&mode=normal"); }
        }

        public static bool IsElementsUrl(string url)
        {
            var uri = new Uri(url);
            if (uri.Scheme != "http" && uri.Scheme != "https")
            {
                return false;
            }

            // Building the base URI with the request's own scheme lets its default port follow
            // that scheme, 80 for http and 443 for https, when the base host carries no explicit
            // port.
            var host = new Uri(String.Format("{0}://{1}/", uri.Scheme, ElementsBaseHost));
            var baseHost = host.Host;
            var port = host.Port;
            
            return (uri.Host == baseHost || uri.Host.EndsWith("." + baseHost)) && uri.Port == port;
        }

        public static string ElementsBaseHost
        {
            get
            {
                // Production, staging and local share one rule that depends only on the editor
                // mode. Proto reads the map's elements_base_host entry, and a missing key makes
                // the dictionary indexer throw KeyNotFoundException.
                switch (ServerType)
                {
                case HostType.HostProduction:
                case HostType.HostStaging:
                case HostType.HostLocal:
                    if (EditorType == ResourcesType.ResourcesEmbedded)
                    {
                        return "elements.example";
                    }
                    return String.Format("{0}:10000", LocalElementsHost);
                case HostType.HostProto:
                    return Host.Instance.ProtoHost["elements_base_host"];
                }
                throw new InvalidOperationException("Invalid host type");
            }
        }

        public static bool IsQuipUrl(string url)
        {
            var uri = new Uri(url);
            var host = new Uri(WebBaseUrl);
            // The scheme must match exactly, the port is not compared, and a subdomain of the web
            // host also counts.
            return uri.Scheme == host.Scheme && (uri.Host == host.Host || uri.Host.EndsWith("." + host.Host));
        }

        public static string WebBaseUrl
        {
            get
            {
                switch (ServerType)
                {
                case HostType.HostProduction:
                    return "https://app.example";
                case HostType.HostStaging:
                    return "https://staging.app.example";
                case HostType.HostLocal:
                    return String.Format("{0}:10000", Localhost);
                case HostType.HostProto:
                    return Host.Instance.ProtoHost["web_base_url"];
                }
                throw new InvalidOperationException("Invalid host type");
            }
        }

        public static bool IsApiUrl(string url)
        {
            return url.StartsWith(ApiBaseUrl + "/");
        }

        public static string ApiBaseUrl
        {
            get
            {
                switch (ServerType)
                {
                case HostType.HostProduction:
                    return "https://api.app.example";
                case HostType.HostStaging:
                    return "https://api-staging.app.example";
                case HostType.HostLocal:
                    return String.Format("{0}:10000", LocalApiHost);
                case HostType.HostProto:
                    return Host.Instance.ProtoHost["api_base_url"];
                }
                throw new InvalidOperationException("Invalid host type");
            }
        }

        public static bool IsCdnUrl(string url)
        {
            return url.StartsWith(CdnBaseUrl + "/");
        }

        public static string CdnBaseUrl
        {
            get
            {
                switch (ServerType)
                {
                case HostType.HostProduction:
                case HostType.HostStaging:
                    return "https://cdn.app.example";
                case HostType.HostLocal:
                    // Local CDN content is served from its own host on port 10003, unlike the
                    // other local endpoints on 10000.
                    return String.Format("{0}:10003", LocalS3Host);
                case HostType.HostProto:
                    return Host.Instance.ProtoHost["cdn_base_url"];
                }
                throw new InvalidOperationException("Invalid host type");
            }
        }

        /**
         * Returns whether url is a call to our API servers to retrieve blob
         * content. These requests need access token access headers.
         */
        public static bool IsApiBlobUrl(string url)
        {
            // Only paths under /2/blob/ on the current API host qualify, and RequestHandler adds
            // bearer and device headers to these.
            return url.StartsWith(ApiBaseUrl + "/2/blob/");
        }
    }
}
