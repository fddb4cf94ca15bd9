/*
 * The signed-in accounts, kept in the user's settings. AddAccount replaces an account with the
 * same user id, or adds it after the others.
 */
using System.Collections.Generic;
using Desktop.Properties;

namespace Desktop
{
    /// <summary>
    /// Only AddAccount and Clear write the settings here; the getters below only read them.
    /// </summary>
    class Accounts
    {
        public static readonly Accounts Instance = new Accounts();

        public string MultiAccountId
        {
            // A cleared setting may read back empty.
            get { return string.IsNullOrEmpty(Settings.Default.MultiAccountId) ? null : Settings.Default.MultiAccountId; }
        }

        public List<User> Users
        {
            // When the setting is null, the empty list returned here is not stored, so adding to
            // it saves nothing until it is assigned back, as AddAccount does.
            get { return Settings.Default.Users ?? new List<User>(); }
        }

        public static User AddAccount(string userId, string authToken, string desktopFolderId, string webSocketUrl,
            string notifyWebSocketUrl, bool employee, bool tester, string multiAccountId)
        {
            var user = new User(userId, authToken, desktopFolderId, webSocketUrl, notifyWebSocketUrl, employee, tester);
            var users = Instance.Users;
            var index = users.FindIndex(u => u.UserId == userId);
            if (index >= 0)
            {
                users[index] = user;
            }
            else
            {
                users.Add(user);
            }
            Settings.Default.Users = users;
            // The multi-account id is replaced on every call, even by null, and the single Save
            // below writes it together with the users.
            Settings.Default.MultiAccountId = multiAccountId;
            Settings.Default.Save();
            return user;
        }

        /// <summary>
        /// Removes every account and the multi-account id at once; users' data folders on disk are
        /// not touched here.
        /// </summary>
        public void Clear()
        {
            Settings.Default.Users = new List<User>();
            Settings.Default.MultiAccountId = null;
            Settings.Default.Save();
        }
    }
}
