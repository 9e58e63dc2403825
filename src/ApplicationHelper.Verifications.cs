/*
 * Checks, on the remote runtime host, that a database schema exists and that its storage is
 * usable, for both Oracle and SQL Server. For each engine a SQL script and a shell or batch
 * command file are written to the runtime temporary directory through AdxAdmSolution.AdxSadfsqCli.
 * The command file is run, and the query output is fetched into a local temporary file.
 * RunVerifSchemaBaseOracle and RunVerifSchemaBaseMSSqlServer do this remote work, then hand the
 * local file to SchemaBaseOracleOK or SchemaBaseMSSqlServerOK, which judge its rows. Results are
 * strings: an OK value, or ERR_ codes that separate a check that could not run from missing users
 * or roles and from offline storage, with temporary files kept when Config.GDEBUG is set.
 */
using System;
using System.IO;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Exceptions;
using BeldeLix.Console.Instance.Command;
using BeldeLix.Console.Instance.Component;
using BeldeLix.Console.Instance.Process;
using BeldeLix.Console.Msi.Generic;
using BeldeLix.Console.Rules;
using BeldeLix.Console.Rules.Framework;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;
using BeldeLix.Console.View;
using Tools = BeldeLix.Console.Solution.Services.Tools;

namespace BeldeLix.Console.Solution.Configurators
{
	public partial class ApplicationHelper : ConfiguratorHelper
	{
        #region Truestore issue detection
        /// <summary>
        /// Returns CST_RESPONSE_OK when the schema has at least one tablespace row and every row
        /// shows an ONLINE tablespace with an AVAILABLE datafile. It returns ERR_CHECK_TABLESPACE
        /// when an upload or the script run fails, and otherwise whatever SchemaBaseOracleOK
        /// returns. The steps must run in this order: the SQL file is uploaded before the command
        /// file that names it, and the spool file it writes is read only after the run.
        /// </summary>
        private string RunVerifSchemaBaseOracle(string pstrSchema)
        {
            // The helper supplies the system login and password for sqlplus, and later tells
            // whether the database component is remote.
            SolutionHelper lSolutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);


            // tmpDir ends with the platform separator so file names can be appended directly; if
            // GetX3RuntimeTmpDir gave /rt/tmp, the SQL file would become /rt/tmp/ followed by the
            // test user file name.
            string tmpDir = GetX3RuntimeTmpDir(AdxAdmSolution.PfSeparator) + AdxAdmSolution.PfSeparator;
            string tmpSqlRemoteFile = tmpDir + GetTestUserFileName(pstrSchema, ".sql");
            // The command file gets .sh on Unix and .cmd elsewhere, and the later steps that build
            // and launch it branch on the same Platform test.
            string tmpScriptRemoteFile = tmpDir + GetTestUserFileName(pstrSchema, AdxAdmSolution.Platform == ConfigCST.CST_UNIX ? ".sh" : ".cmd");
            // tmpSqlRemoteFile holds the SQL script; this is the file that script spools its
            // rows into.
            string spoolFile = tmpDir + "user_" + pstrSchema + "_tablespaces.log";       // Remote spoolFile
            string localSpoolFile;
            string strErr, strOut;
            
            // The local copy keeps the remote file's name but lives in the console's own temp
            // directory and uses the local separator, since the remote and local separators can
            // differ.
            localSpoolFile = ResourceHelper.GetTempDirectory(Cfg) + Config.LocalPlatformSep + "user_" + pstrSchema + "_tablespaces.log";

            // Make SQL query as File for tablespace checking.
            string sqlQuery = GetSchemaScriptOracle(pstrSchema, spoolFile);
            // The script spools to spoolFile, so that remote path is fixed inside the uploaded
            // text; nothing else has been written remotely yet, so a failure here needs no
            // cleanup.
            string lRetPut = AdxAdmSolution.AdxSadfsqCli.PutFile(tmpSqlRemoteFile, sqlQuery);
            if (lRetPut != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error sending sql file for tablespace checking. " + lRetPut + " (LibAdm.RunVerifSchemaBaseOracle)");
                return "ERR_CHECK_TABLESPACE";
            }
            
            // Make command file for tablespace checking.
            sqlQuery = string.Empty;

