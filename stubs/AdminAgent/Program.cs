// A plain stand-in for the admin agent that runs on each host, written from this project's client
// (src/Comm/Client/AdxSadfsqClient.cs). It serves this machine: one JSON request per line, one
// JSON reply per line with "status" OK or an ERR_ code. Commands run with /bin/sh -c (a sudo
// request runs the same way), files are read and written here, "env" answers from the agent's
// environment (start it with ADXDIR=<admin folder>).
// Usage: mono AdminAgent.exe <port>
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdminAgent
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            var utf8 = new UTF8Encoding(false);
            using (client)
            using (var reader = new StreamReader(client.GetStream(), utf8))
            using (var writer = new StreamWriter(client.GetStream(), utf8) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        writer.WriteLine(Answer(JObject.Parse(line)).ToString(Formatting.None));
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static JObject Answer(JObject request)
        {
            string op = (string)request["op"];
            string path = (string)request["path"];
            var reply = new JObject { ["status"] = "OK" };
            try
            {
                switch (op)
                {
                    case "info":
                        reply["platform"] = "UNIX";
                        reply["separator"] = "/";
                        reply["breakrow"] = "\n";
                        reply["tmp"] = Path.GetTempPath().TrimEnd('/');
                        reply["user"] = Environment.UserName;
                        break;
                    case "cmd":
                        Run((string)request["cmd"], reply);
                        break;
                    case "env":
                        string value = Environment.GetEnvironmentVariable((string)request["name"]);
                        if (value == null)
                            reply["status"] = "ERR_UNKNOWN_VARIABLE";
                        reply["value"] = value;
                        break;
                    case "put":
                        File.WriteAllBytes(path, Convert.FromBase64String((string)request["data"]));
                        break;
                    case "exists":
                        if (!File.Exists(path) && !Directory.Exists(path))
                            reply["status"] = "ERR_FILE_NOT_FOUND";
                        break;
                    case "get":
                    case "size":
                    case "del":
                        if (!File.Exists(path))
                            reply["status"] = "ERR_FILE_NOT_FOUND";
                        else if (op == "get")
                            reply["data"] = Convert.ToBase64String(File.ReadAllBytes(path));
                        else if (op == "size")
                            reply["size"] = new FileInfo(path).Length;
                        else
                            File.Delete(path);
                        break;
                    default:
                        reply["status"] = "ERR_UNKNOWN_REQUEST";
                        break;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                reply["status"] = "ERR_" + op.ToUpperInvariant() + "_FAILED";
                reply["err"] = e.Message;
            }
            return reply;
        }

        /// <summary>The command goes through the environment, so that no argument quoting touches it.</summary>
        private static void Run(string command, JObject reply)
        {
            var start = new ProcessStartInfo("/bin/sh", "-c \"eval \\\"$AGENT_COMMAND\\\"\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["AGENT_COMMAND"] = command;
            // A service has no terminal: no colour codes in the output.
            start.EnvironmentVariables.Remove("TERM");
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                var stdErr = process.StandardError.ReadToEndAsync();
                reply["out"] = process.StandardOutput.ReadToEnd();
                reply["err"] = stdErr.Result;
                process.WaitForExit();
            }
        }
    }
}
