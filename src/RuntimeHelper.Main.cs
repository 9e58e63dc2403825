/*
 * Runs the main runtime's configuration or drop as an ordered list of steps, where each step is a
 * method that returns the OK response or an ERR_ code. StartSteps fills the step texts and their
 * "wait" states. ConfigureMainRuntime or DropMainRuntime then runs the steps in order. After each
 * state change, CreateProgressFile rebuilds Xmlprogress from those shared arrays, so Xmlprogress
 * holds a new document each time. On UNIX the steps write files and run shell commands on the host
 * through AdxAdmAdxInstall.AdxSadfsqCli. StartRuntime and IsRuntimeServerStarted are separate from
 * the steps: they start a runtime listener and poll its port.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.ModulesCommons;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;
using AdxServerClient = BeldeLix.Console.Comm.Client.AdxServer;

namespace BeldeLix.Console.Solution.Configurators
{
    /// <summary>
    /// Configures or drops a solution's main runtime on its host, step by step, and publishes the
    /// step states in a progress document.
    /// </summary>
    public partial class RuntimeHelper : ConfiguratorHelper
    {
        private const string RegistryHeader = "Windows Registry Editor Version 5.00";
        private const string CST_MODULE_RUNTIME_USEADXSDC_ENABLED_KEY = "runtime.adxsdc.enabled";
        private const string CST_MODULE_RUNTIME_ADXNOAR_ENABLED_KEY = "runtime.adxnoar.enabled";

        /// <summary>Start script of the runtime listener in the runtime's bin folder; it takes the port.</summary>
        private const string AdxdStartScript = "adxdstart";

        /// <summary>
        /// Index of the running step in both arrays below; the two arrays always have the same
        /// length, so one index addresses a step's text and its state.
        /// </summary>
        private int _nCurrStep;
        private string[] _lstStepState;
        private string[] _lstStepText;

        public RuntimeHelper(MonitoredMemoryTrace trace, ModuleCtrl ctrl, Config cfg)
        {
            TraceHelper = trace;
            Ctrl = ctrl;
            Cfg = cfg;
        }

        public MonitoredMemoryTrace TraceHelper { get; private set; }
        /// <summary>
        /// Stays null until StartSteps first builds it.
        /// </summary>
        public XmlDocument Xmlprogress { get; private set; }

        /// <summary>Name of the runtime's host.</summary>
        public string AdxServer { get; set; }
        /// <summary>
        /// Compared to "UNIX" after UCase, so case does not matter; any other value, null included,
        /// takes the Windows branch.
        /// </summary>
        public string AdxPlatform { get; set; }
        public string AdxServiceUsr { get; set; }
        public string AdxServicePwd { get; set; }
        public string DbServer { get; set; }
        public string SqlInstance { get; set; }
        public string DbLinkODBCName { get; set; }
        public int DatabaseMajorVersion { get; set; }
        public int DatabaseMinorVersion { get; set; }

        /// <summary>
        /// Needs StartSteps to have set the step arrays first, since it reads both of them. Each
        /// call builds a whole new XmlDocument and replaces the previous one, and the header's
        /// title and endtime are left empty here.
        /// </summary>
        public void CreateProgressFile()
        {
            StringBuilder wstrbuilder = new StringBuilder();
            wstrbuilder.Append("<progress>");
            wstrbuilder.Append("<header>");
            wstrbuilder.Append("<title/>" + "<endtime/>");
            wstrbuilder.Append("</header>");
            for (int i = 0; i < _lstStepState.Length; i++)
            {
                wstrbuilder.Append("<step>");
                wstrbuilder.Append("<label/>");
                wstrbuilder.Append("<task>" + _lstStepText[i] + "</task>");
                wstrbuilder.Append("<status>" + _lstStepState[i] + "</status>");
                wstrbuilder.Append("</step>");
            }
            wstrbuilder.Append("</progress>");
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(wstrbuilder.ToString());
            Xmlprogress = xmlDoc;
        }

        /// <summary>
        /// Configures the main runtime: the services file entry, then the registry on Windows or
        /// the environment file elsewhere, then the application folders check. A failed step
        /// throws (see UpdateStep).
        /// </summary>
        public string ConfigureMainRuntime()
        {
            bool unix = Strings.UCase(AdxPlatform) == "UNIX";
            StartSteps("Services file update", unix ? "Environment file creation" : "Registry update", "Application folders check");
            string wResu = AdxServerClient.CST_RESPONSE_OK;
            // A method group has no type of its own, so one branch of the conditional operator is
            // cast to Func<string> to give the expression a type. The steps run in array order.
            foreach (Func<string> step in new Func<string>[] { UpdateServicesFile, unix ? SetupEnvironmentFile : (Func<string>)SetupRegistry, CreateSharedFolder })
            {
                // The step is marked "run" and the document is rebuilt before the step starts, so
                // a reader sees which step is in progress; UpdateStep then records the result.
                _lstStepState[_nCurrStep] = "run";
                CreateProgressFile();
                wResu = step();
                UpdateStep(wResu);
            }
            // Holds the last step's result, because a failed step throws before the loop can go
            // on.
            return wResu;
        }

        /// <summary>Drops the main runtime; only UNIX has drop steps.</summary>
        public string DropMainRuntime()
        {
            bool unix = Strings.UCase(AdxPlatform) == "UNIX";
            // On other platforms the step list is empty, so the progress document has no step
            // elements and the drop returns OK at once.
            StartSteps(unix ? new[] { "Runtime listener stop", "Runtime files removal" } : new string[0]);
            return unix ? DropSolutionStepsUnix(AdxServerClient.CST_RESPONSE_OK) : AdxServerClient.CST_RESPONSE_OK;
        }

        private void StartSteps(params string[] texts)
        {
            _lstStepText = texts;
            // Every step starts in the "wait" state, with one state per text.
            _lstStepState = texts.Select(t => "wait").ToArray();
            _nCurrStep = 0;
            CreateProgressFile();
        }

        /// <summary>
        /// Writes &lt;runtime dir&gt;/.profile, which the generated scripts source: the runtime and
        /// application folders, the database client's settings and a PATH that reaches the
        /// runtime's programs.
        /// </summary>
        private string SetupEnvironmentFile()
        {
            string localFile = GetLocalTempScriptPath() + Config.LocalPlatformSep + ".profile";
            string remoteFile = X3RuntimeDir + "/.profile";
            using (StreamWriter ftxt = new StreamWriter(localFile, false))
            {
                // Forces "\n" line endings so the file keeps Unix endings even when it is written
                // on Windows, because the host's shell sources it.
                ftxt.NewLine = "\n";
                WriteValueToEnvironmentFile("ADXDIR", X3RuntimeDir, ftxt);
                WriteValueToEnvironmentFile("APPLIDIR", AdxSolution.ComponentApplication.GetStringValue("component.application.path"), ftxt);
                // Any other database type adds no database client variables, only the PATH line
                // below.
                switch (Strings.UCase(DbType))
                {
                    case "ORACLE":
                        WriteValueToEnvironmentFile("ORACLE_HOME", DbHome, ftxt);
                        WriteValueToEnvironmentFile("ORACLE_SID", OraSid, ftxt);
                        break;
                    case "AURORAPGSQL":
                        WriteValueToEnvironmentFile("PGHOST", new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg).GetPostgreSQLDb(DbServer), ftxt);
                        WriteValueToEnvironmentFile("PGPORT", AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlport"), ftxt);
                        break;
                }
                // Double quotes here, so that the caller's own $PATH is expanded and kept.
                ftxt.WriteLine("export PATH=\"" + (string.IsNullOrEmpty(DbHome) ? string.Empty : DbHome + "/bin:") + X3RuntimeDir + "/bin:" + X3RuntimeDir + "/ebin:$PATH\"");
            }

            // The file is written in the local work folder and then copied to the host; the return
            // value tells whether the copy failed.
            string parmRes = AdxAdmAdxInstall.AdxSadfsqCli.CopyFile(localFile, remoteFile);
            if (parmRes != AdxServerClient.CST_RESPONSE_OK)
            {
                TraceHelper.Error($"Error while writing environment file {remoteFile} : {parmRes}. (LibAdm.SetupEnvironmentFile)");
                return "ERR_ENVIRONMENT_FILE";
            }
            TraceHelper.Info($"Environment file {remoteFile} written on {AdxServer}.");
            return AdxServerClient.CST_RESPONSE_OK;
        }

        /// <summary>The local work folder of this runtime, &lt;temp&gt;/Components/&lt;host&gt;_&lt;runtime&gt;_MAIN, made if missing.</summary>
        private string GetLocalTempScriptPath()
        {
            string path = ResourceHelper.GetTempDirectory(Cfg) + Config.LocalPlatformSep + "Components" + Config.LocalPlatformSep + AdxServer + "_" + X3RuntimeName + "_MAIN";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>True when the version's first number is 6 or more.</summary>
        private bool RuntimeV6(string runtimeVersion)
        {
            // Only the first run of digits counts: "5.12" gives 5, so false; "V6R2" gives 6, so
            // true; null or a string with no digits gives false. A digit run beyond the int range
            // makes int.Parse throw.
            Match major = Regex.Match(runtimeVersion ?? string.Empty, @"\d+");
            return major.Success && int.Parse(major.Value) >= 6;
        }

        /// <summary>
        /// Reads the runtime parameters runtime.odbc.nbopenconnections, runtime.odbc.poolsize and
        /// runtime.odbc.sqlspecoptions. A count that is not a whole number is traced and left empty.
        /// </summary>
        private void ValidateEncryptionParams(out string nbOpenConnections, out string poolSize, out string sqlSpecOptions)
        {
            // If the runtime XML or the node is missing, the value is an empty string, so a
            // parameter that is not set reads as empty and is not an error.
            string Param(string key) => XmlComposantRuntime?.SelectSingleNode("/module/" + key)?.InnerText ?? string.Empty;
            string Count(string key)
            {
                string value = Param(key);
                // int.TryParse accepts leading and trailing spaces, so " 12 " is kept as it
                // stands, while "abc" is traced and replaced by an empty string.
                if (value.Length > 0 && !int.TryParse(value, out _))
                {
                    TraceHelper.Warning($"Parameter '{key}' is not a number: '{value}'. It is ignored.");
                    return string.Empty;
                }
                return value;
            }

            nbOpenConnections = Count("runtime.odbc.nbopenconnections");
            poolSize = Count("runtime.odbc.poolsize");
            // This value is not checked and is returned as read.
            sqlSpecOptions = Param("runtime.odbc.sqlspecoptions");
        }

        /// <summary>Stops the runtime listener whose process id is in &lt;runtime dir&gt;/adxd.pid.</summary>
        private string StopAdxdRuntimeUnix()
        {
            string pidFile = X3RuntimeDir + "/adxd.pid";
            // If the pid file exists, the command kills that process, hides kill's errors so a
            // stale pid does not fail the step, removes the file and prints "stopped". If the file
            // is absent it prints nothing at all.
            string parmRes = AdxAdmAdxInstall.AdxSadfsqCli.RunCmd($"if [ -f \"{pidFile}\" ]; then kill $(cat \"{pidFile}\") 2>/dev/null; rm -f \"{pidFile}\"; echo stopped; fi", out string stdOut, out string stdErr);
            // Any stderr text counts as a failure, in addition to a non-OK response.
            if (parmRes != AdxServerClient.CST_RESPONSE_OK || !string.IsNullOrEmpty(stdErr))
            {
                TraceHelper.Error($"Error while stopping runtime {X3RuntimeName} on {AdxServer} : {parmRes} {stdErr}. (LibAdm.StopAdxdRuntimeUnix)");
                return "ERR_STOP_RUNTIME";
            }
            // Empty output means the pid file was absent, which is reported as not running rather
            // than as an error.
            TraceHelper.Info(stdOut?.Contains("stopped") == true ? $"Runtime {X3RuntimeName} stopped on {AdxServer}." : $"Runtime {X3RuntimeName} was not running on {AdxServer}.");
            return AdxServerClient.CST_RESPONSE_OK;
        }

        /// <summary>Removes the runtime's environment file, written by the configuration.</summary>
        private string RemoveFilesUnix()
        {
            string profile = X3RuntimeDir + "/.profile";
            // A missing file, or any non-OK answer from the existence check, skips the deletion
            // and still returns OK.
            if (AdxAdmAdxInstall.AdxSadfsqCli.IsFileExist(profile) == AdxServerClient.CST_RESPONSE_OK)
            {
                string parmRes = AdxAdmAdxInstall.AdxSadfsqCli.DelFile(profile);
                if (parmRes != AdxServerClient.CST_RESPONSE_OK)
                {
                    TraceHelper.Error($"Error while removing {profile} : {parmRes}. (LibAdm.RemoveFilesUnix)");
                    return "ERR_REMOVE_RUNTIME_FILES";
                }
            }
            TraceHelper.Info($"Runtime files removed from {X3RuntimeDir}.");
            return AdxServerClient.CST_RESPONSE_OK;
        }

        /// <summary>True when a process listens on the server's port on its host.</summary>
        public bool IsRuntimeServerStarted(IServer server, Config cfg)
        {
            using (ISadFsq sadfsq = ClientBuilder.NewSadfsq(ServerProvider.GetServer(server.GetHostName(), cfg), cfg))
            {
                // The trailing space keeps the port from matching longer ports: ":80 " does not
                // match ":8080". No match gives empty output, which yields false.
                string parmRes = sadfsq.RunCmd("ss -ltn | grep ':" + server.GetPort() + " '", out string stdOut, out _);
                return parmRes == AdxServerClient.CST_RESPONSE_OK && !string.IsNullOrWhiteSpace(stdOut);
            }
        }

        /// <summary>
        /// Runs the runtime's listener start script on the server's port and waits up to 10 s for
        /// the port to open. "OK" with an empty globalError means started.
        /// </summary>
        public string StartRuntime(IAdxComponent runtime, IServer server, out string resStr, out string globalError)
        {
            string command = runtime.GetStringValue("component.runtime.path") + "/bin/" + AdxdStartScript + " " + server.GetPort();
            string parmRes;
            using (ISadFsq sadfsq = ClientBuilder.NewSadfsq(ServerProvider.GetServer(server.GetHostName(), Cfg), Cfg))
            {
                parmRes = sadfsq.RunCmd(command, out resStr, out globalError);
            }
            // An OK response that has stderr output is reported as ERR_START_RUNTIME; otherwise
            // the client's own error code is returned.
            if (parmRes != AdxServerClient.CST_RESPONSE_OK || !string.IsNullOrEmpty(globalError))
            {
                return parmRes == AdxServerClient.CST_RESPONSE_OK ? "ERR_START_RUNTIME" : parmRes;
            }

            // One check now and up to ten more, one second apart, so the wait is about 10 s at
            // most.
            bool started = IsRuntimeServerStarted(server, Cfg);
            for (int i = 0; i < 10 && !started; i++)
            {
                Thread.Sleep(1000);
                started = IsRuntimeServerStarted(server, Cfg);
            }
            if (!started)
            {
                // Replaces the script's stderr, which was empty on this path, with the reason for
                // the timeout.
                globalError = $"Runtime {runtime.Name} does not listen on port {server.GetPort()} after '{command}'.";
                return "ERR_START_RUNTIME";
            }
            return AdxServerClient.CST_RESPONSE_OK;
        }
    }
}
