using System;
using BeldeLix.Console.Resources.Configuration;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>A host, the port of the service reached on it, and the user who reaches it.</summary>
    public class Server : IServer
    {
        private readonly string _hostName;
        private readonly string _user;
        private string _port;

        public Server(string hostName, string port, string user)
        {
            _hostName = hostName;
            _port = port;
            _user = user;
        }

        public string GetHostName()
        {
            return _hostName;
        }

        public string GetPort()
        {
            return _port;
        }

        public void SetPort(string port)
        {
            _port = port;
        }

        public string GetUser()
        {
            return _user;
        }
    }

    public static class ServerProvider
    {
        /// <summary>The host's admin agent: its port comes from the settings, the user is this session's.</summary>
        public static IServer GetServer(string serverName, Config cfg)
        {
            return new Server(serverName, cfg.GetValue(ConfigCST.CST_AGENT_PORT_KEY), Environment.UserName);
        }
    }
}