            #region Alias ou variable d'environnement pour ORACLE
            // sqlQuery is reused from here on for the command file text. On Unix the runtime
            // .profile is sourced when it exists; otherwise ORACLE_HOME and ORACLE_SID are
            // exported, and when BNTiers is set TWO_TASK gets a connect descriptor built from
            // DatabaseServer, OraPort and OraSid. Unix lines end in \n.
            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX)
            {
                lRetPut = AdxAdmSolution.AdxSadfsqCli.IsFileExist(X3RuntimeDir + "/.profile");
                if (lRetPut == AdxServer.CST_RESPONSE_OK)
                {
                    sqlQuery = sqlQuery + ". " + X3RuntimeDir + "/.profile\n";
                }
                else
                {
                    sqlQuery = sqlQuery + "export ORACLE_HOME=" + DbHome + "\n";
                    sqlQuery = sqlQuery + "export ORACLE_SID=" + OraSid + "\n";
                    if (BNTiers)
                    {
                        sqlQuery = sqlQuery + "export TWO_TASK=\"(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = " + DatabaseServer + ")(PORT = " + OraPort + ")))(CONNECT_DATA = (SERVICE_NAME = " + OraSid + ")))\"\n";
                    }
                }
            }
            else
            {
                // Windows follows the same pattern: bin\env.bat is run with call, so control comes
                // back to this script, and set replaces export. The descriptor goes into LOCAL,
                // and lines end in \r\n for a batch file.
                lRetPut = AdxAdmSolution.AdxSadfsqCli.IsFileExist(X3RuntimeDir + "\\bin\\env.bat");
                if (lRetPut == AdxServer.CST_RESPONSE_OK)
                {
                    sqlQuery = sqlQuery + "call " + X3RuntimeDir + "\\bin\\env.bat\r\n";
                }
                else
                {
                    sqlQuery = sqlQuery + "set ORACLE_HOME=" + DbHome + "\r\n";
                    sqlQuery = sqlQuery + "set ORACLE_SID=" + OraSid + "\r\n";
                    if (BNTiers)
                    {
                        sqlQuery = sqlQuery + "set LOCAL=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = " + DatabaseServer + ")(PORT = " + OraPort + ")))(CONNECT_DATA = (SERVICE_NAME = " + OraSid + ")))\r\n";
                    }
                }
            }
            #endregion

            // DbHome and bin are written with no line break, so they become the path prefix of the
            // sqlplus line; for example, a DbHome of /u01/ora on Unix gives /u01/ora/bin/sqlplus.
            // When DbHome is empty, only a warning is logged and the bare sqlplus name is left for
            // the shell to find.
            if (!string.IsNullOrEmpty(DbHome))
            {
                sqlQuery = sqlQuery + DbHome + AdxAdmSolution.PfSeparator + "bin" + AdxAdmSolution.PfSeparator;
            }
            else
            {
                TraceHelper.Warning("There something wrong with DbHome: value is empty.");
            }

            // -L makes sqlplus try the login once instead of prompting again, and @ runs the
            // uploaded SQL file, whose final quit ends the session so the run returns.
            sqlQuery = sqlQuery + "sqlplus -L " + lSolutionHelper.GetOracleSystemLogin() + "/" + lSolutionHelper.GetOracleSystemPwd() + " @" + tmpSqlRemoteFile;

