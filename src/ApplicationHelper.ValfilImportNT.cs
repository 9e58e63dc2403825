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
    /// Imports a data folder in order: valfil check, runtime connection test, table loads in
    /// groups, sequence script on the server and, for Oracle in bulk mode, the dump load. Returns
    /// CST_RESPONSE_OK, a WNG_ or ERR_ code, or the error string from the step that failed.
    /// </summary>
    private string RunValfilImportFolderNT()
    {
        DateTime now = DateTime.Now;
        // This variant builds server paths with a backslash whatever the client platform is.
        string seqSeparator = "\\";
        string remoteSVGFolder = GetSVGFolderPath(seqSeparator);
        string logFile = remoteSVGFolder + seqSeparator + FoldernameToImport + ".log";
        SolutionHelper db = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
        string localTempPath = GetLocalTempScriptPath(createIfNotExists: false);
        SolutionHelper.ErrorLevel generalError = SolutionHelper.ErrorLevel.OK;
        string FilPlatFilePath = GetFilPlatFileName(FoldernameToImport);
        // Local copy of the folder's file list. Its line count is the table total, and its
        // .dat/.dmp entries are the tables to load.
        string text = Convert.ToString(localTempPath + Config.LocalPlatformSep + FilPlatFilePath);
        string remoteSVGFolderBetweenQuote = RemoteFoldersDir + seqSeparator + FoldernameToImport;
        CheckedDataFilesPowershell(remoteSVGFolderBetweenQuote);
        string error = CheckValfilCommon(FoldernameToImport, RemoteFoldersDir + seqSeparator + FoldernameToImport, FolderImportData, GetSVGFolderPath(seqSeparator));
        // Nothing is loaded unless the data folder passes the valfil check. Details are in
        // _valfiltest.tra on the server.
        if (error != AdxServer.CST_RESPONSE_OK)
        {
            TraceHelper.Error("Error while performing valfil test : " + error + ". (LibAdm.RunValfilImportFolderNT)");
            TraceHelper.Error("Please check file on server : " + remoteSVGFolder + "\\_valfiltest.tra. (LibAdm.RunValfilImportFolderNT)");
            return error;
        }
        TraceHelper.Info("Valfil test performed with success. (LibAdm.RunValfilImportFolderNT)");
        AdxComponents.IAdxComponent componentRuntimeMain = AdxSolution.GetComponentRuntimeMain(X3RuntimeName, X3RuntimeHostname);
        TraceHelper.Info("Testing connection to Runtime " + componentRuntimeMain.Name + ", host '" + componentRuntimeMain.ServerName + ":" + componentRuntimeMain.GetStringValue("runtime.adxd.adxport") + "' ...");
        // TestRuntimeConnection returns true when the connection failed.
        bool hasError = TestRuntimeConnection("ENG", componentRuntimeMain, out var errorMsg);
        TraceHelper.Info("Connection to Runtime " + componentRuntimeMain.ServerName + ":" + componentRuntimeMain.GetStringValue("runtime.adxd.adxport") + " " + (hasError ? "ERROR" : "OK") + " " + (hasError ? " : " + errorMsg : string.Empty));
        if (hasError)
        {
            return errorMsg;
        }
        // Table space logging is switched off for the load and set back to "Logging" before the
        // returns below that follow a failed load, a failed dump or sequence script, or success.
        SetTableSpaceLogging("Nologging");
        TraceHelper.Info("Loading " + DbType + " database '" + DatabaseName + "' (" + db.GetSqlInstanceString(DatabaseServer, SqlInstance) + ") from " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + " " + (UseBulkDBImport ? "  (Native dump mode)" : " (Standard SVG mode)") + " ... ");
        // Group loads may run long. The default timeout is restored before the sequence script is
        // sent.
        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
        string msgErr = null;
        int num = 0;
        int num2 = CountLines(text, Codage_8859_1);
        TraceHelper.Info(num2 + " table(s) found");
        List<string> list2 = new List<string>();
        int num3 = 0;
        List<string> tableList = GetTableList(localTempPath + Config.LocalPlatformSep + FilPlatFilePath, new List<string>() { ".dat", ".dmp" });
        string firstTableinGroup = string.Empty;
        // Starts true so the first table opens a group. After that, the return value of
        // ShowPourcentProgression decides whether the next table starts a new group.
        bool flag = true;
        foreach (string item in tableList)
        {
            num++;
            if (flag)
            {
                firstTableinGroup = item;
            }
            list2.Add(item);
            flag = ShowPourcentProgression(item, num2, num, list2.Count, firstTableinGroup);
            // When TriggerImportCommand says so, the tables gathered since the last flush are
            // loaded as one group, numbered by num3 from 0. The list is then replaced so each
            // table is sent only once.
            if (TriggerImportCommand(num, num2))
            {
                string groupName = GetGroupName(list2, num3);
                SolutionHelper.ErrorLevel errorLevel = LaunchValfilImportNT(remoteSVGFolder, logFile, db, remoteSVGFolderBetweenQuote, ref msgErr, list2, groupName, num3);
                // ERROR is sticky: once set, later group results cannot lower it, while a WARNING
                // can still be raised to ERROR by a later group.
                if (errorLevel != SolutionHelper.ErrorLevel.OK && generalError != SolutionHelper.ErrorLevel.ERROR)
                {
                    generalError = errorLevel;
                }
                num3++;
                list2 = new List<string>();
            }
            // ERROR can only be set when a group is flushed, so the loop stops right after the
            // failing group and later tables are never queued.
            if (generalError == SolutionHelper.ErrorLevel.ERROR)
            {
                TraceHelper.Error($"Database loading encountered some errors: process stopped: {generalError} - Last table: {item}");
                break;
            }
        }
        // Integer percentage of the tables reached, truncated: 45 of 180 gives 25, and 179 of 180
        // gives 99. If the loop stopped early, num counts only the tables reached.
        int num4 = num * 100 / num2;
        TraceHelper.Info($"{num:0000}/{num2:0000} tables loaded - {num4:00}%  - End of database load. (LibAdm.RunValfilImportFolderNT)");
        if (generalError == SolutionHelper.ErrorLevel.ERROR)
        {
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            SetTableSpaceLogging("Logging");
            return "ERR_VALFIL";
        }
        string sequenceFilename = GetSequenceFilename(FoldernameToImport);
        string dbDumpFile = null;
        string logImpcmd = string.Empty;
        switch (DbType?.ToUpper())
        {
            case "ORACLE":
                error = ImportCreateSequencesScriptAndDumpOracleNT(localTempPath, sequenceFilename, ref dbDumpFile, logFile, ref logImpcmd);
                if (error != AdxServer.CST_RESPONSE_OK)
                {
                    SetTableSpaceLogging("Logging");
                    return error;
                }
                break;
            case "AZUREPOOL":
            case "SQLSERVER":
                // The using block closes the writer before break leaves the switch, so the .bat is
                // flushed to disk before it is copied to the server.
                using (StreamWriter streamWriter3 = new StreamWriter(localTempPath + Config.LocalPlatformSep + sequenceFilename + ".bat", append: false, Codage_8859_1))
                {
                    streamWriter3.WriteLine(" ");
                    streamWriter3.WriteLine("\"" + db.GetSqlCmdPath() + "\"  -S " + db.GetSqlInstanceString(DatabaseServer, SqlInstance) + "  /U " + db.GetSqlServerLogin() + "  /P %1 /d " + SqlBase + " /i \"" + remoteSVGFolder + "\\" + sequenceFilename + ".sql\"");
                    break;
                }
            case "AURORAPGSQL":
                {
                    using StreamWriter streamWriter2 = new StreamWriter(localTempPath + Config.LocalPlatformSep + sequenceFilename + ".bat", append: false, Codage_8859_1);
                    TraceHelper.Error("TODO: database type " + DbType + ". (LibAdm.RunValfilImportFolderNT)");
                    streamWriter2.WriteLine(" ");
                    string stringValue2 = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlport");
                    // "exec " is prefixed only on UNIX, and -p is added only when a port is
                    // configured.
                    string value = ((AdxAdmSolution.Platform != ConfigCST.CST_UNIX) ? string.Empty : "exec ") + " \"" + db.GetPSQLCmd() + "\"  -h " + db.GetPSQLString() + " " + (string.IsNullOrEmpty(stringValue2) ? "" : (" -p " + stringValue2 + " ")) + " -d " + SqlBase + "  -U " + db.GetAuroraPostgreSQLLogin() + "  -f \"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".sql\"";
                    streamWriter2.WriteLine(value);
                    break;
                }
            default:
                TraceHelper.Error("Unknown database type " + DbType + ". (LibAdm.RunValfilImportFolderNT)");
                return "ERR_UNKNOWN_DATABASE_TYPE";
        }
        TraceHelper.Info("Creation of " + sequenceFilename + ".bat ... ");
        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
        // The admin connection may have dropped during the long load. A failed reconnect is only
        // logged, and the CopyFile below then reports the failure.
        if (!AdxAdmSolution.AdxSadfsqCli.IsServerConnected())
        {
            error = AdxAdmSolution.AdxSadfsqCli.Connect();
            string text2 = "AdxAdmin " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ":" + AdxAdmSolution.AdxSadfsqCli.GetPort() + " connection : " + error;
            if (error == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Info(text2);
            }
            else
            {
                TraceHelper.Error(text2);
            }
        }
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
        switch (DbType?.ToUpper())
        {
            case "ORACLE":
                // The password is passed as the first argument and read as %1 inside the .bat, so
                // it is not written into the file. Output goes to a .tra file beside the .bat.
                command = "\"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".bat\" " + db.GetOracleSystemPwd() + " > \"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".tra\"";
                break;
            case "AZUREPOOL":
            case "SQLSERVER":
                // Read as %1 by the sqlcmd /P option written into the .bat.
                command = "\"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".bat\" " + SqlInternalPwd + " > \"" + remoteSVGFolder + seqSeparator + sequenceFilename + ".tra\"";
                break;
            default:
                TraceHelper.Error("Unknown database type " + DbType + ". (LibAdm.RunValfilImportFolderNT)");
                return "ERR_UNKNOWN_DATABASE_TYPE";
        }
        error = AdxAdmSolution.AdxSadfsqCli.RunCmd(command, out var _, out var stderr);
        if (error != AdxServer.CST_RESPONSE_OK)
        {
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            TraceHelper.Error("Error while executing " + sequenceFilename + ".bat  " + error + ". (LibAdm.RunValfilImportFolderNT)" + Config.LocalPlatformBr + stderr);
            if (Config.GDEBUG)
            {
                // Passwords are masked before the command is logged.
                TraceHelper.Debug("Command failed: " + command.Replace(db.GetOracleSystemPwd(), "<hidden>").Replace(SqlInternalPwd, "<hidden>") + "  Error: " + stderr);
            }
            SetTableSpaceLogging("Logging");
            return error;
        }
        TraceHelper.Info("Execution of " + sequenceFilename + ".bat done.");
        // The dump load runs only after the sequence script succeeded. Its command was built by
        // ImportCreateSequencesScriptAndDumpOracleNT.
        if (UseBulkDBImport && DbType?.ToUpper() == "ORACLE")
        {
            TraceHelper.Info("Loading data from dump file " + dbDumpFile + " ... ");
            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
            error = AdxAdmSolution.AdxSadfsqCli.RunCmd(logImpcmd, out var _, out stderr);
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            if (error != AdxServer.CST_RESPONSE_OK)
            {
                AdxAdmFileHelper adxAdmFileHelper = new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper);
                string fileContains = adxAdmFileHelper.GetFileContains(logFile);
                TraceHelper.Warning(fileContains);
                TraceHelper.Warning("Command launched: " + Config.LocalPlatformBr + logImpcmd.Replace(db.GetOracleSystemPwd(), "<hidden>"));
                // imp can exit non-zero even when it finished with only warnings. The log text
                // tells that case apart, and it is reported as a warning instead of a failure.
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
                // Even a clean dump load returns a warning code, so the caller always points the
                // user to the dump log.
                error = "WNG_CHECK_DUMP_LOGFILE";
            }
            TraceHelper.Info("Folder '" + FoldernameToImport + "' imported by Runtime " + X3RuntimeName + " - " + componentRuntimeMain.ServerName + " in " + DateTime.Now.Subtract(now));
            SetTableSpaceLogging("Logging");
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
        // Warnings from the group loads surface here as WNG_CHECK_VALFILS.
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
        string text = ResourceHelper.GetTempDirectory(Cfg) + Config.LocalPlatformSep + "Components" + Config.LocalPlatformSep + RuntimeServer + "_" + FolderName + "_APPLICATION_" + FldType + Config.LocalPlatformSep + "Scripts";
        if (createIfNotExists && !Directory.Exists(text))
        {
            Directory.CreateDirectory(text);
        }
        return text;
    }

    /// <summary>
    /// Writes the Oracle sequence .bat, which sets the runtime environment and runs SQLPLUS with
    /// the password as %1. In bulk mode it also builds the dump import command into command,
    /// starting with the same environment line. Returns an OK code or ERR_DATABASE_DUMP_FILE.
    /// </summary>
    private string ImportCreateSequencesScriptAndDumpOracleNT(string scriptsPath, string adxFolderSeqWithoutExt, ref string dumpFile, string dumpLogFile, ref string command)
    {
        string text = AdxServer.CST_RESPONSE_OK;
        string stdout;
        string stderr;
        string remoteSVGFolder = GetSVGFolderPath(AdxAdmSolution.AdxSadfsqCli.PfSeparator);
        SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
        StreamWriter streamWriter = new StreamWriter(scriptsPath + Config.LocalPlatformSep + adxFolderSeqWithoutExt + ".bat", append: false, Codage_8859_1);
        try
        {
            streamWriter.WriteLine("Call \"" + X3RuntimeDir + "\\bin\\env.bat\"");
            command = "Call \"" + X3RuntimeDir + "\\bin\\env.bat\"\r\n";
            streamWriter.WriteLine("SQLPLUS " + solutionHelper.GetOracleSystemLogin() + "/%1 @" + remoteSVGFolder + "\\" + adxFolderSeqWithoutExt + ".sql");
            if (UseBulkDBImport)
            {
                streamWriter.WriteLine(" ");
                TraceHelper.Info("Loading data from dump file ... (LibAdm.RunValfilImportFolderNT)");
                string oracleSystemLogin = solutionHelper.GetOracleSystemLogin();
                string oracleSystemPwd = solutionHelper.GetOracleSystemPwd();
                solutionHelper.GetDataBaseServerVersion();
                DbVersion = AdxSolution.ComponentDatabase.GetStringValue("database.software.dbver");
                // A classic .dmp file is preferred and loaded with imp. The .pdmp branch below is
                // used only when SearchFile finds none.
                text = SearchFile(remoteSVGFolder, "*.dmp");
                TraceHelper.Info("Search dump file *.dmp in " + remoteSVGFolder + " : " + text);
                string text2 = remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + text;
                if (text != "ERR_DATABASE_DUMP_FILE")
                {
                    text = "OK";
                    dumpFile = text2;
                    // The source schema is the dump file's base name: "SRC.dmp" gives fromuser=SRC
                    // touser=<FoldernameToImport>.
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text2);
                    TraceHelper.Info("Dump file found: " + text2 + "  Original schema: " + fileNameWithoutExtension + "  Target schema: " + FoldernameToImport + ". Tool '%ORACLE_HOME%\\bin\\imp.exe' will be launched.");
                    command = command + "%ORACLE_HOME%\\bin\\imp.exe  " + oracleSystemLogin + "/" + oracleSystemPwd + " file=" + text2 + " buffer=500000 fromuser=" + fileNameWithoutExtension + " touser=" + FoldernameToImport + " commit=yes ignore=yes grants=no > " + dumpLogFile + " 2>&1 \r\n";
                    // In cmd, "if errorlevel N" is true for any exit code of N or higher, so this
                    // pair matches exit code 1 only. For 1 the marker is written to stderr; for 0,
                    // or for 2 and above, nothing is written.
                    command += "if errorlevel 1 if Not errorlevel 2 echo \"ERR_DATABASE_DUMP_FILE\" 1>&2\r\n";
                }
                else
                {
                    string stringValue = AdxSolution.ComponentDatabase.GetStringValue("database.software.dbhome");
                    string text3 = XmlComposantRuntime?.SelectSingleNode("/module/runtime.odbc.dbhome")?.InnerText;
                    string text4 = XmlComposantRuntime?.SelectSingleNode("/module/runtime.odbc.forcedblink")?.InnerText;
                    // ORACLE_HOME is overridden only when forcedblink is "true" and both homes are
                    // configured, so that impdp runs in the database's version.
                    if (!string.IsNullOrEmpty(text4) && text4.Equals("true", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(text3) && !string.IsNullOrEmpty(stringValue))
                    {
                        TraceHelper.Debug("Override ORACLE_HOME=" + stringValue + " to launch impdp in the same version.");
                        command = command + "set ORACLE_HOME=" + stringValue + "\r\n";
                        command = command + "set PATH=" + stringValue + "\\bin;%PATH%\r\n";
                    }
                    // Second choice: a Data Pump file named after the target folder.
                    text2 = remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + FoldernameToImport;
                    text = AdxAdmSolution.AdxSadfsqCli.IsFileExist(text2 + ".pdmp");
                    if (text == AdxServer.CST_RESPONSE_OK)
                    {
                        text2 += ".pdmp";
                        dumpFile = text2;
                        TraceHelper.Info("Found dump file " + text2 + "  (LibAdm.RunValfilImportFolderNT)");
                        // impdp reads dump files only through an Oracle directory object. One
                        // named <FoldernameToImport>_<FolderImportData> is created over the remote
                        // folder by a temporary script, which is deleted afterwards.
                        AdxAdmSolution.AdxSadfsqCli.PutFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql", "create or replace directory " + FoldernameToImport + "_" + FolderImportData + " as '" + remoteSVGFolder + "';\r\nexit;");
                        AdxAdmSolution.AdxSadfsqCli.RunCmd(command + "sqlplus -L " + oracleSystemLogin + "/" + oracleSystemPwd + " @" + AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + "\\dirsql.sql", out stdout, out stderr);
                        AdxAdmSolution.AdxSadfsqCli.DelFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql");
                        // content=DATA_ONLY loads rows only, so the tables must already exist in
                        // the target schema.
                        command = command + "%ORACLE_HOME%\\bin\\impdp.exe  " + oracleSystemLogin + "/" + oracleSystemPwd + " logfile=" + FoldernameToImport + ".log  directory=" + FoldernameToImport + "_" + FolderImportData + " dumpfile=" + FoldernameToImport + ".pdmp schemas=" + FoldernameToImport + " content=DATA_ONLY 2>&1 \r\n";
                        command += "if errorlevel 1 if not errorlevel 2 echo \"ERR_DATABASE_DUMP_FILE\" 1>&2\r\n";
                    }
                    else
                    {
                        text = AdxAdmSolution.AdxSadfsqCli.RunCmd("dir /b " + remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "*.pdmp", out stdout, out stderr);
                        if (text != AdxServer.CST_RESPONSE_OK || stderr != string.Empty)
                        {
                            TraceHelper.Error("Error when searching for dump file " + text + "  ... (LibAdm.RunValfilImportFolderNT)");
                            TraceHelper.Error(stdout);
                            TraceHelper.Error(stderr);
                            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                            return "ERR_DATABASE_DUMP_FILE";
                        }
                        stdout = stdout.Trim();
                        text2 = remoteSVGFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + stdout;
                        text = AdxAdmSolution.AdxSadfsqCli.IsFileExist(text2);
                        if (text == AdxServer.CST_RESPONSE_OK)
                        {
                            TraceHelper.Info("Found dump file " + text2 + " (LibAdm.RunValfilImportFolderNT)");
                            text2 = stdout;
                            AdxAdmSolution.AdxSadfsqCli.PutFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql", "create or replace directory " + FoldernameToImport + "_" + FolderImportData + " as '" + remoteSVGFolder + "';\r\nexit;");
                            AdxAdmSolution.AdxSadfsqCli.RunCmd(command + "sqlplus -L " + oracleSystemLogin + "/" + oracleSystemPwd + " @" + AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + "\\dirsql.sql", out stdout, out stderr);
                            AdxAdmSolution.AdxSadfsqCli.DelFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "dirsql.sql");
                            // The source schema is the file name up to the first dot: "SRC.pdmp"
                            // gives remap_schema=SRC:<FoldernameToImport>.
                            string text5 = text2.Split('.')[0];
                            command = command + "%ORACLE_HOME%\\bin\\impdp.exe " + oracleSystemLogin + "/" + oracleSystemPwd + " logfile=" + FoldernameToImport + ".log directory=" + FoldernameToImport + "_" + FolderImportData + " dumpfile=" + text2 + " remap_schema=" + text5 + ":" + FoldernameToImport + " content=DATA_ONLY 2>&1 \r\n";
                            command += "if errorlevel 1 if not errorlevel 2 echo \"ERR_DATABASE_DUMP_FILE\" 1>&2\r\n";
                        }
                        else
                        {
                            TraceHelper.Error("Error when searching for dump file " + text + "  ... (LibAdm.RunValfilImportFolderNT)");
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
            // Runs on every exit, including the early error returns, so the .bat is always closed.
            if (streamWriter != null)
            {
                ((IDisposable)streamWriter).Dispose();
            }
        }
        return text;
    }

    private string SearchFile(string remoteFolder, string fileToSearch)
    {
        string stdout;
        string stderr;
        // Returns only the bare file name found, or ERR_DATABASE_DUMP_FILE. Any stderr output
        // counts as failure, even when the command itself reports success.
        string text = ((AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX") ? AdxAdmSolution.AdxSadfsqCli.RunCmd("cd " + remoteFolder + "\nls -1 " + fileToSearch, out stdout, out stderr) : AdxAdmSolution.AdxSadfsqCli.RunCmd("dir /b " + remoteFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + fileToSearch, out stdout, out stderr));
        if (text != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(stderr))
        {
            TraceHelper.Error("Error when searching for dump file " + text + " ... (LibAdm.SearchFileWin)");
            TraceHelper.Error(stdout);
            TraceHelper.Error(stderr);
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            return "ERR_DATABASE_DUMP_FILE";
        }
        // Trim drops the line break after the listed name before the name is joined to the folder.
        stdout = stdout.Trim();
        string text2 = remoteFolder + AdxAdmSolution.AdxSadfsqCli.PfSeparator + stdout;
        // The listed name must resolve to an existing file before it is returned.
        text = AdxAdmSolution.AdxSadfsqCli.IsFileExist(text2);
        if (text == AdxServer.CST_RESPONSE_OK)
        {
            return stdout;
        }
        TraceHelper.Error("Error when searching for dump file " + text + "  ... (LibAdm.SearchFileWin)");
        TraceHelper.Error(stdout);
        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
        return "ERR_DATABASE_DUMP_FILE";
    }
}
