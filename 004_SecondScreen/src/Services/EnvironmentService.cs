/*
 * Builds display strings that describe the running environment: the executing assembly's four-part
 * version and, on Linux, a distribution name read from /etc/os-release.
 */
using System.Reflection;
using DeviceService;
using NLog;
using SecondScreen.ViewModels;

namespace SecondScreen.Services
{
    public static class EnvironmentService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string NOT_AVAILABLE = "NOT AVAILABLE";
        private const string NOT_CONNECTED = "NOT CONNECTED";

        public static string GetBuildVersion()
        {
            System.Version? ver = Assembly.GetExecutingAssembly().GetName().Version;
            return $"Build: {ver.Major}.{ver.Minor}.{ver.Build}.{ver.Revision}";
        }

        public static string GetLinuxVersion()
        {
            string name = "UNKNOWN";
            if (Program.IsRunningLinux())
            {
                var response = ShellHelper.Bash("cat /etc/os-release");
                // Splitting on double quotes puts the first quoted value at index 1 and the second
                // at index 3, e.g. A="x" B="y" yields "x y". Fewer than two quoted values, or a
                // non-Linux host, leaves UNKNOWN.
                var parts = response.Split('"');
                if (parts.Length > 3)
                {
                    name = parts[1] + " " + parts[3];
                }
            }
            return name;
        }
    }
}
