// Stand-in for WMI's process query (System.Management), which Mono leaves unimplemented:
// lists the processes of /proc whose name is one of the query's Name='…' terms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Matches the query's names, ignoring case, against each numeric /proc entry's comm file, and
    /// fills in only ProcessId and CommandLine, with the NUL separators of cmdline turned into
    /// spaces.
    /// </summary>
    internal sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query) { _query = query; }

        public ManagementObjectCollection Get()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(_query, @"Name='([^']*)'")) names.Add(m.Groups[1].Value);
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc")) {
                string pid = Path.GetFileName(dir);
                if (!Regex.IsMatch(pid, @"^\d+$")) continue;
                try {
                    if (!names.Contains(File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n'))) continue;
                    ManagementObject p = new ManagementObject();
                    p.Properties["ProcessId"] = uint.Parse(pid);
                    p.Properties["CommandLine"] = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Replace('\0', ' ');
                    found.Add(p);
                } catch (IOException) { } // the process ended while it was read
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    internal sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        public ManagementObjectCollection(List<ManagementObject> items) { _items = items; }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }

        public void Dispose() { }
    }

    internal sealed class ManagementObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// An unknown property name gives null in this stub, whereas System.Management throws.
        /// </summary>
        public object this[string name] { get { object v; return Properties.TryGetValue(name, out v) ? v : null; } }
    }
}
