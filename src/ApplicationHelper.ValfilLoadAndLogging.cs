/*
 * Loads exported tables into a folder's database by running valfil on the remote host, and
 * switches Oracle tablespace logging around that load. LaunchValfilImportNT takes one of two
 * routes. In multi-thread mode it uploads embedded PowerShell scripts and runs them through
 * GetValFilImportCommandPowerShell. Otherwise it builds a batch script with
 * GetValFilImportCommandNT and runs it. It then judges the result from the returned status, the
 * group's .tra trace and, for SQL Server bulk loads, the bcp dump log. SetTableSpaceLogging may
 * set the shared valfilCmd field that the batch script uses, so the change reaches only scripts
 * built after it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        /// <summary>
        /// Imports one group of tables and returns an error level. NONE means everything passed.
        /// WARNING means the remote run reported a problem but the trace shows no ERR_ code. ERROR
        /// comes from an ERR_ trace, any failed multi-thread run, or error lines in the bcp log.
        /// strBcpPath is passed by reference, so a bcp path resolved for one group is reused by the
        /// next. groupNumber 0 marks the first group: the timeout is logged for it, and in
        /// multi-thread mode the scripts are uploaded.
        /// </summary>
        private SolutionHelper.ErrorLevel LaunchValfilImportNT(
                                                    string wRepFilplat,
                                                    string dumpLogFile,
                                                    SolutionHelper solutionHelper,
                                                    string wFldDirImport,
                                                    ref string strBcpPath,
                                                    List<string> tableList,
                                                    string groupName,
                                                    int groupNumber) {
            SolutionHelper.ErrorLevel iRetError = SolutionHelper.ErrorLevel.NONE;

            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();

            // With no group name and a single table, the table name is used as the group name. The
            // batch script writes a lone table's trace to <table>.tra, so wValfilLog then points
            // at that file.
            if (String.IsNullOrEmpty(groupName) && tableList.Count == 1) {
                groupName = tableList[0];
            }

            string wResult = string.Empty;
            string wCmdOut = string.Empty;
            string wCmdErr = string.Empty;

            string wCmd = string.Empty;
            // Read after a single-thread run and deleted on success; e.g. wFldDirImport C:\imp and
            // group GRP1 give C:\imp\FIL\GRP1.tra.
            string wValfilLog = wFldDirImport + "\\FIL\\" + groupName + ".tra";

            if (MultiThreadsMode) {
                AdxAdmSolution.AdxSadfsqCli.SetLongTimeout(AdxAdmSolution.AdxSadfsqCli.GetLongTimeout() * 2);
                if (groupNumber == 0) {
                    // Converts the reply timeout from milliseconds to minutes with integer
                    // division; e.g. 5,400,000 ms gives 90, logged as 1h 30min.
                    var timeout = AdxAdmSolution.AdxSadfsqCli.GetReplyTimeout() / 1000 / 60;     // min
                    var hours = 0;
                    var min = timeout;
                    if (timeout >= 60) {
                        hours = timeout / 60;
                        min = timeout % 60;
                    }
                    TraceHelper.Info(string.Format("Timeout set to {0} minutes ({1}h {2}min)",
                        timeout, hours, min));
                }
                // Only a status string comes back on this route, and wCmd and wCmdErr stay empty,
                // so the failure test below rests on wResult alone.
                wResult = GetValFilImportCommandPowerShell(wRepFilplat, dumpLogFile, solutionHelper,
                                                            this.FoldernameToImport, wFldDirImport,
                                                            ref strBcpPath, tableList, groupName,
                                                            groupNumber, ".sr_");
            }
            else {
                if (groupNumber == 0) {
                    TraceHelper.Info(string.Format("Timeout: {0} minutes", AdxAdmSolution.AdxSadfsqCli.GetReplyTimeout() / 1000 / 60));
                }

                wCmd = GetValFilImportCommandNT(wRepFilplat, dumpLogFile, solutionHelper,
                                                wFldDirImport, ref strBcpPath, tableList, groupName);
                // A missing bcp executable only raises a warning; the batch still runs, and bcp
                // errors written to the dump log can be caught by the check further down.
                if (!string.IsNullOrEmpty(strBcpPath) && !solutionHelper.CheckFileExists(strBcpPath)) {
                    TraceHelper.Warning("Warning ! Remote filename '" + strBcpPath + "' doesn't exist or not accessible.");
                }

                wResult = AdxAdmSolution.AdxSadfsqCli.RunDosCmd(wCmd, out wCmdOut, out wCmdErr);
            }

            // Failure means a non-OK status or any stderr text. The trace file is then kept,
            // because it is deleted only in the success branch.
            if (wResult != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(wCmdErr)) {
                TraceHelper.Warning("Error while loading " + (!string.IsNullOrEmpty(groupName) ? " group " + groupName + " : " : string.Empty) + string.Join(", ", tableList) + " table(s) in database : " + wResult + ". (LibAdm.LaunchValfilImportNT)\r\n" + wCmdErr);
                iRetError = SolutionHelper.ErrorLevel.WARNING;
                // After a timeout or no reply, the client timeouts are reset to default and then
                // to the long value, so the next remote call starts from those settings.
                if ((wResult == "ERR_TIMEOUT") || (wResult == "ERR_NO_REPLY")) {
                    AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                    AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                }

                // Multi-thread failures are not checked against the trace and always count as
                // errors. Single-thread failures stay warnings unless the trace check returns an
                // ERR_ code.
                if (MultiThreadsMode) {
                    iRetError = SolutionHelper.ErrorLevel.ERROR;
                }
                else {
                    wResult = CheckValFilTrace(wValfilLog);
                    if (wResult != AdxServer.CST_RESPONSE_OK && wResult.StartsWith("ERR_")) {
                        iRetError = SolutionHelper.ErrorLevel.ERROR;
                    }
                }
            }
            else {
                if (!MultiThreadsMode) {
                    // Even after a successful command, the trace can report a table that was not
                    // loaded. Only ERR_ results raise the level to ERROR; other non-OK results
                    // keep NONE after the warning.
                    wResult = CheckValFilTrace(wValfilLog);
                    if (wResult != AdxServer.CST_RESPONSE_OK) {
                        TraceHelper.Warning("Warning ! Following group or table could NOT be loaded into database : " + groupName + ". (LibAdm.RunValfilImportFolderNT)");
                        if (wResult.StartsWith("ERR_")) {
                            iRetError = SolutionHelper.ErrorLevel.ERROR;
                        }
                        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                    }
                }
                // For SQL Server and Azure pool bulk loads, the bcp output appended to dumpLogFile
                // is scanned for the two listed patterns. Any hit returns ERROR at once, which
                // also skips the trace deletion below.
                if (UseBulkDBImport) {
                    var upperDbType = DbType?.ToUpper();
                    if (upperDbType == "AZUREPOOL" || upperDbType == "SQLSERVER") {
                        var nbError = new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper).AnalyzeLogsShowWarning(dumpLogFile, new List<string> { "Error =", "Syntax error at line 2 column 0 in xml format file" }, 1);
                        if (nbError > 0) {
                            TraceHelper.Debug("Command executed with failure(s) : " + wCmd.Replace(solutionHelper.GetSqlServerPassword(), "<hidden>"));
                            TraceHelper.Warning("Some error(s) have been detected while importing data with bcp (" + strBcpPath + "). ");
                            TraceHelper.Warning("Be careful, version of the bcp utility (" + strBcpPath + ") used to read the format file must be the same than Bcp which created the .dmp file.");
                            TraceHelper.Warning("Please check your password for user " + solutionHelper.GetSqlServerLogin() + " too. ");

                            return SolutionHelper.ErrorLevel.ERROR;
                        }
                    }
                }
                // The trace is removed only after a clean single-thread run; the del output is
                // discarded and its status is not checked.
                if (wResult == AdxServer.CST_RESPONSE_OK && !MultiThreadsMode) {
                    AdxAdmSolution.AdxSadfsqCli.RunCmd("del /F /Q " + wValfilLog + " > NUL 2>&1", out wCmdOut, out wCmdErr);
                }
            }

            return iRetError;
        }

        /// <summary>
        /// Uploads the embedded scripts for the first group, then runs the manager script with
        /// named arguments built from the instance settings. It returns CST_RESPONSE_OK or
        /// CST_RESPONSE_NOK, not a command text. Quotes and separators follow the runtime platform:
        /// single quotes and '/' on Linux, double quotes and '\' on Windows. For SQL Server, an
        /// empty strBcpPath is resolved and written back for later groups; for AURORAPGSQL it is
        /// always replaced with the psql command.
        /// </summary>
        private string GetValFilImportCommandPowerShell(
                            string wRepFilplat,
                            string dumpLogFile,
                            SolutionHelper solutionHelper,
                            string folderName,
                            string wFldDirImport,
                            ref string strBcpPath,
                            List<string> tablesList,
                            string groupName,
                            int groupNumber,
                            string srfSourceExtension = ".sr_",
                            bool asynchron = true) {
            var separator = solutionHelper.IsLinuxRuntimePlatform() ? "/" : "\\";
            var quote = solutionHelper.IsLinuxRuntimePlatform() ? "'" : "\"";
            var psFilName = "_valfilmanager.import.ps1";
            var fullPsFilName = wRepFilplat + separator + psFilName;
            var treatmentScript = "_valfil.import.ps1";
            var fullTreatmentScript = wRepFilplat + separator + treatmentScript;

            // Only groupNumber 0 or less writes the three scripts into wRepFilplat, and later
            // groups reuse those copies. Each failed upload returns NOK before anything is run.
            if (groupNumber <= 0) {
                // Create import power shell script
                var result1 = ParseHelper.ReadResource(typeof(ModuleSolution),
                    "BeldeLix.Console.Solution.Configurators." + psFilName);
                var status = AdxAdmSolution.AdxSadfsqCli.PutFile(fullPsFilName, result1);
                TraceHelper.Info("Script '" + fullPsFilName + "' generated.");
                if (status != AdxServer.CST_RESPONSE_OK) {
                    TraceHelper.Error("Error while creation file " + fullPsFilName + Config.LocalPlatformBr + status);
                    return AdxServer.CST_RESPONSE_NOK;
                }

                // Create common power shell script
                var commonPowerShellScript = "_common.ps1";
                var fullCommonPowerShellScript = wRepFilplat + separator + commonPowerShellScript;
                var result2 = ParseHelper.ReadResource(typeof(ModuleSolution),
                    "BeldeLix.Console.Solution.Configurators." + commonPowerShellScript);
                var status2 = AdxAdmSolution.AdxSadfsqCli.PutFile(fullCommonPowerShellScript, result2);
                if (status2 != AdxServer.CST_RESPONSE_OK) {
                    TraceHelper.Error("Error while creation file " + fullCommonPowerShellScript + Config.LocalPlatformBr + status2);
                    return AdxServer.CST_RESPONSE_NOK;
                }

                var result3 = ParseHelper.ReadResource(typeof(ModuleSolution),
                    "BeldeLix.Console.Solution.Configurators." + treatmentScript);
                var status3 = AdxAdmSolution.AdxSadfsqCli.PutFile(fullTreatmentScript, result3);
                if (status3 != AdxServer.CST_RESPONSE_OK) {
                    TraceHelper.Error("Error while creation file " + fullTreatmentScript + Config.LocalPlatformBr + status3);
                    return AdxServer.CST_RESPONSE_NOK;
                }
            }

            TraceHelper.Debug(string.Format("Executing script '{0}' on host '{1}', {2} table(s)",
                fullPsFilName, AdxAdmSolution.AdxSadfsqCli.GetHostName(), tablesList.Count));
            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
            // Example with groupNumber 2 and NoSVGData false: the string carries -NoData 0 and
            // -AppendLogFile 1, so the scripts append to the log started by group 0, which passed
            // -AppendLogFile 0.
            var args = "-SVGDirectory " + quote + wRepFilplat + quote + "  "
                + "-FolderName " + quote + folderName + quote + "  "
                + "-FolderRootDirectory " + quote + wFldDirImport + quote + " " +
                string.Format(" -NoData {0} ", NoSVGData ? 1 : 0)
                + " -RuntimeDirectory " + quote + X3RuntimeDir + quote + "   " +
                "-GroupName " + quote + groupName + quote + "  " +
                "-SrfExtension " + quote + srfSourceExtension + quote + " " +
                string.Format(" -AppendLogFile {0}", groupNumber > 0 ? 1 : 0)
                + " -DbType " + quote + this.DbType + quote + " " +
                string.Format(" -UseDBImport {0}", UseBulkDBImport ? 1 : 0) +
                string.Format(" -Async {0}", asynchron ? 1 : 0);
            if (NumberOfThreads > 0) {
                args += string.Format(" -MaxThreads {0}", NumberOfThreads);
            }

            if (Config.GDEBUG) {
                args += " -Debug ";
            }

            if (UseBulkDBImport) {
                // DbType is matched exactly as stored, without upper-casing; other database types
                // add no database arguments.
                switch (DbType) {
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        // A null or empty path is resolved once and kept through the ref
                        // parameter, so later groups skip the lookup.
                        if (String.IsNullOrEmpty(strBcpPath)) {
                            strBcpPath = solutionHelper.GetBcpPath(TraceHelper);
                        }
                        args = args + " -BcpPath " + quote +   strBcpPath + quote +
                                      "  -Database " + quote + this.AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlbase") + quote +
                                      "  -DbLogin " + quote + solutionHelper.GetSqlServerLogin() + quote +
                                      "  -DbPassword " + quote + solutionHelper.GetSqlServerPassword() + quote +
                                      "  -DbConnectionStr " + quote +
                                      solutionHelper.GetSqlInstanceString(this.DatabaseServer, this.SqlInstance, true) +
                                      quote + " ";
                        break;
                    case "AURORAPGSQL":
                        strBcpPath = solutionHelper.GetPSQLCmd();
                        args = args + " -BcpPath " + quote + strBcpPath + quote + " ";
                        args = args +
                                      " -Database " + quote + this.AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlbase") + quote +
                                      "  -DbLogin " + quote + solutionHelper.GetAuroraPostgreSQLLogin() + quote +
                                      "  -DbPassword " + quote + solutionHelper.GetAuroraDbFolderPwd() + quote +
                                      "  -DbConnectionStr " + quote + solutionHelper.GetPSQLString() + quote + " ";
                        break;
                }
            }

            string strResult;
            string cmdout;
            string cmderr;

            // On Linux the runtime profile is sourced before PowerShell Core runs the script; on
            // Windows the script runs directly.
            if (solutionHelper.IsLinuxRuntimePlatform()) {
                strResult = AdxAdmSolution.AdxSadfsqCli.RunPsCoreScriptFile(fullPsFilName, args, ". " + this.X3RuntimeDir + "/.profile", out cmdout, out cmderr);
            }
            else {
                strResult = AdxAdmSolution.AdxSadfsqCli.RunPsScriptFile(fullPsFilName, args, out cmdout, out cmderr);
            }


            if (strResult != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(cmderr)) {
                // Passwords are replaced with <hidden> before the arguments are logged. The Aurora
                // password is replaced only when non-empty, since String.Replace rejects an empty
                // search value.
                var logArgs = args.Replace(solutionHelper.GetSqlServerPassword(), "<hidden>");
                if (UseBulkDBImport && DbType == "AURORAPGSQL") {
                    var auroraPwd = solutionHelper.GetAuroraDbFolderPwd();
                    if (!string.IsNullOrEmpty(auroraPwd)) {
                        logArgs = logArgs.Replace(auroraPwd, "<hidden>");
                    }
                }
                TraceHelper.Error(fullPsFilName + " " + logArgs + " : " + cmderr + Config.LocalPlatformBr + strResult);
                TraceHelper.Warning(cmdout ?? "");
                return AdxServer.CST_RESPONSE_NOK;
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Builds, without running, a Windows batch script that loads the group's tables one after
        /// another. For each table it copies the files into &lt;wFldDirImport&gt;\FIL, runs
        /// valfilCmd with -s and collects the trace. For SQL Server or Azure pool bulk loads it
        /// also adds a bcp in command. The returned text then holds the database password in clear,
        /// and LaunchValfilImportNT masks it before logging the command.
        /// </summary>
        private string GetValFilImportCommandNT(string wRepFilplat,
                                            string dumpLogFile,
                                            SolutionHelper solutionHelper,
                                            string wFldDirImport,
                                            ref string strBcpPath,
                                            List<string> tablesList,
                                            string groupName) {
            var script = new StringBuilder();
            var stream = new StringWriter(script);
            stream.WriteLine("Call \"" + X3RuntimeDir + "\\bin\\env.bat\"");

            stream.WriteLine("REM Import " + FoldernameToImport + " folder\n");
            stream.WriteLine("REM Source directory: " + wRepFilplat + "\n");
            stream.WriteLine("REM Logs: " + wFldDirImport + "/FIL/" + groupName + ".tra\n");
            stream.WriteLine("");

            stream.WriteLine("set FOLDER=" + FoldernameToImport);
            stream.WriteLine("set BASEPATH=" + wFldDirImport);
            // Null entries become empty strings; e.g. [A, null, B] gives "A  B" with two spaces.
            string tableNames = String.Join(" ", tablesList.Select(t => t ?? ""));
            stream.WriteLine("set TABLES=" + tableNames);
            stream.WriteLine("");

            stream.WriteLine("Cd \"" + wFldDirImport + "\\FIL\"");

            // j counts the tables already written; it decides whether a trace starts the group
            // file or appends to it.
            var j = 0;
            foreach (var table in tablesList) {
                stream.WriteLine("Echo " + FoldernameToImport + "@" + table);
                // This test runs before the fresh .fde copy below, so it only finds a .fde left
                // from an earlier load. That file then gets VALFIL -n and -d after the current
                // .sr_ is copied as .srf.
                stream.WriteLine("If Exist \"" + wFldDirImport + "\\FIL\\" + table + ".fde\" (");
                stream.WriteLine(" Copy \"" + GetSVGFolderPath("\\") + "\\" + table + ".sr_\" \"" + wFldDirImport + "\\FIL\\" + table + ".srf\"");
                stream.WriteLine(" VALFIL -n " + FoldernameToImport + " " + table);
                stream.WriteLine(" VALFIL -d " + FoldernameToImport + " " + table);
                stream.WriteLine(")");
                stream.WriteLine(string.Empty);

                if (NoSVGData) {
                    stream.WriteLine("REM NODATA");
                }
                else {
                    stream.WriteLine("Copy \"" + wRepFilplat + "\\" + table + ".dat\" \"" + wFldDirImport + "\\FIL\\" + table + ".dat\"");
                }
                stream.WriteLine("Copy \"" + GetSVGFolderPath("\\") + "\\" + table + ".fde\" \"" + wFldDirImport + "\\FIL\\" + table + ".fde\"");
                stream.WriteLine("Copy \"" + GetSVGFolderPath("\\") + "\\" + table + ".sr_\" \"" + wFldDirImport + "\\FIL\\" + table + ".srf\"");
                stream.WriteLine("If Exist \"" + wRepFilplat + "\\" + table + ".cfg\" Copy \"" + wRepFilplat + "\\" + table + ".cfg\" \"" + wFldDirImport + "\\FIL\\" + table + ".cfg\"");
                // With OriginalSize, INITIALSTORAGE takes the second tab-separated field of the
                // first .srf line after three skipped lines; the 'if not defined' guard ignores
                // later lines. The value is passed as the storage clause, with -t3 added only for
                // Oracle. %%i is doubled because the line runs inside a batch file.
                if (OriginalSize) {
                    stream.WriteLine("set \"INITIALSTORAGE=\"");
                    stream.WriteLine("for /F \"skip=3 tokens=2 delims=\t\" %%i in (" + wFldDirImport + "\\FIL\\" + table + ".srf) do ( if not defined INITIALSTORAGE set \"INITIALSTORAGE=%%i\")");
                    stream.WriteLine(valfilCmd + " -s " + (DbType == "ORACLE" ? "-t3" : "") + " -o \"Storage (Initial %INITIALSTORAGE%)\"  " + FoldernameToImport + " " + table + " > " + wFldDirImport + "\\FIL\\" + table + ".tra 2>&1");
                }
                else {
                    stream.WriteLine(valfilCmd + " -s " + FoldernameToImport + " " + table + " > " + wFldDirImport + "\\FIL\\" + table + ".tra 2>&1");
                }
                // With several tables, the per-table traces are gathered into <group>.tra; e.g.
                // tables A, B, C write A with >, then B and C with >>. A single table keeps its
                // trace as <table>.tra.
                if (tablesList.Count > 1) {
                    stream.WriteLine("TYPE " + wFldDirImport + "\\FIL\\" + table + ".tra  " + (j == 0 ? ">" : ">>") + "  " + wFldDirImport + "\\FIL\\" + groupName + ".tra  2> nul");
                    stream.WriteLine("Del /F /Q " + wFldDirImport + "\\FIL\\" + table + ".tra > NUL 2>&1");
                }
                stream.WriteLine("Del /F /Q \"" + GetSVGFolderPath("\\") + "\\" + table + ".sr_\" > NUL 2>&1");
                stream.WriteLine(" ");

                if (UseBulkDBImport) {
                    var upperDbType = DbType?.ToUpper();
                    if (upperDbType == "AZUREPOOL" || upperDbType == "SQLSERVER") {
                        string wSqlBase = this.AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlbase");
                        // Only null triggers the lookup here; the resolved path is kept through
                        // the ref parameter for later tables and groups.
                        if (strBcpPath == null) {
                            strBcpPath = solutionHelper.GetBcpPath(TraceHelper);
                        }
                        StringBuilder lBcpCommand = new StringBuilder();
                        // Example: sqlbase DB, folder FLD and table T load DB.FLD.T from
                        // <wRepFilplat>\T.dmp with format file T.fmt, in batches of 2000 rows.
                        // Output is appended to dumpLogFile, which LaunchValfilImportNT scans
                        // afterwards.
                        lBcpCommand.Append("\"" + strBcpPath + "\" \"" + wSqlBase + "." + FoldernameToImport + "." + table + "\" in \"" + wRepFilplat + "\\" + table + ".dmp\" ");
                        lBcpCommand.Append("-f \"" + wRepFilplat + "\\" + table + ".fmt\" ");
                        lBcpCommand.Append("-b 2000  -U \"" + solutionHelper.GetSqlServerLogin() + "\" -P \"" + solutionHelper.GetSqlServerPassword() + "\" ");
                        lBcpCommand.Append("-S " + solutionHelper.GetSqlInstanceString(DatabaseServer, SqlInstance, false));
                        lBcpCommand.Append(" >> " + dumpLogFile + " 2>&1 ");
                        stream.WriteLine(lBcpCommand.ToString());
                        stream.WriteLine(" ");
                    }
                }
                j++;
            }

            if (tablesList.Count > 1) {
                stream.WriteLine("TYPE " + wFldDirImport + "\\FIL\\" + groupName + ".tra 2>&1");
            }

            return script.ToString();
        }
        /// <summary>
        /// Applies pstrLoggingMode to the folder's Oracle data and index tablespaces, but only when
        /// nologging use is enabled. That is the case when SqlOtherFileGroup is "2" or the config
        /// key parses as true; in all other cases it just returns CST_RESPONSE_OK. For "Nologging",
        /// compared case-sensitively, it may set valfilCmd to "valfil -g ". Any other mode reverts
        /// tables and indexes through a sqlplus script.
        /// </summary>
        private string SetTableSpaceLogging(string pstrLoggingMode) {
            // Default names, e.g. FLD_DAT and FLD_IDX for folder FLD; ReadTablespaceName replaces
            // them only when the adxora file gives both.
            string wTBSdat = FoldernameToImport + "_DAT";
            string wTBSidx = FoldernameToImport + "_IDX";
            var useNologgingMode = false;

            var solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            string wFolderAdxora = RemoteFoldersDir + AdxAdmSolution.PfSeparator + FoldernameToImport + AdxAdmSolution.PfSeparator + "adxora";
            string wSQLFile = AdxAdmSolution.AdxDirTmp + AdxAdmSolution.PfSeparator + "loggingmode.sql";

            if (this.SqlOtherFileGroup == "2") {
                useNologgingMode = true;
            }

            if (!useNologgingMode) {
                if (this.Cfg.ContainsKey("config.solution.imports.usenologgingmode")) {
                    // When TryParse fails, useNologgingMode is false, so an unparsable value means
                    // logging stays unchanged.
                    Boolean.TryParse(this.Cfg.GetValue("config.solution.imports.usenologgingmode"), out useNologgingMode);
                }
            }

            if (DbType == "ORACLE" & useNologgingMode) {
                TraceHelper.Info("Init " + DbType + " " + pstrLoggingMode + " mode ...");
                // This status is overwritten by the next assignment, so a missing or unreadable
                // adxora file only leaves the default names in place.
                string wResult = ReadTablespaceName(wFolderAdxora, ref wTBSdat, ref wTBSidx);

                TraceHelper.Info("Data tablespace is " + wTBSdat);
                TraceHelper.Info("Index tablespace is " + wTBSidx);
                wResult = ChangeTablespaceOracleLoggingMode(
                            wTBSdat,
                            wTBSidx,
                            pstrLoggingMode,
                            solutionHelper
                        );
                if (wResult != AdxServer.CST_RESPONSE_OK) {
                    return wResult;
                }

                TraceHelper.Info("Mode '" + pstrLoggingMode + "' set on tablespace " + wTBSdat + "/" + wTBSidx);
                // In nologging mode, check whether this valfil version accepts it
                if (pstrLoggingMode == "Nologging") {
                    TraceHelper.Info("Checking whether valfil accepting nologging mode ... ");
                    // Any other answer, including an error string from the check, leaves valfilCmd
                    // unchanged.
                    if (ValfilNologCompliant() == "OK") {
                        valfilCmd = "valfil -g ";
                    }
                }
                else {
                    TraceHelper.Info("Revert tables and indexes to logging mode ...");
                    string wContent = RevertTablesToLoggingModeOracle();
                    // Reuses the loggingmode.sql path; ChangeTablespaceOracleLoggingMode has
                    // already deleted its own copy.
                    wResult = AdxAdmSolution.AdxSadfsqCli.PutFile(wSQLFile, wContent);
                    if (wResult != AdxServer.CST_RESPONSE_OK) {
                        TraceHelper.Error("Error while sending sql file : " + wResult + ". (LibAdm.SetTableSpaceLogging)");
                        return "ERR_CANT_WRITE_SQL_FILE";
                    }
                    string wCmd = string.Empty;
                    // On Unix the command sources the runtime profile as a shell script; on
                    // Windows it calls env.bat as a batch, each line ending with that platform's
                    // newline.
                    if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX) {
                        wCmd = wCmd + ". " + this.X3RuntimeDir + "/.profile\n";
                        wCmd = wCmd + "sqlplus -L " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + " @" + wSQLFile + "\n";
                    }
                    else {
                        wCmd = wCmd + "Call \"" + this.X3RuntimeDir + "\\bin\\env.bat\"\r\n";
                        wCmd = wCmd + "sqlplus -L " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + " @" + wSQLFile + "\r\n";
                    }
                    string strCmdOut, strCmdErr;
                    wResult = AdxAdmSolution.AdxSadfsqCli.RunCmd(wCmd, out strCmdOut, out strCmdErr);
                    // Deleted before the result is checked, so the file is removed even when
                    // sqlplus fails.
                    AdxAdmSolution.AdxSadfsqCli.DelFile(wSQLFile);

                    if (wResult != AdxServer.CST_RESPONSE_OK || strCmdErr != string.Empty) {
                        TraceHelper.Error("Error launching sqlplus command : " + Config.LocalPlatformBr + wResult + Config.LocalPlatformBr + strCmdOut + Config.LocalPlatformBr + strCmdErr + ". (LibAdm.SetTableSpaceLogging)");
                        return "ERR_CANT_LAUNCH_SQL_FILE";
                    }

                    TraceHelper.Info("'" + pstrLoggingMode + "' mode restored on schema '" + FoldernameToImport + "'");
                    TraceHelper.Debug(strCmdOut);
                }
            }

            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Writes a temporary SQL script that switches both tablespaces to pstrLoggingMode and then
        /// lists their LOGGING and FORCE_LOGGING from DBA_TABLESPACES. It runs the script through
        /// sqlplus with the Oracle system login, then deletes it. It returns CST_RESPONSE_OK,
        /// ERR_CANT_WRITE_SQL_FILE or ERR_CANT_LAUNCH_SQL_FILE, and logs the query output so the
        /// new state shows in the trace.
        /// </summary>
        private String ChangeTablespaceOracleLoggingMode(string wTBSdat, string wTBSidx, string pstrLoggingMode, SolutionHelper solutionHelper) {
            string wSQLFile = AdxAdmSolution.AdxDirTmp + AdxAdmSolution.PfSeparator + "loggingmode.sql";
            string wContent = string.Empty;

            wContent = wContent + "alter tablespace " + wTBSdat + " " + pstrLoggingMode + ";" + AdxAdmSolution.AdxSadfsqCli.PfBreakRow;
            wContent = wContent + "alter tablespace " + wTBSidx + " " + pstrLoggingMode + ";" + AdxAdmSolution.AdxSadfsqCli.PfBreakRow;
            // Single quotes are doubled for the SQL literals, e.g. O'X becomes 'O''X'; the ALTER
            // lines above use the names unquoted.
            wContent = wContent + "select TABLESPACE_NAME, LOGGING, FORCE_LOGGING from DBA_TABLESPACES where TABLESPACE_NAME='" + wTBSdat.Replace("'", "''") + "' or TABLESPACE_NAME='" + wTBSidx.Replace("'", "''") + "';" + AdxAdmSolution.AdxSadfsqCli.PfBreakRow;
            // exit ends the sqlplus session once the script is done, so the remote command
            // returns.
            wContent += "exit\n";

            TraceHelper.Info("Setting '" + pstrLoggingMode + "' mode to the tablespaces " + wTBSdat + "/" + wTBSidx + "... ");
            String wResult = AdxAdmSolution.AdxSadfsqCli.PutFile(wSQLFile, wContent);
            if (wResult != AdxServer.CST_RESPONSE_OK) {
                TraceHelper.Error("Error while sending sql file : " + wResult + ". (LibAdm.SetTableSpaceLogging)");
                return "ERR_CANT_WRITE_SQL_FILE";
            }
            string wCmd = string.Empty;

            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX) {
                wCmd = wCmd + ". " + this.X3RuntimeDir + "/.profile\n";
                wCmd = wCmd + "sqlplus -L " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + "  @" + wSQLFile + "\n";
            }
            else {
                wCmd = wCmd + "Call \"" + this.X3RuntimeDir + "\\bin\\env.bat\"\r\n";
                wCmd = wCmd + "sqlplus -L " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + "  @" + wSQLFile + "\r\n";
            }

            string strCmdOut, strCmdErr;
            wResult = AdxAdmSolution.AdxSadfsqCli.RunCmd(wCmd, out strCmdOut, out strCmdErr);
            AdxAdmSolution.AdxSadfsqCli.DelFile(wSQLFile);

            if (wResult != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(strCmdErr)) {
                TraceHelper.Error("Error launching sqlplus command : " + Config.LocalPlatformBr + wResult + AdxAdmSolution.AdxSadfsqCli.PfBreakRow + strCmdOut + Config.LocalPlatformBr + strCmdErr + ". (LibAdm.SetTableSpaceLogging)");
                return "ERR_CANT_LAUNCH_SQL_FILE";
            }
            TraceHelper.Info(strCmdOut);

            return wResult;
        }

        /// <summary>
        /// Reads the data and index tablespace names from the fourth and fifth lines of the adxora
        /// file. Both ref values are replaced only when both names are found; otherwise the
        /// caller's defaults stay. It returns CST_RESPONSE_OK whenever the file exists, even with
        /// no names extracted, ERR_CANT_READ_ADXORA_FILE on a read error, or the IsFileExist
        /// status.
        /// </summary>
        private String ReadTablespaceName(string wFolderAdxora, ref string wTBSdat, ref string wTBSidx) {
            string wResult;

            wResult = AdxAdmSolution.AdxSadfsqCli.IsFileExist(wFolderAdxora);
            if (wResult == AdxServer.CST_RESPONSE_OK) {
                TraceHelper.Info("Adxora file " + wFolderAdxora + " found. (LibAdm.SetTableSpaceLogging)");
                string adxora;
                wResult = AdxAdmSolution.AdxSadfsqCli.ReadFile(wFolderAdxora, out adxora);
                if (wResult != AdxServer.CST_RESPONSE_OK) {
                    TraceHelper.Error("Error while retrieving file adxora  " + wResult + ". (LibAdm.SetTableSpaceLogging)");
                    return "ERR_CANT_READ_ADXORA_FILE";
                }

                String strLongPath, strShortPath, strLine;
                strLongPath = null;
                strShortPath = null;

                using (StringReader reader = new StringReader(adxora)) {
                    // The first three lines are skipped. In a file shorter than five lines,
                    // ReadLine gives null, which passes the != string.Empty tests and leaves the
                    // name null.
                    strLine = reader.ReadLine();
                    strLine = reader.ReadLine();
                    strLine = reader.ReadLine();
                    strLine = reader.ReadLine();
                    if (strLine != string.Empty) {
                        strLongPath = strLine;
                    }
                    strLine = reader.ReadLine();
                    if (strLine != string.Empty) {
                        strShortPath = strLine;
                    }
                }

                // A line holding only a NUL character counts as no name.
                if (strLongPath == "\0") {
                    strLongPath = null;
                }
                if (strShortPath == "\0") {
                    strShortPath = null;
                }
                // The character codes of the first two characters are added to give how many
                // further characters to skip after them. Example: codes 3 and 4 give posStart 7,
                // so a 12-character value keeps its characters from index 9, the last three. When
                // posStart is 0 or the value is too short, it is kept whole.
                if (!string.IsNullOrEmpty(strLongPath) && !string.IsNullOrEmpty(strShortPath) && strLongPath.Length > 2) {
                    var posIndex = Convert.ToInt32(strLongPath[0]);
                    var posData = Convert.ToInt32(strLongPath[1]);
                    var posStart = posIndex + posData;
                    if (posStart > 0 && strLongPath.Length >= 2 + posStart) {
                        strLongPath = strLongPath.Substring(2 + posStart);
                    }

                }

                if (!string.IsNullOrEmpty(strLongPath) && !string.IsNullOrEmpty(strShortPath)) {
                    wTBSidx = strShortPath;
                    wTBSdat = strLongPath;
                    TraceHelper.Info("Data and Index tablespace extracted from " + wFolderAdxora + ".");
                }
                else {
                    TraceHelper.Info("Data and Index tablespace NOT extracted or not found in " + wFolderAdxora + ". Use default names " + wTBSdat + "/" + wTBSidx + ".");
                }

            }
            else {
                TraceHelper.Info("No adxora file found.");
            }

            return wResult;
        }

        /// <summary>
        /// Runs valfil with no arguments in the runtime environment and looks for an output line
        /// that starts with "-g " once trimmed. It returns "OK" when found, "NOOK" when not, and
        /// ERR_CANT_LAUNCH_SQL_FILE when the run fails or writes to stderr.
        /// </summary>
        private string ValfilNologCompliant() {
            string wCmd = string.Empty;
            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX) {
                wCmd = wCmd + ". " + this.X3RuntimeDir + "/.profile\n";
                wCmd = wCmd + "valfil";
            }
            else {
                wCmd = wCmd + "Call \"" + this.X3RuntimeDir + "\\bin\\env.bat\"\r\n";
                wCmd = wCmd + "valfil";
            }
            string wCmdOut, wCmdErr;

            string wResult = AdxAdmSolution.AdxSadfsqCli.RunCmd(wCmd, out wCmdOut, out wCmdErr);

            if (wResult != AdxServer.CST_RESPONSE_OK || wCmdErr != string.Empty) {
                TraceHelper.Error("Error checking valfil command : " + Config.LocalPlatformBr + wResult + Config.LocalPlatformBr + wCmdOut + Config.LocalPlatformBr + wCmdErr + ". (LibAdm.SetTableSpaceLogging)");
                return "ERR_CANT_LAUNCH_SQL_FILE";
            }

            string wRet = "NOOK";
            StringReader reader = new StringReader(wCmdOut);
            string valueLine = reader.ReadLine();
            while (valueLine != null) {
                valueLine = valueLine.Trim();
                if (valueLine.StartsWith("-g ")) {
                    TraceHelper.Info("Option NOLOGGING Oracle found (valfil -g)");
                    wRet = "OK";
                }
                valueLine = reader.ReadLine();
            }

            return wRet;
        }
    }
}
