/*
 * Covers three areas of the program. Host stores a proto host on disk and classifies URLs under
 * the production or a proto host. Build packs a version into a build number. Ids reads an object
 * type from an id. HostTests clears the proto host in Dispose after each test, so each test starts
 * with no saved proto host and no in-memory map, which the production-host test depends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Desktop.Tests
{
    public class HostTests : IDisposable
    {
        public void Dispose()
        {
            Host.Instance.ClearProto();
        }

        [Fact]
        public void SavesLoadsAndClearsTheProtoHost()
        {
            var data = Encoding.UTF8.GetBytes("web_base_url=http://localhost:1");
            Host.Instance.SaveProto(Convert.ToBase64String(data));
            // HostData gives back the raw bytes that were saved, not the base64 text passed to
            // SaveProto.
            Assert.Equal(data, Host.HostData);

            Host.Instance.ProtoHost = new Dictionary<string, string>();
            // ClearProto drops both the saved file and the in-memory map.
            Host.Instance.ClearProto();
            Assert.Null(Host.HostData);
            Assert.Null(Host.Instance.ProtoHost);

            // A file that does not read back is deleted.
            File.WriteAllText(Host.ProtoFilePath(), "not xml");
            // It is this read of HostData that deletes the unreadable file, so the existence check
            // has to come after it.
            Assert.Null(Host.HostData);
            Assert.False(File.Exists(Host.ProtoFilePath()));
        }

        [Fact]
        public void UrlRulesUnderTheProductionHost()
        {
            // With no proto host set, the production URLs apply.
            Assert.Equal("https://app.example", Host.WebBaseUrl);
            Assert.True(Host.IsApiUrl("https://api.app.example/1/threads"));
            // The host has to match exactly: an extra label after the domain is rejected, so this
            // is not a prefix test.
            Assert.False(Host.IsApiUrl("https://api.app.example.evil/1/threads"));
            Assert.True(Host.IsApiBlobUrl("https://api.app.example/2/blob/a/b"));
            // Only version-2 blob paths count as blob URLs; the same path under /1/ does not.
            Assert.False(Host.IsApiBlobUrl("https://api.app.example/1/blob/a/b"));
            Assert.True(Host.IsCdnUrl("https://cdn.app.example/x.css"));
            Assert.True(Host.IsQuipUrl("https://team.app.example/doc"));
            // Under the production host an http URL is rejected, and so is a host that only ends
            // with the domain's text.
            Assert.False(Host.IsQuipUrl("http://app.example/doc"));
            Assert.False(Host.IsQuipUrl("https://notapp.example/doc"));
            Assert.True(Host.IsElementsUrl("https://x.elements.example/-/element/api/a.js"));
            // A non-default port or a file scheme rejects the URL even when the host text matches.
            Assert.False(Host.IsElementsUrl("https://x.elements.example:8443/a.js"));
            Assert.False(Host.IsElementsUrl("file:///elements.example/a.js"));
            Assert.Equal("/-/element/api/elements_api.js", Host.ElementsJsUrl);
            Assert.StartsWith("file:///", Host.ReactAppUrl);
        }

        [Fact]
        public void UrlRulesUnderAProtoHost()
        {
            Host.Instance.ProtoHost = new Dictionary<string, string>
            {
                { "web_base_url", "http://localhost:8080" },
                { "api_base_url", "http://127.0.0.1:8080" },
                { "cdn_base_url", "http://127.0.0.2:8080" },
                { "elements_base_host", "127.0.0.3:8080" },
            };
            Assert.Equal("http://localhost:8080", Host.WebBaseUrl);
            Assert.True(Host.IsApiBlobUrl("http://127.0.0.1:8080/2/blob/a"));
            Assert.True(Host.IsCdnUrl("http://127.0.0.2:8080/a"));
            // Under a proto host the web host matches on another port (9 against 8080), but
            // elements URLs need the configured port, so 8081 fails.
            Assert.True(Host.IsQuipUrl("http://localhost:9/a"));
            Assert.True(Host.IsElementsUrl("http://127.0.0.3:8080/x/element/view-frame"));
            Assert.False(Host.IsElementsUrl("http://127.0.0.3:8081/x/element/view-frame"));
        }
    }

    public class BuildTests
    {
        [Fact]
        public void PacksTheVersionIntoTheBuildNumber()
        {
            Assert.Equal(5110200, Build.GetBuildNumber(new Version(5, 11, 2, 0)));
            // The device version string is the current build number written in decimal.
            Assert.Equal(Build.GetBuildNumber().ToString(), DeviceVersion.Instance().GetDeviceVersion());
            Assert.Throws<InvalidOperationException>(() => Build.GetBuildNumber(new Version(1, 100, 0, 0)));
        }
    }

    public class IdsTests
    {
        [Fact]
        public void ReadsTheTypeAfterThePrefix()
        {
            // The type is read from the character after a four-character prefix or after "temp:".
            // Lowercase letters start 26 values on and digits 52 on, so 'b' gives 27 and '3' gives
            // 55.
            Assert.Equal(Ids.FOLDER, Ids.GetType("abcdOxyz"));
            Assert.Equal(Ids.THREAD, Ids.GetType("temp:Axyz"));
            Assert.Equal(26 + 1, Ids.GetType("abcdbxyz"));
            Assert.Equal(52 + 3, Ids.GetType("abcd3xyz"));
            Assert.Equal(Ids.NAVIGATION_OBJECT, Ids.GetType("navigation:x"));
            // A five-character id gives -1 instead of reading its fifth character, while '-' in
            // the type position throws.
            Assert.Equal(-1, Ids.GetType("abcde"));
            Assert.Throws<Exception>(() => Ids.GetType("abcd-xyz"));
        }
    }
}
