/*
 * Stand-in for the websocket-sharp client (the build with CustomHeaders is not to be had here),
 * built on System.Net.WebSockets.ClientWebSocket, which does the real work. Connect blocks until
 * the connection is open or has failed; a receive loop then raises OnMessage for each message, and
 * OnClose once when the connection ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp
{
    public enum WebSocketState { Connecting, Open, Closing, Closed }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(byte[] rawData)
        {
            RawData = rawData;
        }

        /// <summary>
        /// RawData is the only payload in this stub; websocket-sharp's MessageEventArgs also gives
        /// the text as Data and tells whether the message was text or binary.
        /// </summary>
        public byte[] RawData { get; private set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class ClientSslConfiguration
    {
        /// <summary>
        /// EnabledSslProtocols is stored but never applied to the connection in this stub, unlike
        /// websocket-sharp, which uses it for the TLS handshake.
        /// </summary>
        public SslProtocols EnabledSslProtocols { get; set; }
    }

    public class WebSocket
    {
        static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

        readonly Uri _uri;
        readonly ClientWebSocket _socket = new ClientWebSocket();
        readonly object _sendLock = new object();
        Task _receiving;
        int _closeRaised;

        public WebSocket(string url)
        {
            _uri = new Uri(url);
            SslConfiguration = new ClientSslConfiguration();
            ReadyState = WebSocketState.Connecting;
        }

        public string Origin { get; set; }
        public ClientSslConfiguration SslConfiguration { get; private set; }
        public IEnumerable<KeyValuePair<string, string>> CustomHeaders { get; set; }
        public WebSocketState ReadyState { get; private set; }

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler OnClose;

        public void SetProxy(string url, string username, string password)
        {
            _socket.Options.Proxy = new WebProxy(url)
            {
                Credentials = string.IsNullOrEmpty(username) ? null : new NetworkCredential(username, password),
            };
        }

        public void Connect()
        {
            try
            {
                if (Origin != null)
                {
                    _socket.Options.SetRequestHeader("Origin", Origin);
                }
                foreach (var header in CustomHeaders ?? new KeyValuePair<string, string>[0])
                {
                    _socket.Options.SetRequestHeader(header.Key, header.Value);
                }
                _socket.ConnectAsync(_uri, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                ReadyState = WebSocketState.Closed;
                OnError?.Invoke(this, new ErrorEventArgs(e));
                RaiseClose();
                return;
            }
            // Close was asked for while connecting: close now that the handshake is done.
            var closing = ReadyState == WebSocketState.Closing;
            ReadyState = WebSocketState.Open;
            _receiving = Task.Run(Receive);
            if (closing)
            {
                Close();
                return;
            }
            OnOpen?.Invoke(this, EventArgs.Empty);
        }

        async Task Receive()
        {
            var buffer = new byte[8192];
            try
            {
                while (true)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }
                        OnMessage?.Invoke(this, new MessageEventArgs(message.ToArray()));
                    }
                }
            }
            catch (Exception e)
            {
                if (ReadyState == WebSocketState.Open)
                {
                    OnError?.Invoke(this, new ErrorEventArgs(e));
                }
            }
            ReadyState = WebSocketState.Closed;
            RaiseClose();
        }

        void RaiseClose()
        {
            if (Interlocked.Exchange(ref _closeRaised, 1) == 0)
            {
                OnClose?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Send(byte[] data)
        {
            lock (_sendLock)
            {
                _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public void Close()
        {
            if (ReadyState == WebSocketState.Connecting)
            {
                ReadyState = WebSocketState.Closing;
                return;
            }
            if (ReadyState != WebSocketState.Open)
            {
                return;
            }
            ReadyState = WebSocketState.Closing;
            try
            {
                _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(CloseTimeout);
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, new ErrorEventArgs(e));
            }
            if (!_receiving.Wait(CloseTimeout))
            {
                _socket.Abort();
            }
            ReadyState = WebSocketState.Closed;
            RaiseClose();
        }
    }
}
