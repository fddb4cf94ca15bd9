/*
 * Keeps one authenticated WebSocket connection alive, with reconnect and heartbeat timers. The UI
 * dispatcher thread owns all state. Socket events and timer ticks arrive on other threads and are
 * posted back before they touch _socket or the timers, while blocking work such as connecting,
 * sending and closing runs on thread-pool tasks. Connect and Disconnect set the paused flag, which
 * decides whether a close schedules a reconnect 20 seconds later. Open and message events from a
 * replaced socket are ignored by comparing the sender with the current _socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using WebSocketSharp;

namespace Desktop
{
    public class WebSocketController
    {
        private const int ReconnectPeriodMs = 20000;  // e.g., 20 seconds
        private const int HeartbeatPeriodMs = 30000;  // e.g., 30 seconds

        /// <summary>
        /// Both delegates are invoked on the dispatcher thread. The connection delegate gets true
        /// on open and false on close.
        /// </summary>
        public WebSocketMessageDelegate MessageDelegate;
        public WebSocketConnectionDelegate ConnectionDelegate;

        private Timer _reconnectTimer;
        private Timer _heartbeatTimer;

        private WebSocket _socket;

        private readonly string _url;
        /// <summary>
        /// These are sent with the upgrade request: the bearer token and the device version.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _headers;

        /// <summary>
        /// Set by Disconnect and cleared by Connect. While it is true, closes schedule no
        /// reconnect, and OpenSocket requires it to be false.
        /// </summary>
        private bool _paused;

        public WebSocketController(string url, string authToken, string deviceVersion)
        {
            _url = url;

            _headers = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Authorization", String.Format("Bearer {0}", authToken)),
                new KeyValuePair<string, string>("X-Quip-Device-Version", deviceVersion)
            };
        }

        /// <summary>
        /// _socket is assigned synchronously so later state checks treat this socket as current,
        /// while configuration and the blocking Connect run on a pool thread. Handlers are attached
        /// before Connect so its open and close events reach them.
        /// </summary>
        private void OpenSocket()
        {
            Check.MainThread();
            Check.True(_socket == null);
            Check.True(!_paused);

            _socket = new WebSocket(_url);

            var socket = _socket;
            Task.Run(() => {
                var uri = new Uri(_url);
                var origin = uri.Scheme + "://" + uri.Host + ":" + uri.Port;
                socket.Origin = origin;

                socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11;

                ConfigureProxy(socket, _url);

                socket.CustomHeaders = _headers;

                socket.OnOpen += OnOpened;
                socket.OnMessage += OnDataReceived;
                socket.OnError += OnError;
                socket.OnClose += OnClosed;
                socket.Connect();
            });
        }

        private static void ConfigureProxy(WebSocket socket, string url)
        {
            if (WebRequest.DefaultWebProxy == null)
            {
                return;
            }

            Check.True(url.StartsWith("ws:") || url.StartsWith("wss:"));
            var uri = new Uri("http" + url.Substring(2));
            var proxy = WebRequest.DefaultWebProxy.GetProxy(uri);
            if (uri.Equals(proxy))
            {
                return;
            }

            var host = proxy.Scheme + "://" + proxy.Host + ":" + proxy.Port;
            var parts = proxy.UserInfo.Split(':');
            if (parts.Length != 2)
            {
                socket.SetProxy(host, "", "");
                return;
            }
            var user = parts[0];
            var pass = parts[1];
            socket.SetProxy(host, user, pass);
        }

        private static bool IsOpenOrOpening(WebSocket socket)
        {
            // Counts Connecting as live too, so a socket still mid-handshake is neither replaced
            // nor reconnected.
            return socket != null && (socket.ReadyState == WebSocketState.Open || socket.ReadyState == WebSocketState.Connecting);
        }

        public void Send(byte[] message)
        {
            // _socket is read on the dispatcher and the send runs off-thread. A message sent while
            // the socket is not open is logged and dropped, not queued.
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                var socket = _socket;
                Task.Run(() =>
                {
                    if (socket != null && socket.ReadyState == WebSocketState.Open)
                    {
                        socket.Send(message);
                    } 
                    else 
                    {
                        Logging.Info("WEBSOCKET Not connected, dropping " + message.Length + " bytes.");
                    }
                });
            });
        }

        void OnOpened(Object sender, EventArgs args)
        {
            Logging.Info("WEBSOCKET Connected to " + _url);
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (sender != _socket) return;
                StartHeartbeat();
                if (ConnectionDelegate != null)
                {
                    ConnectionDelegate(this, true);
                }
            });
        }

        void OnDataReceived(Object sender, MessageEventArgs args)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (sender != _socket) return;  // Skip event from mismatched socket
                if (!IsOpenOrOpening(_socket)) return;  // Skip message since we don't have an open socket
                if (MessageDelegate != null)
                {
                    MessageDelegate(this, args.RawData);
                }
            });
        }

        void OnError(Object sender, ErrorEventArgs e)
        {
            Logging.Info("WEBSOCKET Failed " + _url + ": " + e.Exception.Message);
        }

        void OnClosed(Object sender, EventArgs args)
        {
            Logging.Info("WEBSOCKET Closed " + _url);

            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                // A close from an old socket is ignored unless there is no current socket. After
                // Disconnect, _socket is null, so the close is still reported, but the paused flag
                // prevents a reconnect.
                if (sender != _socket && _socket != null) return;
                StopHeartbeat();
                if (ConnectionDelegate != null)
                {
                    ConnectionDelegate(this, false);
                }
                if (_reconnectTimer != null)
                {
                    _reconnectTimer.Stop();
                }
                if (!_paused)
                {
                    Logging.Info("WEBSOCKET Attempting reconnect in " + ReconnectPeriodMs + "ms.");
                    // Any earlier timer was stopped above. Reconnect stops and clears this one on
                    // its first tick, so each close leads to at most one attempt.
                    _reconnectTimer = new Timer(ReconnectPeriodMs);
                    _reconnectTimer.Elapsed += Reconnect;
                    _reconnectTimer.Enabled = true;
                }
            });
        }

        void Heartbeat(Object sender, ElapsedEventArgs e)
        {
            // Each tick restarts the heartbeat timer and sends an empty frame, but only while the
            // socket is open or connecting.
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (IsOpenOrOpening(_socket))
                {
                    Logging.Info("WEBSOCKET Heartbeat " + _url);
                    StartHeartbeat();
                    Send(new byte[0]);
                }
            });
        }

        void StartHeartbeat()
        {
            Check.MainThread();
            StopHeartbeat();
            _heartbeatTimer = new Timer(HeartbeatPeriodMs);
            _heartbeatTimer.Elapsed += Heartbeat;
            _heartbeatTimer.Enabled = true;
        }

        void StopHeartbeat()
        {
            Check.MainThread();
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Stop();
                _heartbeatTimer = null;
            }
        }

        void Reconnect(Object sender, ElapsedEventArgs e)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (_reconnectTimer != null)
                {
                    _reconnectTimer.Stop();
                    _reconnectTimer = null;
                }
                if (_paused)
                {
                    return;
                }
                if (!IsOpenOrOpening(_socket))
                {
                    DoConnect();
                }
            });
        }

        public void Connect()
        {
            _paused = false;
            DoConnect();
        }

        /// <summary>
        /// Cancels any pending reconnect, then opens a new socket only if the current one is
        /// neither open nor connecting. DoDisconnect clears _socket first, so OpenSocket's null
        /// check holds.
        /// </summary>
        void DoConnect()
        {
            Check.MainThread();

            if (_reconnectTimer != null)
            {
                _reconnectTimer.Stop();
                _reconnectTimer = null;
            }

            if (!IsOpenOrOpening(_socket))
            {
                DoDisconnect();
                Logging.Info("WEBSOCKET Connecting to " + _url);
                OpenSocket();
            }
        }

        public void Disconnect()
        {
            _paused = true;
            DoDisconnect();
        }

        /// <summary>
        /// _socket is cleared at once, so events from the old socket no longer count as current.
        /// Its blocking Close runs on a pool thread.
        /// </summary>
        void DoDisconnect()
        {
            Check.MainThread();

            if (IsOpenOrOpening(_socket))
            {
                var socket = _socket;
                Task.Run(() =>
                {
                    Logging.Info("WEBSOCKET Disconnecting from " + _url);
                    socket.Close();
                });
            }
            _socket = null;
        }
    }
}
