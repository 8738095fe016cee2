/*
 * Keeps a list of iDevice objects that can be fetched by type and started or stopped together, and
 * answers host queries: MAC, local or public IPv4 address, remote-access ID, runtime version and
 * free memory. On Linux most queries run shell pipelines through ShellHelper.Bash, which starts
 * /bin/bash and returns only standard output; elsewhere they use .NET networking APIs or return
 * the NOT AVAILABLE text. Each query catches its own exceptions, logs them and falls back to that
 * text or an empty result, so callers get a string rather than an exception. The only instance
 * state besides the list is a flag that makes the ID announcement print once.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using NLog;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DeviceService
{
    public class DeviceService : iDeviceService
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

        #region Private Member Variables
        /// <summary>
        /// Registered devices in insertion order; StartAll, StopAll and GetDevice all walk it front
        /// to back.
        /// </summary>
        private List<iDevice> devices;
        /// <summary>
        /// Fallback text returned when a value cannot be found or the platform does not support the
        /// query.
        /// </summary>
        private const string NOT_AVAILABLE = "NOT AVAILABLE";
        /// <summary>
        /// Set after the first successful ID lookup so the console announcement in GetTeamViewerId
        /// happens once per instance; later lookups still parse and return the ID.
        /// </summary>
        private bool teamViewerFound = false;
        private string extIP = string.Empty;

        #endregion

        #region Default Constructor
        public DeviceService()
        {
            devices = new List<iDevice>();
            teamViewerFound = false;
        }
        #endregion

        /// <summary>
        /// There is no duplicate check, so a device added twice is started and stopped twice.
        /// </summary>
        public void AddDevice(iDevice device){ devices.Add(device); }

        /// <summary>
        /// Returns a reference to the first instance of the given type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetDevice<T>() where T: iDevice
        {
            // Scans in insertion order and casts the first device that is a T; with no match
            // FirstOrDefault yields null, so a reference-type T comes back null.
            return (T)devices.Where(x => x is T).FirstOrDefault();
        }

        /// <summary>
        /// Starts devices in list order; List.ForEach stops at the first exception, so later
        /// devices are left unstarted.
        /// </summary>
        public void StartAll() { devices.ForEach(x => x.Start()); }
        /// <summary>
        /// Same order and the same early stop on an exception as StartAll.
        /// </summary>
        public void StopAll() { devices.ForEach(x => x.Stop()); }

        /// <summary>
        /// Gets device MAC (Media Access Control)  address
        /// </summary>
        /// <description>
        ///         
        ///  MAC param NIC valid values:
        ///                  PPP,
        ///                  Ethernet,
        ///                  Wireless80211
        /// </description>
        /// <returns> MAC string </returns>
        public string GetMacAddress()
        {
            // Starts as the fallback so each failure path below returns NOT AVAILABLE.
            string MAC = NOT_AVAILABLE;

            try
            {
                // Takes the first Ethernet-type interface in the order the OS reports it, whether
                // or not it is up; wireless and PPP interfaces are never considered.
                NetworkInterface n = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .FirstOrDefault();

                if (n is not null)
                {
                    PhysicalAddress physAddress = n.GetPhysicalAddress();
                    if (physAddress is not null)
                    {
                        // PhysicalAddress.ToString gives the bytes as uppercase hex with no
                        // separators, so a six-byte address becomes twelve characters.
                        MAC = physAddress.ToString();
                    } else
                    {
                        logger.Error($"Ethernet Network Interface lacks physical address");
                    }
                    
                } else
                {
                    logger.Error($"No Ethernet Network Interfaces found");
                }
               
            } catch(Exception ex)
            {
                logger.Error(ex, $"GetMacAddress - An unhandled exception has occurred while determining MAC");
            }

            return MAC;
        }

        /// <summary>
        /// Gets device external (ISP provided) IP address
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetIPAddress(bool external = false)
        {
            // Returned unchanged if the chosen branch throws, since the catch only logs.
            string response = NOT_AVAILABLE;

            try
            {
                // External IP address call uses an external provider
                // not using a cached value
                // and is a higher overhead call

                if (external)
                {
                    if (IsRunningLinux())
                    {
                        // Runs the blocking shell call on a thread-pool task so the awaiting
                        // caller is not blocked.
                        response = await Task<string>.Factory.StartNew(() =>
                        {
                            // Matches the first dotted IPv4 quad in the dig output; each call
                            // keeps its own regex and match, so concurrent calls do not mix.
                            Regex ip = new Regex(@"((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)");
                            // dig +short prints the TXT answer; the regex above pulls the first
                            // IPv4 quad out of whatever text comes back, and an empty match gives
                            // NOT AVAILABLE.
                            Match result = ip.Match(ShellHelper.Bash(
                                string.Format("dig +short txt ch whoami.cloudflare @1.0.0.1")));

                            return (string.IsNullOrEmpty(result.Value)) ?
                                NOT_AVAILABLE : result.Value;
                        });
                    } else
                    {
                        // On other platforms the body of a plain HTTPS GET is stored as it is,
                        // with no regex check; the HttpClient is created and disposed per call.
                        using (HttpClient httpClient = new HttpClient())
                        {
                            response = await httpClient.GetStringAsync("https://api.ipify.org");
                        }
                    }
                } else
                {
                    response = await Task<string>.Factory.StartNew(() => {
                        if (IsRunningLinux())
                        {
                            // Lists non-loopback IPv4 lines from ip a; because the whole output is
                            // split on spaces alone, only the first line's tokens are used.
                            string[] ipParts = ShellHelper.Bash("ip a | grep inet | grep -v inet6 | grep -v 'inet 127'")
                                .Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                            if (ipParts != null && ipParts.Length > 1)
                            {
                                return ipParts[1].Substring(0, ipParts[1].LastIndexOf("/"));
                            }
                            else
                            {
                                return NOT_AVAILABLE;
                            }
                        } else
                        {
                            // Uses the last IPv4 entry of the host's DNS entry when a network is
                            // available; with no IPv4 entry LastOrDefault yields null, ToString
                            // throws and the catch leaves NOT AVAILABLE.
                            return (!NetworkInterface.GetIsNetworkAvailable()) ?
                            NOT_AVAILABLE :
                            Dns
                            .GetHostEntry(Dns.GetHostName()).
                            AddressList
                            .LastOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            .ToString();
                        }
                    });
                    
                }

            } catch(Exception ex)
            {
                logger.Error(ex, $"Unable to get IP address information");
            }

            return response;
        }

        /// <summary>
        /// Executes a command on linux shell to get teamviewer id
        /// only works on Radxa SBCs
        /// default response is M series response (Windows)
        /// requires TV client already running and the modified polkit file
        /// </summary>
        /// <returns></returns>
        public string GetTeamViewerId()
        {
            // Stays 0 when nothing parses, and 0 maps to an empty string in the return below.
            long tvid = 0;

            // This is a Linux Command, so run only if we are in Linux
            if (IsRunningLinux())
            {
                try
                {
                    // grep -o puts each digit run from the info output on its own line; both
                    // line-ending styles are split so no carriage return stays attached.
                    string[] teamViewerIdLines = ShellHelper.Bash(string.Format("sudo teamviewer --info | grep -o \"[0-9]*\"")).
                        Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string teamViewerIdLine in teamViewerIdLines)
                    {
                        // The first run longer than six digits is taken as the ID; shorter runs
                        // are skipped and the break ignores any later runs.
                        if (teamViewerIdLine.Length > 6)
                        {
                            // Convert.ToInt64 throws on a run too long for a long; the catch then
                            // logs and tvid stays 0.
                            tvid = Convert.ToInt64(teamViewerIdLine);

                            // On later calls the flag skips the console line; tvid is already set,
                            // so the ID is still returned.
                            if (teamViewerFound) break;

                            Console.WriteLine($"Found Teamviewer ID: {teamViewerIdLine.Trim()}");
                            teamViewerFound = true;
                            break;
                        }

                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"GetTeamViewerId - An unhandled exception has occurred while attempting to get TVID");
                }

                // Ten or more digits use the leading # group, so 1234567890 formats as "1 234 567
                // 890"; shorter IDs are zero-padded to nine digits, so 12345678 becomes "012 345
                // 678".
                return (tvid > 999999999) ? 
                    (tvid != 0) ? tvid.ToString("# 000 000 000") : string.Empty 
                    : (tvid != 0) ? tvid.ToString("000 000 000") : string.Empty;
            }
            else
            {
                return NOT_AVAILABLE;
            }
        }

        /// <summary>
        /// Gets the current version of .NETCore runtime installed
        /// </summary>
        /// <returns></returns>
        public string GetRuntimeVersion()
        {
            string result = NOT_AVAILABLE;

            // This is a Linux Command, so run only if we are in Linux
            if (IsRunningLinux())
            {
                try
                {
                    // Standard error is merged into the pipe because ShellHelper captures only
                    // standard output; grep keeps the runtime lines plus any line containing sudo.
                    string[] output = ShellHelper.Bash("sudo /home/veii/dotnet/dotnet --list-runtimes 2>&1 | grep -e Microsoft.NETCore.App -e sudo").Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (output != null && output.Length > 1)
                    {
                        // A token containing sudo means the first command's output carried a sudo
                        // message, so the query is retried with whatever dotnet is on the PATH.
                        if (output.Any(x => x.Contains("sudo"))) 
                        {
                            output = ShellHelper.Bash("sudo dotnet --list-runtimes | grep Microsoft.NETCore.App").Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (output != null && output.Length > 1)
                            {
                                // For a line like "Microsoft.NETCore.App <version> [<directory>]"
                                // token 1 is the version; with several runtimes installed, the
                                // first listed wins because only spaces are split.
                                result = output[1];
                            }
                        } else
                        {
                            result = output[1];
                        }
                    } 
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"GetRuntimeVersion - An unhandled exception has occurred while attempting to get .NETCore runtime version");
                }
                
            }

            return result;
        }

        /// <summary>
        /// Executes a command on linux shell to get system free memory \ RAM
        /// </summary>
        /// <returns></returns>
        public string GetFreeMemory(bool valueOnly = false)
        {
            string result = NOT_AVAILABLE;

            // This is a Linux Command, so run only if we are in Linux
            if (IsRunningLinux())
            {
                try
                {
                    // free -m reports megabytes and awk prints column 4 of the Mem row; the <( )
                    // process substitution needs bash, which ShellHelper runs.
                    string strmem = ShellHelper.Bash(@"awk '/^Mem/ {print $4}' <(free -m)");

                    // Trim drops the newline the shell output ends with; valueOnly leaves off the
                    // MB suffix.
                    result = (valueOnly) ? strmem.Trim() : strmem.Trim() + " MB";
                }
                catch(Exception ex)
                {
                    logger.Error(ex, $"GetFreeMemory - An unhandled exception has occurred while attempting to get system free memory");
                }

            }

            return result;
        }

        /// <summary>
        /// Checked at call time by each Linux-only branch in this class.
        /// </summary>
        public bool IsRunningLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }

    public static class ShellHelper
    {
        /// <summary>
        /// An extension on string, so a command can be written as cmd.Bash(); the command runs
        /// through bash -c, so pipes, redirects and process substitution work.
        /// </summary>
        public static string Bash(this string cmd)
        {
            // The whole command is wrapped in -c "...", so an unescaped double quote inside it
            // would end that argument early.
            var escapedArgs = cmd.Replace("\"", "\\\"");
            using (var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedArgs}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            })
            {
                process.Start();
                // Standard output is read to the end before WaitForExit, because waiting first
                // could hang if the child fills the pipe buffer while nothing reads it; standard
                // error is not redirected, so error text never appears in the result.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return result;
            }
        }
    }
}
