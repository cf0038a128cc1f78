/*
 * Stand-in for WMI (System.Management): the classes LunFormatter queries, computed from this
 * machine: Win32_NetworkAdapterConfiguration from /sys/class/net, Win32_ComputerSystem from
 * /sys/class/dmi/id and Win32_OperatingSystem from /etc/os-release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject
    {
        /// <summary>
        /// Property bag by name; reading a name that was never set returns null.
        /// </summary>
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { object value; return m_properties.TryGetValue(propertyName, out value) ? value : null; }
            // Assigning null is ignored, so a value the system could not supply still reads as
            // null.
            set { if (value != null) m_properties[propertyName] = value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> m_objects;

        public ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator() { return m_objects.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string m_className;

        public ManagementObjectSearcher(string queryString) : this(new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
        {
            string[] words = query.QueryString.Split(' ');
            // The class name is the word after FROM, matched case-insensitively; for example,
            // "SELECT * FROM Win32_ComputerSystem" gives Win32_ComputerSystem. Without FROM the
            // index is -1 + 1 = 0, so the first word is taken.
            m_className = words[Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            // Class names are compared case-sensitively here, unlike the FROM keyword.
            if (m_className == "Win32_NetworkAdapterConfiguration")
            {
                // One object per network interface directory, including loopback. For index 2 on
                // eth0, Caption becomes "[00000002] eth0".
                foreach (string link in Directory.GetDirectories("/sys/class/net"))
                {
                    ManagementObject adapter = new ManagementObject();
                    // uint.Parse throws if the ifindex file does not hold a plain number.
                    uint index = uint.Parse(File.ReadAllText(Path.Combine(link, "ifindex")).Trim());
                    adapter["Caption"] = string.Format("[{0:D8}] {1}", index, Path.GetFileName(link));
                    adapter["InterfaceIndex"] = index;
                    adapter["ServiceName"] = Path.GetFileName(link);
                    objects.Add(adapter);
                }
            }
            else if (m_className == "Win32_ComputerSystem")
            {
                ManagementObject system = new ManagementObject();
                // ReadFile returns null for a missing file, and the indexer then leaves the
                // property unset.
                system["Manufacturer"] = ReadFile("/sys/class/dmi/id/sys_vendor");
                system["Model"] = ReadFile("/sys/class/dmi/id/product_name");
                system["SystemSKUNumber"] = ReadFile("/sys/class/dmi/id/product_sku");
                objects.Add(system);
            }
            else if (m_className == "Win32_OperatingSystem")
            {
                ManagementObject os = new ManagementObject();
                // Takes the first PRETTY_NAME line and strips its quotes, so PRETTY_NAME="Some OS"
                // gives Some OS. A missing file or line leaves Caption unset.
                string line = (ReadFile("/etc/os-release") ?? "").Split('\n').FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
                os["Caption"] = line == null ? null : line.Substring("PRETTY_NAME=".Length).Trim('"');
                objects.Add(os);
            }
            else
            {
                // Any other class name throws.
                throw new ManagementException("Invalid class " + m_className);
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Trims the trailing newline these system files end with.
        /// </summary>
        private static string ReadFile(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
