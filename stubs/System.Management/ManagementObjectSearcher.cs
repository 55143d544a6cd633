// Stand-in for WMI (System.Management), which Windows serves and Mono does not implement. It
// answers the one query Service1 makes, SELECT * FROM <class> WHERE IDProcess = <pid>, with one
// row while that process runs and none once it has exited, holding its live memory in bytes:
// Win32_PerfRawData_PerfProc_Process gives PrivateBytes (private committed memory) and
// Win32_PerfFormattedData_PerfProc_Process gives WorkingSetPrivate (private resident memory, RssAnon
// in /proc/<pid>/status).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string className;
        private readonly int id;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            Match query = Regex.Match(queryString, @"FROM\s+(\w+)\s+WHERE\s+IDProcess\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            className = query.Groups[1].Value;
            id = int.Parse(query.Groups[2].Value);
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementBaseObject>();
            if (File.Exists("/proc/" + id + "/status"))
            {
                var row = new ManagementBaseObject();
                if (className.Equals("Win32_PerfRawData_PerfProc_Process", StringComparison.OrdinalIgnoreCase))
                    row.properties["PrivateBytes"] = Process.GetProcessById(id).PrivateMemorySize64;
                else
                    row.properties["WorkingSetPrivate"] = PrivateResidentBytes(id);
                rows.Add(row);
            }
            return new ManagementObjectCollection(rows);
        }

        private static long PrivateResidentBytes(int pid)
        {
            foreach (string line in File.ReadAllLines("/proc/" + pid + "/status"))
            {
                if (line.StartsWith("RssAnon:"))
                    return long.Parse(Regex.Match(line, @"\d+").Value) * 1024;
            }
            return 0;
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows)
        {
            this.rows = rows;
        }

        public List<ManagementBaseObject>.Enumerator GetEnumerator()
        {
            return rows.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
