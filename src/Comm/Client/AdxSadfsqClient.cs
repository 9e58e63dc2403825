/*
 * Talks to a host's admin agent for commands and file transfers. Every public operation builds a
 * JSON request and passes it to Send, which connects first if needed and waits up to
 * _replyTimeout. Connect also records the agent's platform, separator, line break, temp folder and
 * execution user, and later calls depend on these. Run builds the shell, PowerShell and script
 * variants of a command, and Put handles every file upload, with file content sent as base64 in
 * both directions. The timeout setters switch between the default and the long reply timeout, and
 * that setting lasts for all later requests.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using BeldeLix.Console.Resources.Configuration;
using Newtonsoft.Json.Linq;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>
    /// The client of a host's admin agent over TCP: one JSON request per line, one JSON reply per
    /// line holding "status" (OK or an ERR_ code) and the values asked for. The agent runs the
    /// commands with /bin/sh on UNIX and cmd on Windows. A call made while disconnected connects
    /// first.
    /// </summary>
    public class AdxSadfsqClient : ISadFsq
    {
        /// <summary>Settings keys of the default and long reply timeouts (ms).</summary>
        public const string CST_TIMEOUT_KEY = "config.timeout";
        public const string CST_LONG_TIMEOUT_KEY = "config.longtimeout";

        private readonly IServer _server;
        /// <summary>
        /// _defaultTimeout is used for connecting, for the info exchange and as the sequence
        /// timeout. _longTimeout can be overridden per call. _replyTimeout is the wait applied to
        /// each Send.
        /// </summary>
        private readonly int _defaultTimeout;
        private readonly int _defaultLongTimeout;
        private int _longTimeout;
        private int _replyTimeout;
        private JsonLineConnection _connection;
        private string _executionUser;

        public AdxSadfsqClient(IServer server, Config cfg)
        {
            _server = server;
            // A missing key gives 300000 ms and 7200000 ms. A value that is not a number makes
            // int.Parse throw a FormatException.
            _defaultTimeout = int.Parse(cfg.GetValue(CST_TIMEOUT_KEY) ?? "300000");
            _defaultLongTimeout = int.Parse(cfg.GetValue(CST_LONG_TIMEOUT_KEY) ?? "7200000");
            SetDefaultTimeout();
        }

        public string Platform { get; private set; }
        public string PfSeparator { get; private set; }
        public string PfBreakRow { get; private set; }
        public string AdxDirTmp { get; private set; }

        /// <summary>Commands are traced in debug mode while this is true (false hides passwords).</summary>
        public bool LogCommandDebug { get; set; } = true;

        /// <summary>Connects and reads the agent's platform, separators, temp folder and user.</summary>
        public string Connect()
        {
            // Reconnecting disposes of the previous connection first.
            _connection?.Dispose();
            try
            {
                _connection = new JsonLineConnection(_server.GetHostName(), int.Parse(_server.GetPort()), _defaultTimeout);
            }
            catch (SocketException)
            {
                // With _connection null, IsServerConnected is false and the next Send tries to
                // connect again.
                _connection = null;
                return "ERR_CONNECT";
            }
            // The info exchange always uses the default timeout, whatever long timeout is set.
            JObject info = _connection.Exchange(new JObject { ["op"] = "info" }, _defaultTimeout);
            // These fields are overwritten by each info reply. A key the reply lacks becomes null.
            Platform = (string)info["platform"];
            PfSeparator = (string)info["separator"];
            PfBreakRow = (string)info["breakrow"];
            AdxDirTmp = (string)info["tmp"];
            _executionUser = (string)info["user"];
            return (string)info["status"];
        }

        public bool IsServerConnected()
        {
            return _connection != null && _connection.IsOpen;
        }

        public string GetHostName()
        {
            return _server.GetHostName();
        }

        public string GetPort()
        {
            return _server.GetPort();
        }

        public string GetUser()
        {
            return _server.GetUser();
        }

        /// <summary>The account that the agent runs the commands as.</summary>
        public string GetExecutionUser()
        {
            return _executionUser;
        }

        /// <summary>Back to the default reply timeout and the default long timeout.</summary>
        public void SetDefaultTimeout()
        {
            // This also undoes SetLongTimeout(int). For example, after SetLongTimeout(600000) this
            // restores the configured long timeout as well as the default reply timeout.
            _longTimeout = _defaultLongTimeout;
            _replyTimeout = _defaultTimeout;
        }

        public void SetLongTimeout()
        {
            // The long timeout stays in force for every following request until SetDefaultTimeout
            // is called.
            _replyTimeout = _longTimeout;
        }

        public void SetLongTimeout(int timeout)
        {
            // For example, after SetLongTimeout(600000) each request waits up to 600000 ms, and a
            // later SetLongTimeout() reuses that 600000.
            _longTimeout = timeout;
            SetLongTimeout();
        }

        public int GetLongTimeout()
        {
            return _longTimeout;
        }

        public int GetReplyTimeout()
        {
            return _replyTimeout;
        }

        /// <summary>The time allowed to send one request.</summary>
        public int GetSequenceTimeout()
        {
            return _defaultTimeout;
        }

        public string RunCmd(string command, out string stdOut, out string stdErr)
        {
            return Run(command, false, out stdOut, out stdErr);
        }

        public string RunUnixCmd(string command, bool asSudoer, out string stdOut, out string stdErr)
        {
            return Run(command, asSudoer, out stdOut, out stdErr);
        }

        /// <summary>cmd, on a Windows agent only.</summary>
        public string RunDosCmd(string command, out string stdOut, out string stdErr)
        {
            // Any Platform value other than ConfigCST.CST_UNIX is treated as Windows. On UNIX
            // nothing is sent, and ERR_WRONG_PLATFORM is returned with empty outputs.
            return Platform != ConfigCST.CST_UNIX ? Run(command, false, out stdOut, out stdErr) : WrongPlatform(out stdOut, out stdErr);
        }

        /// <summary>Runs the script file itself (on UNIX it must be executable).</summary>
        public string RunScriptFile(string scriptPath, out string stdOut, out string stdErr)
        {
            return Run("\"" + scriptPath + "\"", false, out stdOut, out stdErr);
        }

        /// <summary>Windows PowerShell, on a Windows agent only.</summary>
        public string RunPsScriptFile(string scriptPath, string args, out string stdOut, out string stdErr)
        {
            // args are appended unquoted, so callers quote them. Going through RunDosCmd makes a
            // UNIX agent return ERR_WRONG_PLATFORM.
            return RunDosCmd("powershell -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\" " + args, out stdOut, out stdErr);
        }

        public string RunPsCoreCommand(string command, out string stdOut, out string stdErr)
        {
            // There is no platform check here, so pwsh must be installed on either kind of host.
            return Run(PowerShellCommand("pwsh", command), false, out stdOut, out stdErr);
        }

        public string RunPsCoreScriptFile(string scriptPath, string args, out string stdOut, out string stdErr)
        {
            return Run(PsCoreScript(scriptPath, args), false, out stdOut, out stdErr);
        }

        public string RunPsCoreScriptFile(string scriptPath, bool asSudoer, string args, ref string stdOut, ref string stdErr)
        {
            // The ref values are overwritten by Run as out parameters, and whatever the caller
            // passed in is ignored.
            return Run(PsCoreScript(scriptPath, args), asSudoer, out stdOut, out stdErr);
        }

        /// <summary>preCommand runs first in the same shell (e.g. sourcing a profile).</summary>
        public string RunPsCoreScriptFile(string scriptPath, string args, string preCommand, out string stdOut, out string stdErr)
        {
            // PfBreakRow puts preCommand and the script on separate lines of one request, so
            // whatever preCommand sets up in the shell is still in place when pwsh starts.
            return Run(preCommand + PfBreakRow + PsCoreScript(scriptPath, args), false, out stdOut, out stdErr);
        }

        public string PutFile(string remotePath, string content)
        {
            return PutFile(remotePath, content, AdxServer.ENCODING_UTF_8);
        }

        public string PutFile(string remotePath, string content, string encoding)
        {
            // GetBytes adds no preamble, so no BOM is written. An unknown encoding name throws an
            // ArgumentException.
            return Put(remotePath, Encoding.GetEncoding(encoding).GetBytes(content), false);
        }

        public string CopyFile(string localPath, string remotePath)
        {
            return CopyFile(localPath, remotePath, false);
        }

        public string CopyFile(string localPath, string remotePath, bool asSudoer)
        {
            // The local file is checked before any request is made, and it is sent whole from
            // memory.
            return File.Exists(localPath) ? Put(remotePath, File.ReadAllBytes(localPath), asSudoer) : "ERR_LOCAL_FILE_NOT_FOUND";
        }

        public string GetFile(string remotePath, string localPath)
        {
            string res = GetFile(remotePath, out byte[] content);
            // The local file is written only when the status is OK. On failure any existing local
            // file is left untouched.
            if (res == AdxServer.CST_RESPONSE_OK)
                File.WriteAllBytes(localPath, content);
            return res;
        }

        public string GetFile(string remotePath, out byte[] content)
        {
            JObject reply = Send(new JObject { ["op"] = "get", ["path"] = remotePath });
            // content is null when the reply has no data, as with an error status.
            content = reply["data"] != null ? Convert.FromBase64String((string)reply["data"]) : null;
            return (string)reply["status"];
        }

        /// <summary>The file's text: UTF-8 (a BOM dropped), or ISO-8859-1 when it is not UTF-8.</summary>
        public string ReadFile(string path, out string content)
        {
            string res = GetFile(path, out byte[] bytes);
            content = null;
            if (res == AdxServer.CST_RESPONSE_OK)
            {
                try
                {
                    content = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                }
                catch (DecoderFallbackException)
                {
                    // ISO-8859-1 maps every byte to one character, so this fallback cannot fail.
                    content = Encoding.GetEncoding(AdxServer.ENCODING_ISO_8859_1).GetString(bytes);
                }
            }
            return res;
        }

        public string GetFileSize(string path, out ulong size)
        {
            JObject reply = Send(new JObject { ["op"] = "size", ["path"] = path });
            // A reply without a size gives 0, so the status must be checked before a 0 is trusted.
            size = (ulong?)reply["size"] ?? 0;
            return (string)reply["status"];
        }

        /// <summary>OK when the file or folder exists, ERR_FILE_NOT_FOUND when not.</summary>
        public string IsFileExist(string path)
        {
            return (string)Send(new JObject { ["op"] = "exists", ["path"] = path })["status"];
        }

        /// <summary>The same test made by PowerShell's Test-Path on the host (pwsh on UNIX).</summary>
        public string IsFileExistPs1(string path)
        {
            string shell = Platform == ConfigCST.CST_UNIX ? "pwsh" : "powershell";
            // Single quotes are doubled for a PowerShell literal string, so /tmp/a'b becomes
            // '/tmp/a''b'. stdErr is discarded.
            string res = Run(PowerShellCommand(shell, "Test-Path -LiteralPath '" + path.Replace("'", "''") + "'"), false, out string stdOut, out string _);
            if (res != AdxServer.CST_RESPONSE_OK)
                return res;
            // Only the exact output "True", after trimming, counts as found. Any other output
            // gives ERR_FILE_NOT_FOUND.
            return stdOut.Trim() == "True" ? AdxServer.CST_RESPONSE_OK : "ERR_FILE_NOT_FOUND";
        }

        public string DelFile(string path)
        {
            return (string)Send(new JObject { ["op"] = "del", ["path"] = path })["status"];
        }

        /// <summary>Sends a request, connecting first when needed.</summary>
        internal JObject Send(JObject request)
        {
            if (!IsServerConnected())
            {
                // If connecting fails, a reply that carries only the status code is returned, so
                // callers read "status" the same way in every case.
                string res = Connect();
                if (res != AdxServer.CST_RESPONSE_OK)
                    return JsonLineConnection.Status(res);
            }
            // This uses _replyTimeout, which may be the long timeout.
            return _connection.Exchange(request, _replyTimeout);
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }

        private string Run(string command, bool asSudoer, out string stdOut, out string stdErr)
        {
            // Commands are traced only when both flags are true. Turning LogCommandDebug off keeps
            // a command out of the trace.
            if (LogCommandDebug && Config.GDEBUG)
                Config.GLOBALTRACE.Debug("Command on " + GetHostName() + (asSudoer ? " (sudo): " : ": ") + command);
            // The sudo flag goes to the agent with the command, and nothing is prefixed to the
            // command text here.
            JObject reply = Send(new JObject { ["op"] = "cmd", ["cmd"] = command, ["sudo"] = asSudoer });
            // Missing outputs become empty strings, so callers need no null checks.
            stdOut = (string)reply["out"] ?? string.Empty;
            stdErr = (string)reply["err"] ?? string.Empty;
            return (string)reply["status"];
        }

        private string Put(string remotePath, byte[] content, bool asSudoer)
        {
            // The whole content goes base64-encoded in a single request.
            return (string)Send(new JObject { ["op"] = "put", ["path"] = remotePath, ["data"] = Convert.ToBase64String(content), ["sudo"] = asSudoer })["status"];
        }

        /// <summary>pwsh found on the agent's PATH.</summary>
        private static string PsCoreScript(string scriptPath, string args)
        {
            return "pwsh -NoProfile -NonInteractive -File \"" + scriptPath + "\" " + args;
        }

        /// <summary>The command is sent encoded, so that no shell quoting touches it.</summary>
        private static string PowerShellCommand(string shell, string command)
        {
            // -EncodedCommand expects the base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. For example, a Test-Path command with quotes reaches PowerShell unchanged
            // by any shell.
            return shell + " -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        }

        private static string WrongPlatform(out string stdOut, out string stdErr)
        {
            // Both outputs are set empty so callers can read them as after a normal run.
            stdOut = stdErr = string.Empty;
            return "ERR_WRONG_PLATFORM";
        }
    }
}
