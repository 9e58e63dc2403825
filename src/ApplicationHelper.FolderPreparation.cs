/*
 * Prepares a main folder on the application server before it is created or updated. It lists the
 * data files in the server folders and downloads those lists, writes a local shell script that
 * creates the database user or schema, resets server directories, copies the prepared files to the
 * server and runs the main runtime configurator. Every server action goes through
 * AdxAdmSolution.AdxSadfsqCli and returns AdxServer.CST_RESPONSE_OK or another response string,
 * and each method stops at the first response that is not OK and passes it back. RuntimePlatform
 * chooses between Unix and Windows command syntax, and DbType chooses the database branch. BUpdate
 * and BValfil choose between creation and update work, and script generation also sets the shared
 * userAlreadyExists field.
 */
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Solution.Batch.Options;
using BeldeLix.Console.Solution.Configurators;
using BeldeLix.Console.Solution.Exploitation.Actions.Create;
using BeldeLix.Console.Solution.Exploitation.Services.BatchServices;
using BeldeLix.Console.Solution.Exploitation.Services.Trace;
using BeldeLix.Console.Solution.Exploitation.Services.Validation;
using BeldeLix.Console.Traces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        /// <summary>
        /// Builds listing files on the server and downloads each one into scriptsPath: the .dat
        /// files of wRepFilplat and the .srf files of wRepFilPlatSys, plus the .pgs files when
        /// DbType is "AURORAPGSQL". For each listing, RunCmd writes it into the listed folder and
        /// GetFile then copies it to the local path. Returns CST_RESPONSE_OK or the first failing
        /// response from the .dat or .srf steps.
        /// </summary>
        private string GenerationScriptsApplilstFilPlatCommon(string scriptsPath,
                                                              string wRepFilplat,
                                                              string wRepFilPlatSys,
                                                              string pfSep,
                                                              SolutionHelper solutionHelper)
        {
            // The first listing name depends on _MainFldName and the second does not, so the two
            // names stay distinct.
            string filPlatFileName = GetFilPlatFileName(_MainFldName);
            string filPlatSysFileName = GetFilPlatSysFileName();

            TraceHelper.Info("Creation of " + filPlatFileName + " ");
            string strSend = string.Empty;
            // The comparison is null-safe. Any other value, including a null RuntimePlatform,
            // takes the Windows branch.
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                // The newline separates two shell commands sent in a single RunCmd call. Because
                // of the cd, the relative output name puts the listing inside wRepFilplat, which
                // is the path GetFile reads below.
                strSend = "cd " + wRepFilplat + "\nls *.dat > " + filPlatFileName;
            }
            else
            {
                // With /b, dir prints bare file names one per line, the same form as ls, so the
                // downloaded listing has one layout on either platform.
                strSend = "dir \"" + wRepFilplat + "\\*.dat\" /b > \"" + wRepFilplat + pfSep + filPlatFileName;
            }
            string response, errorText, stdOutput;

            // Success needs both an OK response and empty error text, because a command can return
            // OK while still writing to its error stream.
            response = AdxAdmSolution.AdxSadfsqCli.RunCmd(strSend, out stdOutput, out errorText);
            if (response == AdxServer.CST_RESPONSE_OK
                && string.IsNullOrEmpty(errorText))
            {
                TraceHelper.Info("Tables list from FILPLAT in main folder created. (LibAdm.GenerationScriptsApplilstFilPlatCommon)");
            }
            else
            {
                TraceHelper.Error("Error while creating tables list from FILPLAT in main folder : " + response + ". (LibAdm.GenerationScriptsApplilstFilPlatCommon)" + Config.LocalPlatformBr + errorText);
                // When no .dat file exists, dir reports "File Not Found". This case-insensitive
                // match adds a hint that the data folder has to be exported first, but the method
                // still returns the failing response.
                if (errorText.IndexOf("File Not Found", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    TraceHelper.Warning("No data in folder " + wRepFilplat + ". No file [" + wRepFilplat + pfSep + "*.dat] found. You need to export the original data folder to be able to import it.");
                }
                return response;
            }
            // The remote path is joined with the server separator pfSep, and the local path with
            // Config.LocalPlatformSep.
            response = AdxAdmSolution.AdxSadfsqCli.GetFile(wRepFilplat + pfSep + filPlatFileName, scriptsPath + Config.LocalPlatformSep + filPlatFileName);
            if (response != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while retrieving tables list from FILPLAT in main folder : " + response + ". (LibAdm.GenerationScriptsApplilstFilPlatCommon)");
                return response;
            }
            TraceHelper.Info("Creation of " + filPlatSysFileName);
            // Same two steps as the .dat listing, this time for the .srf files of the system
            // folder.
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                strSend = "cd " + wRepFilPlatSys + "\nls *.srf > " + filPlatSysFileName;
            }
            else
            {
                strSend = "dir \"" + wRepFilPlatSys + "\\*.srf\" /b > \"" + wRepFilPlatSys + "\\" + filPlatSysFileName + "\"";
            }

            response = AdxAdmSolution.AdxSadfsqCli.RunCmd(strSend, out stdOutput, out errorText);
            if (response == AdxServer.CST_RESPONSE_OK && errorText == string.Empty)
            {
                TraceHelper.Info("Tables list from FILPLATSYS in main folder created. ");
            }
            else
            {
                TraceHelper.Error("Error while creating tables list from FILPLATSYS in main folder: " + response + ". (LibAdm.GenerationScriptsApplilstFilPlatCommon)" + Config.LocalPlatformBr + errorText);
                return response;
            }
            response = AdxAdmSolution.AdxSadfsqCli.GetFile(wRepFilPlatSys + pfSep + filPlatSysFileName, scriptsPath + Config.LocalPlatformSep + filPlatSysFileName);
            if (response != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while retrieving tables list from FILPLATSYS in main folder (" + filPlatSysFileName + "): " + response + ". (LibAdm.GenerationScriptsApplilstFilPlatCommon)");
                return response;
            }
            // The .pgs listing is needed only for "AURORAPGSQL". A failure in this block is traced
            // at Debug level and never changes the method's result.
            if (DbType?.ToUpper() == "AURORAPGSQL")
            {

                string filPlatPostgreSQLFileName = "_lstfilplat.pgs.txt";
                string bdFilPlatPostgreSQLFileName = wRepFilplat + pfSep + filPlatPostgreSQLFileName;

                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    // The output goes to the absolute path in bdFilPlatPostgreSQLFileName, so the
                    // listing lands in wRepFilplat whatever the cd does.
                    strSend = "cd " + wRepFilplat + "\n"
                            + " ls *.pgs > " + bdFilPlatPostgreSQLFileName;
                }
                else
                {
                    strSend = "dir " + wRepFilplat + pfSep + "*.pgs /b > " + bdFilPlatPostgreSQLFileName;
                }

                response = AdxAdmSolution.AdxSadfsqCli.RunCmd(strSend, out stdOutput, out errorText);
                if (response == AdxServer.CST_RESPONSE_OK
                    && string.IsNullOrEmpty(errorText))
                {
                    TraceHelper.Info(".pgs tables list generated: " + bdFilPlatPostgreSQLFileName);
                    // The GetFile response is stored but not checked, because the method returns
                    // OK below in every case that reaches this point.
                    response = AdxAdmSolution.AdxSadfsqCli.GetFile(bdFilPlatPostgreSQLFileName, scriptsPath + Config.LocalPlatformSep + filPlatPostgreSQLFileName);
                }
                else
                {
                    TraceHelper.Debug("Error while creating .pgs list from " + bdFilPlatPostgreSQLFileName + ": " + response + ". (LibAdm.GenerationScriptsApplilstFilPlatCommon)" + Config.LocalPlatformBr + errorText);
                }
            }
            // Returns the constant rather than response, so a failure in the optional .pgs step
            // does not fail the method.
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Writes adxCreateX3.sh into scriptsPath. The script sources the runtime profile and, when
        /// not in update mode, runs the database tool that creates the folder user, roles or
        /// tablespace. The positional parameters $1, $2 and $3 in the generated commands match the
        /// usage line written in the header. Schema existence is checked through
        /// RunVerifSchemaBase. When a user will be created, the server FIL directory and the
        /// ODBC/ORA files are reset after the file is closed. Returns CST_RESPONSE_OK or the first
        /// error response.
        /// </summary>
        private string GenerationScriptsAppliUnixAdxcreateX3Sh(string scriptsPath,
                                                               string wRepFilplat,
                                                               string adxCreateX3,
                                                               string pfSep,
                                                               SolutionHelper solutionHelper)
        {
            // Set only when the script will create a user, and checked after the writer is closed
            // to decide whether the server directories must be reset.
            bool createUserAdx = false;

            TraceHelper.Info("Creation of " + adxCreateX3 + ".sh. ");

            // The false argument overwrites an existing file. Because of the using block, an early
            // return inside it still closes the file, leaving it partly written.
            using (StreamWriter sw = new StreamWriter(scriptsPath + Config.LocalPlatformSep + adxCreateX3 + ".sh", false, ConfiguratorHelper.Codage_8859_1))
            {
                // The code writes explicit "\n" instead of calling WriteLine, so the script has
                // Unix line endings whatever platform this program runs on.
                sw.Write("#!/bin/sh\n");
                sw.Write("#\n");
                // The header documents the parameters each database tool expects. A DbType outside
                // these cases gets no usage line.
                switch (DbType?.ToUpper())
                {
                    case "ORACLE":
                        sw.Write("# Usage : " + adxCreateX3 + ".sh [system password] [SYS SYSDBA password] [Db Folder password]\n");
                        break;
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        sw.Write("# Usage : " + adxCreateX3 + ".sh [SQLAdmin password:" + solutionHelper.GetSqlServerLogin() + "] [Db Folder password]\n");
                        break;
                    case "AURORAPGSQL":
                        sw.Write("# Usage : " + adxCreateX3 + ".sh [SQLAdmin password:" + solutionHelper.GetAuroraPostgreSQLLogin() + "] [Db Folder password]\n");
                        break;

                }
                sw.Write("#\n");
                // ADXDIR is exported here because later lines of the script refer to
                // ${ADXDIR}/ebin.
                sw.Write(". " + X3RuntimeDir + "/.profile\n");
                sw.Write("export ADXDIR=" + X3RuntimeDir + ";\n");

                // In update mode only the header and the trailer are written, and no database
                // command goes into the script.
                if (!BUpdate)
                {
                    string response;
                    string rolesResponse;
                    string orasidOpt;

                    switch (DbType?.ToUpper())
                    {
                        case "ORACLE":
                            sw.Write("export ORACLE_SID=" + OraSid + "\n");
                            sw.Write("cd " + wRepFilplat + "\n");
                            sw.Write(" \n");
                            sw.Write("#\n");
                            sw.Write(" \n");
                            // The code treats "OK" as meaning the schema exists and
                            // "ERR_USER_CREATION" as meaning it must be created. Any other value
                            // stops generation.
                            response = RunVerifSchemaBase(ParentFldNameMain);
                            if (response?.ToUpper() == "OK")
                            {
                                // The userAlreadyExists field is shared with other members of the
                                // class.
                                userAlreadyExists = true;

                                TraceHelper.Info("Tablespace for folder " + ParentFldNameMain + " exists, it will not be created. (LibAdm.GenerationScriptsAppliUnix)");
                                sw.Write("# Tablespace for folder " + ParentFldNameMain + " exists, it will not be created.\n");
                            }
                            else if (response?.ToUpper() == "ERR_USER_CREATION")
                            {
                                createUserAdx = true;
                                bool activeValfilVerboseMode = SolutionHelper.ValfilVerbose();

                                // The command is chosen in stages, and each later matching check
                                // replaces the earlier one. For example, a runtime at or above
                                // R096 without login variables skips the second form but still
                                // gets the third, which adds the -o option.
                                orasidOpt = X3RuntimeDir + "/ebin/adcrap -p $1 -r " + ParentFldNameMain + " -d 160 -i 80 " + ParentFldNameMain + " " + ParentFldNameMain + "\n";
                                if (solutionHelper.HasLoginPasswordVariables())
                                {
                                    // When verbose mode is off, the empty string leaves a double
                                    // space, which the shell ignores.
                                    orasidOpt = X3RuntimeDir + "/ebin/adcrap " +
                                        (activeValfilVerboseMode ? "-v" : "") +
                                        " -u " + solutionHelper.GetOracleSystemLogin() + " " +
                                        "-p $1 -P $3 -r " + ParentFldNameMain + " -d 160 -i 80 " + ParentFldNameMain + " " + ParentFldNameMain + "\n";
                                }
                                if (solutionHelper.RuntimeSuperiorOrEqualsToR096())
                                {
                                    orasidOpt = X3RuntimeDir + "/ebin/adcrap " +
                                        (activeValfilVerboseMode ? "-v" : "") +
                                        " -u " + solutionHelper.GetOracleSystemLogin() + " " +
                                        "-p $1 -P $3 -r " + ParentFldNameMain + "  -o " + ParentFldNameMain + "  -d 160 -i 80 " + ParentFldNameMain + " " + ParentFldNameMain + "\n";
                                }
                                // From R092 the roles script call is written only as a comment
                                // line starting with #, so the generated script runs nothing but
                                // the adcrap command.
                                if (solutionHelper.RuntimeSuperiorOrEqualsToR092())
                                {
                                    sw.Write("#\n");
                                    sw.Write("# Note: Execution of rolesOra.sql has been moved in scripts launch_ORASID_5.sh and cr5_base_ORASID.sql \n");
                                    sw.Write("# sqlplus \"" + solutionHelper.GetOracleInternalLogin() + "/$2 as sysdba\" @${ADXDIR}/ebin/rolesora.sql " + ParentFldNameMain + "\n");
                                    sw.Write("#\n");
                                    sw.Write("\n");
                                    sw.Write(orasidOpt);
                                }
                                else
                                {
                                    // When rolesora.sql is missing on the server, the script calls
                                    // a roles.sql in the runtime temporary directory instead, and
                                    // Create_ADX_SYSRoles then generates that file. The script
                                    // line is written before the roles file exists, so a failure
                                    // here returns with the script partly written.
                                    if (AdxAdmSolution.AdxSadfsqCli.IsFileExist(X3RuntimeDir + "/ebin/rolesora.sql") != AdxServer.CST_RESPONSE_OK)
                                    {
                                        sw.Write("sqlplus \"" + solutionHelper.GetOracleInternalLogin() + "/$2 as sysdba\"  @" + GetX3RuntimeTmpDir(pfSep) + pfSep + "roles.sql \n");
                                        sw.Write("\n");
                                        sw.Write(orasidOpt);
                                        rolesResponse = Create_ADX_SYSRoles(GetX3RuntimeTmpDir(pfSep) + pfSep + "roles.sql");
                                        if (rolesResponse != AdxServer.CST_RESPONSE_OK)
                                        {
                                            TraceHelper.Error("Error in creation database roles" + rolesResponse + ". (LibAdm.GenerationScriptsAppliUnix)" + Config.LocalPlatformBr);
                                            return rolesResponse;
                                        }
                                    }
                                    else
                                    {
                                        // The SYSDBA password is taken from $2, and the folder
                                        // name is passed to rolesora.sql as its argument.
                                        sw.Write("sqlplus \"" + solutionHelper.GetOracleInternalLogin() + "/$2 as sysdba\" @${ADXDIR}/ebin/rolesora.sql " + ParentFldNameMain + "\n");
                                        sw.Write("\n");
                                        sw.Write(orasidOpt);
                                    }
                                }
                                TraceHelper.Info("Tablespace for folder " + ParentFldNameMain + " will be created. (LibAdm.GenerationScriptsAppliUnix)");
                            }
                            else
                            {
                                // Any other status aborts generation and returns it. The using
                                // block still closes the file.
                                TraceHelper.Error("Error while detecting tablespace existence for folder " + ParentFldNameMain + " : " + response + ". (LibAdm.GenerationScriptsAppliUnix)");
                                return response;
                            }
                            break;
                        case "AZUREPOOL":
                        case "SQLSERVER":
                            // DB_SERVERNAME and DB_NAM are exported only when an instance string
                            // is available.
                            string sqlSvrInstance = solutionHelper.GetSqlInstanceString();
                            if (!string.IsNullOrEmpty(sqlSvrInstance))
                            {
                                sw.Write("export DB_SERVERNAME=" + sqlSvrInstance + "\n");
                                sw.Write("export DB_NAM=${DB_SERVERNAME}\n");
                            }

                            // The data source comes from the runtime.odbc.dblink node of the
                            // runtime component XML. A missing node or a null XmlComposantRuntime
                            // falls back to X3RuntimeName, and nothing is exported if that is
                            // empty too.
                            string datasource = XmlComposantRuntime?.SelectSingleNode("/module/runtime.odbc.dblink")?.InnerText;
                            if (string.IsNullOrEmpty(datasource))
                            {
                                datasource = X3RuntimeName;
                            }

                            if (!string.IsNullOrEmpty(datasource))
                            {
                                sw.Write("export DATASOURCE=" + datasource + "\n");
                            }

                            sw.Write("export DOSS_REF=" + ParentFldNameMain + "\n");

                            sw.Write("cd " + wRepFilplat + "\n");
                            sw.Write(" \n");
                            sw.Write("#\n");
                            sw.Write(" \n");

                            // Unlike the "ORACLE" branch, this one compares the status with
                            // AdxServer.CST_RESPONSE_OK rather than with the literal "OK".
                            string lastCheckStatus = RunVerifSchemaBase(ParentFldNameMain);
                            if (lastCheckStatus?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                userAlreadyExists = true;

                                TraceHelper.Info("Tablespace for folder " + ParentFldNameMain + " exists, it will NOT be created. (LibAdm.GenerationScriptsAppliUnix)");
                                sw.Write("# Tablespace for folder " + ParentFldNameMain + " exists, it will not be created.\n");
                            }
                            else if (lastCheckStatus?.ToUpper() == "ERR_USER_CREATION")
                            {
                                createUserAdx = true;

                                // $1 is the SQL admin password and $2 is the folder password, in
                                // the order given in the header.
                                orasidOpt = X3RuntimeDir + "/ebin/adcrapss7 -o " + ParentFldNameMain + " -s " + DatabaseName + " ";
                                orasidOpt += " -u " + solutionHelper.GetSqlServerLogin() + " -p $1 -P $2 -r " + ParentFldNameMain + "  -d 160 -i 80 " + ParentFldNameMain + " " + ParentFldNameMain + "\n";
                                // Gives "YES" only for "AZUREPOOL" and "NO" for "SQLSERVER". The
                                // value is passed with the -c option.
                                string azureOption = DbType?.ToUpper() == "AZUREPOOL" ? "YES" : "NO";
                                // From R095 the whole command is replaced. The new form adds -x
                                // NO, -t with the upper-cased DbType and -c, and drops the two
                                // trailing folder name arguments.
                                if (solutionHelper.RuntimeSuperiorOrEqualsToR095())
                                {
                                    orasidOpt = X3RuntimeDir + "/ebin/adcrapss7 -o " + ParentFldNameMain + " -s " + DatabaseName + " ";
                                    orasidOpt += " -u " + solutionHelper.GetSqlServerLogin() + " -p $1 -P $2 -r " + ParentFldNameMain + " -x NO  -d 160 -i 80  -t " + DbType?.ToUpper() + " -c " + azureOption + " \n";
                                }

                                sw.Write(orasidOpt);

                                TraceHelper.Info("Tablespace for folder " + ParentFldNameMain + " will be created. (LibAdm.GenerationScriptsAppliUnix)");
                            }
                            else
                            {
                                TraceHelper.Error("Error while detecting tablespace existence for folder " + ParentFldNameMain + " : " + lastCheckStatus + ". (LibAdm.GenerationScriptsAppliUnix)");
                                return lastCheckStatus;
                            }
                            break;
                        case "AURORAPGSQL":

                            string pgsqlInstance = solutionHelper.GetPSQLString();
                            if (!string.IsNullOrEmpty(pgsqlInstance))
                            {
                                sw.Write("export DB_SERVERNAME=" + pgsqlInstance + "\n");
                                sw.Write("export DB_NAM=${DB_SERVERNAME}\n");
                            }

                            string pg_datasource = XmlComposantRuntime?.SelectSingleNode("/module/runtime.odbc.dblink")?.InnerText;
                            if (string.IsNullOrEmpty(pg_datasource))
                            {
                                pg_datasource = X3RuntimeName;
                            }

                            if (!string.IsNullOrEmpty(pg_datasource))
                            {
                                sw.Write("export DATASOURCE=" + pg_datasource + "\n");
                            }

                            sw.Write("export DOSS_REF=" + ParentFldNameMain + "\n");

                            sw.Write("cd " + wRepFilplat + "\n");
                            sw.Write(" \n");
                            sw.Write("# \n");
                            sw.Write(" \n");

                            // Unlike the other branches, every status other than OK still writes
                            // the create command. Only "ERR_USER_CREATION" sets createUserAdx, so
                            // after an unexpected status the script creates roles but the server
                            // directories are not reset.
                            string pg_lastCheckStatus = RunVerifSchemaBase(ParentFldNameMain);
                            if (pg_lastCheckStatus?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                userAlreadyExists = true;

                                TraceHelper.Info("Roles for folder " + ParentFldNameMain + " exists, it will not be created. (LibAdm.GenerationScriptsAppliUnix)");
                                sw.Write("# Roles for folder " + ParentFldNameMain + " exists, it will not be created.\n");
                            }
                            else
                            {
                                if (pg_lastCheckStatus?.ToUpper() != "ERR_USER_CREATION")
                                {
                                    TraceHelper.Error("An error occurred while launching Schema verification " + pg_lastCheckStatus + " (RunVerifSchemaBase(" + ParentFldNameMain + "))");
                                }
                                else
                                {
                                    createUserAdx = true;
                                }

                                string pgOptions;

                                // The adcrappgs arguments are built one option at a time:
                                // database, login, $1 and $2 passwords, role and owner, and then
                                // the folder name.
                                pgOptions = X3RuntimeDir + "/ebin/adcrappgs ";
                                pgOptions += " -s " + DatabaseName + " ";
                                pgOptions += " -u " + solutionHelper.GetAuroraPostgreSQLLogin() + " ";
                                pgOptions += " -p $1 ";
                                pgOptions += " -P $2 ";
                                pgOptions += " -r " + ParentFldNameMain + " ";
                                pgOptions += " -o " + ParentFldNameMain;
                                pgOptions += " " + ParentFldNameMain;
                                pgOptions += "\n";

                                sw.Write(pgOptions);

                                TraceHelper.Info("Roles for folder " + ParentFldNameMain + " will be created. (LibAdm.GenerationScriptsAppliUnix)");
                            }
                            break;
                    }
                }
                // The trailer is written in every mode, including update mode.
                sw.Write(" \n");
                sw.Write("# \n");
                sw.Write(" \n");
            }

            TraceHelper.Info("Creation of '" + adxCreateX3 + ".sh' done. ");

            // The reset runs only after the script file is closed, and only when user creation was
            // written into it. The FIL directory is reset first, then the ODBC/ORA files of the
            // folder under RemoteFoldersDir.
            if (createUserAdx)
            {
                string cleanUpFileResponse = CleanUpFILDirectoryCommon(pfSep, RemoteMainFolderDir);
                if (cleanUpFileResponse != AdxServer.CST_RESPONSE_OK)
                {
                    return cleanUpFileResponse;
                }

                cleanUpFileResponse = CleanUpAdxOdbcAdxOraCommon(pfSep, RemoteFoldersDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + ParentFldNameMain + AdxAdmSolution.AdxSadfsqCli.PfSeparator);
                if (cleanUpFileResponse != AdxServer.CST_RESPONSE_OK)
                {
                    return cleanUpFileResponse;
                }
            }
            return AdxServer.CST_RESPONSE_OK;
        }


        /// <summary>
        /// Deletes and recreates the FIL directory under remoteFolder, with one retry. On Unix,
        /// when the server user is not root, the retry goes through RunUnixCmd with the sudo flag;
        /// otherwise the same command is sent again. Returns RunCmd's response on success and
        /// CST_RESPONSE_NOK when the retry fails too.
        /// </summary>
        private string CleanUpFILDirectoryCommon(string plSep, string remoteFolder)
        {
            // Appends the separator only when it is missing. For example, "/data/MAIN" and
            // "/data/MAIN/" both give "/data/MAIN/FIL".
            if (!remoteFolder.EndsWith(plSep))
            {
                remoteFolder += plSep;
            }
            string folderPath = remoteFolder + "FIL";

            string strSend;
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                // Removing the directory and creating it again leaves FIL empty. The two commands
                // are sent in one call, separated by newlines.
                strSend = "rm -rf " + folderPath + "\n";
                strSend += "mkdir " + folderPath + "\n";
            }
            else
            {
                // Windows commands are separated by "\r\n" and the path is quoted so it can
                // contain spaces.
                strSend = "rmdir /S /Q \"" + folderPath + "\"\r\n";
                strSend += "mkdir \"" + folderPath + "\"\r\n";
            }
            string response, stdOutput, errorText;
            response = AdxAdmSolution.AdxSadfsqCli.RunCmd(strSend, out stdOutput, out errorText);
            // Non-empty error text counts as a failure even when the response is OK.
            if (response != AdxServer.CST_RESPONSE_OK
                || !string.IsNullOrEmpty(errorText))
            {
                // The retry is chosen by platform and by server user: a non-root Unix user retries
                // with sudo, and every other case retries the plain command.
                if (RuntimePlatform?.ToUpper() == "UNIX"
                    && !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                {
                    TraceHelper.Warning("Retrying as sudoer (" + AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser() + ")...");
                    response = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(strSend, true, out stdOutput, out errorText);
                }
                else
                {
                    TraceHelper.Warning("Error while deleting and creating directory \"" + folderPath + "\" " + response + ". Retrying... " + Config.LocalPlatformBr + errorText);
                    response = AdxAdmSolution.AdxSadfsqCli.RunCmd(strSend, out stdOutput, out errorText);
                }
                if (response != AdxServer.CST_RESPONSE_OK
                    || !string.IsNullOrEmpty(errorText))
                {
                    TraceHelper.Error("Could not initialize directory \"" + folderPath + "\": " + response + ". (LibAdm.CleanUpFILDirectoryCommon)" + Config.LocalPlatformBr + errorText.Replace("\n", "\r\n"));
                    // Any second failure is reported as CST_RESPONSE_NOK rather than the tool's
                    // own response.
                    response = AdxServer.CST_RESPONSE_NOK;
                }
            }
            // Success is traced only when both checks pass, on the first attempt or on the retry.
            if (response == AdxServer.CST_RESPONSE_OK
                && string.IsNullOrEmpty(errorText))
            {
                TraceHelper.Info("Directory '" + folderPath + "' initialized. (LibAdm.CleanUpFILDirectoryCommon)");
            }
            return response;
        }

        /// <summary>
        /// Copies X3APPLI.ini from the local scripts directory to the main folder on the server,
        /// then one more file depending on mode. Stops with the failing response of any copy.
        /// </summary>
        private string TransferScriptsApplication()
        {
            string scriptsPath = GetLocalTempScriptPath(false);

            string strApplicationIni = RemoteMainFolderDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "X3APPLI.ini";
            string response = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + "X3APPLI.ini", strApplicationIni);
            if (response == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Info("File '" + strApplicationIni + "' sent on application server '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "'.");
            }
            else
            {
                TraceHelper.Error("Error when sending file '" + strApplicationIni + "' on application server " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ": " + response + ". (LibAdm.TransferScriptsApplication)");
                return response;
            }
            // With BValfil set and BUpdate not set, the create script is copied. With BUpdate set,
            // X3.new is copied. When neither is set, only the ini file is sent.
            if (BValfil && !BUpdate)
            {
                string adxCreateX3 = GetCreateUserScriptName(ParentFldNameMain);

                // The create script's transfer result becomes the method's result.
                return TransferCreateX3File(scriptsPath, adxCreateX3);
            }
            else
            {
                if (BUpdate)
                {
                    // The local name is lowercase "x3.new" and the remote name is "X3.new". The
                    // case matters on a Unix server.
                    response = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + "x3.new", RemoteMainFolderDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "X3.new");
                    if (response == AdxServer.CST_RESPONSE_OK)
                    {
                        TraceHelper.Info("File 'X3.new' sent on application server '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "'.");
                    }
                    else
                    {
                        TraceHelper.Error("Error when sending file 'X3.new' on application server '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "': " + response + ". (LibAdm.TransferScriptsApplication)");
                        return response;
                    }
                }
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Copies the local create script into the FILPLAT subfolder of the main folder. The
        /// extension is ".sh" for "UNIX" and ".bat" otherwise, and the same extension is used for
        /// both the local and the remote file. On Unix the copied script is then made executable,
        /// and a failure there counts as a failed transfer.
        /// </summary>
        private string TransferCreateX3File(string scriptsPath, string adxCreateX3)
        {
            string adxCreateX3Path = RemoteMainFolderDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "FILPLAT" + AdxAdmSolution.AdxSadfsqCli.PfSeparator + adxCreateX3 + (RuntimePlatform?.ToUpper() == "UNIX" ? ".sh" : ".bat");
            string response = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + adxCreateX3 + (RuntimePlatform?.ToUpper() == "UNIX" ? ".sh" : ".bat"), adxCreateX3Path);
            if (response == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Info("File '" + adxCreateX3Path + "' sent on application server '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "'.");

                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    // Mode 755 lets the owner write the script and everyone read and execute it.
                    string strSend = "chmod 755 " + adxCreateX3Path;
                    string stdOutput, errorText;
                    response = AdxAdmSolution.AdxSadfsqCli.RunCmd(strSend, out stdOutput, out errorText);
                    // Any error text fails the step, even when the response is OK.
                    if (response != AdxServer.CST_RESPONSE_OK || errorText != string.Empty)
                    {
                        TraceHelper.Error("Error while granting rights on file '" + adxCreateX3Path + "' : " + response + ". (LibAdm.TransferScriptsApplication)" + Config.LocalPlatformBr + errorText);
                        return response;
                    }
                }
            }
            else
            {
                TraceHelper.Error("Error when sending file '" + adxCreateX3Path + "' on application server '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "': " + response + ". (LibAdm.TransferScriptsApplication)");
                return response;
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Recreates a temporary log directory named after the runtime server and runtime with a
        /// "_MAIN" suffix. It then runs a RuntimeConfigurator for "/MAIN": first the
        /// non-interactive pre-action, then the configurator itself. Finally it reads the
        /// configurator's progress XML to decide the result. Returns "OK",
        /// "WNG_ON_MAIN_RUNTIME_INSTALL", "ERR_ON_MAIN_RUNTIME_PREACTION" or
        /// "ERR_ON_MAIN_RUNTIME_INSTALL".
        /// </summary>
        private string ConfigureMainRuntime()
        {
            RuntimeConfigurator configurator;

            string tmpLogPath = ResourceHelper.GetTempDirectory(Cfg) + Config.LocalPlatformSep + "Components"
                                + Config.LocalPlatformSep + RuntimeServer + "_" + X3RuntimeName + "_MAIN";

            try
            {
                // An existing directory is deleted with its contents and created again, so logs
                // from an earlier run do not mix with the new ones.
                if (!Directory.Exists(tmpLogPath))
                {
                    Directory.CreateDirectory(tmpLogPath);
                }
                else
                {
                    TraceHelper.Debug("Delete " + tmpLogPath);
                    Directory.Delete(tmpLogPath, true);
                    Directory.CreateDirectory(tmpLogPath);
                }
                try
                {
                    configurator = new RuntimeConfigurator(AdxSolution, XmlComposantRuntime, XmlComposantApplication, new string[] { "/MAIN" }, Ctrl, Cfg);
                    // Forwards the configurator's trace messages into this program's trace through
                    // MonitorRuntimeTrace.
                    configurator.ConfiguratorTrace.TraceWrited += MonitorRuntimeTrace;

                    TraceHelper.Info("Launching preparation runtime configuration  ...");
                    // When the pre-action reports false, the configurator itself is never
                    // launched.
                    if (!configurator.LaunchPreAction(new List<string> { "non-interactive" }))
                    {
                        return "ERR_ON_MAIN_RUNTIME_PREACTION";
                    }
                    TraceHelper.Info("Launching main runtime configuration... (LibAdm.ConfigureMainRuntime)");
                    configurator.LaunchConfigurator();
                }
                catch (Exception)
                {
                    TraceHelper.Error("Error while launching main runtime configuration. (LibAdm.ConfigureMainRuntime)");
                    return "ERR_ON_MAIN_RUNTIME_INSTALL";
                }


                // Only the last status other than "ok" decides the result, with "[End]" as the
                // starting value. "ko", "wait", "run" and unknown values clear it, and "warn" sets
                // "[Warning]". For example, ko then warn gives a warning, while warn then ko gives
                // an error. No steps, or only "ok", leaves "[End]".
                string resultStatus = "[End]";
                foreach (XmlNode statusNode in configurator.XmlProgress.SelectNodes("/progress/step/status"))
                {
                    if (statusNode.InnerText == "ko")
                    {
                        resultStatus = string.Empty;
                    }
                    else if (statusNode.InnerText == "wait")
                    {
                        resultStatus = string.Empty;
                    }
                    else if (statusNode.InnerText == "run")
                    {
                        resultStatus = string.Empty;
                    }
                    else if (statusNode.InnerText == "warn")
                    {
                        resultStatus = "[Warning]";
                    }
                    else if (statusNode.InnerText != "ok")
                    {
                        resultStatus = string.Empty;
                        TraceHelper.Error("Unknow status : \"" + statusNode.InnerText + "\" (LibAdm.ConfigureMainRuntime)");
                    }
                }
                // "[End]" survives only when no step changed the status.
                if (resultStatus.IndexOf("[End]") != -1)
                {
                    TraceHelper.Info("Main runtime configuration done. (LibAdm.ConfigureMainRuntime)");
                    TraceHelper.Info("---------------------------------------------------------------------");
                    TraceHelper.Info("Runtime setup finished with status : Ok");
                    TraceHelper.Info("---------------------------------------------------------------------");
                    return "OK";
                }
                else if (resultStatus.IndexOf("[Warning]") != -1)
                {
                    TraceHelper.Warning("Warning while configurating main runtime. (LibAdm.ConfigureMainRuntime)");
                    TraceHelper.Info("---------------------------------------------------------------------");
                    TraceHelper.Info("Runtime setup finished with status : Warning");
                    TraceHelper.Info("---------------------------------------------------------------------");
                    return "WNG_ON_MAIN_RUNTIME_INSTALL";
                }
                else
                {
                    TraceHelper.Error("Error while configurating main runtime. (LibAdm.ConfigureMainRuntime)");
                    TraceHelper.Info("---------------------------------------------------------------------");
                    TraceHelper.Info("Runtime setup finished with status : Error");
                    TraceHelper.Info("---------------------------------------------------------------------");
                    return "ERR_ON_MAIN_RUNTIME_INSTALL";
                }
            }
            catch (Exception ex)
            {
                TraceHelper.Error("Error : " + ex.Message + " (LibAdm.ConfigureMainRuntime)");
                return "ERR_ON_MAIN_RUNTIME_INSTALL";
            }
        }
        /// <summary>
        /// Handles the configurator's TraceWrited event and relays each message at Info level.
        /// </summary>
        public void MonitorRuntimeTrace(Object sender, TraceWriteEventArgs e)
        {
            TraceHelper.Info(e.StrMessage);
        }
    }
}
