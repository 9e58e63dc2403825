using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Comm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Diagnostics;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using Siccod.CommonDefinitions;
using BeldeLix.Console.Resources.Controls;
using BeldeLix.Console.AdxComponents;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        /// <summary>
        /// Folds one valfil run into isWarning and isError. A timeout or missing reply raises only
        /// isWarning. Any other ERR_ result also raises isError. When the run itself succeeded,
        /// wResu is replaced by the result of the group trace check, and the caller sees that
        /// result.
        /// </summary>
        private void CheckValFilErrors(string strOut, string strErr, string ptSep, ref string wResu, ref bool isWarning, ref bool isError, string groupName)
        {
            // Any error has occured (such as SQL Server's timeout)
            // Some sql errors are issued while the execCmd is a success
            if (wResu != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(strErr?.Trim()))
            {
                isWarning = true;
                if (wResu == "ERR_TIMEOUT" || wResu == "ERR_NO_REPLY")
                {
                    TraceHelper.Error("Error : no answer returned while loading group " + groupName + " in database '" + SqlBase + "': " + wResu + ". " + Config.LocalPlatformBr + strErr);
                    TraceHelper.Debug($"{strOut}  SadfsqClient reply timeout: {AdxAdmSolution.AdxSadfsqCli.GetReplyTimeout()}  sequence timeout: {AdxAdmSolution.AdxSadfsqCli.GetSequenceTimeout()}");
                    //  Remove the forced timeouts
                    AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                    AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                }
                else if (wResu?.IndexOf("ERR_") >= 0)
                {
                    TraceHelper.Error("Error while loading group " + groupName + " in database '" + SqlBase + "': " + wResu + ". " + Config.LocalPlatformBr + strErr);
                    isError = true;
                }
            }
            else
            // Check .tra file to see if something happens whereas SQL Server was OK (hole violation, ...)
            {
                // Same FIL/<group>.tra name the generated script merges into, so the two must stay
                // in step.
                var traFilepath = RemoteMainFolderDir + ptSep + "FIL" + ptSep + groupName + ".tra";
                wResu = CheckValFilTrace(traFilepath);
                if (wResu != AdxServer.CST_RESPONSE_OK)
                {
                    isWarning = true;
                    if (wResu?.IndexOf("ERR_") >= 0)
                    {
                        isError = true;
                    }
                    TraceHelper.Warning("Warning ! Following group or table could not be loaded into database : " + groupName + ". (LibAdm.RunValFilMain)");
                    //  Remove the forced timeouts
                    AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                }
            }
        }

        /// <summary>
        /// This function divides the number of imports into several groups depending on the number of tables
        /// And determines if the command should be executed on those conditions:
        /// * If we are at the first table in the command, we should not execute
        /// * if the value is in the list of division, execute that command
        /// * if we are in the last division, we need to import all tables that can't be divided.
        /// </summary>
        /// <param name="progressCounter">The index of the table from which the import is located</param>
        /// <param name="totalCount">The total number of tables</param>
        /// <returns>Whether we need to trigger the import now or not </returns>
        private bool TriggerImportCommand(int progressCounter, int totalCount)
        {
            if (progressCounter == 0) //dont execute at the first table to avoid a big files
                return false;

            // group must be between 1 and totalCount, or the division or modulo below throws
            // DivideByZeroException. Example: totalCount 10 and group 3 give tablesGrouped 3.
            // Counter 3 triggers and 6 triggers. Counter 9 is held back because 10 % 3 != 0 and 9
            // > 6. Counter 10 triggers as the last table.
            int group = GetGroupedBy(totalCount);
            int tablesGrouped = totalCount / group;

            bool isNumberToDivide = progressCounter % (totalCount / group) == 0; //if value is inside the list of numbers that can be divided the total
            bool isLastGrp = progressCounter > tablesGrouped * (group - 1); //takes the last group to execute all the remainded files

            bool trigger = (progressCounter > 0 && isNumberToDivide);
            if (progressCounter == totalCount)
            {
                return true;
            }

            //if the total count can´t be divided in the group By equally and we are in the last group then wait for the last table
            if (totalCount % group != 0 && isLastGrp)
                trigger = false;
            return trigger;
        }

        private string GetValFilMainCommandsUnix(string folderToImport, string filplatDir, string wFldDirImport, List<string> tableList , string groupName, bool importData = true)
        {
            // groupName is the table name when there is only one table in the group, as in GetGroupName
            if (tableList.Count == 1)
            {
                groupName = tableList[0];
            }

            //  Get valfil verbose option
            var wValVerbose = SolutionHelper.ValfilVerbose();

            var sWriter = new System.Text.StringBuilder();
            using (var txtWriter = new StringWriter(sWriter))
            {
                // Lines end with \n rather than Environment.NewLine because the script runs under
                // sh while this code runs on Windows.
                txtWriter.Write("#!/bin/sh\n");
                // The runtime .profile is sourced before the exports so they take precedence over
                // it, and valfil then runs in that environment.
                txtWriter.Write(". " + X3RuntimeDir + "/.profile\n");
                txtWriter.Write("export ADXDIR=" + X3RuntimeDir + "\n");
                if (!string.IsNullOrEmpty(OraSid))
                {
                    txtWriter.Write("export ORACLE_SID=" + OraSid + "\n");
                }
                txtWriter.Write("export ORACLE_HOME\n");
                txtWriter.Write("cd " + wFldDirImport + "/FIL\n");
                txtWriter.Write(" \n");
                txtWriter.Write("# Import " + folderToImport + " folder\n");
                txtWriter.Write("# Source directory: " + filplatDir + "\n");
                txtWriter.Write("# Logs: " + wFldDirImport + "/FIL/" + groupName + ".tra" + "\n");
                txtWriter.Write(" \n");

                //Join all table names with spaces
                string joinedTables = string.Join(" ", tableList.Select(t => (t ?? "")));

                txtWriter.Write("output_file=\"" + wFldDirImport + "/FIL/" + groupName + ".tra\"" + "\n");
                // The group trace is truncated once, before the loop, so the merge below always
                // appends to an empty file.
                txtWriter.Write("> \"$output_file\"  # Empty the output file if it exists\n");
                txtWriter.Write("\n");
                txtWriter.Write("TABLES=\"" + joinedTables + "\"\n");
                txtWriter.Write("\n");

                // Shell foreach loop over list
                txtWriter.Write("for TABLE in ${TABLES}\n");
                txtWriter.Write("do" + "\n");
                txtWriter.Write("  echo \"" + folderToImport + "@${TABLE}\"" + "\n");
                // Each table trace is removed so the >> appends below start from an empty file.
                txtWriter.Write("  rm -f " + "\"" + wFldDirImport + "/FIL/" + "${TABLE}" + ".tra\"" + "  > /dev/null 2>&1\n");

                if (importData)
                {
                    // only check the .FDE file if we have one
                    txtWriter.Write("  if [ -f " + wFldDirImport + "/FIL/${TABLE}.fde ]; then\n");
                    txtWriter.Write(CopySrfFilesToFilDirCommon(filplatDir, wFldDirImport, "${TABLE}"));
                    txtWriter.Write("   valfil -n " + folderToImport + " " + "${TABLE}" + " >> \"" + wFldDirImport + "/FIL/" + "${TABLE}" + ".tra\" 2>&1\n");  //  Prepare valfil directory
                    txtWriter.Write("   valfil -d " + folderToImport + " " + "${TABLE}" + " >> \"" + wFldDirImport + "/FIL/" + "${TABLE}" + ".tra\"  2>&1\n"); //  Clean up previous valfil
                    txtWriter.Write("  fi\n");
                    txtWriter.Write("\n");

                    txtWriter.Write(CopySrfFilesToFilDirCommon(filplatDir, wFldDirImport, "${TABLE}"));

                    // use a hard link on non win platforms to save space. Fallback to simple copy if hard link fails
                    txtWriter.Write("# Save space by creating hard link if possible, otherwise simple copy\n");
                    txtWriter.Write(" if [ -f \"" + filplatDir + "/" + "${TABLE}" + ".dat" + "\" ]; then\n");
                    // ln fails when the source and work directories are on different file systems.
                    // Its message is discarded and only the exit status decides whether to copy. A
                    // hard link shares data with the source, so writes through the work .dat reach
                    // the export file.
                    txtWriter.Write("  ln -f \"" + filplatDir + "/" + "${TABLE}" + ".dat" + "\" \"" + wFldDirImport + "/FIL/" + "${TABLE}" + ".dat" + "\" 2>/dev/null\n");
                    txtWriter.Write("  if [ $? -ne 0 ]; then\n");
                    txtWriter.Write("  cp -f \"" + filplatDir + "/" + "${TABLE}" + ".dat" + "\"  \"" + wFldDirImport + "/FIL/" + "${TABLE}" + ".dat" + "\"\n"); //  Copy plat file into work directory
                    txtWriter.Write("  fi\n");
                    txtWriter.Write(" fi\n");
                    // ${TABLE} is passed as a format argument, not written into the format string.
                    // Written there, its braces would be read as a format item and raise
                    // FormatException.
                    txtWriter.Write("  cp -f \"{0}/{1}.fde\"  \"{2}/FIL/{1}.fde\"\n", filplatDir, "${TABLE}", wFldDirImport);  //  Copy desc file
                }
                else // just copy the desc and other files
                {
                    txtWriter.Write(CopySrfFilesToFilDirCommon(filplatDir, wFldDirImport, "${TABLE}"));
                }
                txtWriter.Write("  if [ -f {0}/{1}.cfg ]\n", filplatDir, "${TABLE}");
                txtWriter.Write("  then cp -f \"{0}/{1}.cfg\"  \"{2}/FIL/{1}.cfg\"\n", filplatDir, "${TABLE}", wFldDirImport);  //  Copy INI parameter file if exists
                txtWriter.Write("  fi\n");

                // Unlike the -n and -d calls, stderr is not redirected here, so it goes to the
                // script's own stderr.
                txtWriter.Write("  valfil " + (wValVerbose ? "-h" : "-s") + "  " + folderToImport + " " + "${TABLE}" + "  >>  \"" + wFldDirImport + "/FIL/" + "${TABLE}" + ".tra\"\n");
                txtWriter.Write("done" + "\n");
                txtWriter.Write("\n");

                // Consolidate .tra files if more than one table in the group
                if (tableList.Count > 1)
                {
                    txtWriter.Write("for TABLE in ${TABLES}\n");
                    txtWriter.Write("do\n");
                    // Consolidate the trace files in one group trace file
                    txtWriter.Write(" tra_file=\"" + wFldDirImport + "/FIL/${TABLE}.tra\"\n");
                    txtWriter.Write(" if [ -s \"$tra_file\" ]; then\n");
                    txtWriter.Write(" echo \"# ${TABLE}.tra\" >> \"$output_file\"\n");
                    txtWriter.Write(" cat \"$tra_file\" >> \"$output_file\"\n");
                    txtWriter.Write(" echo \"\" >> \"$output_file\"\n");
                    txtWriter.Write(" fi\n");
                    txtWriter.Write("done\n");
                }
                // Output all the import trace information
                txtWriter.Write("cat " + wFldDirImport + "/FIL/" + groupName + ".tra" + "\n");
            }
            return sWriter.ToString();
        }

        /// <summary>
        /// Runs the Misc SQL script and returns the raw run result. SQL errors found only in the
        /// output ("Msg 208" or "Invalid", any case) are logged as a warning while the result stays
        /// OK.
        /// </summary>
        private string LaunchMiscScript(string wRepFilplat)
        {
            var solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
            string sqlFilename = string.Empty;
            string execCmd = CallMiscSqlScript(wRepFilplat, (solutionHelper.IsLinuxRuntimePlatform()? "/": "\\"), solutionHelper, ref sqlFilename);
            TraceHelper.Info("Launching '" + sqlFilename + "'. (LibAdm.LaunchMisc)");
            // MISC scripts may be long...leave them run in their separated sessions.
            AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = false;
            string wResu;
            string strOut;
            string strErr;
            wResu = AdxAdmSolution.AdxSadfsqCli.RunCmd(execCmd, out strOut, out strErr);
            AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = true;
            if (Config.GDEBUG)
            {
                string hiddenCmd = execCmd;
                if (!string.IsNullOrEmpty(SqlInternalPwd))
                {
                    // Mask the shell-escaped form first. When the password ends in a backslash,
                    // the raw value is a prefix of the escaped one, so masking the raw value first
                    // would leave the extra backslash after "<hidden>".
                    hiddenCmd = hiddenCmd.Replace(EscapeDoubleQuotedShellValue(SqlInternalPwd), "<hidden>").Replace(SqlInternalPwd, "<hidden>");
                }
                TraceHelper.Debug("Command:\n" + hiddenCmd);
            }
            // Look for not executed command or response errors like SQL Server's timeout
            if (wResu != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(strErr))
            {
                TraceHelper.Error("Error while launching " + sqlFilename + " : " + wResu + ". (LibAdm.LaunchMisc)" + Config.LocalPlatformBr + strErr);
                if (wResu == "ERR_TIMEOUT" || wResu == "ERR_NO_REPLY")
                {
                    //Try to reset the connection and that comman
                    AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                    AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
                }
            }
            // Some sql errors are issued while the execCmd is a success
            else
            {
                // Log and check for sql error messages that means th script didn't executed successfully
                if (!string.IsNullOrEmpty(strOut))
                {
                    if (Config.GDEBUG)
                    {
                        TraceHelper.Debug(sqlFilename + " output : " + strOut);
                    }
                    // Process sql errors that have been reported on strOut through response HeaderType.Report
                    if (strOut.IndexOf("Msg 208", System.StringComparison.CurrentCultureIgnoreCase) >= 0
                        || strOut.IndexOf("Invalid", System.StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        TraceHelper.Warning("Error while executing script " + sqlFilename + ": " + Config.LocalPlatformBr + " " + strOut);
                    }
                    else
                    {
                        TraceHelper.Info(sqlFilename + " executed.");
                    }
                }
                else
                {
                    TraceHelper.Info(sqlFilename + " executed successfully. (LibAdm.LaunchMisc)");
                }
            }
            return wResu;
        }

        /// <summary>
        /// Escapes a value written between double quotes in a shell command
        /// </summary>
        private static string EscapeDoubleQuotedShellValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Backslash is escaped first so the backslashes added before ", $ and ` are not
            // doubled again. Example: a"b$c becomes a\"b\$c. Null or empty values are returned
            // unchanged.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        /// <summary>
        /// Builds the command for the current DbType and sets sqlFilename to the script it runs.
        /// Any other or null DbType returns an empty command and leaves sqlFilename as passed in.
        /// </summary>
        private string CallMiscSqlScript(string wRepFilplat, string pfSep, SolutionHelper solutionHelper, ref string sqlFilename)
        {
            string sqlCommand = string.Empty;
            //  Password as written into the command line
            string shellPwd = EscapeDoubleQuotedShellValue(SqlInternalPwd);
            // sqlcmd gets the escaped password only on UNIX, where the line is parsed by sh.
            // Elsewhere it gets the raw value. The PGPASSWORD export below always uses the escaped
            // form because it is shell syntax.
            string cmdPwd = (RuntimePlatform == "UNIX") ? shellPwd : SqlInternalPwd;
            switch (DbType?.ToUpper())
            {
                case "AZUREPOOL":
                    sqlCommand = "\"" + solutionHelper.GetSqlCmdPath() + "\" -S " + solutionHelper.GetSqlInstanceString(DatabaseServer, SqlInstance, false)
                        + " -U " + solutionHelper.GetSqlServerLogin() + " -P \"" + cmdPwd + "\" -d " + SqlBase + " -i ";
                    // Falls back to _Misc.sql when _Misc_full.sql is absent on the server.
                    var azureMiscFilePath = wRepFilplat + pfSep + _MainFldName + "_Misc_full.sql";
                    //  Fall back to the standard Misc SQL file
                    if (AdxAdmSolution.AdxSadfsqCli.IsFileExist(azureMiscFilePath) != AdxServer.CST_RESPONSE_OK)
                    {
                        azureMiscFilePath = wRepFilplat + pfSep + _MainFldName + "_Misc.sql";
                    }
                    sqlCommand = sqlCommand + " \"" + azureMiscFilePath + "\"";
                    sqlFilename = azureMiscFilePath;
                    break;
                case "SQLSERVER":
                    //  Set MISC SQL file path
                    string netConnSqlServerPath = solutionHelper.GetSqlInstanceString(DatabaseServer, SqlInstance, false);
                    if (RuntimePlatform == "UNIX")
                    {
                        // On UNIX the command goes through sh, where an unquoted backslash escapes
                        // the next character. Doubling keeps each backslash of the instance
                        // string.
                        netConnSqlServerPath = netConnSqlServerPath.Replace(@"\", @"\\");   //  Escape back slashe character
                    }
                    sqlCommand = "\"" + solutionHelper.GetSqlCmdPath() + "\" -S " + netConnSqlServerPath + " ";
                    // sqlcmd -b aborts the batch on an SQL error and returns a nonzero exit code.
                    sqlCommand += " -b ";
                    sqlCommand += " -U " + solutionHelper.GetSqlServerLogin() + " ";
                    sqlCommand += " -P \"" + cmdPwd + "\" -d " + SqlBase + " ";
                    // The -C option trusts the server certificate, otherwise login may fail
                    sqlCommand += " -C ";
                    sqlCommand += " -i ";
                    var sqlMiscFilePath = wRepFilplat + pfSep + _MainFldName + "_Misc.sql";
                    //  Check if the database is a contained database
                    var wContainedDatabase = solutionHelper.GetParameterValue("database.adonix.contained", solutionHelper.AdxSolution.ComponentApplication);
                    // Only a value of "True" (any case) selects _Misc_partial.sql. That file in
                    // turn falls back to _Misc.sql when absent.
                    if (!string.IsNullOrEmpty(wContainedDatabase) && wContainedDatabase.Equals("True", StringComparison.CurrentCultureIgnoreCase))
                    {
                        //  Use alternate Misc SQL file if it exists
                        sqlMiscFilePath = wRepFilplat + pfSep + _MainFldName + "_Misc_partial.sql";
                        if (AdxAdmSolution.AdxSadfsqCli.IsFileExist(sqlMiscFilePath) != AdxServer.CST_RESPONSE_OK)
                        {
                            sqlMiscFilePath = wRepFilplat + pfSep + _MainFldName + "_Misc.sql";
                        }
                    }
                    sqlCommand = sqlCommand + " \"" + sqlMiscFilePath + "\"";
                    sqlFilename = sqlMiscFilePath;
                    break;
                case "AURORAPGSQL":
                    // psql reads the password from PGPASSWORD, so the command is two shell lines:
                    // the export, then psql.
                    string passwd = "export PGPASSWORD=\"" + shellPwd + "\"\n"; //  PGSQL password
                    string wSqlPort = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlport");
                    // -p is added only when a port is set. The _Misc_pgsql.sql file is not checked
                    // for existence.
                    sqlCommand = passwd + "\"" + solutionHelper.GetPSQLCmd() + "\" -h " + solutionHelper.GetPSQLString() + " "
                        + (string.IsNullOrEmpty(wSqlPort) ? "" : " -p " + wSqlPort + " ")
                        + "-d " + SqlBase + " -U " + solutionHelper.GetAuroraPostgreSQLLogin() + " -f \"" + wRepFilplat + pfSep + _MainFldName + "_Misc_pgsql.sql" + "\" ";    //  Use PGSQL SQL file
                    sqlFilename = wRepFilplat + pfSep + _MainFldName + "_Misc_pgsql.sql";
                    break;
                default:
                    //  For other type of database (Oracle, DB2...),
                    //  Some commands can be added here if needed.
                    break;
            }
            return sqlCommand;
        }

        /// <summary>
        /// Returns CST_RESPONSE_OK on success. Returns WNG_CONFIGURE_HTTP when it finished with
        /// warnings (version not read, advanced parameters, restart). Returns
        /// WNG_CANT_CONFIGURE_HTTP when httpd.conf cannot be found, read, cleaned or saved, or the
        /// port cannot be fetched.
        /// </summary>
        private string ConfigureHttpServer()
        {
            var httpdConfFilePath = GetLocalTempScriptPath(true) + Config.LocalPlatformSep + "httpd.conf";
            // Default Apache version
            string apacheVersion = "Apache2";
            // Minor version number used to determine MCP config file name
            int apacheVersionNumber = 4;
            // Is there any error occurs
            var isError = false;
            IAdxComponent componentRef = null;
            string boProxyPass = null;
            // XmlComposantApplication is not the Solution.AdxSolution with a FromXml() method up
            IAdxComponent appComponent = CAdxComponentFactory.GetAdxComponentFromType("APPLICATION", true, Cfg);
            appComponent.FromXml(XmlComposantApplication);

            //  Prepare configuration file directory
            var wApacheHelper = new ApacheHelper(TraceHelper, AdxAdmSolution);
            //  Checking Apache version
            string apacheVersionDesc;
            string strVersionErr;
            // A failure here only marks a warning, and the defaults Apache2 and 4 are kept.
            var wResu = wApacheHelper.GetApacheVersionDesc(out apacheVersionDesc, out strVersionErr, ApacheDir, AdxAdmSolution.AdxSadfsqCli.PfSeparator);
            if (wResu != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(strVersionErr))
            {
                string msg = "Error while retrieving Apache version '" + apacheVersion + "' on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + " : " + wResu + ". (LibAdm.ConfigureHttpServer)" + Config.LocalPlatformBr + strVersionErr;
                TraceHelper.Warning(msg);
                isError = true;
            }
            else
            {
                apacheVersion = wApacheHelper.GetApacheVersion(apacheVersion, ref apacheVersionNumber, apacheVersionDesc);
            }

            string cr = (this.RuntimePlatform?.ToUpper() == "UNIX") ? "\n" : "\r\n";

            //  Remove the '\' character at the end of directory
            if (ApacheDir.EndsWith(AdxAdmSolution.PfSeparator))
            {
                // Only one trailing separator is removed.
                ApacheDir = ApacheDir.Substring(0, ApacheDir.Length - 1);
            }

            // Check and determine the version of the Entreprise Edition of Apache 
            string apacheConfigFilePath = ApacheDir + AdxAdmSolution.PfSeparator + @"conf" + AdxAdmSolution.PfSeparator + @"httpd.conf";
            // conf/httpd.conf is tried first, then httpd.conf directly under ApacheDir.
            wResu = AdxAdmSolution.AdxSadfsqCli.IsFileExist(apacheConfigFilePath);
            //  If can't retrieve the configuration file in specified path
            if (wResu != AdxServer.CST_RESPONSE_OK)
            {
                //  Check if this is the community edition in this case
                apacheConfigFilePath = ApacheDir + AdxAdmSolution.PfSeparator + @"httpd.conf";
                wResu = AdxAdmSolution.AdxSadfsqCli.IsFileExist(apacheConfigFilePath);
                //  If file not found in both existing path
                if (wResu != AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Could not find file " + apacheConfigFilePath + " : " + wResu + ". (LibAdm.ConfigureHttpServer)");
                    return "WNG_CANT_CONFIGURE_HTTP";
                }
            }

            // Get APACHE configuration file
            wResu = AdxAdmSolution.AdxSadfsqCli.GetFile(apacheConfigFilePath, httpdConfFilePath);
            //  Can't get file from Solution
            if (wResu != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Could not read file " + apacheConfigFilePath + " : " + wResu + ". (LibAdm.ConfigureHttpServer)");
                return "WNG_CANT_CONFIGURE_HTTP";
            }
            // Here, the <Apache_rep>/conf/httpd.conf file is retrieved and let at the following location
            TraceHelper.Info("File " + apacheConfigFilePath + " retrieved.");

            //  Backup current httpd.conf
            File.Copy(httpdConfFilePath, httpdConfFilePath + ".bak", true);
            HttpPort = wApacheHelper.FetchHttpPort(ApacheDir, GetLocalTempScriptPath(false));
            // FetchHttpPort reports failure through a WNG_ prefix instead of a port.
            if (HttpPort.StartsWith("WNG_"))
            {
                return "WNG_CANT_CONFIGURE_HTTP";
            }

            bool wApacheAdvancedParams = appComponent.GetBoolValue("application.http.mpm_config");
            //  Remove Special Code Section
            if (CleanHttpConf(httpdConfFilePath, ref isError, appComponent))
            {
                // CleanHttpConf returns true on failure, when the end marker of the section is
                // missing.
                TraceHelper.Error("Could not find end of section #A_D_O_N_I_X_Solution_Alias_END : " + SolutionName + " # (LibAdm.ConfigureHttpServer)" + Config.LocalPlatformBr);
                return "WNG_CANT_CONFIGURE_HTTP";
            }
            //  If it's not a drop solution >> Add Apache alias
            string msgApacheAlias = null;
            // A drop solution only removes the section. componentRef then stays null, so the BO
            // entries are cleared below.
            if (!DropSolution)
            {
                msgApacheAlias = AddApacheAlias(httpdConfFilePath, apacheVersionNumber, ref componentRef, cr);
            }

            if (wApacheAdvancedParams)
            {
                isError = wApacheHelper.ApacheAdvancedParams(httpdConfFilePath, isError, appComponent, cr);
            }

            //  Put modified file as httpd.conf to apache directory
            wResu = AdxAdmSolution.AdxSadfsqCli.CopyFile(httpdConfFilePath, apacheConfigFilePath);
            //  Can't save file on Solution
            if (wResu != AdxServer.CST_RESPONSE_OK)
            {
                var sysHttpdConfFilePath = GetX3RuntimeTmpDir("/") + "/" + "httpd.conf";
                // The retry runs only on UNIX and only when not running as root. It sends the file
                // to the runtime temp directory, then copies it into place with a shell cp.
                if (this.RuntimePlatform?.ToUpper() == "UNIX" && !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                {
                    TraceHelper.Warning($"Retrying as sudoer ({AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser()})...");
                    wResu = AdxAdmAdxInstall.AdxSadfsqCli.CopyFile(httpdConfFilePath, sysHttpdConfFilePath);
                    string strOut, strErr;
                    if (wResu == AdxServer.CST_RESPONSE_OK)
                        wResu = AdxAdmAdxInstall.AdxSadfsqCli.RunUnixCmd($"cp \"{sysHttpdConfFilePath}\" \"{apacheConfigFilePath}\"", true, out strOut, out strErr);
                }
                if (wResu != AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Error when sending file " + apacheConfigFilePath + " on application server " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ": " + wResu + ". (LibAdm.ConfigureHttpServer)");
                    // Give a chance to the administrator if the message too long
                    if (!string.IsNullOrEmpty(msgApacheAlias))
                    {
                        TraceHelper.Warning("Apache configuration file '" + apacheConfigFilePath + "' couldn't be saved on server " + AdxAdmSolution.AdxSadfsqCli.GetHostName());
                        TraceHelper.Warning("You can edit this file manually and add the following lines: ");
                        TraceHelper.Warning(msgApacheAlias);
                        TraceHelper.Warning("Please restart the httpd service after editing the configuration file");
                        // Settings are saved even though the file was not, so they match what the
                        // administrator adds by hand. The return below skips the BO entries and
                        // the restart.
                        XmlComposantApplication.SelectSingleNode("/module/" + "application.http.alias").InnerText = HttpAlias;
                        XmlComposantApplication.SelectSingleNode("/module/" + "application.http.port").InnerText = HttpPort;
                        XmlComposantApplication.SelectSingleNode("/module/" + "application.http.url").InnerText = AdxAdmSolution.GetHostName() + ":" + HttpPort + HttpAlias;
                        if (this.RuntimePlatform?.ToUpper() == "UNIX")
                        {
                            TraceHelper.Warning("sudo systemctl restart httpd");
                        }
                    }
                    return "WNG_CANT_CONFIGURE_HTTP";
                }
            }

            // Save ERP Runtime parameter needed for BO
            if (componentRef != null)
            {
                // Attribute BO Proxypass null, save the new string once the ALIAS ERASE process is ok
                if (XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.proxypass") == null)
                {
                    // Next bloc useless for XML AdxApr
                    XmlComposantApplication.DocumentElement.AppendChild(XmlComposantApplication.CreateElement("application.bo.proxypass"));
                }
                XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.proxypass").InnerText = boProxyPass;
                if (XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.systeme") == null)
                {
                    // Next bloc useless for XML AdxApr
                    XmlComposantApplication.DocumentElement.AppendChild(XmlComposantApplication.CreateElement("application.bo.systeme"));
                }
                // componentRef is set by AddApacheAlias through its ref argument.
                XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.systeme").InnerText = componentRef.ServerName + ":" + componentRef.GetStringValue("busobj.cms.port");
            }
            else
            {
                // Attribute BO Proxypass null, save the new string once the ALIAS ERASE process is ok
                if (XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.proxypass") == null)
                {
                    // Next bloc useless for XML AdxApr
                    XmlComposantApplication.DocumentElement.AppendChild(XmlComposantApplication.CreateElement("application.bo.proxypass"));
                }
                XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.proxypass").InnerText = string.Empty;
                if (XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.systeme") == null)
                {
                    // Next bloc useless for XML AdxApr
                    XmlComposantApplication.DocumentElement.AppendChild(XmlComposantApplication.CreateElement("application.bo.systeme"));
                }
                XmlComposantApplication.SelectSingleNode("/module/" + "application.bo.systeme").InnerText = string.Empty;
            }
            XmlComposantApplication.SelectSingleNode("/module/" + "application.http.alias").InnerText = HttpAlias;
            XmlComposantApplication.SelectSingleNode("/module/" + "application.http.port").InnerText = HttpPort;
            XmlComposantApplication.SelectSingleNode("/module/" + "application.http.url").InnerText = AdxAdmSolution.GetHostName() + ":" + HttpPort + HttpAlias;


            // A failed restart is only a warning.
            if (!RestartApache(apacheVersion))
            {
                isError = true;
            }

            //  Apache server configured with success
            if (!isError)
            {
                TraceHelper.Info("Apache web publication server configured with success.");
                TraceHelper.Info("Check the url http://" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ":" + HttpPort + "/Lornetro_" + SolutionName + "/solution.json");
                return AdxServer.CST_RESPONSE_OK;
            }
            TraceHelper.Info("Apache web publication server configured with warnings. (LibAdm.ConfigureHttpServer)");
            return "WNG_CONFIGURE_HTTP";
        }
    }
}
