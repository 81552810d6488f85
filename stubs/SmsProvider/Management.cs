// Stand-in for System.Management (WMI), which does not run under Mono: the members that the
// program calls, over the repository file of Repository.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementScope
    {
        // The namespace path without the leading \\server, which is not routed on.
        internal readonly string NamespacePath;
        readonly string server;
        readonly ConnectionOptions options;

        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            NamespacePath = Regex.Replace(path, @"^\\\\[^\\]*\\", "");
            server = Regex.Match(path, @"^\\\\([^\\]*)\\").Groups[1].Value;
            this.options = options;
        }

        // The program's own identity has no rights on another server, so a connection there must
        // carry a user name; no password is checked.
        internal void CheckAccess()
        {
            bool local = server == "" || server == "." || string.Equals(server, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
            if (!local && (options == null || string.IsNullOrEmpty(options.Username)))
            {
                throw new ManagementException("Access denied to " + server + ".");
            }
        }
    }

    // The one query form that the program uses: SELECT * FROM <class> WHERE <property> = '<value>' AND ...
    public class SelectQuery
    {
        internal readonly string ClassName;
        internal readonly Dictionary<string, string> Conditions = new Dictionary<string, string>();

        public SelectQuery(string queryString)
        {
            Match query = Regex.Match(queryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new ManagementException("Invalid query: " + queryString);
            }
            ClassName = query.Groups[1].Value;
            if (query.Groups[2].Success)
            {
                foreach (string condition in Regex.Split(query.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match test = Regex.Match(condition, @"^(\w+)\s*=\s*'([^']*)'$");
                    if (!test.Success)
                    {
                        throw new ManagementException("Invalid query: " + queryString);
                    }
                    Conditions[test.Groups[1].Value] = test.Groups[2].Value;
                }
            }
        }

        // WQL compares class names and strings without regard to case.
        internal bool Matches(ManagementBaseObject instance)
        {
            return string.Equals(instance.ClassName, ClassName, StringComparison.OrdinalIgnoreCase)
                && Conditions.All(c => string.Equals(instance[c.Key] as string, c.Value, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly SelectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            scope.CheckAccess();
            XElement space = Repository.FindNamespace(Repository.Load(), scope.NamespacePath);
            if (space == null)
            {
                throw new ManagementException("Invalid namespace " + scope.NamespacePath);
            }
            return space.Elements("instance")
                .Select((element, index) => (ManagementObject)Repository.Read(element, new ManagementObject(scope.NamespacePath, index)))
                .Where(query.Matches)
                .ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        internal string ClassName;
        // Each value is a string, a string[] or a ManagementBaseObject[]; null where not set.
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                object value;
                Properties.TryGetValue(propertyName, out value);
                return value;
            }
        }
    }

    // A top-level instance, which remembers where it was read from so that Put writes it back there.
    public class ManagementObject : ManagementBaseObject
    {
        readonly string namespacePath;
        readonly int index;

        internal ManagementObject(string namespacePath, int index)
        {
            this.namespacePath = namespacePath;
            this.index = index;
        }

        internal void Put()
        {
            XDocument document = Repository.Load();
            Repository.FindNamespace(document, namespacePath).Elements("instance").ElementAt(index).ReplaceWith(Repository.Write(this));
            Repository.Save(document);
        }
    }
}
