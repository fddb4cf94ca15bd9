/*
 * Decodes base64 text into a string by reading the decoded bytes as UTF-8.
 */
using System;
using System.Text;

namespace Desktop
{
    static class Strings
    {
        public static string FromBase64Utf8(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
