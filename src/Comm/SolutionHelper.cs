using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console.Comm
{
    /// <summary>
    /// The database and runtime facts of a solution, read from its components' parameters
    /// (passwords are stored encrypted) or asked of the hosts through their admin agents.
    /// </summary>
    public class SolutionHelper
    {
        public enum ErrorLevel
        {
            NONE,
            OK,
            WARNING,
            ERROR,
            Continue_NoTraces,
            StopProcess_Traces
        }

        private readonly XmlDocument _runtime;
        private readonly Config _cfg;

        public SolutionHelper(IAdxSolution solution, XmlDocument xmlComposantRuntime, Config cfg)
        {
            AdxSolution = solution;
            _runtime = xmlComposantRuntime;
            _cfg = cfg;
            SelectedRuntime = new RuntimeDefinition(cfg);
        }

        public IAdxSolution AdxSolution { get; }
        public RuntimeDefinition SelectedRuntime { get; }

        #region Parameters

        private string Rt(string key) => _runtime?.SelectSingleNode("/module/" + key)?.InnerText;
        private string Db(string key) => AdxSolution.ComponentDatabase?.GetStringValue(key);
        private string DbType => AdxSolution.ComponentDatabase?.Type?.ToUpper();
        private string RuntimeHost => Rt("component.runtime.servername") ?? AdxSolution.DefaultMainRuntimeComponent?.ServerName;
        private string RuntimeSep => IsLinuxRuntimePlatform() ? "/" : "\\";
        private static string FirstSet(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrEmpty(v));

        /// <summary>The DBMS client's home on the runtime host: the runtime's own, else the database's.</summary>
        private string DbHome() => FirstSet(Rt("runtime.odbc.dbhome"), Db("database.software.dbhome"));

        /// <summary>The parameter of the component, else of the database component.</summary>
        public string GetParameterValue(string key, IAdxComponent component)
        {
            return component?.GetStringValue(key) ?? Db(key);
        }

        public string GetRuntimeVersion() => Rt("component.runtime.version");

        public bool IsLinuxRuntimePlatform() => Rt("component.runtime.platform")?.ToUpper() == ConfigCST.CST_UNIX;

        /// <summary>The DBMS client runs on the runtime host.</summary>
        public bool IsLinuxDbClientPlatform() => IsLinuxRuntimePlatform();

        /// <summary>The database is on another host than the runtime, which reaches it only as a client.</summary>
        public bool IsDisconnectedDatabase()
        {
            return !string.Equals(AdxSolution.ComponentDatabase?.ServerName, RuntimeHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The runtime reaches the database remotely: another host, or runtime.odbc.forcedblink set.</summary>
        public bool IsRemoteDatabaseComponent()
        {
            return IsDisconnectedDatabase() || string.Equals(Rt("runtime.odbc.forcedblink"), "true", StringComparison.OrdinalIgnoreCase);
        }

        public string DbLinkODBCName() => FirstSet(Rt("runtime.odbc.dblink"), _runtime?.DocumentElement.GetAttribute("name"));

        /// <summary>Empty when the DBMS client's parameters are set, else ERR_MISSING_PARAMETERS and their keys.</summary>
        public string CheckMandatoryParametersSQLServer() => CheckDbHome();

        public string CheckMandatoryParametersAuroraPostgresql() => CheckDbHome();

        private string CheckDbHome()
        {
            return string.IsNullOrEmpty(DbHome()) ? "ERR_MISSING_PARAMETERS: database.software.dbhome (or runtime.odbc.dbhome)" : string.Empty;
        }

        /// <summary>The valfil runs trace each table in debug mode.</summary>
        public static bool ValfilVerbose() => Config.GDEBUG;

        #endregion

        #region Logins and passwords

        /// <summary>The scripts get the login with the passwords when the database component names it.</summary>
        public bool HasLoginPasswordVariables()
        {
            return !string.IsNullOrEmpty(Db(DbType == "ORACLE" ? "database.software.sqlsystemlogin" : "database.software.sqlinternallogin"));
        }

        public string GetOracleSystemLogin() => FirstSet(Db("database.software.sqlsystemlogin"), "system");
        public string GetOracleSystemPwd() => AdxServer.DecryptPasswd(Db("database.software.sqlsystempwd"));
        public string GetOracleInternalLogin() => FirstSet(Db("database.software.orainternallogin"), "sys");
        public string GetOracleInternalPwd() => AdxServer.DecryptPasswd(Db("database.software.orainternalpwd"));
        public string GetSqlServerLogin() => FirstSet(Db("database.software.sqlinternallogin"), "sa");
        public string GetSqlServerPassword() => AdxServer.DecryptPasswd(Db("database.software.sqlinternalpwd"));
        /// <summary>The administrator login, whose password is database.software.sqlinternalpwd.</summary>
        public string GetAuroraPostgreSQLLogin() => FirstSet(Db("database.software.sqlinternallogin"), "postgres");

        /// <summary>The password of the folders' database users.</summary>
        public string GetSqlServerDbFolderPwd() => AdxServer.DecryptPasswd(Db("database.adonix.dbfolderpwd"));
        public string GetAuroraDbFolderPwd() => GetSqlServerDbFolderPwd();

        #endregion

        #region Database client

        /// <summary>The psql of the DBMS client's home (bin), else the one on the PATH.</summary>
        public string GetPSQLCmd()
        {
            string psql = IsLinuxRuntimePlatform() ? "psql" : "psql.exe";
            return string.IsNullOrEmpty(DbHome()) ? psql : DbHome() + RuntimeSep + "bin" + RuntimeSep + psql;
        }

        /// <summary>The PostgreSQL host, as psql takes it with -h.</summary>
        public string GetPSQLString() => AdxSolution.ComponentDatabase?.ServerName;

        public string GetPostgreSQLDb(string databaseServer) => FirstSet(databaseServer, GetPSQLString());

        public string GetSqlInstanceString() => GetSqlInstanceString(AdxSolution.ComponentDatabase?.ServerName, Db("database.adonix.sqlinstance"));

        /// <summary>
        /// "server\instance", or "server" for the default instance. For an unquoted Unix shell
        /// line (<paramref name="forShell"/>) the backslash is doubled.
        /// </summary>
        public string GetSqlInstanceString(string databaseServer, string sqlInstance, bool forShell = false)
        {
            string instance = string.IsNullOrEmpty(sqlInstance) || sqlInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? databaseServer : databaseServer + "\\" + sqlInstance;
            return forShell && IsLinuxRuntimePlatform() ? instance.Replace("\\", "\\\\") : instance;
        }

        /// <summary>The folder of sqlcmd and bcp: runtime.odbc.tools, database.software.sqlodbctools, else the client's home.</summary>
        public string GetOdbcToolsDirectory() => FirstSet(Rt("runtime.odbc.tools"), Db("database.software.sqlodbctools"), DbHome());

        public string GetSqlCmdPath() => OdbcTool("sqlcmd");

        public string GetBcpPath(MonitoredMemoryTrace trace)
        {
            string bcp = OdbcTool("bcp");
            trace.Debug("bcp: " + bcp);
            return bcp;
        }

        private string OdbcTool(string name) => GetOdbcToolsDirectory() + RuntimeSep + name + (IsLinuxRuntimePlatform() ? string.Empty : ".exe");

        /// <summary>Whether the runtime host's ODBC configuration declares the datasource.</summary>
        public bool CheckOdbcDatasource(string odbcDatasource, MonitoredMemoryTrace trace)
        {
            string cmd = IsLinuxDbClientPlatform()
                ? "grep -i \"^\\[" + odbcDatasource + "\\]\" /etc/odbc.ini"
                : "reg query \"HKLM\\SOFTWARE\\ODBC\\ODBC.INI\\" + odbcDatasource + "\"";
            using (ISadFsq cli = RuntimeClient())
            {
                string res = cli.RunCmd(cmd, out string stdOut, out string stdErr);
                trace.Debug(cmd + " : " + res + " " + stdOut + stdErr);
                return res == AdxServer.CST_RESPONSE_OK && stdOut?.IndexOf(odbcDatasource, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>Asks the Oracle server its version and keeps its major number in database.software.dbver.</summary>
        public void GetDataBaseServerVersion()
        {
            string query = "select version from v$instance;";
            string sqlplus = "sqlplus -S -L " + GetOracleSystemLogin() + "/" + GetOracleSystemPwd();
            string cmd = IsLinuxRuntimePlatform()
                ? ". " + Rt("component.runtime.path") + "/.profile; echo '" + query + "' | " + sqlplus
                : "call \"" + Rt("component.runtime.path") + "\\bin\\env.bat\" & echo " + query + " | " + sqlplus;
            using (ISadFsq cli = RuntimeClient())
            {
                Match version = Regex.Match(cli.RunCmd(cmd, out string stdOut, out _) == AdxServer.CST_RESPONSE_OK ? stdOut ?? "" : "", @"(\d+)\.\d+");
                if (version.Success)
                    AdxSolution.ComponentDatabase.SetOrAdd("database.software.dbver", version.Groups[1].Value);
            }
        }

        /// <summary>Traces what the database scripts depend on, for the diagnosis of a failed run.</summary>
        public void DiagnoseErrorCompliancy(MonitoredMemoryTrace trace)
        {
            trace.Info("Runtime " + GetRuntimeVersion() + " on " + RuntimeHost + (HasSqlCmd() ? " (sqlcmd)" : " (no sqlcmd)")
                + ", database " + DbType + " on " + AdxSolution.ComponentDatabase?.ServerName + ", client tools: " + GetOdbcToolsDirectory());
        }

        /// <summary>
        /// Writes the folder's database access file (adxpgs, adxodbc or adxora in the folder's
        /// directory): the database, the folder's user and its encrypted password.
        /// </summary>
        public string CreateAdxFile(string folderName, string password, MonitoredMemoryTrace trace)
        {
            string file = DbType == "AURORAPGSQL" ? "adxpgs" : DbType == "ORACLE" ? "adxora" : "adxodbc";
            using (ISadFsq cli = ClientBuilder.NewSadfsq(ServerProvider.GetServer(AdxSolution.ComponentApplication.ServerName, _cfg), _cfg))
            {
                string path = AdxSolution.ComponentApplication.GetStringValue("component.application.path") + cli.PfSeparator + folderName + cli.PfSeparator + file;
                string res = cli.PutFile(path, Db("database.adonix.sqlbase") + "\n" + folderName + "\n" + AdxServer.CryptPasswd(password) + "\n");
                if (res == AdxServer.CST_RESPONSE_OK)
                    trace.Info("File " + path + " created.");
                else
                    trace.Error("Error while creating " + path + " : " + res);
                return res;
            }
        }

        #endregion

        #region Runtime version and host

        /// <summary>The major number of a runtime version: "R096.1.2" and "96.1.2" give 96.</summary>
        private static int RuntimeMajor(string runtimeVersion)
        {
            Match major = Regex.Match(runtimeVersion ?? string.Empty, @"^\D*(\d+)");
            return major.Success ? int.Parse(major.Groups[1].Value) : 0;
        }

        public bool RuntimeSuperiorOrEqualsToR092() => RuntimeMajor(GetRuntimeVersion()) >= 92;
        public bool RuntimeSuperiorOrEqualsToR095() => RuntimeMajor(GetRuntimeVersion()) >= 95;
        public bool RuntimeSuperiorOrEqualsToR096() => RuntimeMajor(GetRuntimeVersion()) >= 96;

        /// <summary>Runtimes from R095 on use sqlcmd (64-bit) and the folders' access files.</summary>
        public static bool HasSqlCmd(string runtimeVersion) => RuntimeMajor(runtimeVersion) >= 95;

        public bool HasSqlCmd() => HasSqlCmd(GetRuntimeVersion());

        private ISadFsq RuntimeClient() => ClientBuilder.NewSadfsq(ServerProvider.GetServer(RuntimeHost, _cfg), _cfg);

        public bool CheckFileExists(string path)
        {
            using (ISadFsq cli = RuntimeClient())
                return cli.IsFileExist(path) == AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>Whether this station reaches the TCP port; message is OK or why not.</summary>
        public static bool CheckTcpPortFromConsole(string hostName, string port, out string message)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    bool connected = tcp.ConnectAsync(hostName, int.Parse(port)).Wait(5000);
                    message = connected ? AdxServer.CST_RESPONSE_OK : "Timeout";
                    return connected;
                }
            }
            catch (Exception ex)
            {
                message = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>output is "itssymlink" or "notsymlink".</summary>
        public static string IsItSymbolicLinkPath(string path, ISadFsq sadfsqCli, out string output)
        {
            string cmd = sadfsqCli.Platform == ConfigCST.CST_UNIX
                ? "[ -L \"" + path + "\" ] && echo itssymlink || echo notsymlink"
                : "fsutil reparsepoint query \"" + path + "\" >nul 2>&1 && echo itssymlink || echo notsymlink";
            string res = sadfsqCli.RunCmd(cmd, out output, out _);
            output = output?.Trim();
            return res;
        }

        /// <summary>output is the link's target.</summary>
        public static string GetSymbolicLink(string path, ISadFsq sadfsqCli, ref string output)
        {
            string cmd = sadfsqCli.Platform == ConfigCST.CST_UNIX
                ? "readlink \"" + path + "\""
                : "powershell -NoProfile -Command \"(Get-Item -LiteralPath '" + path + "').Target\"";
            string res = sadfsqCli.RunCmd(cmd, out string stdOut, out _);
            output = stdOut?.Trim();
            return res;
        }

        #endregion
    }
}
