// Stand-in for System.Management (WMI), which Mono does not implement. It answers the three
// queries Form1 makes from the host state that the command stand-ins in stubs/bin keep:
// Win32_Service StartMode and Win32_UserAccount Disabled from the registry, and
// Win32_OperatingSystem LastBootUpTime from this machine's real boot time.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only a single-property SELECT with an optional WHERE Name='…' parses; real WMI takes
            // full WQL and reports bad queries with ManagementException, not ArgumentException.
            Match m = Regex.Match(query.QueryString, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)(?:\s+WHERE\s+Name\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Invalid query: " + query.QueryString);
            string property = m.Groups[1].Value;
            // Without WHERE, real WMI returns one row per instance, such as every service; here
            // the name is empty and at most one row comes back.
            string name = m.Groups[3].Value;
            var rows = new List<ManagementObject>();
            object value = null;
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "win32_service":
                    value = ServiceStartMode(name);
                    break;
                case "win32_useraccount":
                    object active = ReadValue(@"SOFTWARE\HostStandIn\Accounts", name);
                    if (active != null) value = Convert.ToInt32(active) == 0;
                    break;
                case "win32_operatingsystem":
                    value = BootTime();
                    break;
                default:
                    throw new ArgumentException("Invalid class: " + m.Groups[2].Value);
            }
            if (value != null) rows.Add(new ManagementObject(property, value));
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }

        private static object ServiceStartMode(string name)
        {
            object start = ReadValue(@"SYSTEM\CurrentControlSet\Services\" + name, "Start");
            if (start == null) return null;
            string[] modes = { "Boot", "System", "Auto", "Manual", "Disabled" };
            int index = Convert.ToInt32(start);
            return index >= 0 && index < modes.Length ? modes[index] : "Unknown";
        }

        private static object ReadValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName);
            }
        }

        // /proc/stat's btime is the boot time in seconds since the epoch.
        private static string BootTime()
        {
            string line = File.ReadLines("/proc/stat").First(l => l.StartsWith("btime "));
            DateTime boot = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(line.Substring(6).Trim())).ToLocalTime();
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(boot).TotalMinutes;
            return boot.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> rows;

        internal ManagementObjectCollection(List<ManagementObject> rows)
        {
            this.rows = rows;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(rows);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> rows;
            private int position = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> rows)
            {
                this.rows = rows;
            }

            public ManagementObject Current => rows[position];

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                return ++position < rows.Count;
            }

            public void Reset()
            {
                position = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObject
    {
        private readonly string property;
        private readonly object value;

        internal ManagementObject(string property, object value)
        {
            this.property = property;
            this.value = value;
        }

        /// <summary>
        /// Real WMI objects throw ManagementException "Not found" for an unknown property; this one
        /// holds a single property and throws ArgumentException.
        /// </summary>
        public object this[string propertyName] => string.Equals(propertyName, property, StringComparison.OrdinalIgnoreCase) ? value : throw new ArgumentException("Not found: " + propertyName);
    }

    public static class ManagementDateTimeConverter
    {
        // A CIM datetime is yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes.
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
