// Stand-in for WMI (System.Management), which Mono does not implement. It evaluates queries of the
// form "Select * From <class> where <property> LIKE '<pattern>'" ('%' and '_' as wildcards,
// compared case-insensitively as WQL does) over the Win32_PnPEntity devices whose names
// WIN32_PNPENTITY_NAMES lists, separated by ';'. Other classes have no instances.
using System;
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
            // Only this one query shape is understood, and any other WQL, valid or not, throws
            // ArgumentException here, whereas System.Management evaluates any valid query.
            Match query = Regex.Match(_query, @"^\s*Select \* From (\w+) where (\w+) LIKE '([^']*)'\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new ArgumentException(string.Format("Invalid query: {0}", _query));
            }
            // A Win32_PnPEntity instance here has only its Name.
            string names = "";
            if (string.Equals(query.Groups[1].Value, "Win32_PnPEntity", StringComparison.OrdinalIgnoreCase)
                && string.Equals(query.Groups[2].Value, "Name", StringComparison.OrdinalIgnoreCase))
            {
                names = Environment.GetEnvironmentVariable("WIN32_PNPENTITY_NAMES") ?? "";
            }
            string pattern = "^" + string.Concat(query.Groups[3].Value.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$";
            return new ManagementObjectCollection(names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(name => Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                .Select(name => new ManagementObject(name)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count
        {
            get { return _objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string _name;

        internal ManagementObject(string name)
        {
            _name = name;
        }

        public object GetPropertyValue(string propertyName)
        {
            // Only Name exists; any other property throws ArgumentException here, unlike
            // System.Management, which reports an unknown property with a ManagementException.
            if (!string.Equals(propertyName, "Name", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("Not found: {0}", propertyName));
            }
            return _name;
        }
    }
}
