using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.ModulesCommons;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Solution.Configurators;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console
{
    /// <summary>
    /// The command-line start: reads a solution from its host through the admin agent and runs one
    /// action of ApplicationHelper on it.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: console.exe [-restricted] <host> <solution> configure|update|drop|init|import <folder> <backup folder> [-threads N]";

        public static int Main(string[] args)
        {
            var argList = new List<string>(args);
            Config.RestrictedMode = argList.Remove("-restricted");
            int threads = 0;
            int t = argList.IndexOf("-threads");
            if (t >= 0 && (t + 1 >= argList.Count || !int.TryParse(argList[t + 1], out threads)))
                return ShowUsage();
            if (t >= 0)
                argList.RemoveRange(t, 2);
            string action = argList.Count >= 3 ? argList[2] : null;
            if (!(argList.Count == 3 && (action == "configure" || action == "update" || action == "drop" || action == "init"))
                && !(argList.Count == 5 && action == "import"))
                return ShowUsage();

            Config cfg = Config.Load();
            Trace.RunMode = Trace.RunningMode.COMMAND_LINE;
            var trace = new MonitoredMemoryTrace();
            trace.TraceWrited += (sender, e) =>
            {
                if (e.Level != "DEBUG" || Config.GDEBUG)
                    System.Console.WriteLine(e.Level + ": " + e.StrMessage);
            };
            Config.GLOBALTRACE = trace;
            try
            {
                ApplicationHelper helper = ReadSolution(argList[0], argList[1], action, cfg, trace);
                if (helper == null)
                    return 1;
                helper.ProgressChanged += (sender, e) => ShowProgress(helper.Xmlprogress);
                if (action == "import")
                {
                    helper.FoldernameToImport = helper.DosDos = argList[3];
                    helper.ReferenceFolder = helper.ParentFldNameMain;
                    helper.FolderImportData = argList[4];
                    helper.MultiThreadsMode = threads > 0;
                    helper.NumberOfThreads = threads;
                }
                helper.ReadSolutionXml();
                // the component's local work folder, where the scripts are made before they are sent
                Directory.CreateDirectory(Path.Combine(ResourceHelper.GetTempDirectory(cfg), "Components",
                    $"{helper.RuntimeServer}_{helper.FolderName}_APPLICATION_{helper.FldType}", "Scripts"));
                if (action == "init")
                    return helper.InitConsole(cfg.GetValue(cfg.GetModuleParameter(ConfigCST.CST_MODULE_RESOURCES_LANG_KEY)) ?? "ENG", null);
                if (action == "import")
                    return helper.ImportFolder() == AdxServer.CST_RESPONSE_OK ? 0 : 1;
                helper.ConfigureApplication();
                IServer server = ServerProvider.GetServer(helper.RuntimeServer, cfg);
                XmlElement application = helper.XmlComposantApplication.DocumentElement;
                string res = helper.UpdateAdxInstallsXml(server, application.GetAttribute("name"), application.GetAttribute("family"), application.GetAttribute("type"));
                if (res == AdxServer.CST_RESPONSE_OK)
                    res = helper.DropSolution ? helper.DelSolutionXml() : helper.GenSolutionXml();
                return res == AdxServer.CST_RESPONSE_OK ? 0 : 1;
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
        }

        /// <summary>Prints each step of the progress document with its state.</summary>
        private static void ShowProgress(XmlDocument progress)
        {
            System.Console.WriteLine("Progress:");
            foreach (XmlNode step in progress.SelectNodes("/progress/step"))
                System.Console.WriteLine($"  [{step["status"].InnerText}] {step["task"].InnerText}");
        }

        private static int ShowUsage()
        {
            System.Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>
        /// Reads the solution from the host's list and fills an ApplicationHelper from its
        /// components; null when the host does not list it.
        /// </summary>
        internal static ApplicationHelper ReadSolution(string host, string name, string action, Config cfg, MonitoredMemoryTrace trace)
        {
            var admins = new Dictionary<string, IAdxAdmin>();
            IAdxAdmin Admin(string hostName)
            {
                if (!admins.ContainsKey(hostName))
                    admins[hostName] = new AdxAdmin(ServerProvider.GetServer(hostName, cfg), cfg);
                return admins[hostName];
            }

            IAdxAdmin solutionAdmin = Admin(host);
            string res = solutionAdmin.GetListSolutions(out CAdxSolutionList list);
            string path = res == AdxServer.CST_RESPONSE_OK ? list.GetPath(name) : null;
            if (path == null)
            {
                trace.Error($"Solution {name} is not listed on host {host}: {res}");
                return null;
            }
            res = solutionAdmin.AdxSadfsqCli.ReadFile(path + solutionAdmin.PfSeparator + "solution.xml", out string content);
            if (res != AdxServer.CST_RESPONSE_OK)
            {
                trace.Error($"Cannot read the solution.xml of {name} on host {host}: {res}");
                return null;
            }
            var xml = new XmlDocument();
            xml.LoadXml(content);
            var solution = new CAdxSolution(xml, path);
            IAdxComponent runtime = solution.DefaultMainRuntimeComponent;
            IAdxComponent application = solution.ComponentApplication;
            IAdxComponent database = solution.ComponentDatabase;

            var helper = new ApplicationHelper(trace, new ModuleCtrl(), ref cfg)
            {
                AdxSolution = solution,
                SolutionName = solution.Name,
                XmlComposantRuntime = runtime.ToXml(),
                XmlComposantApplication = application.ToXml(),
                AdxAdmSolution = solutionAdmin,
                AdxAdmAdxInstall = Admin(runtime.ServerName),
                AdxAdmAdxRuntime = Admin(runtime.ServerName),
                AdxAdmAdxDatabase = Admin(database.ServerName),
                RuntimeServer = runtime.ServerName,
                DatabaseServer = database.ServerName,
                DatabaseName = database.GetStringValue("database.adonix.sqlbase"),
                RuntimePlatform = runtime.GetStringValue("component.runtime.platform"),
                FolderName = application.Name,
                FldType = application.Type,
                ApacheDir = application.GetStringValue("application.http.apachedir"),
                BAdxMain = action == "configure" || action == "update",
                GenerateScripts = action == "configure" || action == "update",
                BValfil = action != "drop" && action != "init",
                ConfigureHttp = action == "configure" || action == "update",
                BUpdate = action == "update",
                DropSolution = action == "drop",
                BImportFolder = action == "import"
            };
            IServer server = ServerProvider.GetServer(runtime.ServerName, cfg);
            helper.ReadAdxInstallsXml(server, application.Name, "APPLICATION", application.Type);
            helper.ReadAdxInstallsXml(server, database.Name, "DATABASE", database.Type);
            helper.ReadAdxInstallsXml(server, runtime.Name, "RUNTIME", runtime.Type);
            return helper;
        }
    }
}
