/*
 * The version this device reports to the service: the packed build number.
 */
namespace Desktop
{
    class DeviceVersion
    {
        static readonly DeviceVersion instance = new DeviceVersion();

        public static DeviceVersion Instance()
        {
            return instance;
        }

        public string GetDeviceVersion()
        {
            return Build.GetBuildNumber().ToString();
        }
    }
}
