using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>
    /// A TCP connection that sends one JSON request per line and reads one JSON reply per line.
    /// A timeout or a lost reply closes it, since a late reply would answer the next request.
    /// </summary>
    internal class JsonLineConnection : IDisposable
    {
        private readonly TcpClient _tcp = new TcpClient();
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        /// <summary>Throws a SocketException when the host does not accept the connection.</summary>
        public JsonLineConnection(string hostName, int port, int sendTimeout)
        {
            _tcp.Connect(hostName, port);
            _tcp.SendTimeout = sendTimeout;
            var utf8 = new UTF8Encoding(false);
            _reader = new StreamReader(_tcp.GetStream(), utf8);
            _writer = new StreamWriter(_tcp.GetStream(), utf8) { AutoFlush = true, NewLine = "\n" };
            IsOpen = true;
        }

        public bool IsOpen { get; private set; }

        /// <summary>The reply, or a reply holding only the status ERR_TIMEOUT or ERR_NO_REPLY.</summary>
        public JObject Exchange(JObject request, int replyTimeout)
        {
            try
            {
                _tcp.ReceiveTimeout = replyTimeout;
                _writer.WriteLine(request.ToString(Formatting.None));
                string line = _reader.ReadLine();
                if (line != null)
                    return JObject.Parse(line);
            }
            catch (IOException e)
            {
                SocketError code = (e.InnerException as SocketException)?.SocketErrorCode ?? SocketError.SocketError;
                if (code == SocketError.TimedOut || code == SocketError.WouldBlock)
                {
                    Dispose();
                    return Status("ERR_TIMEOUT");
                }
            }
            Dispose();
            return Status("ERR_NO_REPLY");
        }

        public static JObject Status(string status)
        {
            return new JObject { ["status"] = status };
        }

        public void Dispose()
        {
            IsOpen = false;
            _tcp.Close();
        }
    }
}
