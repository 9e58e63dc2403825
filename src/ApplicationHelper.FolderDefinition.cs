/*
 * Prepares an imported folder on the remote server in a fixed order: it writes the folder
 * parameters (or only the viewers), runs an optional user script, drops database views and their
 * .viw files, optionally removes the SVG directory, and then calls a remote init program. Each
 * database and file step builds a shell or batch script as a string and runs it through
 * AdxAdmSolution.AdxSadfsqCli. A failing step usually sets only a warning flag, and later steps
 * still run. Before the remote call, the runtime connection is tested, with retries and an attempt
 * to start the service. CheckValFilTrace sorts a valfil trace file into an OK, warning or error
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Traces;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Win.Ctrl;

using BeldeLix.Console.Solution;
using System.Net;
using System.Threading;
using System.IO;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Solution.Iss;

namespace BeldeLix.Console.Solution.Configurators
{
	public partial class ApplicationHelper : ConfiguratorHelper
	{
		#region Folder item methods

		/// <summary>
		/// Create folder definition
		/// <br></br> 1) Creation of the folder parameters (or update of the viewers only)
		/// <br></br> 2) Execution of user script init_console.sh / init_console.cmd (if exist)
		/// <br></br> 3) Delete data base views (sqlplus for Oracle, valfil for SqlServer and PostgreSQL)
		/// <br></br> 4) Delete SVG directory when requested
		/// <br></br> 5) Call to InitConsole ('AINSTCONS:INIT_CONSOLE') unless Histo or NoSupervisorInit
		/// </summary>
		private string CreateFolderDef()
		{
			string err;
			string error = string.Empty;
			bool blnIsError = false;
			bool blnIsWarning = false;
			// Fallback language, kept when the configured resources language is missing or empty.
			string strLang = "ENG";
			string cmd;
			string strModifyTables;
			// Passed to the parameter writers and the Oracle command builders, which read the
			// Oracle system login and password from it.
			SolutionHelper solutionHelper =new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

			try
			{
				// The null-conditional ToUpper leaves a null result when the setting is missing,
				// so the check below keeps "ENG".
				string strLangL = Cfg.GetValue(Cfg.GetModuleParameter(BeldeLix.Console.Resources.Configuration.ConfigCST.CST_MODULE_RESOURCES_LANG_KEY))?.ToUpper();
				if (!string.IsNullOrEmpty(strLangL))
					strLang = strLangL;

				// Full parameter creation runs only when FoldernameToImport equals DosDos.
				// Otherwise HistoOnly triggers the viewer-only update. If neither holds, no
				// parameter file is written and the method goes straight to the user script.
				if (FoldernameToImport == DosDos)
				{
					err = CreateFolderDefInParamIni( solutionHelper);
					if (err != AdxServer.CST_RESPONSE_OK)
					{
						// A parameter failure returns at once, so no script, view cleaning or init
						// call is attempted.
						TraceHelper.Error("Error while creating file PARAM.tmp : " + err + ". (LibAdm.CreateFolderDef)");
						return "ERR_CANT_CREATE_FOLDER_DEF";
					}
				}
				else if (HistoOnly)
				{
					// Update viewers only
					err = UpdateHistFolderDefInParamIni(solutionHelper);
					if (err != AdxServer.CST_RESPONSE_OK)
					{
						TraceHelper.Error("Error while creating file PARAM.tmp : " + err + ". (LibAdm.CreateFolderDef)");
						return "ERR_CANT_CREATE_FOLDER_DEF";
					}
				}

				// Any platform other than "UNIX" (compared case-insensitively, and including a
				// null platform) gets the .cmd script. The path is RemoteFoldersDir, then the
				// folder name, then the script name, joined by the server's separator.
				string userScriptFile = RemoteFoldersDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + FoldernameToImport + AdxAdmSolution.AdxSadfsqCli.PfSeparator + (AdxAdmSolution.AdxSadfsqCli.Platform?.ToUpper() == "UNIX" ? @"init_console.sh" : @"init_console.cmd");
				TraceHelper.Info("Checking user script file " + userScriptFile + " on server. (LibAdm.CreateFolderDef)");
				if (AdxAdmSolution.AdxSadfsqCli.IsFileExist(userScriptFile) == AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Info("User script file " + userScriptFile + " found on server, launching ... (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr + error);
					// The long timeout covers the user script only and is put back to the default
					// at the end of this block.
					AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();
					err = AdxAdmSolution.AdxSadfsqCli.RunCmd(userScriptFile, out string strOutput, out error);
					// The non-short-circuit | makes either a non-OK code or any stderr text count
					// as failure. This only raises a warning and the remaining steps still run.
					if ((err != AdxServer.CST_RESPONSE_OK) | (error != string.Empty))
					{
						blnIsWarning = true;
						TraceHelper.Warning("Error launching user script file.  " + err + " (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr + error);
						TraceHelper.Warning(error);
						TraceHelper.Warning(strOutput);
					}
					AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
				}
				else TraceHelper.Info("No user script " + userScriptFile + " on server.");

				// DbType is matched case-sensitively. An unrecognised type is only logged and sets
				// neither flag.
				switch (DbType)
				{
					case "ORACLE":
						strModifyTables = string.Empty;
						// Doubling single quotes lets the folder name sit inside the SQL string
						// literals built below.
						string strFolderSql = FoldernameToImport?.Replace("'", "''");
						// Two temporary files: the first holds a query, and when sqlplus runs it,
						// it spools the generated DROP statements into the second.
						string strSQLFile = AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + @"drop_views1.sql";
                        string strSQLSpoolFile = AdxAdmSolution.AdxSadfsqCli.AdxDirTmp + AdxAdmSolution.AdxSadfsqCli.PfSeparator + @"drop_views2.sql";
						// Turning headings and feedback off keeps column headers and row-count
						// lines out of the spool, so the spool can be run as a script.
						strModifyTables += @"set head off" + "\n";
						strModifyTables += @"set feed off" + "\n";
						strModifyTables = strModifyTables + @"spool " + strSQLSpoolFile + "\n";
						// Each view owned by the folder yields two statements. For folder SEED and
						// view ABC they are "DROP VIEW SEED.ABC;" and "DROP SEQUENCE
						// SEED.SEQ_ABC;".
						strModifyTables = strModifyTables + @"select 'DROP VIEW " + strFolderSql + ".'||VIEW_NAME||';','DROP SEQUENCE " + strFolderSql + ".SEQ_'||VIEW_NAME||';' from dba_views where owner = '" + strFolderSql + "';" + "\n";
						// Writes an exit line into the spool, so the second sqlplus run ends after
						// the drops.
						strModifyTables += @"select 'exit' from dual;" + "\n";
						strModifyTables += @"spool off" + "\n";
						strModifyTables += @"exit" + "\n";

						// Put sql file to drop views on ORACLE
						AdxAdmSolution.AdxSadfsqCli.PutFile(strSQLFile, strModifyTables);

						// Both builders run sqlplus on the query file first and on the spool file
						// second, so the order matters: the spool exists only after the first run.
						cmd = (AdxAdmSolution.AdxSadfsqCli.Platform?.ToUpper() == "UNIX") ? CleanViewsOracleUnix(solutionHelper, strSQLFile, strSQLSpoolFile) : CleanViewsOracleNT( solutionHelper, strSQLFile, strSQLSpoolFile);

						TraceHelper.Info("Launching database cleaning script file. (LibAdm.CreateFolderDef)");
						err = AdxAdmSolution.AdxSadfsqCli.RunCmd(cmd, out string strOutput, out error);
						if ((err != AdxServer.CST_RESPONSE_OK) | (error != string.Empty))
						{
							blnIsWarning = true;
                            if (Config.GDEBUG) TraceHelper.Debug("Error while launching database cleaning cmd.  strErr: " + error);
							TraceHelper.Warning("Error launching database cleaning script file. - " + err + " (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr + error);
							TraceHelper.Warning(error);
							TraceHelper.Warning(strOutput);
						}
						// With GDEBUG on, both SQL files stay on the server for inspection.
						if (!Config.GDEBUG)
						{
							AdxAdmSolution.AdxSadfsqCli.DelFile(strSQLFile);
							AdxAdmSolution.AdxSadfsqCli.DelFile(strSQLSpoolFile);
						}
						break;
					// Azure pool and SQL Server share the valfil cleaning path with PostgreSQL
					// below. Only their trace text differs.
					case "AZUREPOOL":
					case "SQLSERVER":
						// Drop views on SQLSERVER through valfil
						cmd = CleanViewsWithValfil();
						TraceHelper.Info("Launching database cleaning script file. (LibAdm.CreateFolderDef)");
						err = AdxAdmSolution.AdxSadfsqCli.RunCmd(cmd, out string tmpOutPut, out error);
						if ((err != AdxServer.CST_RESPONSE_OK) | (error != string.Empty))
						{
							blnIsWarning = true;
							TraceHelper.Debug("Error while launching cmd: " + cmd + "  strErr: " + error);
							TraceHelper.Warning("Error launching database cleaning script file. - " + err + " (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr + error);
							TraceHelper.Warning(error);
							TraceHelper.Warning(tmpOutPut);
						}
						if (Config.GDEBUG && !string.IsNullOrEmpty(tmpOutPut))
							TraceHelper.Debug(tmpOutPut ?? "");
						break;
					case "AURORAPGSQL":
						// Drop views on Postgre SQL through valfil
						cmd = CleanViewsWithValfil();
						TraceHelper.Info("Launching database cleaning script file. (LibAdm.CreateFolderDef)");
						// Reuses tmpOutPut from the SQL Server section, because all switch
						// sections share one scope.
						err = AdxAdmSolution.AdxSadfsqCli.RunCmd(cmd, out tmpOutPut, out error);
						if ((err != AdxServer.CST_RESPONSE_OK) | (error != string.Empty))
						{
							blnIsWarning = true;
							TraceHelper.Debug("Error while launching cmd: " + cmd + "  strErr: " + error);
							TraceHelper.Warning("Error launching database cleaning script file. - " + err + " (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr + error);
							TraceHelper.Warning(error);
							TraceHelper.Warning(tmpOutPut);
						}
						if (Config.GDEBUG && !string.IsNullOrEmpty(tmpOutPut))
							TraceHelper.Debug(tmpOutPut ?? "");
						break;
					default:
						TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.CreateFolderDef)");
						break;
				}

				// SvgDel is the only trigger for removing the SVG working directory. A failure
				// here is a warning.
				if (SvgDel)
				{// Delete svg folder
					cmd = CleanSVGFolder();
					TraceHelper.Info("Cleaning working files ...");
					err = AdxAdmSolution.AdxSadfsqCli.RunCmd(cmd, out string tmpOutPut, out error);
					if ((err != AdxServer.CST_RESPONSE_OK) | (error != string.Empty))
					{
						blnIsWarning = true;
						TraceHelper.Warning("Error deleting working files. - " + err + " (LibAdm.CreateFolderDef)");
						TraceHelper.Warning(error);
						TraceHelper.Warning(tmpOutPut);
					}
				}

				// InitConsole returns -1 for a failed call and 1 for a program that ran with
				// errors. These map to the error and warning flags.
				if (!Histo && !NoSupervisorInit)
				{
					// Initialize support for the folder (INIT_CONSOLE)
					int intRes = InitConsole(strLang);
					if (intRes == -1)
						blnIsError = true;
					else if (intRes == 1)
						blnIsWarning = true;
				}

				// Error wins over warning. With neither flag set, control falls through to the OK
				// response at the end.
				if (blnIsError)
					return "ERR_CANT_CREATE_FOLDER_DEF";
				else if (blnIsWarning)
					return "WNG_CANT_CREATE_FOLDER_DEF";
			}
			catch (Exception ex)
			{
				// Any exception from any step is logged with its message and stack trace and
				// turned into the error code.
				TraceHelper.Error(ResourceHelper.GetText(Cfg).GetText("errBoSupInitEx") + " (LibAdm.CreateFolderDef)");
				TraceHelper.Error("Error : " + ex.Message + ex.Source + " (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr + ex.Message);
				Config.GLOBALTRACE.Error(ex);
				Config.GLOBALTRACE.Error(ex.StackTrace);
				return "ERR_CANT_CREATE_FOLDER_DEF";
			}

			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// Init Console for Folder only to update viewer
		/// </summary>
		/// <param name="language">language of message</param>
		private int InitConsoleFoldersSupervisor(string language)
		{
			// Same call sequence as InitConsole(language), but with a different remote program
			// name.
			return InitConsole(language, "INSTALL:AINSTALL");
		}

		/// <summary>
		/// Init Console to create viewer in import
		/// </summary>
		/// <param name="language">language of messages</param>
		/// <returns>Call res : {-1 call error, 0 call ok, 1 call code error}</returns>
		private int InitConsole(string language)
		{
			return InitConsole(language, "AINSTCONS:INIT_CONSOLE");
		}

		/// <summary>
		/// Call of the init method
		/// </summary>
		/// <param name="language">language</param>
		/// <param name="progName">program name</param>
		/// <returns>Call res : {-1 call error, 0 call ok, 1 call code error}</returns>
		public int InitConsole(string language, string progName)
		{			
			// The start time feeds the elapsed span that the success message shows.
			DateTime dtBegin = DateTime.Now;
			var elapsedSpan = new TimeSpan();
			// An empty or null program name falls back to the INIT_CONSOLE program.
			if (string.IsNullOrEmpty(progName)) progName = "AINSTCONS:INIT_CONSOLE";
			bool blnIsSoftException = false;
			//Get Runtime Description
			IAdxComponent wRuntime = AdxSolution.GetComponentRuntimeMain(X3RuntimeName, X3RuntimeHostname);

			TraceHelper.Info(ResourceHelper.GetText(Cfg).GetText("lblStepInitializingSupervisor", wRuntime.ServerName + " / " + wRuntime?.Name + ":" + wRuntime.GetStringValue("runtime.adxd.adxport")));

			string strRes;
			// The test returns true when the runtime cannot be reached. That seeds blnIsError, so
			// the remote call is still attempted, but the result is -1.
			bool blnIsError = TestRuntimeConnection(language, wRuntime, out strRes);

			// Set a client to execute pgm inits		
			IServer pgmInitsServer = ServerProvider.GetServer(wRuntime.ServerName, Cfg);
			pgmInitsServer.SetPort(wRuntime.GetStringValue("runtime.adxd.adxport"));
			// A second client, separate from the one used in the connection test, and disposed
			// when the call ends.
			using (AdxClient adxCli = new AdxClient(ParentFldNameMain, LornetroUser, LornetroPasswd, language, pgmInitsServer, Cfg))
			{
				// This connect result is overwritten by the SendCallRemote response, so a failed
				// connect shows only through that response.
				strRes = adxCli.Connect();
				adxCli.SetLongTimeout();

				ArrayList arrInParams = new ArrayList();
				ArrayList arrOutParams = new ArrayList();

				// Three input parameters are sent: DosDos (or empty), then two empty strings for
				// folders to delete.
				arrInParams.Add(DosDos ?? string.Empty);
				// management of folder deletion 
				// nothing since this MUST have been managed before :
				// -> to be able to delete the folder definition
				// -> to modify the database structure
				arrInParams.Add(string.Empty);  //respective names and locations of folders to be deleted
				arrInParams.Add(string.Empty);

				strRes = adxCli.SendCallRemote(progName, arrInParams, ref arrOutParams);

				elapsedSpan = DateTime.Now.Subtract(dtBegin);
				
				// The response is upper-cased before comparison, so its case does not matter.
				if (strRes?.ToUpper() != AdxServer.CST_RESPONSE_OK)
				{
					blnIsError = true;
					TraceHelper.Warning(ResourceHelper.GetText(Cfg).GetText("errBoSupInit") + " (LibAdm.CreateFolderDef)");
					TraceHelper.Warning("Could not launch pgm inits " + progName + " - (LibAdm.CreateFolderDef)");
					TraceHelper.Warning(strRes);
				}
				else
				{
					// Exactly three output values are expected. Index 1 is a status where "1"
					// means success, and index 2 is the name of a log file.
					if ((arrOutParams == null) || (arrOutParams.Count != 3))
					{
						blnIsError = true;
						TraceHelper.Warning("pgm inits " + progName + " execution error - (LibAdm.CreateFolderDef)");
						if (arrOutParams != null)
						{
							TraceHelper.Warning(ResourceHelper.GetText(Cfg).GetText("errBoSupInit") + " (LibAdm.CreateFolderDef)");
							foreach (string strLine in arrOutParams)
								TraceHelper.Warning(strLine);
						}
					}
					else if (arrOutParams[1] as string != "1")
					{
						blnIsSoftException = true;
						TraceHelper.Warning(ResourceHelper.GetText(Cfg).GetText("errBoSupInit"));
						TraceHelper.Warning("Error during pgm inits " + progName + " - (LibAdm.CreateFolderDef)");
						string strFilename = arrOutParams[2] as string;
						TraceHelper.Warning("Please check file " + strFilename);
						AdxAdmFileHelper admFileHelper = new AdxAdmFileHelper( AdxAdmAdxInstall,TraceHelper);
						// Show file
						admFileHelper.ShowFileContains(strFilename);
						if (admFileHelper.AnalyzeLogsShowWarning(strFilename, new List<string> { "Erreur" , "Error" } , 1) > 0)
							blnIsError = true;
					}
				}
			}

			// The success message appears only when no error was found, even if a soft failure is
			// reported.
			if (!blnIsError)
				TraceHelper.Info(ResourceHelper.GetText(Cfg).GetText("msgSupervisorInitializationOk") + string.Format(" ({0})", elapsedSpan));

			if (blnIsError)
				return -1;
			if (blnIsSoftException)
				return 1;

			return 0;
		}

		/// <summary>
		/// Returns true on failure. It connects once, waits and retries. If that still fails, it
		/// either tries to start a stopped runtime service or, for a running service, checks TCP
		/// reachability and then connects a third time.
		/// </summary>
		private Boolean TestRuntimeConnection( string language, IAdxComponent runtime, out string wResu)
		{
			bool blnResult = false;
			// Set a client to test Runtime response
			IServer runtimeServer = ServerProvider.GetServer(runtime.ServerName, Cfg);
			runtimeServer.SetPort(runtime.GetStringValue("runtime.adxd.adxport"));

			using (AdxClient adxCli = new AdxClient(ParentFldNameMain, LornetroUser, LornetroPasswd, language, runtimeServer, Cfg))
			{
				// Any RunMode other than 0 makes the test client silent.
				if (Trace.RunMode != 0)
				{
					adxCli.SilentMode = true;
				}

				wResu = adxCli.Connect();

				// 3000 ms, used for both waits. The trace shows it as 3 s.
				int intWaitTime = 3000;

				if (wResu != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Warning("Cannot connect to Runtime for pgm processes. Host: " + runtimeServer.GetHostName() + " Port: " + runtimeServer.GetPort() + " ");
					TraceHelper.Warning($"Retrying in {intWaitTime/1000} s ...");
					Thread.Sleep(intWaitTime);
					wResu = adxCli.Connect();
				}

				if (wResu != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Warning("Cannot connect to Runtime for pgm processes. Host: " + runtimeServer.GetHostName() + " Port: " + runtimeServer.GetPort() + " (LibAdm.TestRuntimeConnection)");
					RuntimeHelper runtimeHelper = new RuntimeHelper(TraceHelper, Ctrl, Cfg);

					// Check whether the Runtime service is running
					if (!runtimeHelper.IsRuntimeServerStarted(runtimeServer, Cfg))
					{
						TraceHelper.Warning("Runtime service " + runtime.Name + " is not started on host " + runtimeServer.GetHostName() + " or the Runtime " + runtime.Name + ":" + runtime.GetStringValue("runtime.adxd.adxport") + " doesn't respond");
						TraceHelper.Warning("Trying to start Runtime service " + runtime.Name + ", " + runtimeServer.GetHostName() + " ... ");

						// Start Runtime server from X3 Service administration
						string strStartResult = runtimeHelper.StartRuntime(runtime, runtimeServer, out string ResStr, out string strGLOBERROR);
						// The start counts as successful only for an "OK" result with empty global
						// error text. After a successful start no new connect is made, the method
						// returns false, and wResu keeps the last failed result.
						if (strStartResult == "OK" && string.IsNullOrEmpty(strGLOBERROR))
						{ TraceHelper.Info("Runtime service " + runtime.Name + " started, " + runtimeServer.GetHostName() + " " + runtimeServer.GetPort()); }
						else
						{
							TraceHelper.Warning("Error: Could NOT start runtime service " + runtime.Name + ", " + runtimeServer.GetHostName() + " " + runtimeServer.GetPort() + ". Mesg : " + strStartResult + "  - " + strGLOBERROR + " ");
							TraceHelper.Warning(ResourceHelper.GetText(Cfg).GetText("errBoSupInit") + " (LibAdm.TestRuntimeConnection)");
							TraceHelper.Warning(strStartResult + " (LibAdm.TestRuntimeConnection)");
							blnResult = true;
						}
					}
					else
					{// Check if the 'local' client can connect to the X3 Runtime									
                        // The service runs but the client cannot connect, so a plain TCP check
                        // from this station separates an unreachable port from a runtime that is
                        // slow to answer.
                        if (!SolutionHelper.CheckTcpPortFromConsole(runtimeServer.GetHostName(), runtimeServer.GetPort(), out string ResStr))
                        {
                            // At this point, not possible to connect to X3 Runtime using TCP
                            TraceHelper.Warning("Error while testing port '" + runtimeServer.GetHostName() + ":" + X3RuntimePort + "'. Message : " + ResStr);
                            TraceHelper.Warning("The Runtime service '" + X3RuntimeName + "' is running correctly on '" + runtimeServer.GetHostName() + "', BUT the local station '" + Dns.GetHostName() + "' CANNOT connect to TCP port '" + runtimeServer.GetHostName() + ":" + X3RuntimePort + "'. ");
                            TraceHelper.Warning("Please check the Firewall on the host '" + runtimeServer.GetHostName() + "', or change the port " + X3RuntimePort + " for your Runtime");
                            TraceHelper.Warning("You can test the port with 'Ncat' for example. " + Config.LocalPlatformBr + " Ex:  nc -zv " + runtimeServer.GetHostName() + " " + X3RuntimePort + " from " + Dns.GetHostName());
                            TraceHelper.Warning(ResourceHelper.GetText(Cfg).GetText("errBoSupInit") + " (LibAdm.TestRuntimeConnection)");
                            TraceHelper.Warning(wResu + " (LibAdm.TestRuntimeConnection)");
                            blnResult = true;
                        }
						else
						{ // The TCP connection was successful, but the Adonix client needs more time ... 
							// The port is open, so after one more wait a third connect decides the
							// outcome.
							Thread.Sleep(intWaitTime);
							wResu = adxCli.Connect();
							if (wResu != AdxServer.CST_RESPONSE_OK)
							{
								TraceHelper.Warning(ResourceHelper.GetText(Cfg).GetText("errBoSupInit") + " (LibAdm.TestRuntimeConnection)");
								TraceHelper.Warning(wResu + " (LibAdm.TestRuntimeConnection)");
								blnResult = true;
							}
							else
								TraceHelper.Info("Finally, Runtime service " + runtime.Name + " is responding, " + runtimeServer.GetHostName() + " " + runtimeServer.GetPort() + "  (LibAdm.TestRuntimeConnection)");
						}
					}
				}
			}

			return blnResult;
		}

		#endregion

		#region String methods
		/// <summary>
		/// Construct command deleting the SVG folder
		/// </summary>
		/// <returns>Command string</returns>
		private string CleanSVGFolder()
		{
			// Loading the runtime profile or env.bat first sets up the runtime environment before
			// the removal. GetSVGFolderPath receives the separator for the platform.
			string ret;
			if (Strings.UCase(AdxAdmSolution.AdxSadfsqCli.Platform) == "UNIX")
			{
				ret = ". " + X3RuntimeDir + "/.profile\n";
				ret = ret + "rm -rf " + GetSVGFolderPath("/") + "\n";
			}
			else
			{
				ret = @"Call """ + X3RuntimeDir + @"\bin\env.bat""" + "\r\n";
				ret = ret + "rmdir /S /Q " + GetSVGFolderPath(@"\") + "\r\n";
			}
			return ret;
		}

		/// <summary>
		/// Construct drop views command for Windows platform
		/// </summary>
		/// <returns>Command string</returns>
		private string CleanViewsOracleNT(SolutionHelper solutionHelper, string strSQLFile, string strSQLSpoolFile)
		{
			// Sets the runtime environment and a UTF-8 NLS_LANG, then runs sqlplus on the query
			// file and then on the spool file with the Oracle system credentials.
			string strRetValue = @"Call """ + X3RuntimeDir + @"\bin\env.bat""" + "\r\n";
			strRetValue += @"set NLS_LANG=AMERICAN_AMERICA.AL32UTF8" + "\r\n";
			strRetValue = strRetValue + @"%ORACLE_HOME%\bin\sqlplus " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + @" @""" + strSQLFile + @"""" + "\r\n";
			strRetValue = strRetValue + @"%ORACLE_HOME%\bin\sqlplus " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + @" @""" + strSQLSpoolFile + @"""" + "\r\n";
			// The first two characters of RemoteFoldersDir switch the drive before the cd. For
			// example, "D:\Folders" gives "D:".
			strRetValue = strRetValue + RemoteFoldersDir.Substring(0, 2) + "\r\n";
			strRetValue = strRetValue + "cd " + RemoteFoldersDir + "\\" + FoldernameToImport + @"\FIL" + "\r\n";
			// Inside a batch file the loop variable needs %%. For each .viw file, every file with
			// the same base name is deleted, so ABC.viw removes ABC.* in FIL.
			strRetValue += @"for %%i in (*.viw) do del /q /f %%~ni.*" + "\r\n";
			strRetValue = strRetValue + "\r\n";
            			
			return strRetValue;
		}

		/// <summary>
		/// Construct drop views command for UNIX platform
		/// </summary>
		/// <returns>Command string</returns>
		private string CleanViewsOracleUnix(SolutionHelper solutionHelper, string strSQLFile, string strSQLSpoolFile)
		{
			// The same two sqlplus runs as on Windows, using the Unix profile and export.
			string strRetValue = ". " + X3RuntimeDir + "/.profile\n";
			strRetValue += @"export NLS_LANG=AMERICAN_AMERICA.AL32UTF8" + "\n";
			strRetValue = strRetValue + @"${ORACLE_HOME}/bin/sqlplus " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + " @" + strSQLFile + "\n";
			strRetValue = strRetValue + @"${ORACLE_HOME}/bin/sqlplus " + solutionHelper.GetOracleSystemLogin() + "/" + solutionHelper.GetOracleSystemPwd() + " @" + strSQLSpoolFile + "\n";
			strRetValue = strRetValue + "cd " + RemoteFoldersDir + "/" + FoldernameToImport + "/FIL\n";
			// Generates clean_views.sh in FIL with one rm line per .viw file and then runs it.
			strRetValue += @"echo ""#!/bin/sh"" > clean_views.sh " + "\n";
			strRetValue += @"echo >> clean_views.sh " + "\n";
			// sed turns the ".viw" suffix into ".*". For example, /dir/FIL/ABC.viw becomes "rm -f
			// /dir/FIL/ABC.*".
			strRetValue += @"for files in $( find $PWD -name '*.viw' ) ; do echo $files | sed 's/\.viw/.*/g' | awk '{print ""rm -f "" $0; }' >> clean_views.sh ; done" + "\n";
			strRetValue += @"/bin/sh clean_views.sh" + "\n";
			// The generated script is kept when GDEBUG is on.
			if (!Config.GDEBUG)
				strRetValue += @"rm -f clean_views.sh" + "\n";
						
			return strRetValue;
		}

		/// <summary>
		/// Construct drop views command using Valfil
		/// </summary>
		/// <returns>Command string</returns>
		private string CleanViewsWithValfil()
		{
			// Both branches run valfil -d once per .viw file found in the folder's FIL directory,
			// using the view's base name.
			string strRetValue = string.Empty;
			// Deleting "views" 
			// For SQL Server, valfil to be used to delete viewers
			// On Unix
			if (Strings.UCase(AdxAdmSolution.AdxSadfsqCli.Platform) == "UNIX")
			{
				strRetValue = ". " + X3RuntimeDir + "/.profile\n";
				strRetValue = strRetValue + "cd " + RemoteFoldersDir + "/" + FoldernameToImport + "/FIL\n";
				strRetValue += @"echo ""#!/bin/sh"" > clean_views.sh " + "\n";
				// The generated script loads the runtime profile itself, because it runs in its
				// own shell.
				strRetValue = strRetValue + @"echo "". " + X3RuntimeDir + @"/.profile"" >> clean_views.sh" + "\n";
				strRetValue += @"echo >> clean_views.sh " + "\n";
				// find -printf "%f\n" yields bare file names, and sed strips ".viw". ABC.viw gives
				// the line: valfil -d SEED "ABC"; echo Delete view SEED."ABC".
				strRetValue += @"for files in $( find $PWD -name '*.viw' -printf ""%f\n""); ";
				strRetValue = strRetValue + "do echo $files | sed 's/\\.viw//g' | awk '{print \"valfil -d " + FoldernameToImport + " \\\"\" $0 \"\\\"; echo Delete view " + FoldernameToImport + ".\\\"\" $0 \"\\\";\" }' >> clean_views.sh ; done" + "\n";
				strRetValue += @"/bin/sh clean_views.sh" + "\n";
				if (!Config.GDEBUG)
					strRetValue += @"rm -f clean_views.sh" + "\n";
			}
			else
			{// On Windows
				strRetValue = @"Call """ + X3RuntimeDir + @"\bin\env.bat""" + "\r\n";
				strRetValue = strRetValue + RemoteFoldersDir.Substring(0, 2) + "\r\n";
				strRetValue = strRetValue + "cd " + RemoteFoldersDir + @"\" + FoldernameToImport + @"\FIL" + "\r\n";
				// For each view, valfil runs first and then the files sharing its base name are
				// deleted. The Unix branch emits only valfil lines.
				strRetValue = strRetValue + "for %%i in (*.viw) do valfil.exe -d " + FoldernameToImport + @" %%~ni" + "\r\n";
				strRetValue += @"for %%i in (*.viw) do del /q /f %%~ni.*" + "\r\n";
				strRetValue = strRetValue + "\r\n";
				// The Windows branch returns here, and the Unix branch returns at the end. Both
				// return the built script.
				return strRetValue;
			}

			return strRetValue;
		}

		#endregion


		/// <summary>
		/// Reads a remote valfil trace. Failing to get the size or the content gives
		/// WNG_VALFIL_TEST, an empty file gives OK, text containing "Error" in any case gives
		/// ERR_VALFIL, and any other text gives WNG_VALFIL.
		/// </summary>
		private string CheckValFilTrace(string remoteFile)
		{
			string strRes;
			// Set default timeout activity for RunCmd 
			AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();

			strRes = AdxAdmSolution.AdxSadfsqCli.GetFileSize(remoteFile, out ulong lSize);

			if (strRes != AdxServer.CST_RESPONSE_OK)
			{
				// The size is read once more after five seconds, which allows for a trace file
				// that is not yet available.
				Thread.Sleep(5000);
				strRes = AdxAdmSolution.AdxSadfsqCli.GetFileSize(remoteFile, out lSize);
				if (strRes != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Warning("Error while checking valfil traces in '" + remoteFile + "' : " + strRes + ". (LibAdm.CheckValFilTrace)");
					return "WNG_VALFIL_TEST";
				}
			}
			// A zero size is read as a clean valfil run, and the OK response follows.
			if (lSize > 0)
			{
				strRes = AdxAdmSolution.AdxSadfsqCli.GetFile(remoteFile, out byte[] arrLocalFileContent);
				if (strRes != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Error("Error while checking valfil result file " + remoteFile + " : " + strRes + ". (LibAdm.CheckValFilTrace)");
					return "WNG_VALFIL_TEST";
				}

				MemoryStream oMemoryStream = new MemoryStream(arrLocalFileContent);
				StringBuilder oStr = new StringBuilder();

				// Disposing the reader also disposes the memory stream. The reader decodes as
				// UTF-8 unless a byte order mark says otherwise.
				using (StreamReader sr = new StreamReader(oMemoryStream))
				{
					oStr.Append(sr.ReadToEnd());
				}

				// Any non-empty content, even content without "Error", makes the result a warning
				// rather than OK.
				if (oStr.Length > 0)
				{
					string strWorkStr = oStr.ToString();
					if (strWorkStr?.IndexOf("Error", StringComparison.InvariantCultureIgnoreCase) >= 0)
					{
						TraceHelper.Error(strWorkStr);
						return "ERR_VALFIL";
					}
					TraceHelper.Info(strWorkStr);
					return "WNG_VALFIL";
				}
			}

			return AdxServer.CST_RESPONSE_OK;
		}
	}
}
