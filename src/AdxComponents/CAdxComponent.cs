using System;
using System.Xml;
using BeldeLix.Console.Resources.Configuration;

namespace BeldeLix.Console.AdxComponents
{
    /// <summary>
    /// A component held as its &lt;module&gt; element: inside the record (solution.xml,
    /// adxinstalls.xml) it was read from, so that the record's ToXml carries every change.
    /// </summary>
    public class CAdxComponent : IAdxComponent
    {
        private readonly XmlElement _module;

        public CAdxComponent(XmlElement module)
        {
            _module = module;
        }

        public string Name => _module.GetAttribute("name");
        public string Type => _module.GetAttribute("type");
        public string Family => _module.GetAttribute("family");
        public string ServerName => GetStringValue("component." + Family.ToLower() + ".servername");

        /// <summary>Kept in the parameter component.&lt;family&gt;.installstatus ("idle", "update", "active").</summary>
        public CAdxComponentStatus Status
        {
            get => Enum.TryParse(GetStringValue(StatusKey), true, out CAdxComponentStatus s) ? s : CAdxComponentStatus.IDLE;
            set => SetOrAdd(StatusKey, value.ToString().ToLower());
        }

        private string StatusKey => "component." + Family.ToLower() + ".installstatus";

        public bool ContainsKey(string key)
        {
            return _module[key] != null;
        }

        /// <summary>The parameter's text, null when the component has no such parameter.</summary>
        public string GetStringValue(string key)
        {
            return _module[key]?.InnerText;
        }

        public bool GetBoolValue(string key)
        {
            return string.Equals(GetStringValue(key), "true", StringComparison.OrdinalIgnoreCase);
        }

        public void SetOrAdd(string key, string value)
        {
            (_module[key] ?? _module.AppendChild(_module.OwnerDocument.CreateElement(key))).InnerText = value;
        }

        /// <summary>Replaces the attributes and parameters with those of the module document.</summary>
        public void FromXml(XmlDocument xml)
        {
            _module.RemoveAll();
            foreach (XmlAttribute attribute in xml.DocumentElement.Attributes)
                _module.SetAttribute(attribute.Name, attribute.Value);
            foreach (XmlNode child in xml.DocumentElement.ChildNodes)
                _module.AppendChild(_module.OwnerDocument.ImportNode(child, true));
        }

        /// <summary>A copy: a module document of its own.</summary>
        public XmlDocument ToXml()
        {
            var xml = new XmlDocument();
            xml.AppendChild(xml.ImportNode(_module, true));
            return xml;
        }
    }

    public static class CAdxComponentFactory
    {
        /// <summary>
        /// A new component of the family <paramref name="type"/>, standing alone and without
        /// parameters (the callers ask for that with <paramref name="empty"/> and fill it with FromXml).
        /// </summary>
        public static IAdxComponent GetAdxComponentFromType(string type, bool empty, Config cfg)
        {
            var xml = new XmlDocument();
            XmlElement module = xml.CreateElement("module");
            module.SetAttribute("family", type);
            xml.AppendChild(module);
            return new CAdxComponent(module);
        }
    }
}
