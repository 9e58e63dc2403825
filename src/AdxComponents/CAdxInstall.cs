using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BeldeLix.Console.AdxComponents
{
    /// <summary>A host's adxinstalls.xml: &lt;install&gt; holding the &lt;module&gt; elements installed there.</summary>
    public class CAdxInstall
    {
        private readonly XmlDocument _xml;

        public CAdxInstall(XmlDocument xml)
        {
            _xml = xml;
            Components = xml.DocumentElement.SelectNodes("module").Cast<XmlElement>().Select(m => (IAdxComponent)new CAdxComponent(m)).ToList();
        }

        public IEnumerable<IAdxComponent> Components { get; }

        public XmlDocument ToXml()
        {
            return (XmlDocument)_xml.Clone();
        }
    }

    /// <summary>A host's solutions.xml: &lt;solutions&gt; of &lt;solution name path&gt;, path being the folder of solution.xml.</summary>
    public class CAdxSolutionList
    {
        private readonly XmlDocument _xml;

        public CAdxSolutionList(XmlDocument xml)
        {
            _xml = xml;
        }

        public void Remove(string solutionName)
        {
            foreach (XmlElement solution in Find(solutionName))
                solution.ParentNode.RemoveChild(solution);
        }

        /// <summary>The folder of the solution's solution.xml, null when the host does not list it.</summary>
        public string GetPath(string solutionName)
        {
            return Find(solutionName).FirstOrDefault()?.GetAttribute("path");
        }

        public XmlDocument ToXml()
        {
            return (XmlDocument)_xml.Clone();
        }

        private List<XmlElement> Find(string solutionName)
        {
            return _xml.DocumentElement.SelectNodes("solution").Cast<XmlElement>().Where(s => s.GetAttribute("name") == solutionName).ToList();
        }
    }
}
