/*
 * Static helpers for starting the bundled adb tool, checking dotted IPv4 text, finding a local
 * IPv4 address on an up interface whose gateway is one fixed address, and reading a string
 * property from a JSON object. The methods share no state, and the last three answer null or false
 * for input they cannot use.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace galrovo
{
    class Utils
    {
        /// <summary>
        /// Always starts the adb executable in the ext folder under the current directory, passing
        /// parameters as its arguments; stdout is redirected, so the caller must read it from the
        /// returned process.
        /// </summary>
        internal static Process runProcess(String processName, String parameters)
        {
            Process process = new Process();

            process.StartInfo.FileName = Path.Combine(Environment.CurrentDirectory, "ext", "adb");
            process.StartInfo.Arguments = parameters;
            process.StartInfo.WorkingDirectory = Path.Combine(Environment.CurrentDirectory, "ext");
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            return process;
        }

        internal static bool isIPValid(String ip)
        {
            // Null, empty or whitespace-only input is rejected here before splitting.
            if (ip != null && !"".Equals(ip.Trim()))
            {
                String[] adresses = ip.Split('.');
                if (adresses.Length != 4)
                    return false;
                else
                {
                    byte dummy;
                    foreach (String adr in adresses)
                    {
                        if (!byte.TryParse(adr, out dummy))
                            return false;
                    }
                    return true;
                }
            }
            return false;
        }

        internal static string getBindAddress(String ip, int adapterIndex = 0)
        {
            int iterator = 0;
            // Any other ip, including null, yields null.
            if (ip != null && ip.Equals("192.168.42.129"))
            {
                foreach (NetworkInterface intf in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (intf.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (GatewayIPAddressInformation gateway in intf.GetIPProperties().GatewayAddresses)
                        {
                            if (gateway.Address.ToString().Equals(ip))
                            {
                                foreach (IPAddressInformation unicastIPAddressInformation in intf.GetIPProperties().UnicastAddresses)
                                {
                                    // Addresses containing a colon are IPv6 and are skipped.
                                    if (!unicastIPAddressInformation.Address.ToString().Contains(":"))
                                    {
                                        // iterator counts IPv4 matches across all interfaces;
                                        // adapterIndex 1 skips the first match and returns the
                                        // second, while 0 or a negative value returns the first.
                                        if (adapterIndex > 0)
                                        {
                                            if (iterator == adapterIndex)
                                                return unicastIPAddressInformation.Address.ToString();
                                            else
                                                iterator++;
                                        }
                                        else
                                            return unicastIPAddressInformation.Address.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
                return null;
            }
            else
                return null;
        }

        internal static String getJValueString(JObject jobj, String name)
        {
            // A missing key, a value that cannot convert to a string, or a null jobj all give
            // null.
            try
            {
                if (jobj.GetValue(name) != null)
                    return jobj.GetValue(name).Value<String>();
            }
            catch (Exception)
            {
            }
            return null;
        }
        
    }

}
