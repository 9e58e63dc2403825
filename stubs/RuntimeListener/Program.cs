// A plain stand-in for the runtime's listener, written from this project's client
// (src/Comm/Client/AdxClient.cs): one JSON request per line, one JSON reply per line. "connect"
// opens a session on a folder; "call" runs the programs that the configurator calls,
// AINSTCONS:INIT_CONSOLE and INSTALL:AINSTALL: each checks that the folder's directory exists,
// writes a log in <runtime dir>/tmp and answers [folder, "1" (done) or "0", log path].
// Usage: mono RuntimeListener.exe <port> <runtime dir> [<folders dir>]
// The folders dir defaults to the environment's APPLIDIR. The pid goes to <runtime dir>/adxd.pid.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RuntimeListener
{
    internal static class Program
    {
        private static string _runtimeDir;
        private static string _foldersDir;

        private static void Main(string[] args)
        {
            _runtimeDir = args[1];
            _foldersDir = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("APPLIDIR");
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            File.WriteAllText(Path.Combine(_runtimeDir, "adxd.pid"), Process.GetCurrentProcess().Id + "\n");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            var utf8 = new UTF8Encoding(false);
            string folder = null;
            using (client)
            using (var reader = new StreamReader(client.GetStream(), utf8))
            using (var writer = new StreamWriter(client.GetStream(), utf8) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        JObject request = JObject.Parse(line);
                        var reply = new JObject { ["status"] = "OK" };
                        if ((string)request["op"] == "connect")
                            folder = (string)request["folder"];
                        else if (folder == null)
                            reply["status"] = "ERR_NOT_CONNECTED";
                        else
                            Call(folder, (string)request["program"], request["in"].Select(v => (string)v).ToArray(), reply);
                        writer.WriteLine(reply.ToString(Formatting.None));
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        /// <summary>The folder initialised is the first input value, else the session's folder.</summary>
        private static void Call(string sessionFolder, string program, string[] inParams, JObject reply)
        {
            if (program != "AINSTCONS:INIT_CONSOLE" && program != "INSTALL:AINSTALL")
            {
                reply["status"] = "ERR_UNKNOWN_PROGRAM";
                return;
            }
            string folder = inParams.Length > 0 && inParams[0] != string.Empty ? inParams[0] : sessionFolder;
            string folderDir = Path.Combine(_foldersDir ?? string.Empty, folder);
            bool found = _foldersDir != null && Directory.Exists(folderDir);
            string logDir = Path.Combine(_runtimeDir, "tmp");
            Directory.CreateDirectory(logDir);
            string logPath = Path.Combine(logDir, program.Replace(':', '_') + "_" + folder + ".log");
            File.WriteAllText(logPath, DateTime.Now + " " + program + " folder " + folder + "\n"
                + (found ? "Folder directory " + folderDir + " found.\n" : "Error : folder directory " + folderDir + " not found.\n"));
            reply["out"] = new JArray(folder, found ? "1" : "0", logPath);
        }
    }
}
