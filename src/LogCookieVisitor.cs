/*
 * Logs each visited cookie's name and domain, returning true so the visit continues without
 * deleting any cookie.
 */
using System;
using CefSharp;

namespace Desktop
{
    /**
     * Useful utilities for working with CefSharp
     */
    class LogCookieVisitor : ICookieVisitor, IDisposable
    {
        public bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            Logging.Info("Cookie: " + cookie.Name + " | " + cookie.Domain);
            return true;
        }

        void IDisposable.Dispose()
        {
        }
    }
}
