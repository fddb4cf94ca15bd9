/*
 * Checks, on the UI thread through Ui.Run, that adding an account whose user id is already listed
 * replaces that entry in its place, so userA stays before userB, and takes the newest
 * multi-account id, and that Clear empties the list and nulls that id.
 */
using System.Linq;
using Xunit;

namespace Desktop.Tests
{
    public class AccountsTests
    {
        [Fact]
        public void AddAccountReplacesTheSameUserAndClearForgetsAll()
        {
            Ui.Run(Check);
        }

        static void Check()
        {
            // Starts empty because the assertions below expect exactly the two users added here,
            // in this order.
            Accounts.Instance.Clear();
            Accounts.AddAccount("userA", "old", "f", "ws://a", "ws://n", false, false, "multi1");
            Accounts.AddAccount("userB", "b", "f", "ws://a", "ws://n", true, true, "multi1");
            var user = Accounts.AddAccount("userA", "new", "f", "ws://a", "ws://n", false, false, "multi2");

            Assert.Equal(new[] { "userA", "userB" }, Accounts.Instance.Users.Select(u => u.UserId));
            Assert.Equal("new", Accounts.Instance.Users[0].AuthToken);
            Assert.Equal("new", user.AuthToken);
            Assert.True(Accounts.Instance.Users[1].Tester);
            Assert.Equal("multi2", Accounts.Instance.MultiAccountId);

            Accounts.Instance.Clear();
            Assert.Empty(Accounts.Instance.Users);
            Assert.Null(Accounts.Instance.MultiAccountId);
        }
    }
}
