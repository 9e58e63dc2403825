/*
 * Creates the main folder's database user on a Unix server, loads the folder's tables into the
 * database, and turns PowerShell error text into advice for the operator. RunCreateUserMainUnix
 * builds a per-database shell command with quoted password arguments and runs it through
 * AdxAdmSolution.AdxSadfsqCli. It then scans the logs with CreateUserMainUnixAnalyzeErrors, checks
 * the schema, and for AURORAPGSQL finishes with GeneratePgsFiles. RunValFilMain runs a valfil
 * test, then loads FILPLAT tables in batches chosen by TriggerImportCommand, reporting each batch
 * through ShowPourcentProgression. After that it loads FILPLATSYS in a single script and launches
 * the misc script. The client timeout is raised for long remote calls and set back to default
 * afterwards, and every method reports its outcome as a status string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        /// <summary>
        /// Builds a multi-line hint from the error text strErr and returns it, or an empty string
        /// when strErr is null or empty. The SimplySql check is a separate if, not an else-if, so a
        /// text matching both the missing-SqlServer pattern and the Write-Error pattern gets both
        /// hints. The Write-Error branch runs only when the SimplySql check fails. Passing
        /// sadfsqCli lets the method ask the server for the installed module version.
        /// </summary>
        public static string RequireSQLModuleFriendlyMesg(string strErr, XmlDocument xmlComposantRuntime,
            SolutionHelper solutionHelper, ISadFsq sadfsqCli = null)
        {
            string result = string.Empty;
            if (string.IsNullOrEmpty(strErr))
            {
                return result;
            }

            // A missing runtime does not stop the method: a note is added and the lookups below
            // fall through to null.
            var runtime = solutionHelper.SelectedRuntime;
            if (runtime == null)
            {
                result += "SelectedRuntime is Null in RequireSQLModuleFriendlyMesg()" + Config.LocalPlatformBr;
            }

            // The requirement is looked up for the current runtime version. When it is null, the
            // {0} in strCommand becomes empty, so the suggested command has no version after
            // -MinimumVersion.
            var sqlServerRequirement = runtime?.Requirements?.GetRequirement(solutionHelper.GetRuntimeVersion());
            var strCommand = string.Format(
                "Install-module SQLServer -Scope AllUsers -Force -MinimumVersion {0} -AllowClobber {1}",
                sqlServerRequirement?.PowershellModulesMinVersion, Config.LocalPlatformBr);

            var errText = "The certificate chain was issued by an authority that is not trusted";
            var errText2 = "qui n'est pas approuv";

            // Matches a failed '#requires' in a .ps1 script that names the SqlServer module. The
            // hint includes the PowerShell path read from runtime.powershell.path in the component
            // XML; if that node is absent, the path is left blank.
            if (strErr.IndexOf(".ps1") >= 0 && strErr.IndexOf("#requires", StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                strErr.IndexOf("statements of the script are missing: SqlServer", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                result += Config.LocalPlatformBr;
                result += "'SqlServer' module seems missing in your PowerShell configuration. " + Config.LocalPlatformBr;
                var powerShellPath = xmlComposantRuntime.SelectSingleNode("/module/runtime.powershell.path")?.InnerText;
                result += "Please launch PowerShell (" + powerShellPath + ") and enter this command : " + Config.LocalPlatformBr;
                result += strCommand;
            }

            // A .ps1 '#requires' failure that mentions SimplySql gets the SimplySql install
            // command, with no minimum version.
            if (strErr.IndexOf(".ps1") >= 0 && strErr.IndexOf("#requires", StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                     strErr.IndexOf("SimplySql", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                result += Config.LocalPlatformBr;
                result += "'SqlServer' module seems missing in your PowerShell configuration. " + Config.LocalPlatformBr;
                var powerShellPath = xmlComposantRuntime.SelectSingleNode("/module/runtime.powershell.path")?.InnerText;
                result += "Please launch PowerShell (" + powerShellPath + ") and enter this command : " + Config.LocalPlatformBr;
                string strCommand1 = "Install-module SimplySql -Scope AllUsers" + Config.LocalPlatformBr;
                result += strCommand1;
            }
            else if (strErr.IndexOf("Write-Error", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                // Only a Write-Error that contains either certificate-chain text (errText or
                // errText2) produces the module-version hint.
                if (strErr.IndexOf(errText, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                    strErr.IndexOf(errText2, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // "??" stands in the message until the installed version is known, and is
                    // later swapped for that version by Replace.
                    var psModuleInstalledVersion = "??";
                    string errMessage = Config.LocalPlatformBr +
                                        "Please ensure the PowerShell SqlServer module is installed with the correct version." + Config.LocalPlatformBr;
                    errMessage += $"Installed Version: {psModuleInstalledVersion}, Required Version: {sqlServerRequirement?.PowershellModulesMinVersion}{Config.LocalPlatformBr}";
                    errMessage += "Example PowerShell Command:" + Config.LocalPlatformBr;
                    errMessage += strCommand + Config.LocalPlatformBr;

                    if (sadfsqCli != null)
                    {
                        // Asks the server for the installed SqlServer module version. The version
                        // is treated as correct when the output contains the required minimum
                        // version as a substring. For example, output "21.1.18256" passes against
                        // a requirement of 21.1.18256.
                        sadfsqCli.RunPsCoreCommand("(get-installedModule -Name SqlServer).Version", out var result1, out var errString);
                        var versionIsOk = result1.IndexOf(sqlServerRequirement.PowershellModulesMinVersion.ToString(), StringComparison.InvariantCultureIgnoreCase) >= 0;
                        // When the probe itself fails, its error is reported along with the
                        // generic hint, which still shows "??".
                        if (!string.IsNullOrEmpty(errString))
                        {
                            result += Config.LocalPlatformBr + "Unable to retrieve SqlServer module installation information. Error: " + errString + Config.LocalPlatformBr;
                            result += errMessage;
                        }
                        else if (!versionIsOk && !string.IsNullOrEmpty(result1))
                        {
                            result += errMessage.Replace(psModuleInstalledVersion, result1.Replace(Config.LocalPlatformBr, ""));
                        }
                    }
                    else
                    {
                        result += errMessage;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps a value in single quotes so a POSIX shell reads it as one literal word. Each
        /// embedded quote becomes '\'' (close, escaped quote, reopen). For example, ab'c becomes
        /// 'ab'\''c', and null becomes ''.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Returns AdxServer.CST_RESPONSE_OK, ERR_UNKNOWN_DATABASE_TYPE, or the failing status from
        /// a remote step. The order is fixed: run the create-user script, analyse its logs, verify
        /// the schema, optionally rebuild the adx file, then produce the PostgreSQL files.
        /// </summary>
        private string RunCreateUserMainUnix()
        {
            string adxCreateX3 = GetCreateUserScriptName(ParentFldNameMain);
            var solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            string cmdBuild;
            // pfSep is used only for traces and the log path. The command line itself always uses
            // "/", because this path targets Unix.
            string pfSep = AdxAdmSolution.AdxSadfsqCli.PfSeparator;

            TraceHelper.Info("Launching '" + RemoteMainFolderDir + pfSep + "FILPLAT" + pfSep + adxCreateX3 + ".sh' ... (LibAdm.RunCreateUserMainUnix)");
            // DbType is compared in upper case, and a null DbType falls to default. An unknown
            // type returns before anything runs on the server.
            switch (DbType?.ToUpper())
            {
                case "AZUREPOOL":
                case "SQLSERVER":
                    // SQLSERVER and AZUREPOOL pass the internal password and the database folder
                    // password. Script output is redirected to a .tra file beside the script,
                    // which the analysis below reads.
                    cmdBuild = RemoteMainFolderDir + "/FILPLAT/" + adxCreateX3 + ".sh " +
                               QuoteShellArgument(SqlInternalPwd) + " " + QuoteShellArgument(solutionHelper.GetSqlServerDbFolderPwd()) +
                               " > " + RemoteMainFolderDir + "/FILPLAT/" + adxCreateX3 + ".tra";
                    break;
                case "ORACLE":
                    // ORACLE passes three arguments in this order: system password, internal
                    // password, folder password. This matches the manual command shown later by
                    // CreateUserMainUnixAnalyzeErrors.
                    cmdBuild = RemoteMainFolderDir + "/FILPLAT/" + adxCreateX3 + ".sh " +
                                QuoteShellArgument(solutionHelper.GetOracleSystemPwd()) + " " + QuoteShellArgument(solutionHelper.GetOracleInternalPwd()) + " " +
                               QuoteShellArgument(solutionHelper.GetSqlServerDbFolderPwd()) +
                               " > " + RemoteMainFolderDir + "/FILPLAT/" + adxCreateX3 + ".tra";
                    break;
                case "AURORAPGSQL":
                    cmdBuild = RemoteMainFolderDir + "/FILPLAT/" + adxCreateX3 + ".sh " +
                               QuoteShellArgument(SqlInternalPwd) + " " + QuoteShellArgument(solutionHelper.GetAuroraDbFolderPwd()) +
                               " > " + RemoteMainFolderDir + "/FILPLAT/" + adxCreateX3 + ".tra";
                    break;
                default:
                    TraceHelper.Error("Unknown database type : " + DbType + "  (LibAdm.RunCreateUserMainUnix)");
                    return "ERR_UNKNOWN_DATABASE_TYPE";
            }

            // The temporary log folder defaults to component.runtime.path + "/tmp".
            // runtime.adxd.tmpdir replaces it only when it is present and not blank.
            string remoteCmdSubstituteTempPath = XmlComposantRuntime.SelectSingleNode("module/component.runtime.path").InnerText + "/tmp";
            if (!string.IsNullOrEmpty(XmlComposantRuntime.SelectSingleNode("module/runtime.adxd.tmpdir")?.InnerText?.Trim()))
            {
                remoteCmdSubstituteTempPath = XmlComposantRuntime.SelectSingleNode("module/runtime.adxd.tmpdir")?.InnerText?.Trim();
            }

            string traceFileToAnalyze = RemoteMainFolderDir + pfSep + "FILPLAT" + pfSep + adxCreateX3 + ".tra";

            // Any error text marks the run as failed, even when the status is OK. Standard output
            // is discarded because the script already writes to the .tra file.
            string retCmdBuild = AdxAdmSolution.AdxSadfsqCli.RunCmd(cmdBuild, out _, out var msgError);
            var helper = new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper);
            if (retCmdBuild != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(msgError))
            {
                // The default timeout is restored on this early return as well as on the normal
                // path.
                AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                TraceHelper.Error("Error while executing " + adxCreateX3 + ".sh : " + retCmdBuild + ". (LibAdm.RunCreateUserMainUnix)" + Config.LocalPlatformBr + msgError);
                helper.ShowFileContains(traceFileToAnalyze);
                // sadfsqCli is not passed here, so the hint is built without the server-side
                // version probe.
                TraceHelper.Warning(RequireSQLModuleFriendlyMesg(msgError, XmlComposantRuntime, solutionHelper));
                return retCmdBuild;
            }

            // CreateUserMainUnixAnalyzeErrors only logs warnings and never changes the status. It
            // returns the most relevant log path, which is reused in the tablespace error message.
            TraceHelper.Info("Execution of " + adxCreateX3 + ".sh done");

            // Analyze logs for error and warnings to monitor and help to debug
            traceFileToAnalyze = CreateUserMainUnixAnalyzeErrors(
                adxCreateX3,
                solutionHelper,
                remoteCmdSubstituteTempPath,
                traceFileToAnalyze,
                helper);

            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            // A null result from the schema check also fails the comparison and is returned
            // unchanged.
            retCmdBuild = RunVerifSchemaBase(ParentFldNameMain);

            if (retCmdBuild?.ToUpper() != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while creating tablespace. Please check file " + traceFileToAnalyze + " on server. (LibAdm.RunCreateUserMainUnix)");
                helper.ShowFileContains(traceFileToAnalyze);
                return retCmdBuild;
            }

            // When the user already existed and sqlcmd is available, the adx file is rebuilt with
            // the folder password for SQL Server, Azure pool or Aurora. Oracle has no case here.
            if (userAlreadyExists && solutionHelper.HasSqlCmd())
            {
                switch (DbType?.ToUpper())
                {
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        retCmdBuild = solutionHelper.CreateAdxFile(ParentFldNameMain, solutionHelper.GetSqlServerDbFolderPwd(), TraceHelper);
                        break;
                    case "AURORAPGSQL":
                        retCmdBuild = solutionHelper.CreateAdxFile(ParentFldNameMain, solutionHelper.GetAuroraDbFolderPwd(), TraceHelper);
                        break;
                }
            }

            if (DbType?.ToUpper() == "AURORAPGSQL")
            {
                // For Aurora, the result of GeneratePgsFiles becomes the method's result.
                return GeneratePgsFiles(pfSep);
            }

            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Generates the .pgs files only when the local _lstfilplat.pgs.txt is missing or lists no
        /// tables. FILPLAT is generated normally; FILPLATSYS is generated with "-DontCheckData 1".
        /// It then makes sure &lt;ParentFldNameMain&gt;_Misc_pgsql.sql exists in FILPLAT.
        /// </summary>
        private string GeneratePgsFiles(string pfSep)
        {
            var filplatDirectory = GetLocalTempScriptPath();
            var filplatDataFileName = "_lstfilplat.pgs.txt";
            var filplatDataFilePath = filplatDirectory + Config.LocalPlatformSep + filplatDataFileName;
            List<string> tableList = new List<string>();
            if (File.Exists(filplatDataFilePath))
                tableList = GetTableList(filplatDataFilePath, ".pgs");

            var filplatDirPath = RemoteMainFolderDir + pfSep + "FILPLAT";
            if (tableList.Count == 0)
            {
                TraceHelper.Info("Generate .pgs files in folder " + filplatDirPath + ".");
                var pOutput = CreateSrfFilesPowerShell(filplatDirPath, ".pgs");
                TraceHelper.Info(pOutput);

                var filplatSysFolderPath = RemoteMainFolderDir + pfSep + "FILPLATSYS";
                TraceHelper.Info("Generate .pgs files in folder " + filplatSysFolderPath);
                var pOutput2 = CreateSrfFilesPowerShell(filplatSysFolderPath, ".pgs", "-DontCheckData 1");
                TraceHelper.Info(pOutput2);
            }

            var filePgs = ParentFldNameMain + "_Misc_pgsql.sql";
            var remoteFilePath = filplatDirPath + pfSep + filePgs;

            // When the server does not report the file as present, the file is filled from the
            // embedded resource whose name is the namespace prefix plus "_" and the file name. A
            // failed upload returns its status.
            if (AdxAdmSolution.AdxSadfsqCli.IsFileExist(remoteFilePath) != AdxServer.CST_RESPONSE_OK)
            {
                var content = ParseHelper.ReadResource(typeof(ModuleSolution), "BeldeLix.Console.Solution.Configurators._" + filePgs);
                var strOk = AdxAdmSolution.AdxSadfsqCli.PutFile(remoteFilePath, content);
                if (strOk != AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Could NOT put file '" + remoteFilePath + "' (RunCreateUserMainUnix)");
                    return strOk;
                }

                TraceHelper.Info("File '" + remoteFilePath + "' created");
            }

            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Switches on AdxSolution.ComponentDatabase.Type exactly as stored, not upper-cased like
        /// DbType. Returns the path of the last log examined. For ORACLE and unknown types, that
        /// stays the .tra path it received.
        /// </summary>
        private string CreateUserMainUnixAnalyzeErrors(
            string adxCreateX3,
            SolutionHelper solutionHelper,
            string tmpDir,
            string traceFileToAnalyze,
            AdxAdmFileHelper helper)
        {
            string dbms = AdxSolution.ComponentDatabase.Type;
            switch (dbms)
            {
                case "ORACLE":
                    // Prints the matching lines of the .tra file. A positive match count adds the
                    // Oracle log path from tmpDir and the manual command.
                    if (helper.AnalyzeLogsShowWarning(traceFileToAnalyze,
                            new List<string> { "ERROR:", "Unknown" },
                            2) > 0)
                    {
                        string adcrapora = tmpDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "adcrapora_" + ParentFldNameMain + ".log";
                        TraceHelper.Warning("Please check the above error(s), file '" + traceFileToAnalyze + "' and '" + adcrapora + "',  or launch manually this script to create X3 user: " +
                                            RemoteMainFolderDir + "/FILPLAT/" + adxCreateX3 + ".sh [OracleSystemPwd] [OracleInternalPwd] [DbFolderPwd] ");
                    }

                    break;
                case "AZUREPOOL":
                case "SQLSERVER":
                    // The .tra file is scanned first. The SQL log scanned next depends on the
                    // runtime: adcrapss7_<folder>.log before R095,
                    // create-application-sql_<folder>.log from R095 on.
                    helper.AnalyzeLogsShowWarning(traceFileToAnalyze,
                        new List<string> { "Sqlcmd: Error:" }, 1);
                    traceFileToAnalyze = tmpDir + "/adcrapss7_" + ParentFldNameMain + ".log";
                    if (solutionHelper.RuntimeSuperiorOrEqualsToR095())
                    {
                        traceFileToAnalyze = tmpDir + "/create-application-sql_" + ParentFldNameMain + ".log";
                    }

                    // Any match on sqlcmd errors or server "Msg " lines adds advice that names the
                    // adcrapss7 .sql script to run by hand.
                    if (helper.AnalyzeLogsShowWarning(traceFileToAnalyze,
                            new List<string> { "Sqlcmd: Error:", "Msg " },
                            1) > 0)
                    {
                        TraceHelper.Warning("Please check the above error(s) in file " + traceFileToAnalyze + ", or launch manually this sqlscript to create X3 user: " +
                                            tmpDir + "/adcrapss7_" + ParentFldNameMain + ".sql");
                    }

                    break;
                case "AURORAPGSQL":
                    // Aurora skips the .tra file and scans create-application-pgs_<folder>.log for
                    // "Error:".
                    traceFileToAnalyze = tmpDir + "/create-application-pgs_" + ParentFldNameMain + ".log";
                    if (helper.AnalyzeLogsShowWarning(traceFileToAnalyze,
                            new List<string> { "Error:" },
                            1) > 0)
                    {
                        TraceHelper.Warning("Please check the above error(s) in file " + traceFileToAnalyze + ", or launch manually this sqlscript to create X3 user: " +
                                            tmpDir + "/adcrappgs_" + ParentFldNameMain + ".sql");
                    }

                    break;
                default:
                    TraceHelper.Error("Unknown database type : " + AdxSolution.ComponentDatabase.Type + "  (LibAdm.RunCreateUserMainUnix)");
                    break;
            }

            return traceFileToAnalyze;
        }

        /// <summary>
        /// Compute the dos command to perform val fil
        /// </summary>
        private string GetValFilMainCommandDataNT(string filplatDirectory, List<string> tableList,
            string groupName, bool importData = true)
        {
            // With one table and no group name, the table name is used as the group name.
            if (string.IsNullOrEmpty(groupName) && tableList.Count == 1)
            {
                groupName = tableList[0];
            }

            // The script is written line by line through a StringWriter, so lines end with the
            // host's Environment.NewLine.
            StringBuilder cmdBuild = new StringBuilder();
            StringWriter strw = new StringWriter(cmdBuild);

            // The batch header sets BASE, FOLDER and PLAT, loads the runtime environment from
            // env.bat, and moves into FIL, where every VALFIL call below runs.
            strw.WriteLine("REM Set base paths");
            strw.WriteLine("set BASE=" + RemoteMainFolderDir);
            strw.WriteLine("set FOLDER=%BASE%\\FIL");
            strw.WriteLine("set PLAT=%BASE%\\FILPLAT");
            strw.WriteLine("Call \"" + X3RuntimeDir + "\\bin\\env.bat\"");
            strw.WriteLine("Cd \"" + RemoteMainFolderDir + "\\FIL\"");

            // Verbose mode makes the final VALFIL run with -h instead of -s.
            bool verbose = SolutionHelper.ValfilVerbose();

            int i = 0;
            foreach (string tableName in tableList)
            {
                strw.WriteLine("Echo " + ParentFldNameMain + "@" + tableName);
                // An old per-table .tra is deleted first so the later 'type' shows only this run's
                // output.
                strw.WriteLine("del /F /Q " + RemoteMainFolderDir + "\\FIL\\" + tableName + ".tra > NUL 2>&1");

                if (importData)
                {
                    // When the table's .fde already exists in FIL, the SRF files are copied and
                    // VALFIL -n and VALFIL -d run on the existing table before the new files
                    // arrive. In these format strings {1} is the table name, and {0} is unused.
                    strw.WriteLine("If Exist \"{0}\\FIL\\{1}.fde\" (", RemoteMainFolderDir, tableName);
                    strw.WriteLine(CopySrfFilesToFilDirCommon(filplatDirectory, RemoteMainFolderDir, tableName));

                    strw.WriteLine(" VALFIL -n " + ParentFldNameMain + " {1}", RemoteMainFolderDir, tableName);
                    strw.WriteLine(" VALFIL -d " + ParentFldNameMain + " {1}", RemoteMainFolderDir, tableName);
                    strw.WriteLine(")");

                    strw.WriteLine("");
                    // The SRF files, .dat and .fde are then always copied from the source folder
                    // into FIL, overwriting the old ones.
                    strw.WriteLine(CopySrfFilesToFilDirCommon(filplatDirectory, RemoteMainFolderDir, tableName));
                    strw.WriteLine("Copy \"{0}\\{1}.dat\" \"{2}\\FIL\\{1}.dat\"", filplatDirectory, tableName, RemoteMainFolderDir);
                    strw.WriteLine("Copy \"{0}\\{1}.fde\" \"{2}\\FIL\\{1}.fde\"", filplatDirectory, tableName, RemoteMainFolderDir);
                }
                else
                {
                    // Without data import, as in the FILPLATSYS load, only the SRF files are
                    // copied before VALFIL.
                    strw.WriteLine(CopySrfFilesToFilDirCommon(filplatDirectory, RemoteMainFolderDir, tableName));
                }


                strw.WriteLine("If Exist \"{0}\\{1}.cfg\" Copy \"{0}\\{1}.cfg\" \"{2}\\FIL\\{1}.cfg\"", filplatDirectory, tableName, RemoteMainFolderDir);
                strw.WriteLine("VALFIL " + (verbose ? "-h" : "-s") + " " + ParentFldNameMain + " " + tableName + " > " + RemoteMainFolderDir + "\\FIL\\" + tableName + ".tra");

                // In a batch of several tables, the first table's log overwrites <group>.tra and
                // each later one is appended, then the per-table log is deleted. For tables A and
                // B in group G: A.tra goes to G.tra, B.tra is appended to G.tra, and TYPE G.tra
                // prints both at the end.
                if (tableList.Count > 1)
                {
                    strw.WriteLine("type " + RemoteMainFolderDir + "\\FIL\\" + tableName + ".tra  " + (i == 0 ? ">" : ">>") + "  " + RemoteMainFolderDir + "\\FIL\\" + groupName + ".tra  2> nul");
                    strw.WriteLine("Del /F /Q " + RemoteMainFolderDir + "\\FIL\\" + tableName + ".tra > NUL 2>&1");
                }
                else
                {
                    strw.WriteLine("type " + RemoteMainFolderDir + "\\FIL\\" + tableName + ".tra");
                }

                i++;
            }

            if (tableList.Count > 1)
            {
                strw.WriteLine("TYPE " + RemoteMainFolderDir + "\\FIL\\" + groupName + ".tra 2>&1");
            }

            return cmdBuild.ToString();
        }

        /// <summary>
        /// The batch size is computed once and cached in groupedBy. After that, tableCount is
        /// ignored. The default is 10 tables per batch, and 1 in multi-thread mode or when there
        /// are fewer than 100 tables. For example, 150 tables single-threaded gives 10, and 50
        /// tables gives 1.
        /// </summary>
        private int GetGroupedBy(int tableCount)
        {
            if (groupedBy == 0)
            {
                groupedBy = 10;
                if (MultiThreadsMode)
                {
                    groupedBy = 1;
                }

                // - Enable the small tables mode
                if (tableCount < 100)
                {
                    groupedBy = 1;
                }

                if (MultiThreadsMode && tableCount < 200)
                {
                    groupedBy = 1;
                }
            }

            return groupedBy;
        }

        /// <summary>
        /// Show the progression of the table loading
        /// </summary>
        public bool ShowPourcentProgression(string wTable, int totalCount, int progressCounter, int tableListGroupCount, string firstTableName)
        {
            // Returning true tells RunValFilMain that a batch has just closed. The caller then
            // records the next table as the first of the new batch.
            bool showProgression = false;

            // The message is logged only when TriggerImportCommand returns true. That is the same
            // test the caller uses to launch a batch, so one line appears per batch.
            if (TriggerImportCommand(progressCounter, totalCount))
            {
                int groupCount = tableListGroupCount;
                int tableCounter = progressCounter;
                // tableCounter becomes the number of tables loaded before this batch. It is
                // computed by subtracting the batch size once progressCounter has reached it.
                if (progressCounter >= groupCount)
                {
                    tableCounter -= groupCount;
                }

                // Integer percentage. Values from 2 to 99 are raised by one and 1 is shown as 0.
                // For example, total 200, counter 50 and batch 10 give 40*100/200 = 20, shown as
                // 21%.
                int wPos = tableCounter * 100 / totalCount;
                if (wPos > 1 && wPos < 100)
                {
                    wPos++;
                }

                if (wPos == 1)
                {
                    wPos = 0;
                }

                int tableEnCours = tableListGroupCount;

                // When progressCounter is one below totalCount, the percentage is recomputed as
                // the plain value plus one.
                if (totalCount == progressCounter + 1)
                {
                    wPos = tableCounter * 100 / totalCount + 1;
                }

                // When the batch spans several tables, the message shows the first table followed
                // by " -" before the current table.
                string precTab = !string.IsNullOrEmpty(firstTableName) && firstTableName != wTable ? firstTableName + " -" : string.Empty;
                if (MultiThreadsMode)
                {
                    TraceHelper.Info(
                        string.Format("{0:0000}/{1:0000} tables loaded - {2:00}% - {3} tables are being loaded  (multi-threading mode - {4} threads)", tableCounter,
                            totalCount, wPos, tableEnCours, NumberOfThreads));
                }
                else
                {
                    TraceHelper.Info(
                        string.Format("{0:0000}/{1:0000} tables loaded - {2:00}% - {3} tables {4} {5} are being loaded ", tableCounter, totalCount, wPos, tableEnCours,
                            precTab, wTable));
                }

                showProgression = true;
            }

            return showProgression;
        }

        /// <summary>
        /// Counts every line of the file, blank lines included. A final line break does not add a
        /// line.
        /// </summary>
        private int CountLines(string fileTextPath, Encoding encoding)
        {
            int count = 0;
            using (var reader = new StreamReader(fileTextPath, encoding))
            {
                var line = reader.ReadLine();
                while (line != null)
                {
                    count += 1;
                    line = reader.ReadLine();
                }
            }

            return count;
        }

        /// <summary>
        /// Returns "OK", WNG_CHECK_VALFILS when only warnings were seen, ERR_CHECK_VALFILS when any
        /// error was seen, or the valfil test result when that test fails.
        /// </summary>
        private string RunValFilMain()
        {
            DateTime dtBegin = DateTime.Now;

            string filplatDirectory = GetLocalTempScriptPath();

            string wResult;
            string outputResult;
            string errorResult;
            // The separator comes from RuntimePlatform: "/" only for UNIX, "\" otherwise.
            string pfSep = RuntimePlatform?.ToUpper() == "UNIX" ? "/" : "\\";
            SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            // Different methods to load fil, dat and screens. With powerShell or with simple command line
            bool useSrfImportCommandPowerShell = false;
            bool useValFilImportCommandPowerShell = false;
            switch (DbType?.ToUpper())
            {
                case "SQLSERVER":
                    useSrfImportCommandPowerShell = false;
                    break;
                case "AURORAPGSQL":
                    useSrfImportCommandPowerShell = false;
                    break;
                default:
                    useSrfImportCommandPowerShell = false;
                    break;
            }

            // Any valfil test result other than exactly "OK" shows _valfiltest.tra and stops
            // before any table is loaded.
            wResult = CheckValfilCommon(ParentFldNameMain, RemoteMainFolderDir, "FILPLAT", RemoteMainFolderDir + pfSep + "FILPLAT");
            if (wResult != "OK")
            {
                string logFilePath = RemoteMainFolderDir + pfSep + "FILPLAT" + pfSep + "_valfiltest.tra";
                TraceHelper.Error("Error while performing valfil test : " + wResult + ".");
                TraceHelper.Error("Please check file on server : " + logFilePath);

                new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper).ShowFileContains(logFilePath);

                return wResult;
            }

            TraceHelper.Info("Valfil test performed with success.");

            TraceHelper.Info("Database '" + SqlBase + "' loading... ");

            // 1. Import "filplat.xxx"
            string rPathFilplatDirectory = RemoteMainFolderDir + pfSep + "FILPLAT";
            string rPathFilplatSysDirectory = RemoteMainFolderDir + pfSep + "FILPLATSYS";

            var filDataFileName = GetFilPlatFileName(_MainFldName);

            bool hasError = false;
            bool hasErrorOrWarning = false;
            int i = 0;
            // The total used for progress and for the final count is the number of lines in the
            // local data file. The tables actually loaded come from GetTableList with ".dat".
            int totalTables = CountLines(filplatDirectory + Config.LocalPlatformSep + filDataFileName, Encoding.UTF8);

            TraceHelper.Info(totalTables + " table(s) found");
            List<string> tableList1 = new List<string>();
            int tableListGroupCount = 0;
            var tableList = GetTableList(filplatDirectory + Config.LocalPlatformSep + filDataFileName, ".dat");

            // A long timeout is set before the load because each batch can run for a long time.
            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
            if (useValFilImportCommandPowerShell)
            {
                string progression = string.Empty;
                string firstTableName = null;
                var logFilePath = rPathFilplatDirectory + pfSep + _MainFldName + ".log";
                var connectionString = RemoteFoldersDir + pfSep + ParentFldNameMain;
                var dataExtension = GetSrfExtension();
                wResult = GetValFilImportCommandPowerShell(rPathFilplatDirectory, logFilePath, solutionHelper,
                    ParentFldNameMain, connectionString, ref firstTableName, tableList, progression,
                    tableListGroupCount, dataExtension);
                if (wResult != AdxServer.CST_RESPONSE_OK)
                {
                    string tableName = string.Join(", ", tableList.Take(3)) + ",... ";
                    TraceHelper.Error("Error while loading '" + tableName + "' table(s) in database '" + SqlBase + "' : " +
                                      wResult + ". (LibAdm.RunValFilMain)" +
                                      Config.LocalPlatformBr);
                    hasError = true;
                    if (wResult == "ERR_TIMEOUT" || wResult == "ERR_NO_REPLY")
                    {
                        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                    }
                }
            }
            else
            {
                string firstTableName = string.Empty;
                bool showProgression = true;
                // Each table joins tableList1. When TriggerImportCommand fires, the batch becomes
                // one script named by GetGroupName, the group counter advances and the batch is
                // cleared. Tables that do not close a batch leave wResult null, so nothing runs
                // for them.
                foreach (string tableName in tableList)
                {
                    string wGroupTab = tableName;
                    i += 1;
                    if (showProgression)
                    {
                        firstTableName = tableName;
                    }

                    tableList1.Add(tableName);

                    showProgression = ShowPourcentProgression(tableName, totalTables, i, tableList1.Count, firstTableName);

                    if (TriggerImportCommand(i, totalTables))
                    {
                        wGroupTab = GetGroupName(tableList1, tableListGroupCount);

                        // Unix batches use GetValFilMainCommandsUnix; all other platforms get the
                        // batch file from GetValFilMainCommandDataNT.
                        if (RuntimePlatform?.ToUpper() == "UNIX")
                            wResult = GetValFilMainCommandsUnix(ParentFldNameMain, rPathFilplatDirectory, RemoteMainFolderDir, tableList1, wGroupTab);
                        else
                            wResult = GetValFilMainCommandDataNT(rPathFilplatDirectory, tableList1, wGroupTab);

                        tableListGroupCount++;
                        tableList1 = new List<string>();
                    }
                    else
                    {
                        wResult = null;
                    }

                    // Execute load command for table in directory Trt\FILPLAT
                    if (!string.IsNullOrEmpty(wResult))
                    {
                        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                        // CheckValFilErrors updates the status and both flags through ref. The
                        // loop does not stop on an error, so every remaining batch is still
                        // attempted.
                        wResult = AdxAdmSolution.AdxSadfsqCli.RunCmd(wResult, out outputResult, out errorResult);
                        CheckValFilErrors(outputResult, errorResult, pfSep, ref wResult, ref hasErrorOrWarning, ref hasError, wGroupTab);
                    }
                }
            }

            if (!hasError)
            {
                TraceHelper.Info(string.Format("{0} table(s) imported", totalTables));
            }

            // 2. Import "filplatsys.xxx"
            SolutionHelper.ValfilVerbose();
            // FILPLATSYS tables are read with the ".srf" extension.
            var filDataFilePathFilplatSys = GetFilPlatSysFileName();
            var tableList2 = GetTableList(filplatDirectory + Config.LocalPlatformSep + filDataFilePathFilplatSys, ".srf");

            TraceHelper.Info(string.Format("Copying SRF and importing {0} table(s) from FILPLATSYS", tableList2.Count));

            // Import filplatsys tables
            if (useSrfImportCommandPowerShell)
            {
                string progression = "";
                string firstTableName = null;
                var logFilePath = rPathFilplatSysDirectory + pfSep + _MainFldName + ".log";
                var connectionString = RemoteFoldersDir + pfSep + ParentFldNameMain;
                wResult = GetValFilImportCommandPowerShell(rPathFilplatSysDirectory, logFilePath, solutionHelper,
                    ParentFldNameMain, connectionString, ref firstTableName, tableList2, progression,
                    tableListGroupCount, ".sr_");
                if (wResult != AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error($"Error while loading {tableList2} table in database {SqlBase} : {wResult}. (LibAdm.RunValFilMain)" +
                                      Config.LocalPlatformBr);
                    hasErrorOrWarning = true;
                    if (wResult?.IndexOf("ERR_") >= 0)
                    {
                        hasError = true;
                    }
                    if (wResult == "ERR_TIMEOUT" || wResult == "ERR_NO_REPLY")
                    {
                        AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                        AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                    }
                }
            }
            else
            {
                // On this path every FILPLATSYS table goes into one batch, built without data
                // import. Each table only gets its SRF and .cfg files copied before VALFIL.
                var wGroupTabSys = GetGroupName(tableList2, tableListGroupCount);

                if (RuntimePlatform?.ToUpper() == "UNIX")
                    wResult = GetValFilMainCommandsUnix(ParentFldNameMain, rPathFilplatSysDirectory, RemoteMainFolderDir, tableList2, wGroupTabSys, false);
                else
                    wResult = GetValFilMainCommandDataNT(rPathFilplatSysDirectory, tableList2, wGroupTabSys, false);


                // Execute load command for table in directory Trt\FILPLATSYS
                AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                wResult = AdxAdmSolution.AdxSadfsqCli.RunCmd(wResult, out outputResult, out errorResult);
                CheckValFilErrors(outputResult, errorResult, pfSep, ref wResult, ref hasErrorOrWarning, ref hasError, wGroupTabSys);
            }

            if (!hasError)
            {
                TraceHelper.Info(string.Format("{0} table(s) and SRF generated", tableList2.Count));
            }
            
            // The elapsed time covers the valfil test and both load phases, and is printed in
            // TimeSpan's default format.
            DateTime dtEnd = DateTime.Now;
            var dtTime = dtEnd.Subtract(dtBegin);

            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            TraceHelper.Info(string.Format("Database '{0}' loaded in {1}", SqlBase, dtTime));
            // The misc script from FILPLAT runs for SQL Server, Azure pool and Aurora even after
            // load errors. ORACLE and any other type skip it.
            switch (DbType?.ToUpper())
            {
                case "AZUREPOOL":
                case "SQLSERVER":
                    // Launch Misc script
                    LaunchMiscScript(rPathFilplatDirectory);
                    break;
                case "AURORAPGSQL":
                    LaunchMiscScript(rPathFilplatDirectory);
                    break;
                case "ORACLE":
                    // Nothing Do
                    break;
            }

            // An error takes priority over warnings. Success returns the literal "OK".
            if (hasError)
            {
                TraceHelper.Warning("Error(s) detected in '" + SqlBase + "' database loading. (LibAdm.RunValFilMain)");
                return "ERR_CHECK_VALFILS";
            }

            if (hasErrorOrWarning)
            {
                TraceHelper.Warning("Error(s) or warning(s) detected in '" + SqlBase + "' database loading. (LibAdm.RunValFilMain)");
                return "WNG_CHECK_VALFILS";
            }

            TraceHelper.Info("All tables loaded into database '" + SqlBase + "' with no errors. (LibAdm.RunValFilMain)");
            return "OK";
        }
    }
}