            // On Unix the uploaded file must be made executable before RunCmd can launch it by
            // path; Windows runs the .cmd through RunScriptFile. On each failure before the
            // launch, the SQL file already sent is deleted before returning.
            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX)
            {
                // Send command file, setting executable rights.
                lRetPut = AdxAdmSolution.AdxSadfsqCli.PutFile(tmpScriptRemoteFile, sqlQuery);
                if (lRetPut != AdxServer.CST_RESPONSE_OK)
                {
                    AdxAdmSolution.AdxSadfsqCli.DelFile(tmpSqlRemoteFile);
                    TraceHelper.Error("Error sending command file for tablespace checking. " + lRetPut + " (LibAdm.RunVerifSchemaBaseOracle)");
                    return "ERR_CHECK_TABLESPACE";
                }
                lRetPut = AdxAdmSolution.AdxSadfsqCli.RunCmd("chmod 755 " + tmpScriptRemoteFile, out strOut, out strErr);
                // chmod counts as failed when the response is not OK or when anything at all was
                // written to stderr; the script run below is judged the same way.
                if ((lRetPut != AdxServer.CST_RESPONSE_OK) || (strErr != string.Empty))
                {
                    AdxAdmSolution.AdxSadfsqCli.DelFile(tmpSqlRemoteFile);
                    TraceHelper.Error("Error sending command file for tablespace checking. " + lRetPut + " (LibAdm.RunVerifSchemaBaseOracle)" + Config.LocalPlatformBr + strErr);
                    return "ERR_CHECK_TABLESPACE";
                }
                // Launch file
                lRetPut = AdxAdmSolution.AdxSadfsqCli.RunCmd(tmpScriptRemoteFile, out strOut, out strErr);
            }
            else
            {
                // Send command file.
                lRetPut = AdxAdmSolution.AdxSadfsqCli.PutFile(tmpScriptRemoteFile, sqlQuery);
                if (lRetPut != AdxServer.CST_RESPONSE_OK)
                {
                    AdxAdmSolution.AdxSadfsqCli.DelFile(tmpSqlRemoteFile);
                    TraceHelper.Error("Error sending command file for tablespace checking. " + lRetPut + " (LibAdm.RunVerifSchemaBaseOracle)");
                    return "ERR_CHECK_TABLESPACE";
                }
                // Launch file
                lRetPut = AdxAdmSolution.AdxSadfsqCli.RunScriptFile(tmpScriptRemoteFile, out strOut, out strErr);
            }

            // Both temp files are deleted as soon as the run ends, before its result is judged,
            // unless GDEBUG keeps them for inspection; SchemaBaseOracleOK removes the spool file
            // later.
            if (!Config.GDEBUG)
            {
                AdxAdmSolution.AdxSadfsqCli.DelFile(tmpScriptRemoteFile);
                AdxAdmSolution.AdxSadfsqCli.DelFile(tmpSqlRemoteFile);
            }
            // Error processing.
            if ((lRetPut != AdxServer.CST_RESPONSE_OK) || (strErr != string.Empty))
            {
                // Any stderr text fails the check even with an OK response, and both output
                // streams are logged.
                TraceHelper.Error("Error lauching sql file for tablespace checking. " + lRetPut + " (LibAdm.RunVerifSchemaBaseOracle)" + Config.LocalPlatformBr + strOut + Config.LocalPlatformBr + strErr);
                return "ERR_CHECK_TABLESPACE";
            }

            // Process error
            if ((strOut.IndexOf("ORA-12547") >= 0) && (strOut.IndexOf("TNS:lost contact", StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                // Trying to connect to database server from client server when the SADF IS a remote connection to Oracle
                // The error Oracle ORA-12547 is raised if the SADE and the SADF Oracle connections are not the same.
                if (!lSolutionHelper.IsRemoteDatabaseComponent())
                {
                    // Reached only when stdout holds both ORA-12547 and TNS:lost contact and the
                    // database component is not remote. This is only a warning: the spool file is
                    // still evaluated below.
                    TraceHelper.Warning("Please check your connection to Oracle and/or force the remote connection to Oracle in " +
                        "advanced settings of your Runtime, parameter 'runtime.odbc.forcedblink'.");
                }
            }

            // strOut is passed on only so the next method can log it and scan it for a listener
            // error.
            return SchemaBaseOracleOK(pstrSchema, spoolFile, localSpoolFile, strOut);
        }

		/// <summary>
		/// A zero-size remote spool file, or one holding only whitespace, yields ERR_USER_CREATION.
		/// SP2-0640 or ORA-01031 text, a failed size query or download, or an unreadable local file
		/// yields ERR_CHECK_TABLESPACE. After all lines are read, any bad row yields
		/// ERR_TABLESPACE_CREATION; otherwise the result is CST_RESPONSE_OK.
		/// </summary>
		private string SchemaBaseOracleOK(string pstrSchema, string spoolFile, string localSpoolFile, string strOut)
		{
			#region Select * From RemoteFile
			// The size is fetched first, so an empty spool file is reported as ERR_USER_CREATION
			// without being downloaded.
			string lRetGetSize = AdxAdmSolution.AdxSadfsqCli.GetFileSize(spoolFile, out ulong fileSize);
			if (lRetGetSize != AdxServer.CST_RESPONSE_OK)
			{
				TraceHelper.Error("Error getting file for tablespace checking. " + lRetGetSize + " (LibAdm.RunVerifSchemaBaseOracle)" + Config.LocalPlatformBr + strOut);
				return "ERR_CHECK_TABLESPACE";
			}

			if (fileSize > 0)
			{
				string lRetGetFile = AdxAdmSolution.AdxSadfsqCli.GetFile(spoolFile, localSpoolFile);
				if (lRetGetFile != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Error("Error getting file for tablespace checking. " + lRetGetFile + " (LibAdm.RunVerifSchemaBaseOracle)" + Config.LocalPlatformBr + strOut);
                    // strOut is tested with the null-conditional operator; for a null strOut the
                    // lifted comparison with 0 is false, so no hint is shown.
                    if (strOut?.IndexOf("ORA-12541: TNS:no listener", StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        TraceHelper.Warning("TNS:no listener found. Please check Listener Status with \"lsnrctl status\" on Oracle Host, and start the Listener if necessary.");
                    }
					return "ERR_CHECK_TABLESPACE";
				}
				// The remote spool file is deleted only after a successful download, so a failed
				// transfer leaves it in place.
				if (!Config.GDEBUG)
				{
					AdxAdmSolution.AdxSadfsqCli.DelFile(spoolFile);
				}

				bool bStatusOk = true;
				int nbLines = 0;

				// Opening the local file with results
				try
				{
					// The whole file is read once for the empty and login-error tests, then the
					// underlying stream is rewound for a line-by-line pass; returning inside the
					// using block still disposes the reader.
					using (StreamReader srRead = new StreamReader(localSpoolFile))
					{
						// It's possibile that a file exists but without anything in it, if user does not
						// have access on ADXDATA storages and JOBTABLE and CBMASTER local storages
						string strLine = srRead.ReadToEnd().Trim();
						// A file holding only whitespace is treated like a zero-size one.
						if (strLine == string.Empty)
						{
							TraceHelper.Info("No tablespaces or datafiles found (LibAdm.RunVerifSchemaBaseOracle)");
							return "ERR_USER_CREATION";
						}
						// Either code anywhere in the spooled text is reported as a SYS connection
						// failure, with a hint about the listener and the password file for
						// OraSid, and the check ends as ERR_CHECK_TABLESPACE.
						if ((strLine.IndexOf("SP2-0640") > -1) || (strLine.IndexOf("ORA-01031") > -1))
						{
							TraceHelper.Error("User SYS cannot connect to database : " + strLine + " (LibAdm.RunVerifSchemaBaseOracle)");
							TraceHelper.Error("Please check that a listener is running and file $ORACLE_HOME/dbs/orapw" + OraSid + " on database server  (LibAdm.RunVerifSchemaBaseOracle)");
							TraceHelper.Error("Could not check database schema creation.  (LibAdm.RunVerifSchemaBaseOracle)");
							return "ERR_CHECK_TABLESPACE";
						}

						// Analysis of local result file.
						srRead.BaseStream.Seek(0, SeekOrigin.Begin);
						// Second pass over the rewound stream; blank lines are skipped and not
						// counted.
						strLine = srRead.ReadLine();
						while (strLine != null)
						{
							strLine = strLine.Trim();
							if (!string.IsNullOrEmpty(strLine))
							{
								// With colsep '*', a row splits into tablespace, tablespace
								// status, datafile name and datafile status; for example, 'USR_DAT
								// * ONLINE * /d/usr01.dbf * AVAILABLE' gives four trimmed fields
								// that pass. A line with any other field count marks the check
								// failed, but reading goes on so that every problem gets logged.
								string[] tabString = strLine.Trim().Split('*');
								if (tabString.Length == 4)
								{
									// The tablespace status is tested first; when it is not
									// ONLINE, that row's datafile status is not examined. Both
									// comparisons are exact and case-sensitive.
									if (string.Compare(tabString[1].Trim(), "ONLINE") != 0)
									{
										bStatusOk = false;
										TraceHelper.Info("Tablespace " + tabString[0].Trim() + " is not online !");
									}
									else if (string.Compare(tabString[3].Trim(), "AVAILABLE") != 0)
									{
										bStatusOk = false;
										TraceHelper.Info("Datafile " + tabString[2].Trim() + " is not available !");
									}
								}
								else
								{
									TraceHelper.Error("Error in checking user tablespaces : " + strLine + " (LibAdm.RunVerifSchemaBaseOracle))");
									bStatusOk = false;
								}
								// Every non-blank line is counted, malformed ones included, so
								// nbLines > 0 alone does not prove a valid row was seen; bStatusOk
								// covers that.
								nbLines++;
							}
							strLine = srRead.ReadLine();
						}
					}
				}
				catch (Exception e)
				{
					TraceHelper.Error("Error opening file for tablespace checking. " + e.Message + " (LibAdm.RunVerifSchemaBaseOracle)");
					return "ERR_CHECK_TABLESPACE";
				}

				// Success needs both no failure flag and at least one counted line.
				if (bStatusOk && (nbLines > 0))
				{
					TraceHelper.Info("Database schema " + pstrSchema + " is available and tablespace are online (LibAdm.RunVerifSchemaBaseOracle)");
					return AdxServer.CST_RESPONSE_OK;
				}
				TraceHelper.Error("Error with tablespace or data files for schema " + pstrSchema + ".  (LibAdm.RunVerifSchemaBaseOracle)");
				return "ERR_TABLESPACE_CREATION";
			}
			// Reached when the remote spool file has zero size.
			TraceHelper.Info("No tablespaces or datafiles found (LibAdm.RunVerifSchemaBaseOracle)");
			return "ERR_USER_CREATION";
			#endregion
		}

        /// <summary>
        /// Builds the sqlplus script. It spools to strSpoolFile, turns off headings and feedback so
        /// only data rows are written, and uses '*' as the column separator. Widths of 50+50+150+50
        /// plus three separators make 303 characters, under the 360 line size, and wrap off keeps
        /// each row on one line for the parser. The query joins the user's quota tablespaces to
        /// their datafiles, giving one row per datafile ordered by tablespace then file, and quit
        /// ends sqlplus.
        /// </summary>
        private static string GetSchemaScriptOracle(string pstrSchema, string strSpoolFile)
        {
            string retVal = "spool " + strSpoolFile + "     \n";
            retVal = retVal + "set head off     \n";
            retVal = retVal + "set feed off     \n";
            retVal = retVal + "set linesize 360     \n";
            retVal = retVal + "set colsep '*'     \n";
            retVal = retVal + "column tablespace_name FORMAT A50     \n";
            retVal = retVal + "column status FORMAT A50     \n";
            retVal = retVal + "column file_name FORMAT A150     \n";
            retVal = retVal + "column status FORMAT A50     \n";
            retVal = retVal + "set wrap off     \n";
            retVal = retVal + "SELECT     \n";
            retVal = retVal + "   dt.tablespace_name,     \n";
            retVal = retVal + "   dt.status,     \n";
            retVal = retVal + "   df.file_name,     \n";
            retVal = retVal + "   df.status     \n";
            retVal = retVal + "FROM     \n";
            retVal = retVal + "   dba_data_files df,     \n";
            retVal = retVal + "   dba_ts_quotas tq,     \n";
            retVal = retVal + "   dba_tablespaces dt     \n";
            retVal = retVal + "where     \n";
            // Quotes in the schema name are doubled so it stays a single SQL literal, so O'X
            // becomes 'O''X'; null becomes an empty literal. The name is compared exactly as
            // given, so its case must match the stored username.
            retVal = retVal + "   tq.username = '" + (pstrSchema ?? string.Empty).Replace("'", "''") + "'     \n";
            retVal = retVal + "   and dt.tablespace_name = tq.tablespace_name     \n";
            retVal = retVal + "   and df.tablespace_name = tq.tablespace_name     \n";
            retVal = retVal + "ORDER BY     \n";
            retVal = retVal + "   dt.tablespace_name,     \n";
            retVal = retVal + "   df.file_name ;     \n";
            retVal = retVal + "set feed on     \n";
            retVal = retVal + "set head on     \n";
            retVal = retVal + "spool off     \n";
            retVal = retVal + "quit     \n";
            return retVal;
        }

        /// <summary>
        /// Uploads the script from GetSchemaScriptSQLServer and builds a command file that runs
        /// sqlcmd against SqlBase, with output redirected to a remote .log. It runs that file,
        /// downloads the log and passes it to SchemaBaseMSSqlServerOK. Upload, run and download
        /// failures give ERR_CHECK_FILEGROUP, except a failed command file upload, which gives
        /// ERR_CHECK_TABLESPACE.
        /// </summary>
        private string RunVerifSchemaBaseMSSqlServer(string schemaName, string SQLServerType)
        {


            // The helper supplies the sqlcmd path, the SQL Server login and the instance string
            // used on the command line.
            SolutionHelper lSolutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            string localSpoolFile;            
            string  strErr, strOut;

            string tmpDir = GetX3RuntimeTmpDir(AdxAdmSolution.PfSeparator) + AdxAdmSolution.PfSeparator;

            // All three remote files and the local copy share the GetTestUserFileName base and
            // differ only by extension or directory.
            string tmpSqlRemoteFile = tmpDir + GetTestUserFileName(schemaName, ".sql");
            // tmpSqlRemoteFile is the SQL script; sqlcmd writes its results to this .log through
            // -o.
            string spoolRemoteFile = tmpDir + GetTestUserFileName(schemaName, ".log");      
            string tmpScriptRemoteFile = tmpDir + GetTestUserFileName(schemaName, (AdxAdmSolution.Platform == ConfigCST.CST_UNIX ? ".sh" : ".cmd"));
            localSpoolFile = ResourceHelper.GetTempDirectory(Cfg) + Config.LocalPlatformSep + GetTestUserFileName(schemaName, ".log");

            // DbVersion can not be known as it is coming from database installer.
            DbVersion = AdxSolution.ComponentDatabase.GetStringValue("database.software.dbver").Trim();

            string groupFile;

            // A SqlOtherFileGroup value of "2" selects YES, and any other value, null included,
            // gives NO. The same flag goes into the SQL script and later decides whether the _DAT
            // and _IDX storages are checked.
            if (SqlOtherFileGroup == "2")
            {
                groupFile = "YES";
            }
            else
            {
                groupFile = "NO";
            }
            
            // Send SQL file for storage checking.            
            string TestUserSchemaScript = GetSchemaScriptSQLServer(schemaName, groupFile);
            // Nothing else has been sent yet, so a failure returns without cleanup.
            string lRetPut = AdxAdmSolution.AdxSadfsqCli.PutFile(tmpSqlRemoteFile, TestUserSchemaScript);
            if (lRetPut != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while sending sql file for storage checking (" + tmpSqlRemoteFile + ") : " + lRetPut + " (RunVerifSchemaBaseSqlServer)");
                return "ERR_CHECK_FILEGROUP";
            }

            // Make SQL command file for storage checking.  
            string cmdStr = string.Empty;

            #region Environment script
            string sqlEnvScript = X3RuntimeDir + AdxAdmSolution.PfSeparator + (AdxAdmSolution.Platform == ConfigCST.CST_UNIX ? ".profile" : ("bin" + AdxAdmSolution.PfSeparator + "env.bat"));
            if (AdxAdmSolution.AdxSadfsqCli.IsFileExist(sqlEnvScript) == AdxServer.CST_RESPONSE_OK)
            {
                if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX)
                {
                    cmdStr = ". " + sqlEnvScript + "\n";
                }
                else
                {
                    cmdStr = cmdStr + "call " + sqlEnvScript + "\r\n";
                }
            }
            #endregion

            // Environnment ok, we use a simple connection string for sqlcmd db_name -q -i temp_sql_file -P <password>

            string sqlInstance = lSolutionHelper.GetSqlInstanceString(DatabaseServer, SqlInstance, false);
            // On Unix the line goes through a shell, where a backslash escapes the next character,
            // so HOST\INST is written as HOST\\INST and reaches sqlcmd with a single backslash.
            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX)
            {
                sqlInstance = sqlInstance.Replace("\\", "\\\\");
            }

            // The sqlcmd is build in two times : the command line and the dos options cmd=args
            // first part
            cmdStr = cmdStr +
            (
                (AdxAdmSolution.Platform == ConfigCST.CST_UNIX) ? "exec " : string.Empty
            ) + "\"" + lSolutionHelper.GetSqlCmdPath() + "\" " +
            (
                (AdxAdmSolution.Platform == ConfigCST.CST_UNIX) ? string.Empty : " -s * "
            ) + " ";
            // Second part
            cmdStr = cmdStr + " -b ";
            // -b makes sqlcmd exit with an error status when a batch fails, and -w 5000 widens
            // output lines so rows are not wrapped. On Windows the earlier -s * makes '*' the
            // column separator; on Unix the default space separator is kept, which the parser
            // handles because it splits on both.
            cmdStr = cmdStr + " -w 5000 -U " + lSolutionHelper.GetSqlServerLogin() + " -S " + sqlInstance + " ";
            // -i runs the uploaded script, and -o writes sqlcmd output to spoolRemoteFile, which
            // is later downloaded and parsed instead of strOut.
            cmdStr = cmdStr + " -d " + SqlBase + " -i " + tmpSqlRemoteFile + " -o " + spoolRemoteFile + " ";
            cmdStr = cmdStr + " -P \"" + SqlInternalPwd + "\" ";
            cmdStr = cmdStr + " -C ";
            // The Unix line starts with exec, so the shell is replaced by sqlcmd and sqlcmd's exit
            // status becomes the script's; '; ' ends that shell command.
            cmdStr = cmdStr + (AdxAdmSolution.Platform == ConfigCST.CST_UNIX ? "; " : string.Empty);
            cmdStr = cmdStr + "\r\n";

            // Send command file.
            AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = false;
            // Command-debug logging is off only for this upload, whose text holds SqlInternalPwd,
            // and is switched back on straight after.
            lRetPut = AdxAdmSolution.AdxSadfsqCli.PutFile(tmpScriptRemoteFile, cmdStr);
            AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = true;
            if (lRetPut != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error sending command file for tablespace checking. " + lRetPut + " (RunVerifSchemaBaseSqlServer)");
                // With GDEBUG, the command is traced with the password replaced by <hidden> and
                // the SQL file is kept; otherwise the SQL file is deleted.
                if (Config.GDEBUG)
                {
                    TraceHelper.Error("Error while sending file: " + tmpScriptRemoteFile + "  command: " + cmdStr.Replace(SqlInternalPwd, "<hidden>") + ". Check file " + tmpSqlRemoteFile + ". (LibAdm.RunVerifSchemaBaseSqlServer)");
                }
                else
                {
                    AdxAdmSolution.AdxSadfsqCli.DelFile(tmpSqlRemoteFile);
                }
                return "ERR_CHECK_TABLESPACE";
            }

            // On Unix the command file is made executable first; both platforms then launch it
            // through RunScriptFile.
            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX)
            {
                lRetPut = AdxAdmSolution.AdxSadfsqCli.RunCmd("chmod 755 " + tmpScriptRemoteFile, out strOut, out strErr);
            }

            // Launch command which add the command file.
            lRetPut = AdxAdmSolution.AdxSadfsqCli.RunScriptFile(tmpScriptRemoteFile, out strOut, out strErr);

            // The script and command files are deleted before the result is judged unless GDEBUG
            // is set; the .log is handled separately after its download.
            if (!Config.GDEBUG)
            {
                AdxAdmSolution.AdxSadfsqCli.DelFile(tmpSqlRemoteFile);
                AdxAdmSolution.AdxSadfsqCli.DelFile(tmpScriptRemoteFile);
            }
            // Error processing.
            if ((lRetPut != AdxServer.CST_RESPONSE_OK) || (!string.IsNullOrEmpty(strErr)))
            {
                TraceHelper.Error("Error launching sql file for storage checking. " + lRetPut + " (RunVerifSchemaBaseSqlServer)" + Config.LocalPlatformBr + strErr);
                TraceHelper.Error(strOut);
                TraceHelper.Error(strErr);
                if (Config.GDEBUG) { TraceHelper.Error(tmpScriptRemoteFile); TraceHelper.Error(tmpSqlRemoteFile); }
                // The remote .log is displayed because -o sends sqlcmd's output there rather than
                // to strOut.
                new AdxAdmFileHelper(AdxAdmAdxInstall,TraceHelper).ShowFileContains(spoolRemoteFile);

                // CVA-CONSOLE-14021 latest Version of Sqlserver not found
                if (strErr?.IndexOf("The system cannot find the path specified", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // Shown only when stderr reports a path that cannot be found, pointing at the
                    // sqlcmd path and the parameters that feed it.
                    TraceHelper.Warning("Please, check path \"" + lSolutionHelper.GetSqlCmdPath() + "\" and parameters \"runtime.odbc.tools\", \"runtime.odbc.dbhome\" and \"database.software.sqlodbctools\".");
                }

                return "ERR_CHECK_FILEGROUP";
            }

            // Lecture du fichier distant
            lRetPut = AdxAdmSolution.AdxSadfsqCli.GetFile(spoolRemoteFile, localSpoolFile);
            // The remote .log is deleted before the download result is checked, unless GDEBUG is
            // set, so it is removed even when the transfer failed.
            if (!Config.GDEBUG)
            {
                AdxAdmSolution.AdxSadfsqCli.DelFile(spoolRemoteFile);
            }

            if (lRetPut != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error getting file for storage checking. " + lRetPut + " (RunVerifSchemaBaseSqlServer)");
                if (!string.IsNullOrEmpty(strOut))
                {
                    TraceHelper.Error(strOut);
                }
                if (!string.IsNullOrEmpty(strErr))
                {
                    TraceHelper.Error(strErr);
                }
                return "ERR_CHECK_FILEGROUP";
            }

            // groupFile tells the parser whether the storage status pass runs.
            return SchemaBaseMSSqlServerOK(schemaName, lSolutionHelper, spoolRemoteFile, localSpoolFile, groupFile);
        }

        /// <summary>
        /// Parses the downloaded output in three passes. AnalyzeTestUserLogs screens the whole text
        /// first, and any non-OK code it returns is passed back unchanged. The lines are then
        /// scanned for the three required grants, and then, for groupFile YES only, for storage
        /// status. Exceptions give ERR_CHECK_FILEGROUP, and the finally block closes the reader on
        /// every path, early returns included.
        /// </summary>
        private string SchemaBaseMSSqlServerOK(string pstrSchema, SolutionHelper solutionHelper, string spoolFile, string localSpoolFile, string groupFile)
        {
			// Lecture du fichier local des resultats avec gestion des exceptions
			StreamReader srRead = null;
			try
            {
                srRead = new StreamReader(localSpoolFile);
                //La ligne suivante permet de vérifier que l'utilisateur est correctement connecté à la base
                string strLine = srRead.ReadToEnd();
                string result = AnalyzeTestUserLogs(strLine, solutionHelper, spoolFile);
                if (result != AdxServer.CST_RESPONSE_OK)
                {
                    return result;
                }

                // The text already read is parsed from memory, so the file is not opened again.
                StringReader sr = new StringReader(strLine);
                // There can be 4 elements returned as defined in the query:
                // Checking users
                // 1st element
                bool adminSchemaFound = false;
                // 2nd element
                bool schemaAlterFound = false;

                // Checking groups
                // 3rd element
                bool schemaControlFound = false;

                while (true)
                {
                    string str = sr.ReadLine();
                    if (str == null) break;

                    str = str.Trim();

                    // Attention, le prefixe SADEXXX_ADX peut servir de filtre : c'est celui qui est transmis en parametre
                    string[] tabString = str.Split(new[] { '*', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on '*' and space with empty entries dropped collapses padded
                    // columns; for example, 'ABC * ABC_ADX * ALTER * ABC' gives ABC, ABC_ADX,
                    // ALTER, ABC and sets schemaAlterFound. Lines with three or fewer tokens, or
                    // whose first token is not exactly the schema name, are ignored.
                    if (tabString.Length > 3)
                    {
                        if (tabString[0] == pstrSchema)
                        {
                            // The admin match tests only the second token against _MainFldName
                            // plus _ADX_SYS, whatever the other tokens hold, while the ALTER and
                            // CONTROL matches need all four tokens. All comparisons are ordinal
                            // and case-sensitive.
                            if (tabString[1] == _MainFldName + "_ADX_SYS")
                            {
                                if (Config.GDEBUG) { TraceHelper.Info("found : " + str); }
                                adminSchemaFound = true;
                            }
                            else if (tabString[1] == pstrSchema + "_ADX" && tabString[2] == "ALTER" && tabString[3] == pstrSchema)
                            {
                                if (Config.GDEBUG) { TraceHelper.Info("found ALTER: " + str); }
                                schemaAlterFound = true;
                            }
                            else if (tabString[1] == pstrSchema + "_ADX" && tabString[2] == "CONTROL" && tabString[3] == pstrSchema)
                            {
                                if (Config.GDEBUG) { TraceHelper.Info("found CONTROL: " + str); }
                                schemaControlFound = true;
                            }
                        }
                    }
                }

                // All three findings are required; the debug trace shows which were missing, along
                // with the full output.
                if ((!adminSchemaFound) || (!schemaAlterFound) || (!schemaControlFound))
                {
                    string infotmp = _MainFldName + "_ADX_SYS : " + (adminSchemaFound ? "OK" : "Not found") + " \n";
                    infotmp += pstrSchema + "_ADX  ALTER : " + (schemaAlterFound ? "OK" : "Not found") + " \n";
                    infotmp += pstrSchema + "_ADX  CONTROL : " + (schemaControlFound ? "OK" : "Not found") + " \n";
                    TraceHelper.Info("Database schema checked : user '" + pstrSchema + "' and roles '" + pstrSchema + "_ADX' not found (RunVerifSchemaBaseSqlServer)");
                    TraceHelper.Debug(strLine);
                    TraceHelper.Debug(infotmp);
                    return "ERR_USER_CREATION";
                }

                //Since V5 with own database we have two storages. Both have to check.
                if (groupFile == "YES")
                {
                    // A new reader restarts at the first line, because the first scan consumed the
                    // previous one. Any line starting with the schema name plus _DAT or _IDX must
                    // end with ONLINE; a line such as 'ABC_DAT ... OFFLINE' fails at once with
                    // ERR_FILEGROUP_CREATION. Lines for other names are ignored.
                    sr = new StringReader(strLine);
                    while (true)
                    {
                        string str = sr.ReadLine();
                        if (str == null) break;

                        str = str.Trim();
                        if ((str.StartsWith(pstrSchema + "_DAT") || str.StartsWith(pstrSchema + "_IDX")) && !str.EndsWith("ONLINE"))
                        {
                            TraceHelper.Error("Storage is not online :  (LibAdm.RunVerifSchemaBaseSqlServer)");
                            TraceHelper.Error(str);
                            TraceHelper.Error("Database filegroups check failed.  (LibAdm.RunVerifSchemaBaseSqlServer)");
                            if (Config.GDEBUG) { TraceHelper.Error(strLine); }
                            return "ERR_FILEGROUP_CREATION";
                        }
                    }
                }
	        }
	        catch(Exception e)
	        {
		        TraceHelper.Error("Error opening file for for storage checking. " + e.Message + " (LibAdm.RunVerifSchemaBaseSqlServer)");
		        return "ERR_CHECK_FILEGROUP";
	        }
	        finally
	        {
				if (srRead != null)
				{
					srRead.Close();
				}
	        }

			// Alors tout est ok
            TraceHelper.Info("Database schema " + pstrSchema + " is available and storages are online  (RunVerifSchemaBaseSqlServer)");

			// Reached only when all three grants were found and, when requested, every matching
			// storage line ended in ONLINE.
			return "OK";
		}
        #endregion Truestore issue detection
	}
}
