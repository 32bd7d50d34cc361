using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace Selnevio.Common.Basics.Compute
{
    /// <summary>
    /// Identifies this machine: a processor id and the first physical network address.
    /// </summary>
    public class ComputerInfo
    {
        private static ComputerInfo instance;
        public static ComputerInfo Instance() => instance ?? (instance = new ComputerInfo());

        public string CpuID { get; }
        public string MacAddress { get; }

        private ComputerInfo()
        {
            CpuID = readCpuId();
            MacAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(o => o.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(o => o.GetPhysicalAddress().ToString())
                .FirstOrDefault(o => o.Trim('0').Length > 0) ?? "";
        }

        /// <summary>
        /// The processor's signature from /proc/cpuinfo on Linux, else the PROCESSOR_IDENTIFIER
        /// variable Windows sets; the machine name when neither exists.
        /// </summary>
        private static string readCpuId()
        {
            const string cpuinfo = "/proc/cpuinfo";
            if (File.Exists(cpuinfo))
            {
                var fields = File.ReadLines(cpuinfo).TakeWhile(o => o.Trim().Length > 0)
                    .Where(o => o.StartsWith("vendor_id") || o.StartsWith("cpu family") || o.StartsWith("model") || o.StartsWith("stepping"))
                    .Select(o => o.Substring(o.IndexOf(':') + 1).Trim());
                var id = string.Join("-", fields);
                if (id.Length > 0) return id;
            }
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? Environment.MachineName;
        }
    }
}
