/*
 * Administers one host through its admin agent. The constructor builds and connects a single
 * AdxSadfsqClient, and the AdxdWhatClient shares it, so both send their requests over the same
 * connection. Reads and writes of adxinstalls.xml and solutions.xml go through RecordPath, which
 * asks the agent for ADXDIR on each call. ReadRecord and WriteRecord then move the file text
 * through the client and parse or serialize it as XML. Each method returns the agent's status
 * string, and an out object is set only when that status is OK.
 */
using System.Xml;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Resources.Configuration;
using Newtonsoft.Json.Linq;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>
    /// The administration of one host through its admin agent. The host's records live in its
    /// admin folder, the agent's ADXDIR: adxinstalls.xml and solutions.xml.
    /// </summary>
    public class AdxAdmin : IAdxAdmin
    {
        private const string AdxInstallsFile = "adxinstalls.xml";
        private const string SolutionsFile = "solutions.xml";

        private readonly AdxSadfsqClient _client;

        public AdxAdmin(IServer server, Config cfg)
        {
            _client = new AdxSadfsqClient(server, cfg);
            // Connect fills Platform, PfSeparator and AdxDirTmp, which the properties below
            // forward. If it fails they stay null until a later request reconnects through Send.
            _client.Connect();
            AdxdWhatCli = new AdxdWhatClient(_client);
        }

        public ISadFsq AdxSadfsqCli => _client;
        public IAdxdWhatCli AdxdWhatCli { get; }
        public string AdxDirTmp => _client.AdxDirTmp;
        public string PfSeparator => _client.PfSeparator;
        public string Platform => _client.Platform;

        public string GetHostName()
        {
            return _client.GetHostName();
        }

        public string GetAdxInstall(out CAdxInstall adxInstall)
        {
            string res = ReadRecord(AdxInstallsFile, out XmlDocument xml);
            // On any non-OK status adxInstall is null, so callers test the returned status before
            // using it.
            adxInstall = res == AdxServer.CST_RESPONSE_OK ? new CAdxInstall(xml) : null;
            return res;
        }

        public string SetAdxInstall(CAdxInstall adxInstall)
        {
            return WriteRecord(AdxInstallsFile, adxInstall.ToXml());
        }

        public string GetListSolutions(out CAdxSolutionList list)
        {
            string res = ReadRecord(SolutionsFile, out XmlDocument xml);
            list = res == AdxServer.CST_RESPONSE_OK ? new CAdxSolutionList(xml) : null;
            return res;
        }

        public string SetSaveListSolutions(CAdxSolutionList list)
        {
            return WriteRecord(SolutionsFile, list.ToXml());
        }

        private string ReadRecord(string fileName, out XmlDocument xml)
        {
            xml = null;
            string content = null;
            string res = RecordPath(fileName, out string path);
            if (res == AdxServer.CST_RESPONSE_OK)
                res = _client.ReadFile(path, out content);
            if (res != AdxServer.CST_RESPONSE_OK)
                return res;
            xml = new XmlDocument();
            // LoadXml throws an XmlException on malformed content, and that exception reaches the
            // caller instead of becoming a status.
            xml.LoadXml(content);
            return res;
        }

        private string WriteRecord(string fileName, XmlDocument xml)
        {
            string res = RecordPath(fileName, out string path);
            // OuterXml is written with PutFile's default encoding, and nothing is sent when the
            // ADXDIR lookup failed.
            return res == AdxServer.CST_RESPONSE_OK ? _client.PutFile(path, xml.OuterXml) : res;
        }

        private string RecordPath(string fileName, out string path)
        {
            // ADXDIR is not cached, so every record read or write costs one extra request to the
            // agent.
            string adxDir = AdxdWhatCli.AskWhat("ADXDIR");
            path = adxDir + PfSeparator + fileName;
            // A reply that starts with the error prefix is an error code and becomes the status.
            // In that case path joins the code with the file name and must not be used.
            return adxDir.StartsWith(CommCST.CST_ERR_MESSAGE_PREFIX) ? adxDir : AdxServer.CST_RESPONSE_OK;
        }
    }

    /// <summary>Asks the admin agent for a value of its host's environment.</summary>
    public class AdxdWhatClient : IAdxdWhatCli
    {
        private readonly AdxSadfsqClient _client;

        public AdxdWhatClient(AdxSadfsqClient client)
        {
            _client = client;
        }

        /// <summary>The value, or an ERR_ code (ERR_UNKNOWN_VARIABLE when the host has none).</summary>
        public string AskWhat(string what)
        {
            JObject reply = _client.Send(new JObject { ["op"] = "env", ["name"] = what });
            // A non-OK reply returns the status code itself, so callers tell an error from a value
            // only by its prefix.
            return (string)reply["status"] == AdxServer.CST_RESPONSE_OK ? (string)reply["value"] : (string)reply["status"];
        }
    }
}
