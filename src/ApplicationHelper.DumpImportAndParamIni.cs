/*
 * Bulk-loads the data of folder FoldernameToImport from dump files on a remote Unix host, and
 * rewrites PARAM.ini entries for that folder and for folder DosDos. For the load, the shell
 * commands picked by DbType are added to one script that starts by sourcing the runtime .profile,
 * and the script runs in a single AdxSadfsqCli.RunCmd call whose result and stderr decide the
 * returned code. The PARAM.ini methods share one pattern: download the remote file to the local
 * temp script folder, copy it line by line into PARAM.tmp while replacing the values under chosen
 * keys, then upload PARAM.tmp next to the remote PARAM.ini. All three methods read the shared
 * state FoldernameToImport, DbType and RemoteFoldersDir, and they report results as string codes
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;
using BeldeLix.Console.Traso;
using com.adonix.xem.common;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        #region RunValfilImportFolderUnixFromDump

        /// <summary>
        /// Returns CST_RESPONSE_OK when UseBulkDBImport is false and nothing is loaded, and
        /// WNG_CHECK_DUMP_LOGFILE when the script ran and no failure was detected. Otherwise it
        /// returns the RunCmd error code, ERR_DATABASE_DUMP_FILE or ERR_UNKNOWN_DATABASE_TYPE.
        /// wRepFilplat is the remote directory that holds the dump files.
        /// </summary>
        private string RunValfilImportFolderUnixFromDump(string wRepFilplat)
        {
            // The start time is taken before the UseBulkDBImport check, so the duration is logged
            // even when nothing is imported.
            DateTime tps1 = DateTime.Now;
            string res = AdxServer.CST_RESPONSE_OK;
            string stdOut, stdErr;
            const string wdirsep = "/";
            if (UseBulkDBImport)
            {
                TraceHelper.Info(@"Loading data from dump file ... (LibAdm.RunValfilImportFolderUnixFromDump)");
                var solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
                var oracleLogin = solutionHelper.GetOracleSystemLogin();
                var oraclepwd = solutionHelper.GetOracleSystemPwd();
                // Default dump base path <svg>/<folder>; the ORACLE branch replaces it with the
                // file it finds, and the second fallback tests it with a .pdmp suffix.
                var importFileName = GetSVGFolderPath(wdirsep) + wdirsep + FoldernameToImport;
                var lf = GetSVGFolderPath(wdirsep) + wdirsep + FoldernameToImport + ".log";
                // The script starts with the runtime environment; every command added below runs
                // after it, in the same shell.
                var scriptHeader = ". " + X3RuntimeDir + wdirsep + ".profile\n";
                DbVersion = AdxSolution.ComponentDatabase.GetStringValue("database.software.dbver");

                // Upper-casing makes the type match case-insensitive; a null DbType falls to the
                // default branch.
                string dbType = DbType?.ToUpper();
                switch (dbType)
                {
                    case "ORACLE":
                        // SearchFile returns either a matching file name or the marker
                        // ERR_DATABASE_DUMP_FILE, and that marker is what the next test checks.
                        res = SearchFile(wRepFilplat, "*.dmp");
                        TraceHelper.Info(@"Search dump file *.dmp in " + wRepFilplat + " : " + res);
                        var importFileName1 = wRepFilplat + AdxAdmSolution.AdxSadfsqCli.PfSeparator + res;
                        if (res != "ERR_DATABASE_DUMP_FILE")
                        {
                            // The source schema is the text before the first dot of the file name,
                            // so "ABC.dmp" imports from user ABC into user FoldernameToImport.
                            var schemaName = res.Split('.')[0];
                            res = AdxServer.CST_RESPONSE_OK;
                            importFileName = importFileName1;
                            TraceHelper.Info(@"Dump file found : " + importFileName + "  Original schema: " + schemaName + "  Target schema: " + FoldernameToImport + ". Tool '$ORACLE_HOME/bin/imp' will be launched.");
                            // All imp output, stdout and stderr, goes to the log file lf, which
                            // the messages at the end point to.
                            scriptHeader += "$ORACLE_HOME/bin/imp  " + oracleLogin + "/" + oraclepwd + " file=" +
                                            importFileName + " buffer=500000  fromuser=" + schemaName + " touser=" + FoldernameToImport +
                                            " commit=yes ignore=yes grants=no > " + lf + " 2>&1 \n";
                            // A non-zero imp exit status prints the marker to the script's stderr,
                            // which is what makes the check after RunCmd treat the load as failed.
                            scriptHeader += "if [ $? -ne 0 ]; then echo ERR_DATABASE_DUMP_FILE >&2; fi \n";
                        }
                        else
                        {
                            // Second choice: a Data Pump file named <folder>.pdmp in the default
                            // base path.
                            res = AdxAdmSolution.AdxSadfsqCli.IsFileExist(importFileName + ".pdmp");
                            if (res == AdxServer.CST_RESPONSE_OK)
                            {
                                importFileName += ".pdmp";
                                TraceHelper.Info("Dump file found: " + importFileName + @"  (LibAdm.RunValfilImportFolderUnixFromDump)");

                                // This creates the directory object <folder>_<FolderImportData>
                                // that points at wRepFilplat, which impdp below uses by name. It
                                // runs right away, ahead of the script, and at this point
                                // scriptHeader holds only the profile line.
                                AdxAdmSolution.AdxSadfsqCli.PutFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + wdirsep + "dirsql.sql", "create or replace directory " + FoldernameToImport + "_" + FolderImportData + " as '" + wRepFilplat + "';\r\n" + "exit;");
                                AdxAdmSolution.AdxSadfsqCli.RunCmd(scriptHeader + "sqlplus -L " + oracleLogin + "/" + oraclepwd + " @" + AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + "/dirsql.sql", out stdOut, out stdErr);
                                AdxAdmSolution.AdxSadfsqCli.DelFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + wdirsep + "dirsql.sql");

                                // Here dumpfile is a bare name resolved inside the directory
                                // object, and the impdp log goes to DATA_PUMP_DIR rather than lf.
                                // With schemas=<folder>, the dump must already contain a schema
                                // with the target name.
                                scriptHeader += "$ORACLE_HOME/bin/impdp  " + oracleLogin + "/" + oraclepwd + " logfile=DATA_PUMP_DIR:" +
                                                FoldernameToImport + ".log directory=" + FoldernameToImport + "_" + FolderImportData + " dumpfile="
                                                + FoldernameToImport + ".pdmp schemas=" + FoldernameToImport + " content=DATA_ONLY 2>&1 \n";
                                // Only exit status 1 writes the marker; any other non-zero status
                                // counts as a successful load.
                                scriptHeader += "if [ $? -eq 1 ]; then echo ERR_DATABASE_DUMP_FILE >&2; fi \n";
                            }
                            else
                            {
                                // Last fallback: list the .pdmp files in wRepFilplat; when none
                                // match, ls writes to stderr.
                                res = AdxAdmSolution.AdxSadfsqCli.RunCmd("cd " + wRepFilplat + "\n" + "ls -1 *.pdmp", out stdOut, out stdErr);
                                // Output on stderr fails this step even when RunCmd itself returns
                                // OK.
                                if (res != AdxServer.CST_RESPONSE_OK || stdErr != string.Empty)
                                {
                                    TraceHelper.Error(@"Error when searching for dump file " + res + "  ... (LibAdm.RunValfilImportFolderUnixFromDump)");
                                    TraceHelper.Error(stdOut);
                                    TraceHelper.Error(stdErr);
                                    // Every early return restores the default remote command
                                    // timeout, just as the normal path does below. The one caller,
                                    // RunValfilImportFolderUnix, switches the tablespaces back to
                                    // Logging after every return.
                                    AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                                    return "ERR_DATABASE_DUMP_FILE";
                                }
                                // The trimmed listing is used as one file name: "ABC.pdmp\n"
                                // becomes "ABC.pdmp".
                                stdOut = stdOut.Trim();
                                importFileName = wRepFilplat + wdirsep + stdOut;
                                res = AdxAdmSolution.AdxSadfsqCli.IsFileExist(importFileName);
                                if (res == AdxServer.CST_RESPONSE_OK)
                                {
                                    TraceHelper.Info(@"Dump file found: " + importFileName + $@"   logfile=DATA_PUMP_DIR:{FoldernameToImport}.log  (LibAdm.RunValfilImportFolderUnixFromDump)");
                                    // The path is cut back to the bare name because impdp resolves
                                    // dumpfile in the directory object. The name still ends in
                                    // .pdmp, which picks the DATA_PUMP_DIR message at the end.
                                    importFileName = stdOut;

                                    AdxAdmSolution.AdxSadfsqCli.PutFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + wdirsep + "dirsql.sql", "create or replace directory " + FoldernameToImport + "_" + FolderImportData + " as '" + wRepFilplat + "';\n" + "exit;");
                                    AdxAdmSolution.AdxSadfsqCli.RunCmd(scriptHeader + "sqlplus -L " + oracleLogin + "/" + oraclepwd + " @" + AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + wdirsep + "dirsql.sql", out stdOut, out stdErr);
                                    AdxAdmSolution.AdxSadfsqCli.DelFile(AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + wdirsep + "dirsql.sql");

                                    // For "ABC.pdmp", remap_schema=ABC:<folder> loads schema ABC's
                                    // data into the target folder's schema.
                                    var remappedSchema = importFileName.Split('.')[0];
                                    scriptHeader += "$ORACLE_HOME/bin/impdp  " + oracleLogin + "/" + oraclepwd + " logfile=DATA_PUMP_DIR:" +
                                                    FoldernameToImport + ".log directory=" + FoldernameToImport + "_" + FolderImportData + " dumpfile="
                                                    + importFileName + " remap_schema=" + remappedSchema + ":" + FoldernameToImport + " content=DATA_ONLY 2>&1 \n";
                                    scriptHeader += "if [ $? -eq 1 ]; then echo ERR_DATABASE_DUMP_FILE >&2; fi \n";
                                }
                                else
                                {
                                    TraceHelper.Error(@"Error when searching for dump file " + res + "  ... (LibAdm.RunValfilImportFolderUnixFromDump)");
                                    TraceHelper.Error(stdOut);
                                    AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                                    return "ERR_DATABASE_DUMP_FILE";
                                }
                            }
                        }

                        break;
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        // Database name that qualifies each bcp target as sqlbase.folder.table.
                        var sqlbase = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlbase");
                        string bcpFilename = solutionHelper.GetBcpPath(TraceHelper);
                        // A bcp path that cannot be found only logs a warning; the commands are
                        // still built with that path.
                        if (!string.IsNullOrEmpty(bcpFilename)
                            && !solutionHelper.CheckFileExists(bcpFilename))
                        {
                            TraceHelper.Warning(
                                $@"Warning: Remote filename '{bcpFilename}' doesn't exist or not accessible on {XmlComposantRuntime?.SelectSingleNode("/module/component.runtime.servername")?.InnerText}.");
                        }

                        // The table list comes from a local file named by GetFilPlatFileName, not
                        // from the remote directory; entries are matched with the .dat and .dmp
                        // extensions.
                        var wRepWrk = GetLocalTempScriptPath(false);
                        var wDmpFile = GetFilPlatFileName(FoldernameToImport);
                        var wFilePlatName = wRepWrk + Config.LocalPlatformSep + wDmpFile;
                        List<string> extList = new List<string> { ".dat", ".dmp" };
                        var tables = GetTableList(wFilePlatName, extList);

                        foreach (var table in tables)
                        {
                            // For table T, one line reads: "<bcp>" "<sqlbase>.<folder>.T" in
                            // "<rep>/T.dmp" -f "<rep>/T.fmt" -b 2000 -U … -P … -S <instance>.
                            StringBuilder sTableLine = new StringBuilder();
                            sTableLine.Append("\"" + bcpFilename + "\" ");
                            sTableLine.Append("\"" + sqlbase + "." + FoldernameToImport + "." + table + "\" ");
                            sTableLine.Append("in \"" + wRepFilplat + wdirsep + table + ".dmp\" ");
                            sTableLine.Append("-f \"" + wRepFilplat + wdirsep + table + ".fmt\"  -b 2000 ");
                            sTableLine.Append("-U \"" + solutionHelper.GetSqlServerLogin() + "\" ");
                            sTableLine.Append("-P \"" + solutionHelper.GetSqlServerPassword() + "\" ");
                            sTableLine.Append("-S " + solutionHelper.GetSqlInstanceString(DatabaseServer, SqlInstance, true));
                            // With ">>" each table's output is appended to the same lf. With 2>&1,
                            // bcp errors go to lf and not to the script's stderr, so they show
                            // only in that log.
                            sTableLine.Append(" >> " + lf + " 2>&1 \n");
                            scriptHeader += sTableLine.ToString();
                        }

                        break;
                    // Any other type, AURORAPGSQL included, returns before a command is run.
                    default:
                        TraceHelper.Error(@"Unknown database type : " + DbType + ". (LibAdm.RunValfilImportFolderUnixFromDump)");
                        return "ERR_UNKNOWN_DATABASE_TYPE";
                }

                TraceHelper.Info(@"Loading data from dump file(s) ... ");

                bool loadFailed = false;
                // Runs the whole script at once; a dump found on the ORACLE side and every bcp
                // line are executed here.
                res = AdxAdmSolution.AdxSadfsqCli.RunCmd(scriptHeader, out stdOut, out stdErr);
                if (res != AdxServer.CST_RESPONSE_OK)
                {
                    // A failure needs both a non-OK result and non-blank stderr. A non-OK result
                    // with empty stderr goes down the success path and returns
                    // WNG_CHECK_DUMP_LOGFILE.
                    if (!string.IsNullOrEmpty(stdErr?.Trim()))
                    {
                        TraceHelper.Error($@"Error while loading data from dump file : {res}. (LibAdm.RunValfilImportFolderUnixFromDump){Config.LocalPlatformBr}{stdErr}");
                        if (!string.IsNullOrEmpty(stdOut))
                        {
                            TraceHelper.Error(stdOut);
                        }

                        TraceHelper.Error(@"Please check file " + lf + ". (LibAdm.RunValfilImportFolderUnixFromDump)");
                        AdxAdmFileHelper afh = new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper);
                        // Puts the contents of lf in the trace, so the error log can be read
                        // without opening the remote file.
                        TraceHelper.Warning(afh.ShowFileContains(lf));
                        loadFailed = true;
                    }
                }

                if (!loadFailed)
                {
                    TraceHelper.Info(@"Execution of data loading from dump file done.");
                    if (!string.IsNullOrEmpty(stdOut))
                    {
                        TraceHelper.Warning(stdOut);
                    }
                    // As DbType does not change within this method, only ORACLE, AZUREPOOL and
                    // SQLSERVER get here, because the first switch already returned for any other
                    // value.
                    dbType = DbType?.ToUpper();
                    switch (dbType)
                    {
                        case "ORACLE":
                            // A name ending in .pdmp, as in both impdp branches, points to the
                            // Data Pump log; a .dmp name from the imp branch points to lf.
                            TraceHelper.Warning(importFileName.EndsWith(".pdmp") ? @"Please check logfile DATA_PUMP_DIR:" + FoldernameToImport + ".log" : @"Please check file " + lf + ". (LibAdm.RunValfilImportFolderUnixFromDump)");
                            break;
                        case "AZUREPOOL":
                        case "SQLSERVER":
                            TraceHelper.Warning(@"Please check file " + lf + ". (LibAdm.RunValfilImportFolderUnixFromDump)");
                            // The log contents are copied into the trace only when GDEBUG is set.
                            if (Config.GDEBUG)
                            {
                                AdxAdmFileHelper afh = new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper);
                                TraceHelper.Warning(afh.ShowFileContains(lf));
                            }
                            break;
                        default:
                            TraceHelper.Error(@"Unknown database type : " + DbType + ". (LibAdm.RunValfilImportFolderUnixFromDump)");
                            return "ERR_UNKNOWN_DATABASE_TYPE";
                    }

                    // A run that does not fail still returns a warning code, so callers are told
                    // to check the log and never get CST_RESPONSE_OK here; a failed run keeps the
                    // RunCmd code.
                    res = "WNG_CHECK_DUMP_LOGFILE";
                }

                // Both outcomes of the script restore the default timeout and set the tablespaces
                // back to Logging.
                AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                SetTableSpaceLogging("Logging");
            }

            DateTime tps2 = DateTime.Now;
            TimeSpan ts = tps2.Subtract(tps1);
            // The TimeSpan prints as hh:mm:ss plus fractions, for example 00:03:12.5000000.
            TraceHelper.Info($"Data '{FoldernameToImport}' imported in {ts}");
            return res;
        }

        #endregion RunValfilImportFolderUnixFromDump

        #region CreateFolderDefInParamIni

        /// <summary>
        /// Rewrites the PARAM.ini of FoldernameToImport for the target database type and uploads
        /// the result as PARAM.tmp in the same remote folder. It returns CST_RESPONSE_OK,
        /// ERR_CANT_CREATE_FOLDER_DEF when a transfer fails, or ERR_LOAD_PARAM_INI when an
        /// exception is thrown.
        /// </summary>
        private string CreateFolderDefInParamIni(SolutionHelper solutionHelper)
        {
            string wRepWrk = GetLocalTempScriptPath(false);
            // These constants become values in the file; winilogname is empty, so local file names
            // are bare and TRCFIL gets an empty value.
            const string wdirInstall = "2";
            const string winilogname = "";
            const string wAdiLng = "3";

            var wremotefile = RemoteFoldersDir
                              + AdxAdmSolution.AdxSadfsqCli.PfSeparator + FoldernameToImport
                              + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "PARAM.ini";
            TraceHelper.Info("Read " + wremotefile);
            // The local copy goes to the temp script folder and overwrites any PARAM.ini left
            // there by an earlier call.
            string res = AdxAdmSolution.AdxSadfsqCli.GetFile(wremotefile
                , wRepWrk + Config.LocalPlatformSep + winilogname + @"PARAM.ini");

            if (res != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while retrieving file '" + wremotefile + "' : " + res + ". (LibAdm.CreateFolderDefInParamIni)");
                return "ERR_CANT_CREATE_FOLDER_DEF";
            }

            try
            {
                // The choice of encoding depends on RuntimeSuperiorOrEqualsToR095. The same
                // encoding is used for reading and writing, so lines that are copied keep their
                // characters.
                Encoding encoding = Encoding.Default;

                if (solutionHelper.RuntimeSuperiorOrEqualsToR095())
                {
                    encoding = Encoding.UTF8;
                }
                using (StreamReader sr = new StreamReader(wRepWrk + Config.LocalPlatformSep + @"PARAM.ini", encoding))
                {
                    // With append false, PARAM.tmp is replaced on each call. With Encoding.UTF8,
                    // the StreamWriter writes a byte order mark at the start of the file.
                    using (StreamWriter sw = new StreamWriter(wRepWrk + Config.LocalPlatformSep + @"PARAM.tmp", false, encoding))
                    {
                        sw.NewLine = "\n"; // on set la valeur ici on a la main sur le fonctionnement NewLine
                        string lp;
                        // An entry is three lines: the key, a line copied as read, and a value
                        // line. For a matching key the first two lines are written back and the
                        // third is swapped for the new value.
                        do
                        {
                            lp = sr.ReadLine();
                            switch (lp)
                            {
                                case "CODDBA":
                                    // "CODDBA", "x", "9" becomes "CODDBA", "x", "2". If the file
                                    // ends right after the key, ReadLine returns null, and that
                                    // line is written as empty.
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + wdirInstall);
                                    // Reads and drops the old value line, so it is not copied by
                                    // the default branch.
                                    sr.ReadLine();
                                    break;

                                case "ADILNG":
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + wAdiLng);
                                    sr.ReadLine();
                                    break;

                                case "TRCFIL":
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + winilogname);
                                    sr.ReadLine();
                                    break;

                                case "VOLUME":
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "A");
                                    sr.ReadLine();
                                    break;

                                case "DOSSIER":
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + FoldernameToImport);
                                    sr.ReadLine();
                                    break;

                                case "DOSREF":
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + ReferenceFolder);
                                    sr.ReadLine();
                                    break;

                                case "DOSCOP":
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + DosCop);
                                    sr.ReadLine();
                                    break;

                                case "GRPFIL":
                                    // For an unknown type this branch and the TYPDBA and CODORA
                                    // ones log an error and write nothing. The key line is
                                    // dropped, and the entry's next two lines are copied unchanged
                                    // by the default branch.
                                    string dbType = DbType?.ToUpper();
                                    switch (dbType)
                                    {
                                        case "ORACLE":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "0");
                                            sr.ReadLine();
                                            break;
                                        case "AZUREPOOL":
                                        case "SQLSERVER":
                                            // For SQL Server types the value is "2" only when
                                            // SqlOtherFileGroup is exactly "2"; any other value,
                                            // null included, writes "1".
                                            if (SqlOtherFileGroup == "2")
                                            {
                                                sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "2");
                                                sr.ReadLine();
                                            }
                                            else
                                            {
                                                sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "1");
                                                sr.ReadLine();
                                            }
                                            break;
                                        case "AURORAPGSQL":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "0");
                                            sr.ReadLine();
                                            break;
                                        default:
                                            TraceHelper.Error(@"Unknown database type  " + DbType + ". (LibAdm.CreateFolderDefInParamIni)");
                                            break;
                                    }

                                    break;

                                case "TYPDBA":
                                    dbType = DbType?.ToUpper();
                                    switch (dbType)
                                    {
                                        case "ORACLE":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "1");
                                            sr.ReadLine();
                                            break;
                                        case "AZUREPOOL":
                                        case "SQLSERVER":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "2");
                                            sr.ReadLine();
                                            break;
                                        case "AURORAPGSQL":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "5");
                                            sr.ReadLine();
                                            break;
                                        default:
                                            TraceHelper.Error(@"Unknown database type  " + DbType + ". ( LibAdm.CreateFolderDefInParamIni)");
                                            break;
                                    }

                                    break;

                                case "CODORA":
                                    dbType = DbType?.ToUpper();
                                    switch (dbType)
                                    {
                                        case "ORACLE":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + FoldernameToImport);
                                            sr.ReadLine();
                                            break;
                                        case "AZUREPOOL":
                                        case "SQLSERVER":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "");
                                            sr.ReadLine();
                                            break;
                                        case "AURORAPGSQL":
                                            sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + FoldernameToImport);
                                            sr.ReadLine();
                                            break;
                                        default:
                                            TraceHelper.Error(@"Unknown database type  " + DbType + ". (LibAdm.CreateFolderDefInParamIni)");
                                            break;
                                    }

                                    break;

                                case "DOSHIS":
                                    // A null or empty FolderHistory writes an empty value line.
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + (!string.IsNullOrEmpty(FolderHistory) ? FolderHistory : ""));
                                    sr.ReadLine();
                                    break;

                                case "SIZDAT":
                                    // Only the ORACLE type writes the ImpOraSizDat size; every
                                    // other type writes "0".
                                    if (DbType?.ToUpper() == "ORACLE")
                                    {
                                        sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + ImpOraSizDat);
                                    }
                                    else
                                    {
                                        sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "0");
                                    }

                                    sr.ReadLine();
                                    break;

                                case "SIZIDX":
                                    if (DbType?.ToUpper() == "ORACLE")
                                    {
                                        sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + ImpOraSizIdx);
                                    }
                                    else
                                    {
                                        sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + "0");
                                    }

                                    sr.ReadLine();
                                    break;

                                default:
                                    // At end of file ReadLine returns null; that final pass writes
                                    // nothing and the do-while stops.
                                    if (lp != null)
                                        sw.WriteLine(lp);
                                    break;
                            }
                        } while (lp != null);
                    }
                }

                // This runs after both using blocks have closed, so PARAM.tmp is flushed before it
                // is copied. The remote PARAM.ini is not changed here; only PARAM.tmp is placed
                // next to it.
                res = AdxAdmSolution.AdxSadfsqCli.CopyFile(wRepWrk + Config.LocalPlatformSep + winilogname + @"PARAM.tmp"
                      , RemoteFoldersDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + FoldernameToImport
                      + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "PARAM.tmp");
                if (res != AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Error while put file PARAM.tmp : " + res + ". (LibAdm.CreateFolderDefInParamIni)");
                    return "ERR_CANT_CREATE_FOLDER_DEF";
                }
            }
            catch (Exception ex)
            {
                // Read, write and copy errors in the block are logged and turned into
                // ERR_LOAD_PARAM_INI instead of being thrown to the caller.
                TraceHelper.Error(ex);
                return "ERR_LOAD_PARAM_INI";
            }

            return AdxServer.CST_RESPONSE_OK;
        }

        #endregion CreateFolderDefInParamIni

        #region UpdateHistFolderDefInParamIni

        /// <summary>
        /// Applies the same line-by-line rewrite to the PARAM.ini of folder DosDos, setting its
        /// DOSHIS value to FoldernameToImport, and uploads the result as DosDos/PARAM.tmp. It
        /// returns the same codes as CreateFolderDefInParamIni.
        /// </summary>
        private string UpdateHistFolderDefInParamIni(SolutionHelper solutionHelper)
        {
            string wRepWrk = GetLocalTempScriptPath(false);
            const string winilogname = "";
            // This uses the same local PARAM.ini and PARAM.tmp names as CreateFolderDefInParamIni,
            // so the two methods must run one after the other.
            string res = AdxAdmSolution.AdxSadfsqCli.GetFile(RemoteFoldersDir
                                                             + AdxAdmSolution.AdxSadfsqCli.PfSeparator + DosDos
                                                             + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "PARAM.ini"
                , wRepWrk + Config.LocalPlatformSep + winilogname + @"PARAM.ini");

            if (res != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while retrieving file PARAM.ini : " + res + ". (LibAdm.UpdateHistFolderDefInParamIni)");
                return "ERR_CANT_CREATE_FOLDER_DEF";
            }

            try
            {
                // The same encoding as CreateFolderDefInParamIni, for reading and writing, so
                // untouched lines keep their bytes.
                Encoding encoding = solutionHelper.RuntimeSuperiorOrEqualsToR095() ? Encoding.UTF8 : Encoding.Default;
                using (StreamReader sr = new StreamReader(wRepWrk + Config.LocalPlatformSep + @"PARAM.ini", encoding))
                {
                    using (StreamWriter sw = new StreamWriter(wRepWrk + Config.LocalPlatformSep + @"PARAM.tmp", false, encoding))
                    {
                        sw.NewLine = "\n"; // on set la valeur ici on a la main sur le fonctionnement NewLine
                        string lp;
                        do
                        {
                            lp = sr.ReadLine();
                            switch (lp)
                            {
                                case "DOSHIS":
                                    // Only the DOSHIS entry changes: "DOSHIS", "x", "OLD" becomes
                                    // "DOSHIS", "x", "<FoldernameToImport>". All other lines are
                                    // copied unchanged.
                                    sw.WriteLine(lp + "\n" + sr.ReadLine() + "\n" + FoldernameToImport);
                                    sr.ReadLine();
                                    break;
                                default:
                                    if (lp != null)
                                        sw.WriteLine(lp);
                                    break;
                            }
                        } while (lp != null);
                    }
                }

                // The writer is closed at this point; the file is uploaded as PARAM.tmp in the
                // DosDos folder, and the remote PARAM.ini stays unchanged.
                res = AdxAdmSolution.AdxSadfsqCli.CopyFile(wRepWrk + Config.LocalPlatformSep + winilogname + @"PARAM.tmp"
                      , RemoteFoldersDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + DosDos
                      + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "PARAM.tmp");
                if (res != AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Error while put file PARAM.tmp : " + res + ". (LibAdm.UpdateHistFolderDefInParamIni)");
                    return "ERR_CANT_CREATE_FOLDER_DEF";
                }
            }
            catch (Exception ex)
            {
                // As in CreateFolderDefInParamIni, exceptions become ERR_LOAD_PARAM_INI instead of
                // being thrown.
                TraceHelper.Error(ex);
                return "ERR_LOAD_PARAM_INI";
            }

            return AdxServer.CST_RESPONSE_OK;
        }

        #endregion UpdateHistFolderDefInParamIni
    }
}
