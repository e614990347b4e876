// Stand-in for System.Management.ManagementObjectSearcher (WMI), whose Mono version throws
// NotImplementedException. It replaces the Win32_PNPEntity query of the connected devices: the
// devices are the lines (one PNPDeviceID a line) of the file named by the environment variable
// BIONOVA_PNP_DEVICES, and Get() lists those whose PNPDeviceID contains every '%...%' text of the
// query's LIKE clauses. Compiled into GetTrazantoCalib on other systems than Windows.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public List<ManagementObject> Get()
        {
            var devices = new List<ManagementObject>();
            string listFile = Environment.GetEnvironmentVariable("BIONOVA_PNP_DEVICES");
            if (string.IsNullOrEmpty(listFile))
            {
                return devices;
            }
            var texts = Regex.Matches(query, @"LIKE\s+'%([^%']*)%'", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            foreach (string line in File.ReadAllLines(listFile))
            {
                string id = line.Trim();
                if (id.Length > 0 && texts.All(t => id.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    devices.Add(new ManagementObject(id));
                }
            }
            return devices;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string pnpDeviceId;

        internal ManagementObject(string id)
        {
            pnpDeviceId = id;
        }

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName != "PNPDeviceID")
            {
                throw new ArgumentException("Not found: " + propertyName);
            }
            return pnpDeviceId;
        }
    }
}
