/*
 * A serializable record of one signed-in account: its identifiers, auth token, two socket
 * endpoints and two role flags. The empty constructor leaves every field at its default, and the
 * other one copies each argument into the matching field.
 */
using System;

namespace Desktop
{
    [Serializable]
    public class User
    {
        public string UserId;
        /// <summary>
        /// RequestHandler sends this as the Bearer token on API blob and proxied requests.
        /// </summary>
        public string AuthToken;
        public string DesktopFolderId;
        public string WebSocketUrl;
        public string NotifyWebSocketUrl;
        public bool Employee;
        public bool Tester;

        public User()
        {
        }

        public User(string userId, string authToken, string desktopFolderId, string webSocketUrl, string notifyWebSocketUrl, bool employee, bool tester)
        {
            UserId = userId;
            AuthToken = authToken;
            DesktopFolderId = desktopFolderId;
            WebSocketUrl = webSocketUrl;
            NotifyWebSocketUrl = notifyWebSocketUrl;
            Employee = employee;
            Tester = tester;
        }
    }
}
