// Stand-in for Windows' WMI (System.Management) with the USB devices behind it, compiled into the program
// on non-Windows builds only. It answers ProbeEnumerator's Win32_PnPEntity query from the bench file named
// by SWD_BENCH (see README): one row per bench line, no rows when SWD_BENCH is unset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using St32SwdFlasher.Bench;

namespace System.Management
{
    internal sealed class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    internal sealed class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
        }
    }

    internal sealed class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    internal sealed class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _rows;

        public ManagementObjectCollection(List<ManagementObject> rows)
        {
            _rows = rows;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    internal sealed class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only SELECT from Win32_PnPEntity with at most one LIKE condition is parsed. Other WQL
        /// that real WMI accepts, such as = comparisons, AND/OR or other classes, throws Invalid
        /// query here.
        /// </summary>
        private static readonly Regex QueryRegex = new Regex(
            @"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+Win32_PnPEntity(?:\s+WHERE\s+(?<column>\w+)\s+LIKE\s+'(?<pattern>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly SelectQuery _query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match m = QueryRegex.Match(_query.QueryString ?? string.Empty);
            if (!m.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string[] columns = m.Groups["columns"].Value.Split(',').Select(c => c.Trim()).ToArray();
            // Only % and _ are mapped. WQL's [ ] character sets are matched literally here.
            Regex like = m.Groups["pattern"].Success
                ? new Regex("^" + Regex.Escape(m.Groups["pattern"].Value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase)
                : null;

            var rows = new List<ManagementObject>();
            foreach (BenchDevice device in BenchFile.Load())
            {
                var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "DeviceID", device.PnpDeviceId },
                    { "PNPDeviceID", device.PnpDeviceId },
                    { "Name", device.Name },
                    { "Service", device.Service },
                    { "Status", device.Status },
                    { "ConfigManagerErrorCode", device.ConfigManagerErrorCode }
                };
                object filterValue;
                if (like != null && (!all.TryGetValue(m.Groups["column"].Value, out filterValue) || !like.IsMatch(Convert.ToString(filterValue))))
                {
                    continue;
                }
                var picked = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string column in columns)
                {
                    // Unknown column names are silently dropped, where real WMI rejects the query
                    // as invalid.
                    if (all.ContainsKey(column))
                    {
                        picked[column] = all[column];
                    }
                }
                rows.Add(new ManagementObject(picked));
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }
}
