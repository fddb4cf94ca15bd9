/*
 * Translates the program's texts into the UI language. Each language's catalogue is a gettext .po
 * file embedded in Properties.Resources; a text it lacks, or any text in English, is shown as
 * written. Format fills %(name)s placeholders from the named properties of an object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Desktop
{
    static class Localization
    {
        /// <summary>
        /// Languages with catalogues; zh_CN is matched only by its full culture name.
        /// </summary>
        static readonly string[] Languages = { "de", "es", "fr", "it", "ja", "ko", "nl", "pt", "ru", "tr", "zh_CN" };
        /// <summary>
        /// Per-language cache that also stores null for a language with no catalogue, so a missing
        /// resource is looked up only once.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Catalogues = new Dictionary<string, Dictionary<string, string>>();

        public static string _(string text)
        {
            var catalogue = Catalogue(Language());
            string translation;
            // An empty msgstr counts as untranslated, and the English text is shown.
            return catalogue != null && catalogue.TryGetValue(text, out translation) && translation.Length > 0 ? translation : text;
        }

        public static string Format(string format, object values)
        {
            // Example: Format("%(count)s files", new { count = 3 }) gives "3 files"; a name with
            // no matching property leaves the placeholder as written.
            return Regex.Replace(format, @"%\((\w+)\)s", match =>
            {
                var property = values.GetType().GetProperty(match.Groups[1].Value);
                return property == null ? match.Value : Convert.ToString(property.GetValue(values, null));
            });
        }

        public static string Language()
        {
            var culture = CultureInfo.CurrentUICulture;
            // The full name is tried first, with '-' turned into '_', so zh-CN becomes zh_CN and
            // matches. Otherwise the two-letter code is used except zh: fr-CA gives fr, while
            // zh-TW falls back to en.
            var name = culture.Name.Replace('-', '_');
            if (Array.IndexOf(Languages, name) >= 0)
            {
                return name;
            }
            var language = culture.TwoLetterISOLanguageName;
            return language != "zh" && Array.IndexOf(Languages, language) >= 0 ? language : "en";
        }

        public static string GetHtmlPath()
        {
            // The page follows the language, e.g. desktop-fr.html, or desktop-en.html when no
            // catalogue language matches.
            return Path.Combine(Host.EmbeddedWebDir, "desktop-" + Language() + ".html");
        }

        static Dictionary<string, string> Catalogue(string language)
        {
            lock (Catalogues)
            {
                Dictionary<string, string> catalogue;
                if (!Catalogues.TryGetValue(language, out catalogue))
                {
                    // The resource is named Strings_ plus the language. A missing resource gives
                    // null, and the texts then stay in English.
                    var data = language == "en" ? null : (byte[])Properties.Resources.ResourceManager.GetObject("Strings_" + language);
                    catalogue = data == null ? null : ParsePo(Encoding.UTF8.GetString(data));
                    Catalogues[language] = catalogue;
                }
                return catalogue;
            }
        }

        // Reads the msgid/msgstr pairs of a .po file; a string may go on over quoted lines.
        static Dictionary<string, string> ParsePo(string text)
        {
            var entries = new Dictionary<string, string>();
            string id = null, str = null, current = null;
            // add stores the pair just read. Entries with an empty id, such as the .po header, are
            // skipped, and a later duplicate id replaces an earlier one.
            Action add = () =>
            {
                if (!string.IsNullOrEmpty(id) && str != null)
                {
                    entries[id] = str;
                }
            };
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("msgid "))
                {
                    // A new msgid closes the previous entry.
                    add();
                    id = Unquote(line.Substring(6));
                    str = null;
                    current = "id";
                }
                else if (line.StartsWith("msgstr "))
                {
                    str = Unquote(line.Substring(7));
                    current = "str";
                }
                else if (line.StartsWith("\""))
                {
                    // A quoted continuation line extends whichever string was opened last; other
                    // lines, such as # comments, are ignored.
                    if (current == "id") id += Unquote(line);
                    else if (current == "str") str += Unquote(line);
                }
            }
            // The last entry has no following msgid to close it.
            add();
            return entries;
        }

        static string Unquote(string quoted)
        {
            quoted = quoted.Trim();
            // Drops the surrounding quotes and turns escapes such as \n into characters; the input
            // needs at least its two quote characters.
            return Regex.Unescape(quoted.Substring(1, quoted.Length - 2));
        }
    }
}
