using System;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;
using Newtonsoft.Json;

namespace BeldeLix.Console.ModulesCommons
{
    /// <summary>The controls shared by the configurators: saving a solution, importing registry values.</summary>
    public class ModuleCtrl
    {
        /// <summary>The registry view of a Windows host that a .reg import writes to.</summary>
        public enum Architecture
        {
            NativeMode,
            Win32on64
        }

        /// <summary>
        /// Writes solution.xml and its JSON twin solution.json into the solution's folder
        /// (ConfigPath) on the host of its application component.
        /// </summary>
        public string SaveSolutionXmlAndJson(IAdxSolution solution, Config cfg)
        {
            var xml = solution.ToXml();
            using (ISadFsq client = ClientBuilder.NewSadfsq(ServerProvider.GetServer(solution.ComponentApplication.ServerName, cfg), cfg))
            {
                string path = solution.ConfigPath + client.PfSeparator + "solution";
                string res = client.PutFile(path + ".xml", xml.OuterXml, AdxServer.ENCODING_UTF_8);
                return res != AdxServer.CST_RESPONSE_OK ? res : client.PutFile(path + ".json", JsonConvert.SerializeXmlNode(xml, Formatting.Indented), AdxServer.ENCODING_UTF_8);
            }
        }

        /// <summary>
        /// Puts the .reg text in the host's temporary folder and imports it with reg (into the
        /// 32-bit view for Win32on64). The file stays there when the import fails.
        /// </summary>
        public string AdxRegistryImport(ISadFsq sadfsqCli, string regContent, Architecture architecture, Config cfg, string regFileName)
        {
            string path = sadfsqCli.AdxDirTmp + sadfsqCli.PfSeparator + regFileName;
            string res = sadfsqCli.PutFile(path, regContent);
            if (res != AdxServer.CST_RESPONSE_OK)
                return res;
            res = sadfsqCli.RunDosCmd("reg import \"" + path + "\"" + (architecture == Architecture.Win32on64 ? " /reg:32" : string.Empty), out _, out string stdErr);
            // reg writes its success message on stderr too: only an ERROR line is a failure.
            if (res == AdxServer.CST_RESPONSE_OK && stdErr?.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0)
                return "ERR_REGISTRY_IMPORT " + stdErr;
            if (res == AdxServer.CST_RESPONSE_OK)
                sadfsqCli.DelFile(path);
            return res;
        }
    }
}
