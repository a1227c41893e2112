// Stand-in for IIS's configuration API (Microsoft.Web.Administration), a host these machines lack.
// It does the real work over applicationHost.config at IIS's own place, with only the members
// that VirusCheck calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "inetsrv", "config", "applicationHost.config");

        private readonly XDocument document = XDocument.Load(ConfigPath);

        public IEnumerable<Site> Sites =>
            ConfigurationElement.Child(document.Root, "system.applicationHost/sites").Elements("site").Select(e => new Site(e)).ToList();

        public Configuration GetApplicationHostConfiguration() => new Configuration(document.Root);

        public void CommitChanges() => document.Save(ConfigPath);

        /// <summary>
        /// Disposing does nothing here. The real ServerManager releases its configuration objects.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root) { this.root = root; }

        public ConfigurationSection GetSection(string sectionPath) =>
            new ConfigurationSection(ConfigurationElement.Child(root, sectionPath));

        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            string path = locationPath.TrimEnd('/');
            XElement location = root.Elements("location").FirstOrDefault(e => (string)e.Attribute("path") == path);
            if (location == null) root.Add(location = new XElement("location", new XAttribute("path", path)));
            return new ConfigurationSection(ConfigurationElement.Child(location, sectionPath));
        }
    }

    public class ConfigurationElement
    {
        internal readonly XElement Element;

        internal ConfigurationElement(XElement element) { Element = element; }

        public object this[string attributeName]
        {
            // The value always comes back as a string, or null when the attribute is absent. In
            // the real API it is typed by the IIS schema, so a number or bool is returned as such.
            get => (string)Element.Attribute(attributeName);
            set => Element.SetAttributeValue(attributeName, value);
        }

        public ConfigurationElement GetChildElement(string elementName) => new ConfigurationElement(Child(Element, elementName));

        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);

        public ConfigurationElementCollection GetCollection(string collectionName) =>
            new ConfigurationElementCollection(Child(Element, collectionName));

        // The element at a '/'-separated path below parent, made where missing.
        internal static XElement Child(XElement parent, string path)
        {
            foreach (string name in path.Split('/'))
            {
                XElement child = parent.Element(name);
                if (child == null) parent.Add(child = new XElement(name));
                parent = child;
            }
            return parent;
        }
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element) { }
    }

    public sealed class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element) { }

        public ConfigurationElement CreateElement(string elementTagName) => new ConfigurationElement(new XElement(elementTagName));

        public void Add(ConfigurationElement element) => Element.Add(element.Element);

        public void AddAt(int index, ConfigurationElement element)
        {
            XElement next = Element.Elements().ElementAtOrDefault(index);
            if (next == null) Element.Add(element.Element);
            else next.AddBeforeSelf(element.Element);
        }

        public void Remove(ConfigurationElement element) => element.Element.Remove();

        public IEnumerator<ConfigurationElement> GetEnumerator() =>
            Element.Elements().Select(e => new ConfigurationElement(e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Site, Application and VirtualDirectory as system.applicationHost/sites lays them out.
    public sealed class Site
    {
        private readonly XElement element;

        internal Site(XElement element) { this.element = element; }

        public string Name => (string)element.Attribute("name");

        public PathCollection<Application> Applications => new PathCollection<Application>(element, "application", e => new Application(e));
    }

    public sealed class Application
    {
        private readonly XElement element;

        internal Application(XElement element) { this.element = element; }

        public PathCollection<VirtualDirectory> VirtualDirectories =>
            new PathCollection<VirtualDirectory>(element, "virtualDirectory", e => new VirtualDirectory(e));
    }

    public sealed class VirtualDirectory
    {
        private readonly XElement element;

        internal VirtualDirectory(XElement element) { this.element = element; }

        public string PhysicalPath => (string)element.Attribute("physicalPath");
    }

    // The children of one kind, found by their path attribute; null where there is none.
    public sealed class PathCollection<T> where T : class
    {
        private readonly XElement parent;
        private readonly string tag;
        private readonly Func<XElement, T> make;

        internal PathCollection(XElement parent, string tag, Func<XElement, T> make)
        {
            this.parent = parent;
            this.tag = tag;
            this.make = make;
        }

        public T this[string path] =>
            parent.Elements(tag).Where(e => (string)e.Attribute("path") == path).Select(make).FirstOrDefault();
    }
}
