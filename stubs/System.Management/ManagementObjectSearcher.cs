// Stands in for WMI's ManagementObjectSearcher (System.Management), which Mono does not implement:
// it runs the program's WQL queries ("select <properties> from <class> [where <p> = '<v>' and ...]")
// over the classes in Win32Classes.cs, read from this machine.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(_query, @"^\s*select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!query.Success)
                throw new ArgumentException("Invalid query: " + _query);
            IEnumerable<Dictionary<string, object>> rows = Win32Classes.Instances(query.Groups[2].Value);
            if (query.Groups[3].Success)
            {
                // WQL compares strings without regard to case; \\ and \' escape inside the quotes.
                foreach (string condition in Regex.Split(query.Groups[3].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match m = Regex.Match(condition, @"^\s*(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'\s*$");
                    if (!m.Success)
                        throw new ArgumentException("Invalid query: " + _query);
                    string name = m.Groups[1].Value;
                    string value = Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1");
                    rows = rows.Where(r => r.TryGetValue(name, out object v)
                        && string.Equals(Convert.ToString(v), value, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }
            string[] selected = query.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            return new ManagementObjectCollection(rows.Select(r => new ManagementObject(
                selected.Contains("*") ? r : selected.ToDictionary(p => p, p => r.TryGetValue(p, out object v) ? v : null,
                    StringComparer.OrdinalIgnoreCase))).ToList());
        }

        /// <summary>The rows are read into memory, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>A property the query did not select is not found, as in WMI.</summary>
        public object this[string propertyName]
        {
            get
            {
                if (!_properties.TryGetValue(propertyName, out object value))
                    throw new ArgumentException("Not found: " + propertyName);
                return value;
            }
        }

        public void Dispose()
        {
        }
    }
}
