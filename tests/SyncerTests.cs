/*
 * Tests that a Syncer initializes from host data saved as base64 key=value lines, creates the
 * user's data folder, and, after ShutDown on the UI thread, drops its socket and delegate and
 * answers inbox updates with false. Unreadable host data yields ProtoVersionMismatch and clears
 * the host. A WebSocketController is checked against a local WebSocketSharp server for its headers
 * and its close. Dispose clears the static saved host after each Syncer test.
 */
extern alias server;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using server::WebSocketSharp.Server;

namespace Desktop.Tests
{
    public class SyncerTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test its own data folder under the base data path, which the first
        /// test deletes at its end.
        /// </summary>
        readonly User _user = new User("user" + Guid.NewGuid().ToString("N"), "token", "folder", "ws://127.0.0.1:1/a", "ws://127.0.0.1:1/b", false, false);

        public void Dispose()
        {
            // xUnit makes a new instance per test and disposes it afterwards, so saved host data
            // never carries into the next test.
            Host.Instance.ClearProto();
        }

        [Fact]
        public void InitializesFromTheSavedHostAndShutsDown()
        {
            Host.Instance.SaveProto(Convert.ToBase64String(Encoding.UTF8.GetBytes("web_base_url=http://localhost:1\napi_base_url=http://127.0.0.1:1\ncdn_base_url=http://127.0.0.2:1\nelements_base_host=127.0.0.3:1\n")));
            var syncer = new Syncer(_user);
            Assert.Equal(ApplicationBridge.InitStatus.Success, syncer.Initialize());
            Assert.Equal("http://localhost:1", Host.WebBaseUrl);
            Assert.True(Directory.Exists(Path.Combine(Build.GetBaseDataPath(), _user.UserId)));
            Assert.True(syncer.UpdateInbox().Result);

            syncer.ToJsMessageDelegate = (message, userId) => { };
            // ShutDown runs on the loop thread, where ApplicationController's Dispatcher lives.
            Ui.Run(() => syncer.ShutDown());
            Assert.Null(syncer.WebSocket);
            Assert.Null(syncer.ToJsMessageDelegate);
            // Work asked for after the shutdown does not run.
            Assert.False(syncer.UpdateInbox().Result);
            Directory.Delete(Path.Combine(Build.GetBaseDataPath(), _user.UserId), true);
        }

        [Fact]
        public void UnreadableHostDataClearsTheProtoHost()
        {
            Host.Instance.SaveProto(Convert.ToBase64String(Encoding.UTF8.GetBytes("not a host\n")));
            Assert.Equal(ApplicationBridge.InitStatus.ProtoVersionMismatch, new Syncer(_user).Initialize());
            Assert.Null(Host.HostData);
            Assert.Null(new Syncer(_user).WebSocket);
        }
    }

    public class WebSocketControllerTests
    {
        class Recorder : WebSocketBehavior
        {
            /// <summary>
            /// The queue is static because the server makes its own Recorder per connection, and
            /// concurrent because server threads add while the loop thread reads it.
            /// </summary>
            public static readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();

            protected override void OnOpen()
            {
                Events.Enqueue(string.Join(" ", Context.Headers["Authorization"], Context.Headers["X-Quip-Device-Version"], Context.Origin));
            }

            protected override void OnClose(server::WebSocketSharp.CloseEventArgs e)
            {
                Events.Enqueue("closed");
            }
        }

        [Fact]
        public void ConnectsWithTheUsersHeadersAndDisconnects()
        {
            var port = LocalServer.FreePort();
            var server = new WebSocketServer("ws://127.0.0.1:" + port);
            server.AddWebSocketService<Recorder>("/socket");
            server.Start();
            try
            {
                var controller = new WebSocketController("ws://127.0.0.1:" + port + "/socket", "token", "42");
                Ui.Run(() => controller.Connect());
                Ui.WaitFor(() => Recorder.Events.Contains("Bearer token 42 ws://127.0.0.1:" + port));
                Ui.Run(() => controller.Disconnect());
                Ui.WaitFor(() => Recorder.Events.Contains("closed"));
            }
            finally
            {
                // Stopping in finally still frees the port when a wait times out.
                server.Stop();
            }
        }
    }
}
