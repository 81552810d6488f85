// Stand-in for the Configuration Manager SDK, which no registry serves: the members that the
// program calls. It works through the WMI stand-in of Management.cs, as the SDK works over WMI, so
// both see one store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml.Linq;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    public class SmsException : Exception
    {
        public SmsException(string message) : base(message)
        {
        }
    }

    // The connection options; the program sets none.
    public class SmsNamedValuesDictionary
    {
    }

    // An instance, or a query's result, which enumerates the matching instances.
    public class IResultObject : IEnumerable
    {
        readonly ManagementBaseObject instance;
        readonly IEnumerable<ManagementObject> results;

        internal IResultObject(WqlQueryEngine.WqlConnectionManager connectionManager, ManagementBaseObject instance, IEnumerable<ManagementObject> results)
        {
            ConnectionManager = connectionManager;
            this.instance = instance;
            this.results = results;
        }

        public WqlQueryEngine.WqlConnectionManager ConnectionManager { get; private set; }

        public ResultProperty this[string propertyName]
        {
            get { return new ResultProperty(instance, propertyName); }
        }

        // The instance's PropertyLists, keyed by PropertyListName.
        public Dictionary<string, IResultObject> EmbeddedPropertyLists
        {
            get { return ReadList("PropertyLists", list => (string)list["PropertyListName"]); }
            set { WriteList("PropertyLists", value); }
        }

        // The instance's RegMultiStringLists, keyed by ValueName at the top level (empty KeyPath)
        // and by KeyPath\ValueName under other keys.
        public Dictionary<string, IResultObject> RegMultiStringLists
        {
            get { return ReadList("RegMultiStringLists", list => string.IsNullOrEmpty((string)list["KeyPath"]) ? (string)list["ValueName"] : list["KeyPath"] + "\\" + list["ValueName"]); }
            set { WriteList("RegMultiStringLists", value); }
        }

        Dictionary<string, IResultObject> ReadList(string propertyName, Func<ManagementBaseObject, string> key)
        {
            ManagementBaseObject[] lists = (ManagementBaseObject[])instance[propertyName] ?? new ManagementBaseObject[0];
            return lists.ToDictionary(key, list => new IResultObject(ConnectionManager, list, null));
        }

        void WriteList(string propertyName, Dictionary<string, IResultObject> lists)
        {
            instance.Properties[propertyName] = lists.Values.Select(list => list.instance).ToArray();
        }

        public void Put()
        {
            try
            {
                ((ManagementObject)instance).Put();
            }
            catch (ManagementException e)
            {
                throw new SmsException(e.Message);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return results.Select(result => new IResultObject(ConnectionManager, result, null)).GetEnumerator();
        }
    }

    public class ResultProperty
    {
        readonly ManagementBaseObject instance;
        readonly string name;

        internal ResultProperty(ManagementBaseObject instance, string name)
        {
            this.instance = instance;
            this.name = name;
        }

        public string StringValue
        {
            get { return (string)instance[name]; }
            set { instance.Properties[name] = value; }
        }

        public string[] StringArrayValue
        {
            get { return (string[])instance[name]; }
            set { instance.Properties[name] = value; }
        }
    }
}

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager
    {
        // The site's namespace, root\SMS\Site_<code>, once connected.
        string siteNamespace;

        public WqlConnectionManager(SmsNamedValuesDictionary namedValues)
        {
        }

        // The server name is not routed on, and there is no sign-in to check credentials against.
        public void Connect(string server)
        {
            try
            {
                XElement space = Repository.Load().Root.Elements("namespace").FirstOrDefault(n => ((string)n.Attribute("path")).StartsWith(@"root\SMS\Site_", StringComparison.OrdinalIgnoreCase));
                if (space == null)
                {
                    throw new SmsException("No site's SMS Provider on " + server);
                }
                siteNamespace = (string)space.Attribute("path");
            }
            catch (ManagementException e)
            {
                throw new SmsException(e.Message);
            }
        }

        /// <summary>
        /// The user name and password are ignored here; the SDK's overload signs in to the SMS
        /// Provider with them.
        /// </summary>
        public void Connect(string server, string userName, string password)
        {
            Connect(server);
        }

        public WqlQueryProcessor QueryProcessor
        {
            get { return new WqlQueryProcessor(this); }
        }

        public IResultObject CreateEmbeddedObjectInstance(string className)
        {
            ManagementBaseObject instance = new ManagementBaseObject();
            instance.ClassName = className;
            return new IResultObject(this, instance, null);
        }

        public class WqlQueryProcessor
        {
            readonly WqlConnectionManager connectionManager;

            internal WqlQueryProcessor(WqlConnectionManager connectionManager)
            {
                this.connectionManager = connectionManager;
            }

            public IResultObject ExecuteQuery(string query)
            {
                if (connectionManager.siteNamespace == null)
                {
                    throw new SmsException("Not connected.");
                }
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(connectionManager.siteNamespace), new SelectQuery(query)))
                    {
                        return new IResultObject(connectionManager, null, searcher.Get());
                    }
                }
                catch (ManagementException e)
                {
                    throw new SmsException(e.Message);
                }
            }
        }
    }
}
