using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BeldeLix.Console.AdxComponents
{
    /// <summary>A solution.xml: &lt;solution name label comment&gt; holding its &lt;module&gt; elements.</summary>
    public class CAdxSolution : IAdxSolution
    {
        private readonly XmlDocument _xml;
        private readonly List<IAdxComponent> _components;

        public CAdxSolution(XmlDocument xml, string configPath)
        {
            _xml = xml;
            ConfigPath = configPath;
            _components = xml.DocumentElement.SelectNodes("module").Cast<XmlElement>().Select(m => (IAdxComponent)new CAdxComponent(m)).ToList();
        }

        public string Name => _xml.DocumentElement.GetAttribute("name");
        public string Label => _xml.DocumentElement.GetAttribute("label");
        public string Comment => _xml.DocumentElement.GetAttribute("comment");
        public string ConfigPath { get; }
        public IEnumerable<IAdxComponent> Components => _components;
        public IAdxComponent ComponentApplication => FirstOf("APPLICATION");
        public IAdxComponent ComponentDatabase => FirstOf("DATABASE");
        public IAdxComponent DefaultMainRuntimeComponent => FirstOf("RUNTIME");

        /// <summary>The runtime of that name on that host (any host when none is given); the default one when no name is given.</summary>
        public IAdxComponent GetComponentRuntimeMain(string runtimeName, string runtimeHostname)
        {
            if (string.IsNullOrEmpty(runtimeName))
                return DefaultMainRuntimeComponent;
            return _components.FirstOrDefault(c => c.Family == "RUNTIME" && c.Name == runtimeName
                && (string.IsNullOrEmpty(runtimeHostname) || c.ServerName == runtimeHostname));
        }

        /// <summary>
        /// Brings the application module document that the configurators hold up to date with the
        /// solution's application component (changed in place with SetOrAdd).
        /// </summary>
        public void UpdateApplicationComponent(XmlDocument xmlComposantApplication)
        {
            XmlDocument application = ComponentApplication.ToXml();
            xmlComposantApplication.RemoveAll();
            xmlComposantApplication.AppendChild(xmlComposantApplication.ImportNode(application.DocumentElement, true));
        }

        public XmlDocument ToXml()
        {
            return (XmlDocument)_xml.Clone();
        }

        private IAdxComponent FirstOf(string family)
        {
            return _components.FirstOrDefault(c => c.Family == family);
        }
    }
}
