using System;
using Xunit;

namespace Desktop.Tests
{
    public class IdsTests
    {
        [Fact]
        public void ReadsTheTypeAfterThePrefix()
        {
            Assert.Equal(Ids.FOLDER, Ids.GetType("abcdOxyz"));
            Assert.Equal(Ids.THREAD, Ids.GetType("temp:Axyz"));
            Assert.Equal(26 + 1, Ids.GetType("abcdbxyz"));
            Assert.Equal(52 + 3, Ids.GetType("abcd3xyz"));
            Assert.Equal(Ids.NAVIGATION_OBJECT, Ids.GetType("navigation:x"));
            Assert.Equal(-1, Ids.GetType("abcde"));
            Assert.Throws<Exception>(() => Ids.GetType("abcd-xyz"));
        }
    }
}
