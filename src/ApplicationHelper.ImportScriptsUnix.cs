/*
 * Prepares a folder import on a Unix application server by writing files in the server's folder
 * area and local shell scripts, then copying scripts to the server. GenerateAplIniImportFolder
 * rewrites the adxmother entries of the folder's APL.ini. GenerateFilplatImportFolderUnix lists
 * the backup's .dat files on the server and downloads that list. The user-creation and sequence
 * generators write .sh scripts into a local scriptsPath, and TransferScriptsImportFolderUnix
 * copies them from that same path to the server and makes them executable, so the generators must
 * run first. Server calls return a status string compared with CST_RESPONSE_OK, and most failures
 * are retried once with the elevated (sudoer) flag before the status is returned.
 */
using System;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;
using System.Collections;
using System.IO;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Solution;
using BeldeLix.Console.AdxComponents;



namespace BeldeLix.Console.Solution.Configurators
{
    #region Application Helper
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        #region private functions to generate files of entire folder

        /// <summary>
        /// Generation du fichier de parametre de l'import de dossier
        /// </summary>
        private string GenerateAplIniImportFolder(string plSep, string wFldDirImport)
        {
            // plData receives the raw APL.ini text from the server, and plNewData accumulates the
            // rewritten content line by line.
            string plData = string.Empty;
            string plNewData = string.Empty;
            string plFile = wFldDirImport + plSep + "APL.ini";
            TraceHelper.Info("Reading file '" + plFile + "'. (LibAdm.GenerateAplIniImportFolder)");
            // The path is built with the caller's separator, because the file lives on the
            // application server and not on the local machine.
            string pbRet = AdxAdmSolution.AdxSadfsqCli.ReadFile(plFile, out plData);
            if (pbRet == AdxServer.CST_RESPONSE_OK)
                TraceHelper.Info("File " + plFile + " read from server.");
            else
            {
                TraceHelper.Error("Error when reading file '" + plFile + "' on application server : " + pbRet + ". (LibAdm.GenerateAplIniImportFolder)");
                // A failed read returns the server's status string unchanged, so callers can tell
                // it apart from CST_RESPONSE_OK.
                return pbRet;
            }

            TraceHelper.Info("Processing file " + plFile + ".");
            using (StringReader sr = new StringReader(plData))
            {
                ArrayList plAdxmother = new ArrayList();
                // The first line is kept as it is, and every line kept gets a "\n" terminator, so
                // the rewritten file uses Unix line endings.
                plNewData = sr.ReadLine() + "\n";
                string plLine = sr.ReadLine();
                // Consecutive lines after the first that start with "adxmother" are collected and
                // dropped. They are replaced below, so the old mother-folder chain never reaches
                // the new file.
                while (plLine.StartsWith("adxmother"))
                {
                    plAdxmother.Add(plLine);
                    plLine = sr.ReadLine();
                }
                // The new chain depends on whether the imported folder is DosDos. With
                // FoldernameToImport "A" and DosDos "B", three entries are written: (0) = B, (1) =
                // ReferenceFolder, (2) = _MainFldName. When both are "B", only ReferenceFolder and
                // _MainFldName are written, as (0) and (1).
                if (FoldernameToImport != DosDos)
                {
                    plNewData += "adxmother(0) = \"" + DosDos + "\"\n";
                    plNewData += "adxmother(1) = \"" + ReferenceFolder + "\"\n";
                    plNewData += "adxmother(2) = \"" + _MainFldName + "\"\n";
                }
                else
                {
                    plNewData += "adxmother(0) = \"" + ReferenceFolder + "\"\n";
                    plNewData += "adxmother(1) = \"" + _MainFldName + "\"\n";
                }
                // plLine is the first non-adxmother line, already read by the loop, so it must be
                // written back here before the rest of the file is copied.
                plNewData += plLine + "\n";
                // Peek returns -1 at the end of the string, so the loop copies every remaining
                // line unchanged.
                while (sr.Peek() > -1)
                    plNewData += sr.ReadLine() + "\n";
            }

            // The rewritten content is written back in ISO-8859-1, overwriting the original
            // APL.ini.
            pbRet = AdxAdmSolution.AdxSadfsqCli.PutFile(plFile, plNewData, AdxServer.ENCODING_ISO_8859_1);

            if (pbRet != AdxServer.CST_RESPONSE_OK)
            {
                // The fallback runs only when the runtime platform is UNIX (case-insensitive) and
                // the remote execution user is not root. Otherwise the first PutFile status goes
                // straight to the error check below.
                if (RuntimePlatform?.ToUpper() == "UNIX" &&
                    !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                {
                    TraceHelper.Warning("Retrying as sudoer ("  + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() +") ...");
                    // The content is first written to the runtime's temporary directory and then
                    // moved over APL.ini with the elevated flag set, so only the move needs
                    // elevated rights.
                    var tmpDir = GetX3RuntimeTmpDir(plSep);
                    var dirFile = tmpDir + plSep + "APL.ini";
                    pbRet = AdxAdmSolution.AdxSadfsqCli.PutFile(dirFile, plNewData, AdxServer.ENCODING_ISO_8859_1);
                    
                    string stdOut;
                    string stdErr;
                    // pbRet is reassigned by the move command, so the check that follows reflects
                    // the mv result rather than the temporary PutFile.
                    pbRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd("mv \"" + dirFile + "\"  \"" + plFile + "\"", true, out stdOut, out stdErr);

                }

                if (pbRet != AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Error when sending file '" + plFile + "' on application server : " + pbRet + ". (LibAdm.GenerateAplIniImportFolder)");
                    return pbRet;
                }
            }

            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Copies three generated scripts from the local scriptsPath into filplatDirectory on the
        /// server: the user-creation .sh and the sequence .sql and .sh. The first two are also
        /// given mode 775.
        /// </summary>
        private string TransferScriptsImportFolderUnix(string scriptsPath, string filplatDirectory, string adxCreateUserWithoutExt, string adxFolderSeq)
        {
            // Remote paths always use "/", while local source paths use Config.LocalPlatformSep,
            // so the same code works from a Windows or Unix client.
            var unixSep = "/";
            
            //send _adxcreateuser.sh

            string wRemoteFile = filplatDirectory + unixSep + adxCreateUserWithoutExt + ".sh";
            // The first copy attempt is made without the elevated flag.
            string pbRet = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + adxCreateUserWithoutExt + ".sh", wRemoteFile);

            if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Warning("Retrying as sudoer ("  + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() +") ...");
                // The second attempt passes true, which is the elevated (sudoer) variant announced
                // by the warning. Only the outcome of this retry decides whether the method stops.
                pbRet = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + adxCreateUserWithoutExt + ".sh", wRemoteFile, true);
                if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Error when sending file '" + adxCreateUserWithoutExt + ".sh' on application server : " + pbRet + ". (LibAdm.TransferScriptsImportFolderUnix)");
                    return pbRet;
                }
            }
            else
                TraceHelper.Info("File '" + wRemoteFile + "' sent on application server.");

            //Modify rights
            string wCmd = "chmod 775 " + wRemoteFile;
            string stdOut;
            string stdErr;
            // chmod is run through RunUnixCmd, first without elevation. Success requires both an
            // OK status and empty stderr, so any error output counts as a failure even when the
            // status is OK.
            pbRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(wCmd, false, out stdOut, out stdErr);
            if (pbRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(stdErr))
            {
                // stderr is logged before retrying so that the first failure's cause is not lost
                // when the retry overwrites it.
                TraceHelper.Warning(stdErr);
                TraceHelper.Warning("Retrying as sudoer ("  + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() +") ...");
                pbRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(wCmd, true, out stdOut, out stdErr);
                if (pbRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(stdErr))
                {
                    TraceHelper.Error("Error while granting rights on file '" + wRemoteFile + "' : " + pbRet + ". (LibAdm.TransferScriptsImportFolderUnix)" + Config.LocalPlatformBr + stdErr);
                    return pbRet;
                }
            }

            //send adximp.sql
            wRemoteFile = filplatDirectory + unixSep + adxFolderSeq + ".sql";
            // The .sql file carries the same base name as the sequence .sh script, adxFolderSeq,
            // so the sqlplus, sqlcmd or psql line in that script can find it through a relative
            // path.
            pbRet = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + adxFolderSeq + ".sql", wRemoteFile);
            if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                pbRet = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + adxFolderSeq + ".sql", wRemoteFile, true);
                if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Error when sending file '" + adxFolderSeq + ".sql' on application server : " + pbRet + ". (LibAdm.TransferScriptsImportFolderUnix)");
                    return pbRet;
                }
            }
            else
                TraceHelper.Info("File '" + wRemoteFile + "' sent on application server.");

            //Modify rights
            wCmd = "chmod 775 " + wRemoteFile;
            pbRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(wCmd, false, out stdOut, out stdErr);
            if (pbRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(stdErr))
            {
                TraceHelper.Warning(stdErr);
                TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                pbRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(wCmd, true, out stdOut, out stdErr);
                // If this chmod still fails after the elevated retry, the error is only logged and
                // the method goes on to copy the .sh file.
                if (pbRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(stdErr))
                {
                    TraceHelper.Error("Error while granting rights on file " + wRemoteFile + " : " + pbRet + ". (LibAdm.TransferScriptsImportFolderUnix)" + Config.LocalPlatformBr + stdErr);
                }
            }

            //send adximp.sh
            wRemoteFile = filplatDirectory + unixSep + adxFolderSeq + ".sh";
            // The sequence .sh is copied but not given mode 775 here.
            pbRet = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + adxFolderSeq + ".sh", wRemoteFile);
            if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                pbRet = AdxAdmSolution.AdxSadfsqCli.CopyFile(scriptsPath + Config.LocalPlatformSep + adxFolderSeq + ".sh", wRemoteFile, true);
                if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK)
                {
                    TraceHelper.Error("Error when sending file '" + wRemoteFile + "' on application server : " + pbRet + ". (LibAdm.TransferScriptsImportFolderUnix)");
                    return pbRet;
                }
            }
            else
                TraceHelper.Info("File '" + wRemoteFile + "' sent on application server.");

            // OK is returned only after all three copies have succeeded, or have succeeded on the
            // elevated retry.
            return AdxServer.CST_RESPONSE_OK;
        }

        //Script for sequences creation
        private string GenerateSequencesScriptImportFolderUnix(string scriptsPath, string adxFolderSeqWithoutExt)
        {
        
            // Writes a local shell script that runs adxFolderSeqWithoutExt.sql with the client
            // tool that matches DbType. The database password is passed as the script's first
            // argument ($1) rather than stored in the file.
            var unixSep = "/";
            // svgFolder is the server-side folder that the generated script changes into before
            // calling the SQL tool.
            var svgFolder = GetSVGFolderPath(unixSep);
            // The header comment is built once and written only in the supported-database branches
            // below.
            string wContents = "# Create sequences, database " + SqlBase + ", schema " + adxFolderSeqWithoutExt + " \n";
            var cmdHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            // The login is looked up only to document the expected password in the usage line. An
            // unrecognised DbType leaves it empty, and the second switch then rejects that type
            // anyway.
            string passwordSample = string.Empty;
            switch (DbType?.ToUpper())
            {
                case "ORACLE":
                    passwordSample = cmdHelper.GetOracleSystemLogin();
                    break;
                case "AURORAPGSQL":
                    passwordSample = cmdHelper.GetAuroraPostgreSQLLogin();
                    break;
                case "SQLSERVER":
                    passwordSample = cmdHelper.GetSqlServerLogin();
                    break;
                case "AZUREPOOL":
                    passwordSample = cmdHelper.GetSqlServerLogin();
                    break;
            }
           
            wContents += "# Usage: " + adxFolderSeqWithoutExt + ".sh [Password " + passwordSample + "]\n";
            wContents += "\n";

            TraceHelper.Info("Creation of " + adxFolderSeqWithoutExt + ".sh. ");
            // The StreamWriter is opened with append false, so an existing script is overwritten.
            // On an unknown type the file is still created, but nothing is written to it.
            using (var wFile = new StreamWriter(scriptsPath + Config.LocalPlatformSep + adxFolderSeqWithoutExt + ".sh", false, Codage_8859_1))
            {

                switch (DbType?.ToUpper())
                {
                    #region Oracle creation

                    case "ORACLE":
                        wFile.Write(wContents);
                        // Sourcing the runtime's .profile sets up the environment that sqlplus
                        // needs, and ORACLE_SID then selects the instance.
                        wFile.Write(". {0}/.profile\n", X3RuntimeDir);
                        wFile.Write("ORACLE_SID={0} ; export ORACLE_SID\n", OraSid);
                        wFile.Write("cd " + svgFolder + "\n");
                        // Produces a line of the form "sqlplus <login>/$1 @<name>.sql", which
                        // connects with the password given to the script and runs the .sql file.
                        wFile.Write("sqlplus " + cmdHelper.GetOracleSystemLogin() + "/$1 @" + adxFolderSeqWithoutExt + ".sql\n");

                        break;
                    #endregion

                    #region SqlServer creation

                    // AZUREPOOL shares the SQL Server branch and uses the same sqlcmd invocation.
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        wFile.Write(wContents);
                        wFile.Write(". " + X3RuntimeDir + "/.profile\n");
                        wFile.Write("cd " + svgFolder + "\n");
                        
                        // The sqlcmd path is quoted so that a path with spaces still works, and
                        // the instance string comes from DatabaseServer and SqlInstance.
                        wFile.Write("\"" + cmdHelper.GetSqlCmdPath() + "\" -S " + cmdHelper.GetSqlInstanceString(DatabaseServer, SqlInstance, false) + " ");
                        wFile.Write(" -U " + cmdHelper.GetSqlServerLogin() + " -P $1 ");
                        wFile.Write(" -d " + SqlBase + " ");
                        wFile.Write(" -i " + adxFolderSeqWithoutExt + ".sql\n");
                        break;

                    #endregion

                    #region PostgreSQL Aurora creation

                    case "AURORAPGSQL":
                        wFile.Write(wContents);
                        wFile.Write(". " + X3RuntimeDir + "/.profile\n");
                        wFile.Write("cd " + svgFolder + "\n");
                        // The port is read from the database component and may be empty.
                        var port = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlport");
                        // PGPASSWORD is set only for this psql call from the script's first
                        // argument, so psql does not prompt for a password.
                        wFile.Write("PGPASSWORD=$1 \"" + cmdHelper.GetPSQLCmd() + "\" ");
                        wFile.Write("-h " + cmdHelper.GetPostgreSQLDb(DatabaseServer) + " ");
                        // The -p option is emitted only when a port is configured; otherwise psql
                        // uses its default port.
                        wFile.Write(string.IsNullOrEmpty(port) ? "" : " -p " + port + " ");
                        wFile.Write("-U " + cmdHelper.GetAuroraPostgreSQLLogin() + " ");
                        wFile.Write("-d " + SqlBase + " ");
                        wFile.Write("-f " + adxFolderSeqWithoutExt + ".sql\n");
                        break;

                    #endregion

                    default:
                        TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.GenerateAdxSequencesScriptImportFolderUnix)");
                        // The error code is returned from inside the using block, so the writer is
                        // still disposed.
                        return "ERR_UNKNOWN_DATABASE_TYPE";
                }

                TraceHelper.Info("Creation of " + adxFolderSeqWithoutExt + ".sh done. ");
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        //Scipt gen filplat
        private string GenerateFilplatImportFolderUnix(string scriptsPath, string wLstFilPlat)
        {
            // Builds the list of .dat table files in the server's backup folder and downloads it
            // to scriptsPath under the name wLstFilPlat.
            var unixSep = "/";
            string svgFolder = GetSVGFolderPath(unixSep);
            string plFilPlat = svgFolder + unixSep + wLstFilPlat;

            // The list file is written inside svgFolder itself. For example, svgFolder "/s" and
            // wLstFilPlat "l.txt" give "cd /s" followed by ls *.dat > "/s/l.txt".
            string wCmd = "cd " + svgFolder + "\nls *.dat > \"" + plFilPlat + "\"";            

            // In multi-thread mode, ls -S sorts the files by size, largest first, per the inline
            // note that this imports faster.
            if (MultiThreadsMode)
                wCmd = "cd " + svgFolder + "\nls -hS *.dat  > \"" + plFilPlat + "\""; // sorted by size > Faster to import

            string pbRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(wCmd, out string pbRetour, out string stderr);
            // Any stderr output is treated as failure, because the list would be incomplete even
            // if the command itself reported OK.
            if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK || stderr != string.Empty)
            {
                if (RuntimePlatform?.ToUpper() == "UNIX" &&
                    !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                {
                    TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") .....");
                    // The retry uses RunUnixCmd with elevation and overwrites pbRetour and stderr.
                    // On a non-UNIX platform or as root, the original failure is reported
                    // unchanged.
                    pbRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(wCmd, true, out pbRetour, out stderr);
                }

                if (pbRet != Comm.Client.AdxServer.CST_RESPONSE_OK || stderr != string.Empty)
                {
                    TraceHelper.Error("Error while creating tables list for folder to import: " + pbRet + " - file: " + plFilPlat + ". (LibAdm.GenerateFilplatImportFolderUnix)" + Config.LocalPlatformBr + stderr);
                    return pbRet;
                }
            }
            else
                TraceHelper.Info("Tables list for folder to import created (" + plFilPlat + ")");

            // The download uses the long timeout, and both paths below restore the default timeout
            // before returning.
            AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
            
            pbRet = AdxAdmSolution.AdxSadfsqCli.GetFile(plFilPlat, scriptsPath + Config.LocalPlatformSep + wLstFilPlat);
            // The response is uppercased before it is compared, so a lower-case OK from the server
            // is also accepted. A null response fails the comparison.
            if (pbRet?.ToUpper() != AdxServer.CST_RESPONSE_OK)
            {
                AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                TraceHelper.Error("Error while retrieving tables list for folder to import : " + pbRet + ". (LibAdm.GenerateFilplatImportFolderUnix)");
                return pbRet;
            }
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            TraceHelper.Info("Creation of " + wLstFilPlat + " done. ");
            // pbRet is OK at this point, so this is the success status.
            return pbRet;
        }

        //Generate script for user creation
        private string GenerateUserScriptImportFolderUnix(string scriptsPath, string adxCreateUserWithoutExt)
        {
            // Writes a local shell script that sets up the runtime and database environment and,
            // for a new import, adds the command that creates the folder's database user or
            // schema. When a user is created, it then clears remote leftovers.
            string wFilplatDirectory = RemoteFoldersDir + "/" + FoldernameToImport;
            var unixSep = "/";

            string wContentsUser;
            string svgFolder = GetSVGFolderPath(unixSep);
            bool bCreateUser = false;
            SolutionHelper cmdHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            TraceHelper.Info("Creation of " + adxCreateUserWithoutExt + ".sh. ");
            // wContentsUser starts as OK, so in update mode, where no existence check runs, the
            // method returns OK unless a cleanup runs.
            wContentsUser = AdxServer.CST_RESPONSE_OK;
            using (var wFile = new StreamWriter(scriptsPath + Config.LocalPlatformSep + adxCreateUserWithoutExt + ".sh", false, Codage_8859_1))
            {

                // The script expects the database administrative password as $1 and the folder
                // password as $2. The Oracle command can also use $3 for a system password.
                wFile.Write("# Usage : _adxcreateuser.sh [Database administrative system password]  [X3 Folder password for X3 Folder name to create]\n");
                wFile.Write("#\n");
                wFile.Write(". " + X3RuntimeDir + "/.profile\n");
                wFile.Write("export ADXDIR=" + X3RuntimeDir + "\n");

                switch (DbType?.ToUpper())
                {
                    case "ORACLE":
                        wFile.Write("export ORACLE_SID=" + OraSid + "\n");
                        break;
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        wFile.Write("export DB_SERVERNAME=" + cmdHelper.GetSqlInstanceString() + "\n");
                        wFile.Write("export DB_NAM=${DB_SERVERNAME}\n");
                        // The ODBC data source is resolved in order from the runtime.odbc.dblink
                        // node, then X3RuntimeName, then component.runtime.name. DATASOURCE is
                        // exported only if one of these is non-empty.
                        var odbcSource = XmlComposantRuntime?.SelectSingleNode("/module/runtime.odbc.dblink")?.InnerText;
                        if (string.IsNullOrEmpty(odbcSource))
                        {
                            odbcSource = X3RuntimeName;
                        }

                        if (string.IsNullOrEmpty(odbcSource))
                        {
                            odbcSource = XmlComposantRuntime?.SelectSingleNode("/module/component.runtime.name")?.InnerText;
                        }

                        if (!string.IsNullOrEmpty(odbcSource))
                        {
                            wFile.Write("export DATASOURCE=" + odbcSource + "\n");
                        }
                        // REP_DAT is exported only when the database component defines a data
                        // directory.
                        var adxDirDat = AdxSolution.ComponentDatabase?.GetStringValue("database.adonix.sqldirdat");
                        if (!string.IsNullOrEmpty(adxDirDat))
                            wFile.Write("export REP_DAT=" + adxDirDat + "\n");

                        break;
                    case "AURORAPGSQL":
                        wFile.Write("export DB_SERVERNAME=" + cmdHelper.GetPostgreSQLDb(AdxSolution.ComponentDatabase.ServerName) + "\n");
                        wFile.Write("export DB_NAM=${DB_SERVERNAME}\n");
                        wFile.Write("export PGSQL_SID=" + AdxSolution.ComponentDatabase?.GetStringValue("database.adonix.sqlbase") + "\n");
                        break;
                    default:
                        TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.GenerateUserScriptImportFolderUnix)");
                        // An unknown type aborts before any creation command is written, leaving a
                        // partial script with only the header.
                        return "ERR_UNKNOWN_DATABASE_TYPE";

                }

                wFile.Write("export DOSS_REF=" + ParentFldNameMain + "\n");
                wFile.Write("cd {0}\n", svgFolder);
                wFile.Write(" \n");
                wFile.Write("# \n");
                wFile.Write(" \n");
                // In update mode (BUpdate), no existence check is made and no creation command is
                // written, so the script only sets up the environment.
                if (!BUpdate)
                {
                    switch (DbType?.ToUpper())
                    {
                        #region Oracle database creation

                        case "ORACLE":
                            // RunVerifSchemaBase signals an existing user with OK and a missing
                            // user with ERR_USER_CREATION. Any other value is treated as an error
                            // and returned.
                            wContentsUser = RunVerifSchemaBase(FoldernameToImport);
                            if (wContentsUser?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                // userAlreadyExists is shared state that is set here and read
                                // outside these methods.
                                userAlreadyExists = true;
                                TraceHelper.Info("Tablespace for folder " + FoldernameToImport + " exists. (LibAdm.GenScriptsImportFolderUnix)");
                            }
                            else if (wContentsUser?.ToUpper() == "ERR_USER_CREATION")
                            {
                                bCreateUser = true;
                                TraceHelper.Info("Tablespace for folder " + FoldernameToImport + " will be created. (LibAdm.GenScriptsImportFolderUnix)");
                                var bDisplay = (SolutionHelper.ValfilVerbose());
                                // The -v flag is added when ValfilVerbose is on. The -o option is
                                // added only when the imported folder differs from DosDos, and
                                // -u/-P $3 only when login and password variables are configured.
                                // The data and index sizes come from ImpOraSizDat and
                                // ImpOraSizIdx.
                                string cmdLine = X3RuntimeDir + "/ebin/adcrap  " + (bDisplay ? "-v" : "") + " -p $1 -r " + ParentFldNameMain + " ";
                                if (FoldernameToImport != DosDos)
                                    cmdLine += "-o " + DosDos + " ";
                                if (cmdHelper.HasLoginPasswordVariables())
                                {
                                    cmdLine += "-u " + cmdHelper.GetOracleSystemLogin() + " -P $3 ";
                                }

                                cmdLine += "-d " + ImpOraSizDat + " -i " + ImpOraSizIdx + " " + FoldernameToImport + " " + FoldernameToImport + "\n";
                                wFile.Write(cmdLine);
                            }
                            else
                            {

                                TraceHelper.Error("Error while detecting tablespace existence for folder " + FoldernameToImport + " : " + wContentsUser + ". (LibAdm.GenScriptsImportFolderUnix)");
                                return wContentsUser;
                            }
                            break;
                        #endregion

                        #region AzurePool / SqlServer

                        case "AZUREPOOL":
                        case "SQLSERVER":
                            wContentsUser = RunVerifSchemaBase(FoldernameToImport);
                            if (wContentsUser?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                userAlreadyExists = true;
                                TraceHelper.Info("Tablespace for folder " + FoldernameToImport + " exists. (LibAdm.GenScriptsImportFolderUnix)");
                                wFile.Write("# Tablespace for folder " + FoldernameToImport + " already exists, it will not be created.\n");
                            }
                            else if (wContentsUser?.ToUpper() == "ERR_USER_CREATION")
                            {
                                bCreateUser = true;
                                TraceHelper.Info("Tablespace for folder " + FoldernameToImport + " will be created. (LibAdm.GenScriptsImportFolderUnix)");
                                
                                // This base command, with fixed sizes -d 160 -i 80 and
                                // ParentFldNameMain as both trailing arguments, is kept only for
                                // runtimes older than R095.
                                string cmdLine = X3RuntimeDir + "/ebin/adcrapss7 -o " + FoldernameToImport +
                                                 "  -s " + DatabaseName + " -u " + cmdHelper.GetSqlServerLogin() +
                                                 " -p $1 -P $2 -r " + ParentFldNameMain +
                                                 "  -d 160 -i 80 " + ParentFldNameMain + " " + ParentFldNameMain + "\n";
                                if (cmdHelper.RuntimeSuperiorOrEqualsToR095())
                                {
                                    // isOtherSetF1 is YES only when SqlOtherFileGroup is "2" and
                                    // the type is not AZUREPOOL, since the Azure case forces it
                                    // back to NO.
                                    var isOtherSetF1 = "NO";
                                    if (SqlOtherFileGroup == "2")
                                        isOtherSetF1 = "YES";
                                    var isAzure = "NO";
                                    if (DbType?.ToUpper() == "AZUREPOOL")
                                    {
                                        isAzure = "YES";
                                        isOtherSetF1 = "NO";
                                    }
                                    if (cmdHelper.RuntimeSuperiorOrEqualsToR096())
                                    {
                                        // The R095+ command drops the trailing folder arguments
                                        // and adds -x (other filegroup), -t (database type in
                                        // upper case) and -c (Azure flag).
                                        cmdLine = X3RuntimeDir + "/ebin/adcrapss7 -o  " + FoldernameToImport +
                                                  " -s  " + DatabaseName + "  -u " + cmdHelper.GetSqlServerLogin() +
                                                  " -p $1" +
                                                  "  -P $2 -r " + ParentFldNameMain +
                                                  " -d 160 -i 80 " +
                                                  " -x " + isOtherSetF1 +
                                                  " -t " + DbType?.ToUpper() + " -c " + isAzure + "\n";
                                    }
                                    else
                                    {
                                        cmdLine = X3RuntimeDir + "/ebin/adcrapss7 -o  " + FoldernameToImport +
                                                  " -s  " + DatabaseName + "  -u " + cmdHelper.GetSqlServerLogin() +
                                                  " -p $1" +
                                                  "  -P $2 -r " + ParentFldNameMain +
                                                  " -d 160 -i 80 " +
                                                  " -x " + isOtherSetF1 +
                                                  " -t " + DbType?.ToUpper() + " -c " + isAzure + "\n";
                                    }
                                }

                                wFile.Write(cmdLine);
                            }
                            else
                            {
                                TraceHelper.Error("Error while detecting tablespace existence for folder " + FoldernameToImport + " : " + wContentsUser + ". (LibAdm.GenScriptsImportFolderUnix)");
                                return wContentsUser;
                            }
                            break;

                        #endregion

                        #region PostgreSQL Aurora creation

                        case "AURORAPGSQL":
                            wContentsUser = RunVerifSchemaBase(FoldernameToImport);
                            if (wContentsUser?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                userAlreadyExists = true;
                                var msg = $"Roles for folder '{FoldernameToImport}' already exists, it will not be created.";
                                TraceHelper.Info(msg + " (LibAdm.GenScriptsImportFolderUnix)");
                                wFile.Write("# " + msg + "\n");
                            }
                            else
                            {
                                // Any status other than OK leads to the adcrappgs command being
                                // written. Only ERR_USER_CREATION sets bCreateUser, so the cleanup
                                // at the end runs only in that case.
                                if (wContentsUser?.ToUpper() != "ERR_USER_CREATION")
                                {
                                    TraceHelper.Error("An error occurred while launching schema verification " + wContentsUser + " (LibAdm.RunVerifSchemaBase(" + FoldernameToImport + "))");
                                }
                                else
                                {
                                    bCreateUser = true;
                                }
                                TraceHelper.Info("Roles for folder '" + FoldernameToImport + "' will be created. (LibAdm.GenScriptsImportFolderUnix)");
                                // adcrappgs takes the database name with -s, the admin login with
                                // -u, the passwords $1 and $2, ParentFldNameMain for both -r and
                                // -o, and the imported folder name as the last argument.
                                var cmdLine = X3RuntimeDir + "/ebin/adcrappgs" + 
                                              "  -s " + DatabaseName + 
                                              "  -u " + cmdHelper.GetAuroraPostgreSQLLogin() +
                                              "  -p $1" +
                                              "  -P $2" +
                                              "  -r " + ParentFldNameMain + " -o " + ParentFldNameMain + "  " + FoldernameToImport + "\n";

                                wFile.Write(cmdLine);
                            }
                            break;
                            #endregion

                        default:
                            TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.GenerateUserScriptImportFolderUnix)");
                            return "ERR_UNKNOWN_DATABASE_TYPE";
                    }
                }

                // The closing separator lines are written in every path that reaches this point,
                // including update mode.
                wFile.Write(" \n");
                wFile.Write("# \n");
                wFile.Write(" \n");
            }

            TraceHelper.Info("Creation of " + adxCreateUserWithoutExt + ".sh done. ");
            // Cleanup runs only when a creation command was written and the user did not already
            // exist. The FIL directory is cleaned first, and a failure there stops the method
            // before the ODBC/Oracle cleanup.
            if (bCreateUser)
            {
                wContentsUser = CleanUpFILDirectoryCommon(unixSep, wFilplatDirectory);

                if (wContentsUser != AdxServer.CST_RESPONSE_OK)
                {
                    return wContentsUser; // Pb d'execution de la commande
                }

                wContentsUser = CleanUpAdxOdbcAdxOraCommon(unixSep, RemoteFoldersDir + unixSep + FoldernameToImport + unixSep);

                
                return wContentsUser != AdxServer.CST_RESPONSE_OK ? wContentsUser : AdxServer.CST_RESPONSE_OK;
            }
            // Without user creation, the result is the last status held: OK in update mode, or the
            // existence-check result, which is OK for an existing user and may be an error string
            // in the PostgreSQL branch.
            return wContentsUser;
        }

        #endregion
    }
    #endregion
}
