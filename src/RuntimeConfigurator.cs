using System;
using System.Collections.Generic;
using System.Xml;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.ModulesCommons;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console.Solution.Configurators
{
    /// <summary>
    /// Configures (args "/MAIN") or drops ("/MAIN /DROP host port user user runtimeName
    /// solutionName") a solution's main runtime through a RuntimeHelper, whose traces and progress
    /// it passes on.
    /// </summary>
    public class RuntimeConfigurator
    {
        private readonly RuntimeHelper _helper;
        private readonly string[] _args;
        private readonly Config _cfg;

        public RuntimeConfigurator(IAdxSolution solution, XmlDocument xmlComposantRuntime, XmlDocument xmlComposantApplication, string[] args, ModuleCtrl ctrl, Config cfg)
        {
            _args = args;
            _cfg = cfg;
            ConfiguratorTrace = new MonitoredMemoryTrace();
            _helper = new RuntimeHelper(ConfiguratorTrace, ctrl, cfg)
            {
                AdxSolution = solution,
                XmlComposantRuntime = xmlComposantRuntime,
                XmlComposantApplication = xmlComposantApplication,
                DropSolution = Array.IndexOf(args, "/DROP") >= 0
            };
        }

        public MonitoredMemoryTrace ConfiguratorTrace { get; }

        public XmlDocument XmlProgress => _helper.Xmlprogress;

        /// <summary>
        /// Reads the runtime's settings and checks that its folder exists on its host. Nothing is
        /// ever asked, so the options ("non-interactive") change nothing.
        /// </summary>
        public bool LaunchPreAction(List<string> options)
        {
            ReadSettings();
            if (_helper.AdxAdmAdxInstall.AdxSadfsqCli.IsFileExist(_helper.X3RuntimeDir) != AdxServer.CST_RESPONSE_OK)
            {
                ConfiguratorTrace.Error($"Runtime folder '{_helper.X3RuntimeDir}' not found on {_helper.AdxServer}. (RuntimeConfigurator.LaunchPreAction)");
                return false;
            }
            return true;
        }

        /// <summary>Runs the configuration or drop steps. A failed step is left ko in XmlProgress.</summary>
        public void LaunchConfigurator()
        {
            if (_helper.AdxAdmAdxInstall == null)
            {
                ReadSettings();
            }
            try
            {
                if (_helper.DropSolution)
                {
                    _helper.DropMainRuntime();
                }
                else
                {
                    _helper.ConfigureMainRuntime();
                }
            }
            catch (ApplicationException ex)
            {
                ConfiguratorTrace.Error("Runtime step failed : " + ex.Message + ". (RuntimeConfigurator.LaunchConfigurator)");
            }
        }

        /// <summary>Fills the helper from the runtime component, the solution's database and the drop arguments.</summary>
        private void ReadSettings()
        {
            RuntimeHelper h = _helper;
            XmlDocument runtime = h.XmlComposantRuntime;
            IAdxComponent database = h.AdxSolution.ComponentDatabase;
            string Param(string key) => runtime.SelectSingleNode("/module/" + key)?.InnerText;

            h.SolutionName = h.AdxSolution.Name;
            h.X3RuntimeName = runtime.DocumentElement.GetAttribute("name");
            h.X3RuntimeType = runtime.DocumentElement.GetAttribute("type");
            h.X3RuntimeHostname = h.AdxServer = Param("component.runtime.servername");
            if (h.DropSolution)
            {
                h.AdxServer = _args[2];
                h.X3RuntimeName = _args[6];
                h.SolutionName = _args[7];
            }
            h.X3RuntimeDir = Param("component.runtime.path");
            h.X3RuntimePort = Param("runtime.adxd.adxport");
            h.RuntimeVersion = Param("component.runtime.version");
            h.AdxPlatform = Param("component.runtime.platform");
            h.SetX3RuntimeTmpDir(h.X3RuntimeDir, h.AdxPlatform == "UNIX" ? "/" : "\\", Param("runtime.adxd.tmpdir"));
            h.AdxServiceUsr = Param("runtime.service.user") ?? string.Empty;
            h.AdxServicePwd = AdxServer.DecryptPasswd(Param("runtime.service.password")) ?? string.Empty;

            h.DbType = database.Type;
            h.DbServer = database.ServerName;
            // N-tier: the database is on another host than the runtime.
            h.BNTiers = !string.Equals(h.DbServer, h.AdxServer, StringComparison.OrdinalIgnoreCase);
            h.DbHome = h.BNTiers ? Param("runtime.odbc.dbhome") : database.GetStringValue("database.software.dbhome");
            h.SqlBase = database.GetStringValue("database.adonix.sqlbase");
            h.SqlInstance = database.GetStringValue("database.adonix.sqlinstance") ?? string.Empty;
            h.OraSid = database.GetStringValue("database.adonix.orasid");
            h.OraPort = database.GetStringValue("database.software.oraport");
            string[] dbver = (database.GetStringValue("database.software.dbver") ?? string.Empty).Split('.');
            h.DatabaseMajorVersion = int.TryParse(dbver[0], out int major) ? major : 0;
            h.DatabaseMinorVersion = dbver.Length > 1 && int.TryParse(dbver[1], out int minor) ? minor : 0;
            h.DbLinkODBCName = new SolutionHelper(h.AdxSolution, runtime, _cfg).DbLinkODBCName();

            h.AdxAdmSolution = h.AdxAdmAdxInstall = new AdxAdmin(ServerProvider.GetServer(h.AdxServer, _cfg), _cfg);
        }
    }
}
