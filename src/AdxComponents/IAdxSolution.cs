/*
 * Read-only view of a solution and its components, with lookups for the application, database and
 * main runtime components; CAdxSolution backs it with a solution.xml document.
 */
using System.Collections.Generic;
using System.Xml;

namespace BeldeLix.Console.AdxComponents
{
    public interface IAdxSolution
    {
        string Name { get; }
        string Label { get; }
        string Comment { get; }
        /// <summary>Folder of solution.xml on the solution's host.</summary>
        string ConfigPath { get; }
        IEnumerable<IAdxComponent> Components { get; }
        IAdxComponent ComponentApplication { get; }
        IAdxComponent ComponentDatabase { get; }
        IAdxComponent DefaultMainRuntimeComponent { get; }
        /// <summary>
        /// An empty runtime name returns the default runtime, and an empty host matches any host.
        /// </summary>
        IAdxComponent GetComponentRuntimeMain(string runtimeName, string runtimeHostname);
        void UpdateApplicationComponent(XmlDocument xmlComposantApplication);
        /// <summary>A copy of the solution.xml document.</summary>
        XmlDocument ToXml();
    }
}
