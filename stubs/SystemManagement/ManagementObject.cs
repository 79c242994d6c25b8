// Stand-in for the part of System.Management (WMI) that LicenseCheker uses; Mono's own throws NotImplementedException.
// Answers from this machine:
// - Win32_LogicalDisk="C:" has VolumeSerialNumber: the root file system's device number (from /proc/self/mountinfo)
//   as 8 hex digits, in the form Windows gives; other drives have no properties.
// - Win32_Processor instances: one for each processor of /proc/cpuinfo, with DeviceID, Name, MaxClockSpeed and L2CacheSize.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        private readonly object value;

        internal PropertyData(object value)
        {
            this.value = value;
        }

        public object Value { get { return value; } }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        /// <summary>The property, or null when the object has none of that name.</summary>
        public PropertyData this[string name]
        {
            get { return values.ContainsKey(name) ? new PropertyData(values[name]) : null; }
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> values;

        public ManagementObject(string path)
        {
            values = path == "Win32_LogicalDisk=\"C:\"" ? RootVolume() : new Dictionary<string, object>();
        }

        internal ManagementObject(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(values); } }

        public object this[string name] { get { return values.ContainsKey(name) ? values[name] : null; } }

        private static Dictionary<string, object> RootVolume()
        {
            var ret = new Dictionary<string, object>();
            foreach (string line in File.ReadAllLines("/proc/self/mountinfo"))
            {
                // "36 35 98:0 / / rw,noatime ..." : mount ID, parent ID, major:minor, root, mount point
                string[] fields = line.Split(' ');
                if (fields.Length > 4 && fields[4] == "/")
                {
                    string[] dev = fields[2].Split(':');
                    uint serial = (uint.Parse(dev[0]) << 20) | uint.Parse(dev[1]);
                    ret["VolumeSerialNumber"] = serial.ToString("X8");
                }
            }
            return ret;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> list;

        internal ManagementObjectCollection(List<ManagementObject> list)
        {
            this.list = list;
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class ManagementClass
    {
        private readonly string name;

        public ManagementClass(string name)
        {
            this.name = name;
        }

        public ManagementObjectCollection GetInstances()
        {
            var list = new List<ManagementObject>();
            if (name == "Win32_Processor")
            {
                // /proc/cpuinfo: one block of "key : value" lines for each processor
                foreach (string block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var info = block.Split('\n').Where(l => l.Contains(":"))
                        .GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim())
                        .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim());
                    if (!info.ContainsKey("processor")) continue;
                    var values = new Dictionary<string, object>();
                    values["DeviceID"] = "CPU" + info["processor"];
                    values["Name"] = info.ContainsKey("model name") ? info["model name"] : "";
                    values["MaxClockSpeed"] = info.ContainsKey("cpu MHz") ? (uint)double.Parse(info["cpu MHz"], Globalization.CultureInfo.InvariantCulture) : 0u;
                    values["L2CacheSize"] = info.ContainsKey("cache size") ? uint.Parse(info["cache size"].Split(' ')[0]) : 0u;
                    list.Add(new ManagementObject(values));
                }
            }
            return new ManagementObjectCollection(list);
        }
    }
}
