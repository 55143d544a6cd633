// Stand-in for WMI (System.Management), which Windows serves and Mono does not implement. It
// answers the one query Service1 makes, SELECT * FROM <class> WHERE Name = '<process name>', with
// one row for each running process of that name, holding its live memory in bytes:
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
        private readonly string name;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            Match query = Regex.Match(queryString, @"FROM\s+(\w+)\s+WHERE\s+Name\s*=\s*'((?:\\.|[^\\'])*)'", RegexOptions.IgnoreCase);
            className = query.Groups[1].Value;
            name = Regex.Replace(query.Groups[2].Value, @"\\(.)", "$1");
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementBaseObject>();
            foreach (Process p in Process.GetProcessesByName(name))
            {
                var row = new ManagementBaseObject();
                if (className.Equals("Win32_PerfRawData_PerfProc_Process", StringComparison.OrdinalIgnoreCase))
                    row.properties["PrivateBytes"] = p.PrivateMemorySize64;
                else
                    row.properties["WorkingSetPrivate"] = PrivateResidentBytes(p.Id);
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
