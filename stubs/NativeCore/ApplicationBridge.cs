/*
 * Stand-in for the native sync core (a C++ library not in this repository, which would outgrow
 * all its callers). It does no sync: it keeps the user's data folder and the host data it is
 * given, builds element frames, hands websocket bytes on to the page, and logs the update modes it
 * is asked for. Log writes the host's log, one line to standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Desktop
{
    public class ApplicationBridge
    {
        public enum InitStatus { Success, ProtoVersionMismatch }

        public delegate void ToJsMessage(string messageBase64, string userId);
        public delegate void SignOut(bool deleteDatabase);
        public delegate void Notification(string objectId, string messageId, string title, string text, string pictureHash, string recipientId, int timeoutMs);
        public delegate void UpdateLinkedAccount(string messageBase64, string userId);
        public delegate void UpdateUnsavedChanges(string messageBase64, string userId);
        public delegate void WarnDatabaseWriteError();

        public ToJsMessage ToJsMessageDelegate;
        public SignOut SignOutDelegate;
        public Notification NotificationDelegate;
        public UpdateLinkedAccount UpdateLinkedAccountDelegate;
        public UpdateUnsavedChanges UpdateUnsavedChangesDelegate;
        public WarnDatabaseWriteError WarnDatabaseWriteErrorDelegate;

        static readonly string[] LevelNames = { "DATA", "INFO", "WARN", "ERROR", "NOCOMMIT" };

        string _userId;
        string _userPath;
        Dictionary<string, string> _host;
        bool _updated;

        public static void Log(int level, string file, int line, string function, string message)
        {
            var name = level >= 0 && level < LevelNames.Length ? LevelNames[level] : level.ToString();
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}:{3} {4}: {5}", DateTime.Now, name, Path.GetFileName(file), line, function, message);
        }

        void Log(string message)
        {
            Log(1, "ApplicationBridge", 0, _userId, message);
        }

        public InitStatus Initialize(string dataPath, string userId, string authToken, string userAgent, string osVersion,
            int buildNumber, byte[] hostData, string apiBaseUrl, string webBaseUrl, string cdnBaseUrl, string elementsBaseHost)
        {
            if (hostData != null)
            {
                try
                {
                    var text = new UTF8Encoding(false, true).GetString(hostData);
                    var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Any(l => !l.Contains("=")))
                    {
                        return InitStatus.ProtoVersionMismatch;
                    }
                    _host = lines.Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
                }
                catch (DecoderFallbackException)
                {
                    return InitStatus.ProtoVersionMismatch;
                }
            }
            _userId = userId;
            _userPath = Path.Combine(dataPath, userId);
            Directory.CreateDirectory(_userPath);
            Log(string.Format("Initialized for {0} ({1}, build {2})", apiBaseUrl, userAgent, buildNumber));
            return InitStatus.Success;
        }

        public Dictionary<string, string> GetHostDictionary()
        {
            return _host;
        }

        public string GetElementResourcesDirectory()
        {
            return Path.Combine(_userPath, "element_resources");
        }

        public string GetElementResourceFilePath(string elementConfigId, string version, string path)
        {
            return Path.Combine(GetElementResourcesDirectory(), elementConfigId, version, path);
        }

        public Tuple<string, string> GetElementFrame(Dictionary<string, string> args)
        {
            Func<string, string> value = key => args.ContainsKey(key) ? args[key] ?? "" : "";
            Func<string, string> arg = key => WebUtility.HtmlEncode(value(key));
            var html = string.Format(
                "<!DOCTYPE html><html lang=\"{0}\"><head><meta charset=\"utf-8\"><base href=\"{1}/\">" +
                "<link rel=\"stylesheet\" href=\"{2}\"><script src=\"{3}\"></script><script src=\"{4}\"></script></head>" +
                "<body data-frame-type=\"{5}\" data-element-config-id=\"{6}\" data-dev-base-href=\"{7}\" data-cdn-base-url=\"{8}\"></body></html>",
                arg("language"), arg("base_href"), arg("elements_css_url"), arg("elements_js_url"), arg("elements_ancillary_js_url"),
                arg("frame_type"), arg("element_config_id"), arg("dev_base_href"), arg("cdn_base_url"));
            var images = value("img_src").Replace(',', ' ');
            var extra = value("extra_domains");
            var policy = string.Format("default-src 'self' {0}; img-src 'self' data: blob: {1} {0}; style-src 'self' 'unsafe-inline' {0}; script-src 'self' {0}",
                extra, images).Replace("  ", " ");
            return Tuple.Create(html, policy);
        }

        public void UpdateFromWebsocket(byte[] message, bool notify)
        {
            _updated = true;
            ToJsMessageDelegate?.Invoke(Convert.ToBase64String(message), _userId);
        }

        public void StartUpdating(bool updateInbox) { Log("Mode: updating" + (updateInbox ? " with inbox" : "")); }
        public void StartBackgroundUpdating() { Log("Mode: background updating"); }
        public void StopUpdating(bool updateInbox, bool notify) { Log("Mode: stopped"); }
        public void WebsocketDisconnected() { Log("Websocket disconnected"); }
        public void InitializeIndexes() { Log("Indexes initialized"); }
        public void Destroy() { Log("Destroyed"); }

        public bool UpdateInbox()
        {
            return true;
        }

        public bool DatabaseIsEmpty()
        {
            return !_updated;
        }

        public bool HasUnseenSignals()
        {
            return false;
        }

        public string GetCompanyName()
        {
            return _host != null && _host.ContainsKey("company_name") ? _host["company_name"] : "";
        }

        public string GetLinkedAccountInitializationData(bool clear)
        {
            return null;
        }

        public bool ShouldOpenObjectInMole(string objectId)
        {
            return false;
        }

        public NativeBridge CreateNativeBridge(IntPtr hWnd)
        {
            Log("Native bridge created");
            return new NativeBridge();
        }
    }
}
