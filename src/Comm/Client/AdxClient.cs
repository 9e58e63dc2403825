using System;
using System.Collections;
using System.Linq;
using System.Net.Sockets;
using BeldeLix.Console.Resources.Configuration;
using Newtonsoft.Json.Linq;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>
    /// The client of a runtime's listener (server.GetHostName():server.GetPort()) over TCP, one
    /// JSON request per line and one JSON reply per line: it opens a session on a folder, then
    /// calls the runtime's programs.
    /// </summary>
    public class AdxClient : IDisposable
    {
        private readonly string _folderName;
        private readonly string _user;
        private readonly string _password;
        private readonly string _language;
        private readonly IServer _server;
        private readonly int _defaultTimeout;
        private readonly int _longTimeout;
        private int _replyTimeout;
        private JsonLineConnection _connection;

        public AdxClient(string folderName, string user, string password, string language, IServer server, Config cfg)
        {
            _folderName = folderName;
            _user = user;
            _password = password;
            _language = language;
            _server = server;
            _defaultTimeout = int.Parse(cfg.GetValue(AdxSadfsqClient.CST_TIMEOUT_KEY) ?? "300000");
            _longTimeout = int.Parse(cfg.GetValue(AdxSadfsqClient.CST_LONG_TIMEOUT_KEY) ?? "7200000");
            _replyTimeout = _defaultTimeout;
        }

        /// <summary>When true, a failed connection is not traced.</summary>
        public bool SilentMode { get; set; }

        /// <summary>Opens the session (again): OK, ERR_CONNECT or the listener's ERR_ code.</summary>
        public string Connect()
        {
            _connection?.Dispose();
            try
            {
                _connection = new JsonLineConnection(_server.GetHostName(), int.Parse(_server.GetPort()), _defaultTimeout);
            }
            catch (SocketException e)
            {
                _connection = null;
                if (!SilentMode)
                    Config.GLOBALTRACE.Warning("Runtime " + _server.GetHostName() + ":" + _server.GetPort() + " : " + e.Message);
                return "ERR_CONNECT";
            }
            var request = new JObject
            {
                ["op"] = "connect",
                ["folder"] = _folderName,
                ["user"] = _user,
                ["password"] = AdxServer.DecryptPasswd(_password),
                ["language"] = _language
            };
            return (string)_connection.Exchange(request, _defaultTimeout)["status"];
        }

        public void SetLongTimeout()
        {
            _replyTimeout = _longTimeout;
        }

        /// <summary>Calls "SCRIPT:LABEL" with the input values; outParams gets the output values.</summary>
        public string SendCallRemote(string programName, ArrayList inParams, ref ArrayList outParams)
        {
            if (_connection == null || !_connection.IsOpen)
                return "ERR_NOT_CONNECTED";
            var request = new JObject { ["op"] = "call", ["program"] = programName, ["in"] = JArray.FromObject(inParams) };
            JObject reply = _connection.Exchange(request, _replyTimeout);
            if (reply["out"] != null)
                outParams = new ArrayList(reply["out"].Select(v => (string)v).ToList());
            return (string)reply["status"];
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }
}
