/*
 * Imports a remote folder's data into the database and returns a status string: CST_RESPONSE_OK,
 * or an ERR_ or WNG_ code. RunValfilImportFolderNT runs the whole import. It first checks the
 * folder's data files and the runtime connection. It then loads the table list in groups through
 * LaunchValfilImportNT. Next it writes, uploads and runs a sequence batch script for the database
 * type. For Oracle in UseBulkDBImport mode it also runs the imp or impdp command built by
 * ImportCreateSequencesScriptAndDumpOracleNT, which uses SearchFile to find a dump file. State is
 * shared through the partial class's fields and the AdxSadfsqCli client, whose timeout is
 * lengthened for loads and reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Resources.Helpers;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console.Solution.Configurators;

public partial class ApplicationHelper : ConfiguratorHelper
{
    /// <summary>
    /// Returns the first failing status it meets, or a final status derived from the group loads.
    /// After table-space logging is switched to "Nologging", the returns after a failed load, a
    /// failed Oracle script, a failed batch run, a failed dump import or success restore "Logging"
    /// first.
    /// </summary>
    private string RunValfilImportFolderNT()
    {
        // Start time, used only for the elapsed time logged when the folder has been imported.
        DateTime now = DateTime.Now;
        // Remote paths in this method are joined with a backslash, while
        // ImportCreateSequencesScriptAndDumpOracleNT joins them with AdxSadfsqCli.PfSeparator.
        string seqSeparator = "\\";
        string remoteSVGFolder = GetSVGFolderPath(seqSeparator);
        // For folder DEMO this is <svg folder>\DEMO.log; every group load receives it, and so does
        // the Oracle dump import as its output log.
        string logFile = remoteSVGFolder + seqSeparator + FoldernameToImport + ".log";
        // Supplies the instance string, tool paths and logins used to build the batch command
        // lines below.
        SolutionHelper db = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
        // The folder is not created here, because the table list file read below must already be
        // in it.
        string localTempPath = GetLocalTempScriptPath(createIfNotExists: false);
        // Collects the group results: any non-OK group result replaces it, unless it already holds
        // ERROR.
        SolutionHelper.ErrorLevel generalError = SolutionHelper.ErrorLevel.OK;
        string localFilPlatFilename = GetFilPlatFileName(FoldernameToImport);
        string tableListLocalPath = localTempPath + Config.LocalPlatformSep + localFilPlatFilename;
        string curRemoteFolderToImport = RemoteFoldersDir + seqSeparator + FoldernameToImport;
        CheckedDataFilesPowershell(curRemoteFolderToImport);
        // The path argument equals curRemoteFolderToImport; any result but CST_RESPONSE_OK aborts
        // the import, with details left in _valfiltest.tra on the server.
        string error = CheckValfilCommon(FoldernameToImport, RemoteFoldersDir + seqSeparator + FoldernameToImport, FolderImportData, GetSVGFolderPath(seqSeparator));
        if (error != AdxServer.CST_RESPONSE_OK)
        {
            TraceHelper.Error("Error while performing valfil test : " + error + ". (LibAdm.RunValfilImportFolderNT)");
            TraceHelper.Error("Please check file on server : " + remoteSVGFolder + "\\_valfiltest.tra. (LibAdm.RunValfilImportFolderNT)");
            return error;
        }
        TraceHelper.Info("Valfil test performed with success. (LibAdm.RunValfilImportFolderNT)");
        // The main runtime is chosen by X3RuntimeName and X3RuntimeHostname; its adxport value is
        // read only for the log lines.
        AdxComponents.IAdxComponent componentRuntimeMain = AdxSolution.GetComponentRuntimeMain(X3RuntimeName, X3RuntimeHostname);
        TraceHelper.Info("Testing connection to Runtime " + componentRuntimeMain.Name + ", host '" + componentRuntimeMain.ServerName + ":" + componentRuntimeMain.GetStringValue("runtime.adxd.adxport") + "' ...");
        // A true result means the test failed, and errorMsg then holds the reason.
        bool hasError = TestRuntimeConnection("ENG", componentRuntimeMain, out var errorMsg);
        TraceHelper.Info("Connection to Runtime " + componentRuntimeMain.ServerName + ":" + componentRuntimeMain.GetStringValue("runtime.adxd.adxport") + " " + (hasError ? "ERROR" : "OK") + " " + (hasError ? " : " + errorMsg : string.Empty));
        if (hasError)
        {
            // Returned before logging is switched off, so there is nothing to restore here.
            return errorMsg;
        }
        // Table space logging is switched off for the load and set back to "Logging" before the
        // returns below that follow a failed load, a failed dump or sequence script, or success.
        SetTableSpaceLogging("Nologging");
        TraceHelper.Info("Loading " + DbType + " database '" + DatabaseName + "' (" + db.GetSqlInstanceString(DatabaseServer, SqlInstance) + ") from " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + " " + (UseBulkDBImport ? "  (Native dump mode)" : " (Standard SVG mode)") + " ... ");
        // Group loads can run long; this timeout is reset with SetDefaultTimeout on the load-error
        // exit and before the sequence script is sent.
        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
        string bcpPath = null;
        int tableCount = 0;
        // The list file must hold at least one line, because totalTableCount is the divisor of the
        // percentage computed after the loop.
        int totalTableCount = CountLines(tableListLocalPath, Codage_8859_1);
        TraceHelper.Info(totalTableCount + " table(s) found");
        List<string> groupOfTables = new List<string>();
        int tableGroupNumber = 0;
        // Reads the same local list file that CountLines read, passing .dat and .dmp as the
        // extensions.
        List<string> tableList = GetTableList(localTempPath + Config.LocalPlatformSep + localFilPlatFilename, new List<string>() { ".dat", ".dmp" });
        string firstTableinGroup = string.Empty;
        // When true, the next item is recorded as the first table of a new group; after each item
        // its value comes from ShowPourcentProgression.
        bool firstGroup = true;
        foreach (string item in tableList)
        {
            tableCount++;
            if (firstGroup)
            {
                firstTableinGroup = item;
            }
            groupOfTables.Add(item);
            firstGroup = ShowPourcentProgression(item, totalTableCount, tableCount, groupOfTables.Count, firstTableinGroup);
            // When TriggerImportCommand says so, the tables gathered since the last flush are
            // loaded as one group, numbered by tableGroupNumber from 0. The list is then replaced so
            // each table is sent only once.
            if (TriggerImportCommand(tableCount, totalTableCount))
            {
                string groupName = GetGroupName(groupOfTables, tableGroupNumber);
                // bcpPath is passed by ref, so a value the callee sets is carried into the calls
                // for the following groups.
                SolutionHelper.ErrorLevel errorLevel = LaunchValfilImportNT(remoteSVGFolder, logFile, db, curRemoteFolderToImport, ref bcpPath, groupOfTables, groupName, tableGroupNumber);
                // For example, groups returning WARNING then OK leave WARNING, while an ERROR
                // group sets ERROR for good.
                if (errorLevel != SolutionHelper.ErrorLevel.OK && generalError != SolutionHelper.ErrorLevel.ERROR)
                {
                    generalError = errorLevel;
                }
                tableGroupNumber++;
                groupOfTables = new List<string>();
            }
            // The first group ending in ERROR stops the loop, so the tables after it are never
            // loaded.
            if (generalError == SolutionHelper.ErrorLevel.ERROR)
            {
                TraceHelper.Error($"Database loading encountered some errors: process stopped: {generalError} - Last table: {item}");
                break;
            }
        }
        // Integer percentage of the tables reached, truncated: 45 of 180 gives 25, and 179 of 180
        // gives 99. If the loop stopped early, tableCount counts only the tables reached.
        int percent = tableCount * 100 / totalTableCount;
        // Counts are padded to four digits, so 45 of 180 logs as 0045/0180 - 25%.
        TraceHelper.Info($"{tableCount:0000}/{totalTableCount:0000} tables loaded - {percent:00}%  - End of database load. (LibAdm.RunValfilImportFolderNT)");
        if (generalError == SolutionHelper.ErrorLevel.ERROR)
        {
            // The timeout and logging are put back before the load-error exit, so the client and
            // table spaces are not left in load mode.
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            SetTableSpaceLogging("Logging");
            return "ERR_VALFIL";
        }
        string sequenceFilename = GetSequenceFilename(FoldernameToImport);
        string dbDumpFile = null;
        string logImpcmd = string.Empty;
        // A null DbType gives null here and falls to the default case.
        switch (DbType?.ToUpper())
        {
            case "ORACLE":
                // For Oracle the helper writes the .bat itself; it also returns the dump import
                // command in logImpcmd and the dump path in dbDumpFile.
                error = ImportCreateSequencesScriptAndDumpOracleNT(localTempPath, sequenceFilename, ref dbDumpFile, logFile, ref logImpcmd);
                if (error != AdxServer.CST_RESPONSE_OK)
                {
                    SetTableSpaceLogging("Logging");
                    return error;
                }
                break;
            case "AZUREPOOL":
            case "SQLSERVER":
                // The script takes the password as its first argument (%1), which is supplied by
                // the launch command below, and runs <svg folder>\<sequence>.sql through sqlcmd.
                using (StreamWriter batWriter = new StreamWriter(localTempPath + Config.LocalPlatformSep + sequenceFilename + ".bat", append: false, Codage_8859_1))
                {
                    batWriter.WriteLine(" ");
                    batWriter.WriteLine("\"" + db.GetSqlCmdPath() + "\"  -S " + db.GetSqlInstanceString(DatabaseServer, SqlInstance) + "  /U " + db.GetSqlServerLogin() + "  /P %1 /d " + SqlBase + " /i \"" + remoteSVGFolder + "\\" + sequenceFilename + ".sql\"");
                    // Leaving the using block disposes the writer, so the .bat is complete on disk
                    // before it is copied.
                    break;
                }
            case "AURORAPGSQL":
                {
                    using StreamWriter batWriter = new StreamWriter(localTempPath + Config.LocalPlatformSep + sequenceFilename + ".bat", append: false, Codage_8859_1);
                    TraceHelper.Error("TODO: database type " + DbType + ". (LibAdm.RunValfilImportFolderNT)");
                    batWriter.WriteLine(" ");
                    string port = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlport");
                    // The "exec " prefix is added only when the platform is UNIX, and -p only when
                    // the sqlport value is set; with an empty port the option is left out.
                    string psqlCommandLine = ((AdxAdmSolution.Platform != ConfigCST.CST_UNIX) ? string.Empty : "exec ") + " \"" + db.GetPSQLCmd() + "\"  -h " + db.GetPSQLString() + " " + (string.IsNullOrEmpty(port) ? "" : (" -p " + port + " ")) + " -d " + SqlBase + "  -U " + db.GetAuroraPostgreSQLLogin() + "  -f \"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".sql\"";
                    batWriter.WriteLine(psqlCommandLine);
                    break;
                }
            default:
                TraceHelper.Error("Unknown database type " + DbType + ". (LibAdm.RunValfilImportFolderNT)");
                return "ERR_UNKNOWN_DATABASE_TYPE";
        }
        TraceHelper.Info("Creation of " + sequenceFilename + ".bat ... ");
        // The default timeout is set before the copy and launch, after the long-timeout group
        // loads.
        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
        // A dropped connection is reopened here; its result is only logged, and a failure surfaces
        // in the CopyFile result below.
        if (!AdxAdmSolution.AdxSadfsqCli.IsServerConnected())
        {
            error = AdxAdmSolution.AdxSadfsqCli.Connect();
            string connectionMessage = "AdxAdmin " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ":" + AdxAdmSolution.AdxSadfsqCli.GetPort() + " connection : " + error;
            if (error == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Info(connectionMessage);
            }
            else
            {
                TraceHelper.Error(connectionMessage);
            }
        }
        // The .bat written locally is sent into the remote svg folder, where the launch command
        // expects it.
        error = AdxAdmSolution.AdxSadfsqCli.CopyFile(localTempPath + Config.LocalPlatformSep + sequenceFilename + ".bat", remoteSVGFolder + seqSeparator + sequenceFilename + ".bat");
        if (error == AdxServer.CST_RESPONSE_OK)
        {
            TraceHelper.Info("File '" + remoteSVGFolder + seqSeparator + sequenceFilename + ".bat' sent on application server. ");
        }
        else
        {
            TraceHelper.Error("Error when sending file '" + remoteSVGFolder + seqSeparator + sequenceFilename + ".bat' on application server  " + error + ". (LibAdm.RunValfilImportFolderNT)");
            return error;
        }
        TraceHelper.Info("Launching " + sequenceFilename + ".bat ... (LibAdm.RunValfilImportFolderNT)");
        string command = "";
        // Each command passes the password as %1 and redirects the script's output to
        // <sequence>.tra in the remote svg folder.
        switch (DbType?.ToUpper())
        {
            case "ORACLE":
                command = "\"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".bat\" " + db.GetOracleSystemPwd() + " > \"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".tra\"";
                break;
            case "AZUREPOOL":
            case "SQLSERVER":
                command = "\"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".bat\" " + SqlInternalPwd + " > \"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".tra\"";
                break;
            default:
                TraceHelper.Error("Unknown database type " + DbType + ". (LibAdm.RunValfilImportFolderNT)");
                return "ERR_UNKNOWN_DATABASE_TYPE";
        }
        // The script's standard output is discarded; only the status and stderr are used.
        error = AdxAdmSolution.AdxSadfsqCli.RunCmd(command, out var _, out var stderr);
        if (error != AdxServer.CST_RESPONSE_OK)
        {
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            TraceHelper.Error("Error while executing " + sequenceFilename + ".bat  " + error + ". (LibAdm.RunValfilImportFolderNT)" + Config.LocalPlatformBr + stderr);
            if (Config.GDEBUG)
            {
                // Passwords are replaced with <hidden> before the command is written to the debug
                // log.
                TraceHelper.Debug("Command failed: " + command.Replace(db.GetOracleSystemPwd(), "<hidden>").Replace(SqlInternalPwd, "<hidden>") + "  Error: " + stderr);
            }
            SetTableSpaceLogging("Logging");
            return error;
        }
        TraceHelper.Info("Execution of " + sequenceFilename + ".bat done.");
        // Only Oracle in bulk mode has a dump import command, logImpcmd, built earlier by
        // ImportCreateSequencesScriptAndDumpOracleNT.
        if (UseBulkDBImport && DbType?.ToUpper() == "ORACLE")
        {
            TraceHelper.Info("Loading data from dump file " + dbDumpFile + " ... ");
            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
            // The long timeout covers only the dump import and is reset right after it.
            error = AdxAdmSolution.AdxSadfsqCli.RunCmd(logImpcmd, out var _, out stderr);
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            if (error != AdxServer.CST_RESPONSE_OK)
            {
                AdxAdmFileHelper adxAdmFileHelper = new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper);
                string fileContains = adxAdmFileHelper.GetFileContains(logFile);
                TraceHelper.Warning(fileContains);
                TraceHelper.Warning("Command launched: " + Config.LocalPlatformBr + logImpcmd.Replace(db.GetOracleSystemPwd(), "<hidden>"));
                // A failing exit whose log says the import ended with warnings is reported as
                // WNG_CHECK_DUMP_LOGFILE instead of failing the import.
                if (fileContains.IndexOf("Import terminated successfully with warnings", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    TraceHelper.Warning("Warnings while loading data from dump file " + dbDumpFile + ": " + error + ". (LibAdm.RunValfilImportFolderNT)" + Config.LocalPlatformBr + stderr);
                    TraceHelper.Warning("Please check file " + logFile + " on " + componentRuntimeMain.ServerName + ". ");
                    error = "WNG_CHECK_DUMP_LOGFILE";
                }
                else
                {
                    TraceHelper.Error("Error while loading data from dump file " + dbDumpFile + ": " + error + ". (LibAdm.RunValfilImportFolderNT)" + Config.LocalPlatformBr + stderr);
                    TraceHelper.Error("Please check file " + logFile + " on " + componentRuntimeMain.ServerName + ". ");
                    SetTableSpaceLogging("Logging");
                    return error;
                }
            }
            else
            {
                TraceHelper.Info("Execution of data loading from dump file " + dbDumpFile + " done. ");
                TraceHelper.Warning("Please check file " + logFile + " on " + componentRuntimeMain.ServerName + ". ");
                // A successful dump import also returns WNG_CHECK_DUMP_LOGFILE, so the caller is
                // told to review the log.
                error = "WNG_CHECK_DUMP_LOGFILE";
            }
            TraceHelper.Info("Folder '" + FoldernameToImport + "' imported by Runtime " + X3RuntimeName + " - " + componentRuntimeMain.ServerName + " in " + DateTime.Now.Subtract(now));
            SetTableSpaceLogging("Logging");
            // This path returns without consulting generalError, so a WARNING from the group loads
            // is not reflected in the result.
            return error;
        }
        TimeSpan timeSpan = DateTime.Now.Subtract(now);
        TraceHelper.Info("Folder '" + FoldernameToImport + "' imported by Runtime " + X3RuntimeName + " - " + componentRuntimeMain.ServerName + " in " + timeSpan);
        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
        SetTableSpaceLogging("Logging");
        if (generalError == SolutionHelper.ErrorLevel.ERROR)
        {
            return "ERR_CHECK_VALFILS";
        }
        // Any group that ended with WARNING turns an otherwise successful import into
        // WNG_CHECK_VALFILS.
        if (generalError == SolutionHelper.ErrorLevel.WARNING)
        {
            return "WNG_CHECK_VALFILS";
        }
        return AdxServer.CST_RESPONSE_OK;
    }

    private string GetLocalTempScriptPath(bool createIfNotExists = false)
    {
        // For RuntimeServer "SRV1", FolderName "DEMO" and FldType "X" this gives
        // <temp>\Components\SRV1_DEMO_APPLICATION_X\Scripts.
        string scriptsPath = ResourceHelper.GetTempDirectory(Cfg) + Config.LocalPlatformSep + "Components" + Config.LocalPlatformSep + RuntimeServer + "_" + FolderName + "_APPLICATION_" + FldType + Config.LocalPlatformSep + "Scripts";
        // The directory is created only when the caller asks for it and only if it is missing.
        if (createIfNotExists && !Directory.Exists(scriptsPath))
        {
            Directory.CreateDirectory(scriptsPath);
        }
        return scriptsPath;
    }

    /// <summary>
    /// Writes the Oracle sequence .bat (env.bat, then SQLPLUS with %1 as the password) to
    /// scriptsPath. In bulk mode it also builds in command a CRLF-separated script that imports a
    /// dump. It tries three sources in order: a .dmp file found by SearchFile, loaded with imp;
    /// &lt;folder&gt;.pdmp, loaded with impdp by schema; and the .pdmp listed by dir, loaded with
    /// impdp and remap_schema. It returns ERR_DATABASE_DUMP_FILE when no .pdmp can be found.
    /// </summary>
    private string ImportCreateSequencesScriptAndDumpOracleNT(string scriptsPath, string adxFolderSeqWithoutExt, ref string dumpFile, string dumpLogFile, ref string command)
    {
        // Stays at this value when UseBulkDBImport is off, because only the bulk branch changes
        // it.
        string result = AdxServer.CST_RESPONSE_OK;
        string stdout;
        string stderr;
        // Unlike the caller, this method joins remote paths with the client's own separator.
        string remoteSVGFolder = GetSVGFolderPath(AdxAdmSolution.AdxSadfsqCli.PfSeparator);
        SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
        // Disposed in the finally block, so the file is closed on the early error returns as well.
        StreamWriter streamWriter = new StreamWriter(scriptsPath + Config.LocalPlatformSep + adxFolderSeqWithoutExt + ".bat", append: false, Codage_8859_1);
        try
        {
            streamWriter.WriteLine("Call \"" + X3RuntimeDir + "\\bin\\env.bat\"");
            // Every command starts with the env.bat call, so later imp, impdp and sqlplus lines
            // run in the runtime's environment.
            command = "Call \"" + X3RuntimeDir + "\\bin\\env.bat\"\r\n";
            streamWriter.WriteLine("SQLPLUS " + solutionHelper.GetOracleSystemLogin() + "/%1 @" + remoteSVGFolder + "\\" + adxFolderSeqWithoutExt + ".sql");
            if (UseBulkDBImport)
            {
                streamWriter.WriteLine(" ");
                TraceHelper.Info("Loading data from dump file ... (LibAdm.RunValfilImportFolderNT)");
                string oracleSystemLogin = solutionHelper.GetOracleSystemLogin();
                string oracleSystemPwd = solutionHelper.GetOracleSystemPwd();
                // The returned value is not used; DbVersion is read from the database component
                // right after.
                solutionHelper.GetDataBaseServerVersion();
                DbVersion = AdxSolution.ComponentDatabase.GetStringValue("database.software.dbver");
                // Returns the dump file's name, or ERR_DATABASE_DUMP_FILE if none is found.
                result = SearchFile(remoteSVGFolder, "*.dmp");
                TraceHelper.Info("Search dump file *.dmp in " + remoteSVGFolder + " : " + result);
                string dumpFilePath = remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + result;
                if (result != "ERR_DATABASE_DUMP_FILE")
                {
                    result = "OK";
                    dumpFile = dumpFilePath;
                    // The source schema is the file name without its extension: SEED.dmp is loaded
                    // from user SEED into user FoldernameToImport.
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(dumpFilePath);
                    TraceHelper.Info("Dump file found: " + dumpFilePath + "  Original schema: " + fileNameWithoutExtension + "  Target schema: " + FoldernameToImport + ". Tool '%ORACLE_HOME%\\bin\\imp.exe' will be launched.");
                    // imp's output and errors go to dumpLogFile, which the caller reads when the
                    // import fails.
                    command = command + "%ORACLE_HOME%\\bin\\imp.exe  " + oracleSystemLogin + "/" + oracleSystemPwd + " file=" + dumpFilePath + " buffer=500000 fromuser=" + fileNameWithoutExtension + " touser=" + FoldernameToImport + " commit=yes ignore=yes grants=no > " + dumpLogFile + " 2>&1 \r\n";
                    // "errorlevel N" is true for exit codes of N or more, so the marker goes to
                    // stderr only when the exit code is exactly 1; codes 0 and 2 or more print
                    // nothing.
                    command += "if errorlevel 1 if Not errorlevel 2 echo \"ERR_DATABASE_DUMP_FILE\" 1>&2\r\n";
                }
                else
                {
                    string dbHome = AdxSolution.ComponentDatabase.GetStringValue("database.software.dbhome");
                    string runtimeDbHome = XmlComposantRuntime?.SelectSingleNode("/module/runtime.odbc.dbhome")?.InnerText;
                    string forceDbLink = XmlComposantRuntime?.SelectSingleNode("/module/runtime.odbc.forcedblink")?.InnerText;
                    // ORACLE_HOME is overridden only when forcedblink is "true" and both home
                    // values are set; the override also applies to the sqlplus directory creation
                    // below.
                    if (!string.IsNullOrEmpty(forceDbLink) && forceDbLink.Equals("true", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(runtimeDbHome) && !string.IsNullOrEmpty(dbHome))
                    {
                        TraceHelper.Debug("Override ORACLE_HOME=" + dbHome + " to launch impdp in the same version.");
                        command = command + "set ORACLE_HOME=" + dbHome + "\r\n";
                        command = command + "set PATH=" + dbHome + "\\bin;%PATH%\r\n";
                    }
                    // Second choice: a Data Pump file named after the target folder.
                    dumpFilePath = remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + FoldernameToImport;
                    result = AdxAdmSolution.AdxSadfsqCli.IsFileExist(dumpFilePath + ".pdmp");
                    if (result == AdxServer.CST_RESPONSE_OK)
                    {
                        dumpFilePath += ".pdmp";
                        dumpFile = dumpFilePath;
                        TraceHelper.Info("Found dump file " + dumpFilePath + "  (LibAdm.RunValfilImportFolderNT)");
                        // Creates an Oracle directory object named <folder>_<FolderImportData>
                        // that points at the remote svg folder, because impdp reads files through
                        // such an object. The SQL file is written to AdxDirTmp, run, then deleted,
                        // and none of these results is checked.
                        AdxAdmSolution.AdxSadfsqCli.PutFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql", "create or replace directory " + FoldernameToImport + "_" + FolderImportData + " as '" + remoteSVGFolder + "';\r\nexit;");
                        // Prefixed with command, so sqlplus runs with env.bat and any ORACLE_HOME
                        // override.
                        AdxAdmSolution.AdxSadfsqCli.RunCmd(command + "sqlplus -L " + oracleSystemLogin + "/" + oracleSystemPwd + " @" + AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + "\\dirsql.sql", out stdout, out stderr);
                        AdxAdmSolution.AdxSadfsqCli.DelFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql");
                        // content=DATA_ONLY loads only rows into the existing schema; the log file
                        // is written through the same directory object.
                        command = command + "%ORACLE_HOME%\\bin\\impdp.exe  " + oracleSystemLogin + "/" + oracleSystemPwd + " logfile=" + FoldernameToImport + ".log  directory=" + FoldernameToImport + "_" + FolderImportData + " dumpfile=" + FoldernameToImport + ".pdmp schemas=" + FoldernameToImport + " content=DATA_ONLY 2>&1 \r\n";
                        command += "if errorlevel 1 if not errorlevel 2 echo \"ERR_DATABASE_DUMP_FILE\" 1>&2\r\n";
                    }
                    else
                    {
                        // Last choice: list the .pdmp files, where a failing status or any stderr
                        // text ends the method with ERR_DATABASE_DUMP_FILE.
                        result = AdxAdmSolution.AdxSadfsqCli.RunCmd("dir /b " + remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "*.pdmp", out stdout, out stderr);
                        if (result != AdxServer.CST_RESPONSE_OK || stderr != string.Empty)
                        {
                            TraceHelper.Error("Error when searching for dump file " + result + "  ... (LibAdm.RunValfilImportFolderNT)");
                            TraceHelper.Error(stdout);
                            TraceHelper.Error(stderr);
                            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                            return "ERR_DATABASE_DUMP_FILE";
                        }
                        stdout = stdout.Trim();
                        dumpFilePath = remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + stdout;
                        result = AdxAdmSolution.AdxSadfsqCli.IsFileExist(dumpFilePath);
                        if (result == AdxServer.CST_RESPONSE_OK)
                        {
                            TraceHelper.Info("Found dump file " + dumpFilePath + " (LibAdm.RunValfilImportFolderNT)");
                            // The bare file name is kept, because impdp resolves dumpfile against
                            // the directory object.
                            dumpFilePath = stdout;
                            AdxAdmSolution.AdxSadfsqCli.PutFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql", "create or replace directory " + FoldernameToImport + "_" + FolderImportData + " as '" + remoteSVGFolder + "';\r\nexit;");
                            AdxAdmSolution.AdxSadfsqCli.RunCmd(command + "sqlplus -L " + oracleSystemLogin + "/" + oracleSystemPwd + " @" + AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + "\\dirsql.sql", out stdout, out stderr);
                            AdxAdmSolution.AdxSadfsqCli.DelFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql");
                            // The source schema is the name before the first dot: SEED.pdmp is
                            // remapped from SEED to FoldernameToImport.
                            string sourceSchema = dumpFilePath.Split('.')[0];
                            command = command + "%ORACLE_HOME%\\bin\\impdp.exe " + oracleSystemLogin + "/" + oracleSystemPwd + " logfile=" + FoldernameToImport + ".log directory=" + FoldernameToImport + "_" + FolderImportData + " dumpfile=" + dumpFilePath + " remap_schema=" + sourceSchema + ":" + FoldernameToImport + " content=DATA_ONLY 2>&1 \r\n";
                            command += "if errorlevel 1 if not errorlevel 2 echo \"ERR_DATABASE_DUMP_FILE\" 1>&2\r\n";
                        }
                        else
                        {
                            TraceHelper.Error("Error when searching for dump file " + result + "  ... (LibAdm.RunValfilImportFolderNT)");
                            TraceHelper.Error(stdout);
                            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                            return "ERR_DATABASE_DUMP_FILE";
                        }
                    }
                }
                streamWriter.WriteLine(" ");
            }
        }
        finally
        {
            // The check lets the finally block run without error even if the writer was never
            // assigned.
            if (streamWriter != null)
            {
                streamWriter.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Lists remoteFolder for the fileToSearch pattern. On UNIX it runs cd then ls -1, joined by a
    /// newline into one command; elsewhere it runs dir /b. It returns the trimmed output when that
    /// name exists in the folder. A failing status, any stderr text or a missing file gives
    /// ERR_DATABASE_DUMP_FILE, logged, and resets the client timeout.
    /// </summary>
    private string SearchFile(string remoteFolder, string fileToSearch)
    {
        string stdout;
        string stderr;
        string result = ((AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX") ? AdxAdmSolution.AdxSadfsqCli.RunCmd("cd " + remoteFolder + "\nls -1 " + fileToSearch, out stdout, out stderr) : AdxAdmSolution.AdxSadfsqCli.RunCmd("dir /b " + remoteFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + fileToSearch, out stdout, out stderr));
        if (result != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(stderr))
        {
            TraceHelper.Error("Error when searching for dump file " + result + " ... (LibAdm.SearchFileWin)");
            TraceHelper.Error(stdout);
            TraceHelper.Error(stderr);
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            return "ERR_DATABASE_DUMP_FILE";
        }
        // The trimmed output is taken as the file name and checked for existence before it is
        // returned.
        stdout = stdout.Trim();
        string fullPath = remoteFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + stdout;
        result = AdxAdmSolution.AdxSadfsqCli.IsFileExist(fullPath);
        if (result == AdxServer.CST_RESPONSE_OK)
        {
            return stdout;
        }
        TraceHelper.Error("Error when searching for dump file " + result + "  ... (LibAdm.SearchFileWin)");
        TraceHelper.Error(stdout);
        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
        return "ERR_DATABASE_DUMP_FILE";
    }
}
