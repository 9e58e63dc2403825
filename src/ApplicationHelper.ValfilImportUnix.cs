/*
 * Loads a folder's saved tables into the database on a Unix host by generating shell scripts that
 * run valfil per table, then runs the sequence script and, in bulk mode, a dump check.
 * RunValfilImportFolderUnix drives the flow: it checks the source with CheckValfilCommon, tests
 * the runtime connection, switches tablespaces to no-logging with a long client timeout, then
 * walks the table list read from the local list file and hands each batch to
 * LaunchValfilImportUnix when TriggerImportCommand says to. Each batch goes either to the
 * PowerShell path in multi-thread mode or to a script built by GetValFilImportCommandsUnix, whose
 * group .tra log is then checked for content. Batch results fold into one ErrorLevel, and
 * StopProcess_Traces is never overwritten by a later batch result. After restoring the default
 * timeout and logging mode, the method maps that level to OK, a WNG_ code or an ERR_ code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using BeldeLix.Console;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Traces;
using BeldeLix.Console.AdxSettings;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Solution;
using BeldeLix.Console.Solution.Actions;
using static BeldeLix.Console.Solution.Configurators.ApplicationHelper;
using System.Diagnostics;
using System.Security.Cryptography;
using static BeldeLix.Console.Comm.SolutionHelper;
using BeldeLix.Console.Common.Filereader.BusinessRules;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        /// <summary>
        /// Builds SQL*Plus input that switches each non-LOB index and each table owned by the
        /// schema named FoldernameToImport back to logging mode. The PL/SQL block loops over
        /// dba_indexes and dba_tables and issues ALTER ... LOGGING through execute immediate. The
        /// trailing "/" runs the block and "exit" closes the session, so the text is meant to be
        /// fed whole to sqlplus. The schema name is used both inside a quoted literal and as an
        /// identifier, so it must match the Oracle owner exactly.
        /// </summary>
        private string RevertTablesToLoggingModeOracle()
        {
            string sqlRevertCmd = "begin\n";
            // LOB indexes are skipped because Oracle refuses ALTER INDEX on them, and that error
            // would abort the whole block.
            sqlRevertCmd += "for r in (select index_name from dba_indexes where owner='" + this.FoldernameToImport + "' and index_type<>'LOB') loop\n";
            sqlRevertCmd += "execute immediate 'alter index " + FoldernameToImport + ".' || r.index_name || ' logging';\n";
            sqlRevertCmd += "end loop;\n";
            sqlRevertCmd += "for t in (select table_name from dba_tables where owner='" + this.FoldernameToImport + "') loop\n";
            sqlRevertCmd += "execute immediate 'alter table " + this.FoldernameToImport + ".' || t.table_name || ' logging';\n";
            sqlRevertCmd += "end loop;\n";
            sqlRevertCmd += "end;\n";
            sqlRevertCmd += "/\n";
            sqlRevertCmd += "exit\n";
            return sqlRevertCmd;
        }

        /// <summary>
        /// Returns AdxServer.CST_RESPONSE_OK, a WNG_ or ERR_ code, or the error text from a failed
        /// step. Nothing is changed on the database until the valfil check and the runtime
        /// connection test pass, so the early returns before SetTableSpaceLogging need no cleanup,
        /// while every later exit restores logging mode.
        /// </summary>
        private string RunValfilImportFolderUnix()
        {
            DateTime begin = DateTime.Now;
            const string UnixSp = "/";
            // wRepFilplat is the remote SVG folder in Unix form; filplatOrSvgFolder is the local
            // temp folder from which the _lstfil list file is read below.
            string wRepFilplat = GetSVGFolderPath(UnixSp);
            string filplatOrSvgFolder = GetLocalTempScriptPath(false);

            // In multi-thread mode the remote folder's data files are checked by a PowerShell
            // routine before the common valfil check runs.
            if (MultiThreadsMode)
            {
                CheckedDataFilesPowershell($"{this.RemoteFoldersDir}{UnixSp}{FoldernameToImport}");
            }

            string resultCheck = CheckValfilCommon(FoldernameToImport, $"{this.RemoteFoldersDir}{UnixSp}{FoldernameToImport}", FolderImportData, GetSVGFolderPath(UnixSp));
            // On failure the server's _valfiltest.tra log is echoed into the trace, so the cause
            // is visible without logging onto the host.
            if (resultCheck != AdxServer.CST_RESPONSE_OK)
            {
                string logFileName = $"{wRepFilplat}{UnixSp}_valfiltest.tra";
                TraceHelper.Error($"Error while performing valfil test : {resultCheck}. (LibAdm.RunValfilImportFolderUnix)");
                TraceHelper.Error($"Please check file on server : {logFileName}.");
                new AdxAdmFileHelper(base.AdxAdmAdxInstall, TraceHelper).ShowFileContains(logFileName);
                return resultCheck;
            }
            TraceHelper.Info("Valfil test performed with success. (LibAdm.RunValfilImportFolderUnix)");

            IAdxComponent runtime = base.AdxSolution.GetComponentRuntimeMain(base.X3RuntimeName, base.X3RuntimeHostname);
            TraceHelper.Info("Testing connection to Runtime " + runtime.Name + ", host '" + runtime.ServerName + ":" + runtime.GetStringValue("runtime.adxd.adxport") + "' ...");
            // TestRuntimeConnection returns true on error and puts the message in strCr, which
            // becomes this method's result.
            bool hasError = TestRuntimeConnection("ENG", runtime, out string strCr);
            TraceHelper.Info("Connection to Runtime " + runtime.ServerName + ":" + runtime.GetStringValue("runtime.adxd.adxport") + " " + (hasError ? "ERROR" : "OK") + " " + (hasError ? " : " + strCr : string.Empty));

            if (hasError)
            {
                // On AURORAPGSQL a failed connection is only logged and the load goes on; every
                // other type stops here.
                if (DbType?.ToUpper() == $"{DatabaseType.AURORAPGSQL}")
                {
                    TraceHelper.Error(@$"TODO: POSTGRESQL => We ignore the Connection Error on {DatabaseType.AURORAPGSQL} for the moment (RunValfilImportFolderUnix)");
                }
                else
                {
                    return strCr;
                }
            }

            SolutionHelper solutionHelper = new SolutionHelper(base.AdxSolution, base.XmlComposantRuntime, base.Cfg);
            // Tablespaces stay in no-logging mode for the whole load; each return after this point
            // calls SetTableSpaceLogging("Logging") first.
            SetTableSpaceLogging("Nologging");
            TraceHelper.Info($"Loading {DbType} database '{DatabaseName}' from {AdxAdmSolution.AdxSadfsqCli.GetHostName()} {(UseBulkDBImport ? "  (Native dump mode)" : " (Standard SVG mode)")} ... ");
            // The long timeout covers the group scripts, which can run for a long time;
            // SetDefaultTimeout is called on the ERR_VALFIL exit and at the end.
            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();

            ErrorLevel checkResult = ErrorLevel.OK;
            string localFilPlatFilename = GetFilPlatFileName(FoldernameToImport);
            string curRemoteFolderToImport = $"{this.RemoteFoldersDir}{UnixSp}{FoldernameToImport}";
            // Both .dat and .dmp suffixes are stripped, so a standard SVG listing and a native
            // dump listing both yield bare table names.
            List<string> tableList = GetTableList($"{filplatOrSvgFolder}{Config.LocalPlatformSep}{localFilPlatFilename}", [".dat", ".dmp"]);
            int totalTablecount = tableList.Count;

            TraceHelper.Info($"{totalTablecount} table(s) found");
            // tableCount counts the tables read so far, groupOfTables collects the current batch,
            // tableGroupNumber numbers launched batches from 0, and firstTableNameOfGroup holds
            // the batch's first table for progress messages.
            int tableCount = 0;
            List<string> groupOfTables = new List<string>();
            int tableGroupNumber = 0;
            string firstTableNameOfGroup = string.Empty;
            bool firstGroup = true;

            foreach (string table in tableList)
            {
                tableCount++;
                // firstGroup is true at the start of a batch; its value for the next table comes
                // back from ShowPourcentProgression, which decides where the next batch's first
                // name is captured.
                if (firstGroup)
                {
                    firstTableNameOfGroup = table;
                    firstGroup = false;
                }

                groupOfTables.Add(table);
                firstGroup = ShowPourcentProgression(table, totalTablecount, tableCount, groupOfTables.Count, firstTableNameOfGroup);

                // TriggerImportCommand decides from the running and total counts whether the batch
                // is launched now; a fresh list then starts the next batch, and the group number
                // moves on.
                if (TriggerImportCommand(tableCount, totalTablecount))
                {
                    string groupName = GetGroupName(groupOfTables, tableGroupNumber);
                    ErrorLevel lastCheckResult = LaunchValfilImportUnix(wRepFilplat, solutionHelper, curRemoteFolderToImport, groupOfTables, groupName, tableGroupNumber);
                    // Any non-OK batch result replaces checkResult unless it is already
                    // StopProcess_Traces. For example, OK, Continue_NoTraces, OK ends as
                    // Continue_NoTraces, while a later StopProcess_Traces still raises it.
                    if (lastCheckResult != ErrorLevel.OK && checkResult != ErrorLevel.StopProcess_Traces)
                    {
                        checkResult = lastCheckResult;
                    }
                    tableGroupNumber++;
                    groupOfTables = new List<string>();
                }

                // On StopProcess_Traces the loop ends for every type except AURORAPGSQL. There the
                // error is logged and the level is reset to OK, so later batches run and this
                // failure no longer affects the result.
                if (checkResult == ErrorLevel.StopProcess_Traces)
                {
                    TraceHelper.Error($"Database loading encountered some errors: process stopped: {checkResult} - Last table: {table}");
                    if (DbType?.ToUpper() != $"{DatabaseType.AURORAPGSQL}")
                    {
                        break;
                    }
                    TraceHelper.Error(@$"{checkResult} - TODO: POSTGRESQL => We ignore the {checkResult} on {DatabaseType.AURORAPGSQL} for the moment (RunValfilImportFolderUnix)");
                    checkResult = ErrorLevel.OK;
                }
            }
            // Guards against division by zero on an empty list; stopping after 150 of 200 tables
            // reports 75%.
            int progressionPourcent = totalTablecount > 0 ? tableCount * 100 / totalTablecount : 0;
            TraceHelper.Info(string.Format("{0:0000}/{1:0000} tables loaded - {2:00}%  - End of database load. (LibAdm.RunValfilImportFolderUnix)", tableCount, totalTablecount, progressionPourcent));
            // A stopped load returns ERR_VALFIL before the sequence script runs, after restoring
            // the default timeout and logging mode.
            if (checkResult == ErrorLevel.StopProcess_Traces)
            {
                if (DbType?.ToUpper() != $"{DatabaseType.AURORAPGSQL}")
                {
                    AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                    SetTableSpaceLogging("Logging");
                    return "ERR_VALFIL";
                }
                TraceHelper.Error(@$"{checkResult} - TODO: POSTGRESQL => We ignore the ERR_VALFIL on {DatabaseType.AURORAPGSQL} for the moment (RunValfilImportFolderUnix)");
            }

            // Sequences are recreated by the generated .sh script only after the tables are in
            // place.
            resultCheck = LaunchScriptSequencesUnix(UnixSp, wRepFilplat);
            if (resultCheck != AdxServer.CST_RESPONSE_OK)
            {
                SetTableSpaceLogging("Logging");
                return resultCheck;
            }

            // In native dump mode the dump check runs always for Oracle, and for SQL Server and
            // Azure pool only outside multi-thread mode. For AURORAPGSQL only an error is logged
            // and the flag stays true, as it does for any type not listed.
            if (UseBulkDBImport)
            {
                bool performCheckValFilImportBAK = true;
                switch (DbType?.ToUpper())
                {
                    case nameof(DatabaseType.ORACLE):
                        performCheckValFilImportBAK = true;
                        break;

                    case nameof(DatabaseType.AZUREPOOL):
                    case nameof(DatabaseType.SQLSERVER):
                        performCheckValFilImportBAK = !MultiThreadsMode;
                        break;

                    case nameof(DatabaseType.AURORAPGSQL):
                        TraceHelper.Error($"TODO: {DbType}. (LibAdm.RunValfilImportFolderUnix)");
                        break;
                }

                if (performCheckValFilImportBAK)
                {
                    resultCheck = RunValfilImportFolderUnixFromDump(wRepFilplat);
                    if (resultCheck != AdxServer.CST_RESPONSE_OK)
                    {
                        // A WNG_ code sets Continue_NoTraces and an ERR_ code sets
                        // StopProcess_Traces, replacing the level left by the table loop; any
                        // other non-OK code leaves it unchanged.
                        if (resultCheck.StartsWith("WNG_"))
                        {
                            checkResult = ErrorLevel.Continue_NoTraces;
                        }
                        else if (resultCheck.StartsWith("ERR_"))
                        {
                            checkResult = ErrorLevel.StopProcess_Traces;
                            TraceHelper.Error($"Error while performing RunValfilImportFolderUnixFromDump: {resultCheck}. (LibAdm.RunValfilImportFolderUnix)");
                        }
                    }
                }
            }

            DateTime end = DateTime.Now;
            TimeSpan duration = end.Subtract(begin);

            TraceHelper.Info($"Folder '{FoldernameToImport}' imported by Runtime {X3RuntimeName} in {duration}");
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            SetTableSpaceLogging("Logging");
            // StopProcess_Traces maps to ERR_CHECK_VALFILS, or to WNG_CHECK_VALFILS on
            // AURORAPGSQL; Continue_NoTraces maps to WNG_CHECK_VALFILS; OK maps to
            // CST_RESPONSE_OK.
            if (checkResult == ErrorLevel.StopProcess_Traces)
            {
                if (DbType?.ToUpper() == $"{DatabaseType.AURORAPGSQL}")
                {
                    TraceHelper.Error($@"{checkResult} - TODO: POSTGRESQL => We ignore the ERR_CHECK_VALFILS on {DatabaseType.AURORAPGSQL} for the moment (RunValfilImportFolderUnix)");
                    return "WNG_CHECK_VALFILS";
                }
                else
                {
                    return "ERR_CHECK_VALFILS";
                }
            }
            else if (checkResult == ErrorLevel.Continue_NoTraces)
            {
                return "WNG_CHECK_VALFILS";
            }

            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Runs the generated _adx&lt;folder&gt;seq.sh on the server with a decrypted database
        /// password as its only argument, sending both stdout and stderr into the matching .tra
        /// file in the SVG folder. Oracle gets the system password; SQL Server, Azure pool and
        /// AURORAPGSQL get the internal one. An unknown type returns ERR_UNKNOWN_DATABASE_TYPE
        /// without running anything.
        /// </summary>
        private string LaunchScriptSequencesUnix(string pfSep, string wRepFilplat)
        {
            string outerr;
            string strCr;
            string strOut;
            string runCmd;

            string cmd = GetSequenceFilename(FoldernameToImport, ".sh");
            string tra = GetSequenceFilename(FoldernameToImport, ".tra");

            TraceHelper.Info($"Launching {cmd} ...");
            switch (DbType?.ToUpper())
            {
                case nameof(DatabaseType.ORACLE):
                    runCmd = $"{ wRepFilplat}{pfSep}{cmd} {AdxServer.DecryptPasswd(AdxSolution.ComponentDatabase.GetStringValue("database.software.sqlsystempwd"))} > {wRepFilplat}{pfSep}{tra} 2>&1";
                    break;

                case nameof(DatabaseType.AZUREPOOL):
                case nameof(DatabaseType.SQLSERVER):
                    runCmd = $"{ wRepFilplat}{pfSep}{cmd} {AdxServer.DecryptPasswd(AdxSolution.ComponentDatabase.GetStringValue("database.software.sqlinternalpwd"))} > {wRepFilplat}{pfSep}{tra} 2>&1";
                    break;

                case nameof(DatabaseType.AURORAPGSQL):
                    runCmd = $"{ wRepFilplat}{pfSep}{cmd} {AdxServer.DecryptPasswd(AdxSolution.ComponentDatabase.GetStringValue("database.software.sqlinternalpwd"))} > {wRepFilplat}{pfSep}{tra} 2>&1";
                    break;

                default:
                    TraceHelper.Error($"Unknown database type: {DbType}. (LibAdm.RunValfilImportFolderUnix)");
                    return "ERR_UNKNOWN_DATABASE_TYPE";
            }

            strCr = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(runCmd, false, out strOut, out outerr);
            // Any text on the error stream counts as a failure even when the return code is OK;
            // this path also restores the default timeout.
            if (strCr != AdxServer.CST_RESPONSE_OK || outerr != string.Empty)
            {
                AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                if (Config.GDEBUG)
                {
                    TraceHelper.Debug($"Error in cmd: {wRepFilplat}{pfSep}{cmd}  strOut: {strOut}");
                }

                TraceHelper.Error($"Error while executing {wRepFilplat}/{cmd} : {strCr}. (LibAdm.RunValfilImportFolderUnix)" + Config.LocalPlatformBr + outerr);
                return strCr;
            }

            TraceHelper.Info($"Execution of {cmd} done.");
            return strCr;
        }

        /// <summary>
        /// Uploads the embedded _listsequences.ps1 and _common.ps1 into the SVG folder, then runs
        /// the first one. Its arguments name the list file, the folder, the parent folder, the
        /// database type and the .sql file to produce, so the sequence SQL script is generated on
        /// the server. Both uploads must succeed before the script runs; a failed upload returns
        /// its code.
        /// </summary>
        private string LaunchScriptSequencesPowerShell(string pfSep, string wRepFilplat, string wLstFilPlat)
        {
            string outerr;
            string strOut;

            string remoteListSequencesFile = GetSVGFolderPath(pfSep) + pfSep + "_listsequences.ps1";
            string tempScript = ParseHelper.ReadResource(typeof(ModuleSolution), "BeldeLix.Console.Solution.Configurators._listsequences.ps1");
            string strCr = AdxAdmSolution.AdxSadfsqCli.PutFile(remoteListSequencesFile, tempScript);
            if (strCr != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error($"Could Not put file {remoteListSequencesFile} (GenScriptsImportFolderNT)");
                return strCr;
            }

            const string commonScriptName = "_common.ps1";
            string remoteCommonScriptFile =  GetSVGFolderPath(pfSep) + pfSep + commonScriptName;
            tempScript = ParseHelper.ReadResource(typeof(ModuleSolution), $"BeldeLix.Console.Solution.Configurators.{commonScriptName}");
            strCr = AdxAdmSolution.AdxSadfsqCli.PutFile(remoteCommonScriptFile, tempScript);
            if (strCr != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error($"Could Not put file {remoteCommonScriptFile} (GenScriptsImportFolderNT)");
                return strCr;
            }

            TraceHelper.Info($"Creation of {remoteListSequencesFile}, {commonScriptName} done");
            
            string argPs = $"-Source \"{ GetSVGFolderPath(pfSep)}\" ";
                   argPs += $" -LstFilPlat \"{wRepFilplat}{pfSep}{wLstFilPlat}\" ";
                   argPs += $" -FolderName {FoldernameToImport} ";
                   argPs += $" -ParentFolderName {ParentFldNameMain} ";
                   argPs += $" -DbType {DbType} ";
                   argPs += $" -DestSqlFile {wRepFilplat}{pfSep}{GetSequenceFilename(FoldernameToImport, ".sql")}";
                   // For example, NoSVGData with UseBulkDBImport also set passes 0, because the
                   // flag is 1 only when NoSVGData is set and bulk import is off.
                   argPs += string.Format(" -NoData {0}", NoSVGData && !UseBulkDBImport ? 1 : 0);// Insert data in tests sequences only if NoSVGData is false

            // Launch _listsequences.ps1
            if (AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX")
            {
                // UNIX hosts use the PowerShell Core runner; any other platform uses the Windows
                // PowerShell runner.
                strCr = AdxAdmSolution.AdxSadfsqCli.RunPsCoreScriptFile(remoteListSequencesFile, argPs, out strOut, out outerr);
            }
            else
            {
                strCr = AdxAdmSolution.AdxSadfsqCli.RunPsScriptFile(remoteListSequencesFile, argPs, out strOut, out outerr);
            }

            // On failure the script's own log, _listsequences-errors.tra, is read and traced when
            // non-empty, in addition to the error stream.
            if (strCr != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(outerr))
            {
                var afhelper = new AdxAdmFileHelper(AdxAdmSolution, TraceHelper);
                TraceHelper.Error("Error occured while executing _listsequences.ps1 (GenScriptsImportFolderNT)");
                TraceHelper.Error(outerr);
                string errorFile = GetSVGFolderPath(pfSep) + pfSep + "_listsequences-errors.tra";
                string filecontent = afhelper.GetFileContains(errorFile);
                if (!string.IsNullOrEmpty(filecontent))
                {
                    TraceHelper.Error(filecontent);
                }
                return strCr;
            }

            TraceHelper.Info($"Sequences SQL script {wRepFilplat}{pfSep}{GetSequenceFilename(FoldernameToImport, ".sql")} generated");

            return strCr;
        }
        
        /// <summary>
        /// The name helpers build lower-cased file names from the folder name. For example, "ABC"
        /// with ".sh" gives "_adxabcseq.sh", and a null or empty extension gives "_adxabcseq"; a
        /// null folder name contributes nothing.
        /// </summary>
        private string GetSequenceFilename(string folderName, string @extension = null) => "_adx" + folderName?.ToLower() + "seq" + (!string.IsNullOrEmpty(@extension)? @extension : "");
        private string GetListSequencesFilename(string folderName) => "_lstfilseq" + folderName?.ToLower() + ".txt";
        private string GetTestUserFileName(string schemaName, string @extension) => "test_user_" + schemaName?.ToLower() + @extension;
        /// <summary>
        /// For example, "ABC" gives "_lstfilabc.txt", the table list that RunValfilImportFolderUnix
        /// passes to GetTableList.
        /// </summary>
        private string GetFilPlatFileName(string folderName) => "_lstfil" + folderName?.ToLower() + ".txt";
        private string GetFilPlatSysFileName() => "_lstfilplatsys.txt";

        /// <summary>
        /// Names a batch for its log file. A single table keeps its own name, while several tables
        /// give the zero-padded group number with the first and last table: number 7 with [ITM,
        /// BPC, SOH] gives "0007-ITM-SOH". The list must not be empty.
        /// </summary>
        public static string GetGroupName(List<string> tablesListGroup, int groupNumber)
        {
            if (tablesListGroup.Count == 1)
            {
                // No need to group if there is only one table
                return tablesListGroup[0];
            }

            return string.Format("{0:0000}-{1}-{2}", groupNumber, tablesListGroup[0], tablesListGroup[tablesListGroup.Count - 1]);
        }

        private List<string> GetTableList(string localFilPlatFilename, string extToTrim) => GetTableList(localFilPlatFilename, [extToTrim]);
        /// <summary>
        /// Reads one name per line using ISO-8859-1 and removes the given extensions. It keeps, in
        /// file order, only non-empty names that are already upper case; lower- or mixed-case names
        /// are logged as warnings and skipped.
        /// </summary>
        private List<string> GetTableList(string localFilPlatFilename, List<string> extsToTrim)
        {
            List<string> tables = new List<string>();

            using (StreamReader tabs = new StreamReader(localFilPlatFilename, ConfiguratorHelper.Codage_8859_1))
            {
                while (tabs.Peek() >= 0)
                {
                    string nomTAB = tabs.ReadLine();
                    foreach (var extToTrim in extsToTrim)
                    {
                        // TrimEnd removes trailing characters that occur in the extension string,
                        // so "ITMMASTER.dat" becomes "ITMMASTER".
                        nomTAB = nomTAB.TrimEnd(extToTrim.ToCharArray());
                    }

                    // The casing test comes before the emptiness test; an empty line equals its
                    // upper case and is then dropped by the next test.
                    if (nomTAB != nomTAB.ToUpper())
                    {
                        TraceHelper.Warning("Wrong casing for file " + nomTAB + string.Join(",", extsToTrim) + ", table " + nomTAB.ToUpper() + " could not be loaded !");
                    }
                    else if (!string.IsNullOrEmpty(nomTAB))
                    {
                        tables.Add(nomTAB);
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Loads one batch and returns OK, Continue_NoTraces or StopProcess_Traces. Multi-thread
        /// mode hands the batch to the PowerShell command builder with .sr_ files; otherwise the
        /// Unix script is run and its group log inspected.
        /// </summary>
        private ErrorLevel LaunchValfilImportUnix(string filplatOrSvgFolder, SolutionHelper solutionHelper, string wFldDirImport /*remote folder*/, List<string> tableList, string groupName, int groupNumber)
        {
            ErrorLevel lastCheckResult = ErrorLevel.OK;

            // A missing group name for a single table falls back to the table name, so the .tra
            // path checked below matches the script's output file.
            if (string.IsNullOrEmpty(groupName) && tableList.Count == 1)
            {
                groupName = tableList[0];
            }

            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();

            if (this.MultiThreadsMode)
            {
                string strOut = null;
                string strCr = GetValFilImportCommandPowerShell(filplatOrSvgFolder, "", solutionHelper, FoldernameToImport, wFldDirImport, ref strOut , tableList, groupName, groupNumber, ".sr_", true);
                if (strCr != AdxServer.CST_RESPONSE_OK)
                {
                    lastCheckResult = ErrorLevel.StopProcess_Traces;
                }
            }
            else
            {
                string cmd = GetValFilImportCommandsUnix(FoldernameToImport, filplatOrSvgFolder, wFldDirImport, tableList, groupName);
                string strCr = AdxAdmSolution.AdxSadfsqCli.RunCmd(cmd, out string strOut, out string outerr);
                if (strCr != AdxServer.CST_RESPONSE_OK || outerr != string.Empty)
                {
                    TraceHelper.Error($"Error while loading {(!string.IsNullOrEmpty(groupName) ? " group " + groupName + " : " : string.Empty)}{string.Join(", ", tableList)} table(s) in database : {strCr}. (LibAdm.RunValfilImportFolderUnix)\r\n{outerr}");
                    lastCheckResult = ErrorLevel.StopProcess_Traces;
                    // After a timeout or a missing reply, the client timeout is reset and then set
                    // long again; the batch is still marked StopProcess_Traces.
                    if (strCr == "ERR_TIMEOUT" || strCr == "ERR_NO_REPLY")
                    {
                        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                    }

                }
                else
                {
                    // The generated script writes the group log under the folder's FIL directory.
                    // Any content, or a failure to read its size, marks the batch as loaded with
                    // warnings.
                    string traFileName = wFldDirImport + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "FIL" + AdxAdmSolution.AdxSadfsqCli.PfSeparator + groupName + ".tra";
                    ulong fileSize;
                    strCr = AdxAdmSolution.AdxSadfsqCli.GetFileSize(traFileName, out fileSize);
                    if (strCr != AdxServer.CST_RESPONSE_OK || fileSize > 0)
                    {
                        lastCheckResult = ErrorLevel.Continue_NoTraces;
                        TraceHelper.Warning($"Warning ! Following group or table could not be loaded into database : {groupName}. (LibAdm.RunValfilImportFolderUnix)");
                        // CheckValFilTrace decides whether the warning is an error; an ERR_ result
                        // raises the level to StopProcess_Traces.
                        if (CheckValFilTrace(traFileName).StartsWith("ERR_"))
                        {
                            lastCheckResult = ErrorLevel.StopProcess_Traces;
                        }
                        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                    }
                    // Delete tra file anyway
                    AdxAdmSolution.AdxSadfsqCli.RunCmd($"rm -f {traFileName}", out string _, out string _);
                }
            }

            return lastCheckResult;
        }

      

        /// <summary>
        /// Builds a /bin/sh script that loads a batch of tables into the folder with valfil, after
        /// sourcing the runtime profile and exporting ADXDIR and, when set, ORACLE_SID. For each
        /// table it clears the old log, places the .fde, .srf, optional .cfg and data file in FIL,
        /// and runs valfil with -h when verbose, else -s. It then deletes the source .sr_.
        /// Per-table logs are merged into the group log, which the script prints last.
        /// </summary>
        private string GetValFilImportCommandsUnix(string folderToImport, string wRepFilplatSVGFolder, string wFldDirImport, List<string> tablesList, string groupName)
        {
            StringBuilder scriptBuilder = new StringBuilder();
            bool valfilVerbose = SolutionHelper.ValfilVerbose();
            using (StringWriter scriptWriter = new StringWriter(scriptBuilder))
            {
                scriptWriter.Write("#!/bin/sh\n");

                scriptWriter.Write($". {X3RuntimeDir}/.profile\n");
                scriptWriter.Write($"export ADXDIR={X3RuntimeDir}\n");

                if (!string.IsNullOrEmpty(OraSid))
                {
                    scriptWriter.Write($"export ORACLE_SID={OraSid}\n");
                }

                scriptWriter.Write($"cd {wRepFilplatSVGFolder}\n");
                scriptWriter.Write(" \n");
                scriptWriter.Write($"# Import {folderToImport} folder\n");
                scriptWriter.Write($"# Source directory: {wRepFilplatSVGFolder}\n");
                scriptWriter.Write($"# Logs: {wFldDirImport}/FIL/{groupName}.tra\n");
                scriptWriter.Write(" \n");

                // With one table, the group log and the per-table log are the same file; the merge
                // loop is skipped and valfil output lands in it directly.
                if (tablesList.Count == 1)
                {
                    // No need to group if there is only one table
                    groupName = tablesList[0];
                }

                // output_file is truncated here, and the merged per-table logs are appended to it
                // only after the load loop.
                scriptWriter.Write("output_file=\"" + $"{wFldDirImport}/FIL/{groupName}.tra" + "\"\n");
                scriptWriter.Write("> \"$output_file\"  # Empty the output file if it exists\n");

                var formattedTables = string.Join(" ", tablesList);
                scriptWriter.Write("\n");
                scriptWriter.Write($"TABLES=\"{formattedTables}\"\n");
                scriptWriter.Write("\n");
                scriptWriter.Write("for TABLE in ${TABLES}\n");
                scriptWriter.Write("do\n");
                scriptWriter.Write($" echo \"{folderToImport}@" + "${TABLE}\"\n");
                scriptWriter.Write($" rm -f \"{wFldDirImport}/FIL/" + "${TABLE}.tra\"  > /dev/null 2>&1\n");
                // When a .fde is already in FIL, the .sr_ is copied as .srf and valfil runs with
                // -n, then -d, before the new files are copied in.
                scriptWriter.Write($" if [ -f {wFldDirImport}/FIL/" + "${TABLE}.fde ]; then\n");
                scriptWriter.Write($"  cp -f \"{GetSVGFolderPath("/")}/" + "${TABLE}.sr_\"  " + $"\"{wFldDirImport}/FIL/" + "${TABLE}.srf\"\n");
                scriptWriter.Write($"  valfil -n {folderToImport} " + "${TABLE}" + $" >> \"{wFldDirImport}/FIL/" + "${TABLE}.tra\" 2>&1\n");
                scriptWriter.Write($"  valfil -d {folderToImport} " + "${TABLE}" + $" >> \"{wFldDirImport}/FIL/" + "${TABLE}.tra\"  2>&1\n");
                scriptWriter.Write(" fi\n");
                // With NoSVGData no .dat file is placed; only a marker line is written.
                if (NoSVGData)
                {
                    scriptWriter.Write("# NODATA\n");
                }
                else
                {
                    scriptWriter.Write("# Save space by creating hard or symbolic link if possible, otherwise, simple copy\n");
                    // Data placement falls back in order from hard link to symbolic link to plain
                    // copy, each step running only when $? shows the previous one failed.
                    scriptWriter.Write(" if [ -f " + $"\"{wRepFilplatSVGFolder}" + "/${TABLE}.dat\" ]; then\n");
                    scriptWriter.Write($"  ln -f \"{wRepFilplatSVGFolder}/" + "${TABLE}.dat\" " + $"\"{wFldDirImport}/" + "FIL/${TABLE}.dat\" 2>/dev/null\n");
                    scriptWriter.Write("  if [ $? -ne 0 ]; then\n");
                    scriptWriter.Write($"   ln -s \"{wRepFilplatSVGFolder}/" + "${TABLE}.dat\" " + $"\"{wFldDirImport}/" + "FIL/${TABLE}.dat\" 2>/dev/null\n");
                    scriptWriter.Write($"   if [ $? -ne 0 ]; then\n");
                    scriptWriter.Write($"    cp -f \"{wRepFilplatSVGFolder}/" + "${TABLE}.dat\"  " + $"\"{wFldDirImport}/" + "FIL/${TABLE}.dat\"\n");
                    scriptWriter.Write("   fi\n");
                    scriptWriter.Write("  fi\n");
                    scriptWriter.Write(" fi\n");
                }
                // The .fde and the .sr_, the latter under the .srf name, are copied for every
                // table; the .cfg only when present.
                scriptWriter.Write($" cp -f \"{GetSVGFolderPath("/")}/" + "${TABLE}.fde\" " + $" \"{wFldDirImport}/FIL/" + "${TABLE}.fde\"\n");
                scriptWriter.Write($" cp -f \"{GetSVGFolderPath("/")}/" + "${TABLE}.sr_\" " + $" \"{wFldDirImport}/FIL/" + "${TABLE}.srf\"\n");
                scriptWriter.Write(" if [ -f " + $"{wRepFilplatSVGFolder}" + "/${TABLE}.cfg ]\n");
                scriptWriter.Write($"  then cp -f \"{wRepFilplatSVGFolder}/" + "${TABLE}.cfg\" \"" + $"{wFldDirImport}/FIL/" + "${TABLE}.cfg\"\n");
                scriptWriter.Write(" fi\n");

                if (OriginalSize)
                {
                    scriptWriter.Write("INITIALSTORAGE=`awk '{if(NR==4) print $2}' " + $"{wFldDirImport}/FIL/" + "${TABLE}.srf`\n");
                    scriptWriter.Write(" " + valfilCmd + " " + (valfilVerbose ? "-h" : "-s") + " " + (DbType == $"{DatabaseType.ORACLE}" ? "-t3" : "") + "  -o " + "\"Storage (Initial $INITIALSTORAGE)\"  " + folderToImport + " " + $"${{TABLE}}" + $" >> {wFldDirImport}/FIL/" + "${TABLE}.tra\n");
                }
                else
                {
                    scriptWriter.Write(" " + valfilCmd + (valfilVerbose ? " -h" : " -s") + " " + folderToImport + " " + $"${{TABLE}}" + $" >> {wFldDirImport}/FIL/" + "${TABLE}.tra\n");
                }
                scriptWriter.Write($" rm -f \"{GetSVGFolderPath("/")}" + "/${TABLE}.sr_\"\n");
                scriptWriter.Write("done\n");
                scriptWriter.Write("\n");

                // For several tables, each non-empty per-table log is appended to the group log
                // under a "# <table>.tra" header and followed by a blank line. Empty logs are left
                // out, so a clean batch leaves the group log empty, which LaunchValfilImportUnix
                // reads as success.
                if (tablesList.Count > 1)
                {
                    scriptWriter.Write("# Concatenate all .tra files into " + $"\"{wFldDirImport}" + $"/FIL/{groupName}.tra" + "\"\n");
                    scriptWriter.Write($"for TABLE in " + "${TABLES}\n");
                    scriptWriter.Write("do\n");
                    scriptWriter.Write($" tra_file=\"{wFldDirImport}/FIL/" + "${TABLE}.tra\"\n");
                    scriptWriter.Write(" if [ -s \"$tra_file\" ]; then\n");
                    scriptWriter.Write("   echo \"# ${TABLE}.tra\" >> \"$output_file\"\n");
                    scriptWriter.Write("   cat \"$tra_file\" >> \"$output_file\"\n");
                    scriptWriter.Write("   echo \"\" >> \"$output_file\"\n");
                    scriptWriter.Write(" fi\n");
                    scriptWriter.Write("done\n");
                }

                // Printing the group log puts its content into the command's output as well.
                scriptWriter.Write($"cat {wFldDirImport}/FIL/{groupName}.tra\n");

            }

            return scriptBuilder.ToString();
        }
    }
}
