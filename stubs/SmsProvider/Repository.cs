// Stand-in for the site server's WMI repository, which this machine does not have: one XML file,
// named by the environment variable WMI_REPOSITORY, holds namespaces of instances. Every server
// name reaches this one file.
//
// <repository>
//   <namespace path="root\SMS\Site_ABC">
//     <instance class="SMS_SCI_ClientConfig">
//       <string name="SiteCode">ABC</string>              a string; a missing one is null
//       <strings name="Values"><value>x</value></strings> an array of strings
//       <instances name="PropertyLists">...</instances>   an array of embedded instances
//     </instance>
//   </namespace>
// </repository>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    static class Repository
    {
        static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("WMI_REPOSITORY"); }
        }

        internal static XDocument Load()
        {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                throw new ManagementException("The WMI repository " + FilePath + " does not exist.");
            }
            return XDocument.Load(FilePath);
        }

        internal static void Save(XDocument document)
        {
            document.Save(FilePath);
        }

        // The namespace element of the given path, or null. WMI namespaces ignore case.
        internal static XElement FindNamespace(XDocument document, string path)
        {
            return document.Root.Elements("namespace").FirstOrDefault(n => string.Equals((string)n.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
        }

        internal static ManagementBaseObject Read(XElement instance, ManagementBaseObject target)
        {
            target.ClassName = (string)instance.Attribute("class");
            foreach (XElement property in instance.Elements())
            {
                string name = (string)property.Attribute("name");
                switch (property.Name.LocalName)
                {
                    case "string":
                        target.Properties[name] = property.Value;
                        break;
                    case "strings":
                        target.Properties[name] = property.Elements("value").Select(v => v.Value).ToArray();
                        break;
                    case "instances":
                        target.Properties[name] = property.Elements("instance").Select(e => Read(e, new ManagementBaseObject())).ToArray();
                        break;
                }
            }
            return target;
        }

        internal static XElement Write(ManagementBaseObject source)
        {
            XElement instance = new XElement("instance", new XAttribute("class", source.ClassName));
            foreach (var property in source.Properties.Where(p => p.Value != null))
            {
                XElement element;
                if (property.Value is string[])
                {
                    element = new XElement("strings", ((string[])property.Value).Select(v => new XElement("value", v)));
                }
                else if (property.Value is ManagementBaseObject[])
                {
                    element = new XElement("instances", ((ManagementBaseObject[])property.Value).Select(Write));
                }
                else
                {
                    element = new XElement("string", (string)property.Value);
                }
                element.Add(new XAttribute("name", property.Key));
                instance.Add(element);
            }
            return instance;
        }
    }
}
