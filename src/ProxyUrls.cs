/*
 * Requests that go to the service's API carry the signed-in user's credentials.
 */
namespace Desktop
{
    static class ProxyUrls
    {
        public static bool ShouldProxy(string url)
        {
            return Host.IsApiUrl(url);
        }
    }
}
