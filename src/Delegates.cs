/*
 * Declares the callback signatures for a login result and for WebSocket messages and connection
 * changes, plus the choice of server host and of embedded or live web resources.
 */
namespace Desktop
{
    // A null user means the login failed.
    public delegate void LoginDelegate(User user);
    public delegate void WebSocketMessageDelegate(WebSocketController websocket, byte[] message);
    public delegate void WebSocketConnectionDelegate(WebSocketController websocket, bool connected);

    enum HostType
    {
        HostProduction,
        HostStaging,
        HostLocal,
        HostProto,
    }

    enum ResourcesType
    {
        ResourcesEmbedded,
        ResourcesLive,
    }
}
