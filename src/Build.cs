/*
 * Reports facts about the running build and machine: version strings, user-agent text, a packed
 * numeric build number, a hardware summary read through WMI, and the per-user data folder. The
 * user agents nest. The short form carries the product token and assembly version. GetUserAgent
 * wraps it with the OS version and a caller-chosen suffix. GetBaseDataPath creates its folder on
 * first use, so callers can write into the returned path directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;

namespace Desktop
{
    public class Build
    {
        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string GetLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        internal static string GetTinyUserAgent()
        {
            // The "-Debug" suffix is added only when IsDevBuild is true; as shown, IsDevBuild
            // returns false, so the token carries no suffix.
            return String.Format("Quip{0}/Windows v{1}", IsDevBuild() ? "-Debug" : "", Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Produces text of the form "&lt;tiny agent&gt; (Windows &lt;OS version&gt;; API)". The
        /// suffix separates API traffic from miscellaneous requests.
        /// </summary>
        static string GetUserAgent(string suffix)
        {
            return String.Format("{0} (Windows {1}; {2})", GetTinyUserAgent(),
                Environment.OSVersion.Version, suffix);
        }

        public static string GetMiscUserAgent()
        {
            return GetUserAgent("Misc");
        }

        public static string GetApiUserAgent()
        {
            return GetUserAgent("API");
        }

        // Version packed into one number, e.g., 5.11.2.0 becomes 5110200.
        public static int GetBuildNumber()
        {
            return GetBuildNumber(Assembly.GetExecutingAssembly().GetName().Version);
        }

        public static int GetBuildNumber(Version version)
        {
            // Each version part must fit in two digits.
            Check.True(version.Major <= 99 && version.Minor <= 99 && version.Build <= 99 && version.Revision <= 99);
            return version.Major * 1000000 + version.Minor * 10000 + version.Build * 100 + version.Revision;
        }

        public static bool IsDevBuild()
        {
            return false;
        }

        /// <summary>
        /// Returns space-separated name: 'value' pairs for each Win32_ComputerSystem instance. A
        /// property whose read throws, including a null value, becomes 'error'. A failure of the
        /// WMI query itself is swallowed and gives an empty string instead of an exception. Trim
        /// drops the leading space that each pair adds.
        /// </summary>
        public static string GetMakeAndModel()
        {
            var properties = new[] { "Manufacturer", "Model", "NumberOfProcessors", "TotalPhysicalMemory" };
            var result = new StringBuilder("");
            try
            {
                // Used to collect serial number, but causes WMI query that lags startup by
                // two seconds or more, and we don't need the serial number.
                var computerSystem = new ManagementClass("Win32_ComputerSystem");
                var instances = computerSystem.GetInstances();
                if (instances.Count > 0)
                {
                    foreach (var queryObj in computerSystem.GetInstances())
                    {
                        foreach (var property in properties)
                        {
                            string value;
                            try
                            {
                                value = queryObj[property].ToString();
                            }
                            catch (System.Exception)
                            {
                                value = "error";
                            }
                            result.Append(String.Format(" {0}: '{1}'", property, value));
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return result.ToString().Trim();
        }

        public static string GetBaseDataPath()
        {
            // The folder name gains Dev and Local suffixes, so dev or local-server runs keep their
            // data apart from normal runs. For example, with UseLocalServer set, the name becomes
            // QuipLocal.
            string dataPath = "Quip";
            if (IsDevBuild()) dataPath += "Dev";
            if (Properties.Settings.Default.UseLocalServer) dataPath += "Local";
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), dataPath);
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }
    }
}
