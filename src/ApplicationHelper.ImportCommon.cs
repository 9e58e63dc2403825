/*
 * Prepares and checks a folder import on the runtime server. It writes the sequence SQL script
 * from the exported table and sequence lists, runs the user creation script and verifies the
 * schema, converts .srf files through a shell or PowerShell script, and checks the data files
 * before import. Most steps go through AdxAdmSolution.AdxSadfsqCli, which puts files on the
 * server, runs commands and reports results as strings compared with AdxServer.CST_RESPONSE_OK.
 * Shared state such as DbType, RuntimePlatform, FoldernameToImport and the import flags selects
 * the script flavour and its arguments. On Unix, failed commands are often retried as sudoer, and
 * failures are mostly traced and returned as result strings.
 */
namespace BeldeLix.Console.Solution.Configurators
{
	using System.Globalization;
	using BeldeLix.Console.Comm;
	using BeldeLix.Console.Comm.Client;
	using BeldeLix.Console.PromptHelpers;
	using BeldeLix.Console.Resources.Configuration;
	using BeldeLix.Console.Traces;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	public partial class ApplicationHelper : ConfiguratorHelper
	{
		/// <summary>
		/// Writes one sequence statement block per table found in the table list file, with each
		/// sequence value read from the sequence list file; both list files are expected under
		/// scriptsPath. Returns CST_RESPONSE_OK, or "ERR_SEQNUMBER_NOT_FOUND" as soon as one table
		/// has no value, leaving the script partly written.
		/// </summary>
		private String GenerateSequencesSqlScriptImportFolder(String scriptsPath)
		{
			var seqFilename = GetSequenceFilename(FoldernameToImport, ".sql");
			var listSequencesFilename = GetListSequencesFilename(FoldernameToImport);
			var sequencesLocalFullPath = scriptsPath + Config.LocalPlatformSep + listSequencesFilename;

			// The table list file name is derived from the folder name and read from the same
			// scriptsPath directory as the sequence list.
			var tableListFilename = GetFilPlatFileName(FoldernameToImport);

			// Sequence script content
			var nextLine = AdxAdmSolution.AdxSadfsqCli.Platform == ConfigCST.CST_UNIX
							? "\n"
							: "\r\n";

			TraceHelper.Info("Creation of " + seqFilename);
			// The script is overwritten each run (append false) and written in the class's
			// Codage_8859_1 encoding.
			using (var sw = new StreamWriter(scriptsPath + Config.LocalPlatformSep + seqFilename, false, Codage_8859_1))
			{
				var tableListFullPath = scriptsPath + Config.LocalPlatformSep + tableListFilename;
				// The .dat and .dmp extensions are passed so the list is limited to tables with
				// data or dump files.
				var tableList = GetTableList(tableListFullPath, new List<string> { ".dat", ".dmp" });
				foreach (string table in tableList)
				{
					string seqVal = FetchSequenceValue(sequencesLocalFullPath, table);
					if (seqVal != "WNG_SEQNUMBER_NOT_FOUND")
					{
						// Without saved data and without bulk import, every sequence restarts at
						// 1, whatever value was exported.
						if (NoSVGData && !UseBulkDBImport)
						{
							// Only create superadmin user. No data to import.
							seqVal = "1";
						}
						// DbType is compared in upper case, so "oracle" and "ORACLE" select the
						// same branch; a null DbType falls to the default case.
						switch (DbType?.ToUpper())
						{
							case "ORACLE":
								// The Oracle block drops and recreates the sequence, then grants
								// select to the parent folder's _ADX_SYS user. For example, folder
								// DEMO, table ITMMASTER and value 57 give "create sequence
								// DEMO.SEQ_ITMMASTER INCREMENT BY 1 START WITH 57;".
								sw.Write("/* Update sequence table for {0} */" + nextLine, table);

								sw.Write("drop sequence {0}.SEQ_{1};" + nextLine, FoldernameToImport, table);

								sw.Write("commit;" + nextLine);

								sw.Write("create sequence {0}.SEQ_{1} INCREMENT BY 1 START WITH {2};" + nextLine, FoldernameToImport, table, seqVal);

								sw.Write("commit;" + nextLine);

								sw.Write("grant select on {0}.SEQ_{1} to {2}_ADX_SYS;" + nextLine, FoldernameToImport, table, ParentFldNameMain);

								sw.Write("commit;" + nextLine);
								break;

							case "AZUREPOOL":
							case "SQLSERVER":
								// SQL Server and Azure pool restart the existing sequence in
								// place, and each statement is followed by its own "go" batch
								// separator.
								sw.Write("alter sequence " + FoldernameToImport + ".SEQ_" + table + " restart with " + seqVal + nextLine);
								sw.Write("go" + nextLine);
								break;
							case "AURORAPGSQL":
								// PostgreSQL folds unquoted names to lower case, hence the ToLower
								// calls. For example, folder DEMO, table ITMMASTER and value 57
								// give "alter sequence demo.itmmaster_rowid_seq RESTART WITH 57;".
								var scriptSeqLine = $"alter sequence {FoldernameToImport.ToLower()}"
													+ $".{table.ToLower()}_rowid_seq"
													+ $" RESTART WITH {seqVal};" + nextLine;
								sw.Write(scriptSeqLine);
								break;

							default:
								// An unknown type is only traced; the loop goes on and the method
								// still returns CST_RESPONSE_OK with an empty or partial script.
								TraceHelper.Error("Unknown database type  " + DbType + ". Table: " + table + "  nSeqVal: " + seqVal + "  (LibAdm.GenerateAdxSequencesSqlScriptImportFolder)");
								break;
						}
					}
					else
					{
						TraceHelper.Error("Error while retrieving tables sequence number in " + listSequencesFilename + " for table: " + table + ". (LibAdm.GenerateAdxSequencesSqlScriptImportFolder)");
						// Dumps the sequence list to the trace so the missing table entry can be
						// checked.
						ShowLocalFileContains(sequencesLocalFullPath);
						return "ERR_SEQNUMBER_NOT_FOUND";
					}
				}
				// The closing "exit;" is written once, after all tables, so the Oracle script ends
				// its session when run.
				if (DbType?.ToUpper() == "ORACLE")
				{
					sw.Write("exit;" + nextLine);
				}
			}
			TraceHelper.Info("Creation of " + seqFilename + " done. ");
			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// Copies each line of a local file into the trace as a warning; a missing file produces no
		/// output.
		/// </summary>
		private void ShowLocalFileContains(String sequencesLocalFullPath)
		{
			if (File.Exists(sequencesLocalFullPath))
			{
				using (StreamReader sr = File.OpenText(sequencesLocalFullPath))
				{
					string s = null;
					while ((s = sr.ReadLine()) != null)
					{
						TraceHelper.Warning(s);
					}
				}
			}
		}


		/// <summary>
		/// Runs the base import folder common.
		/// </summary>
		/// <returns>String.</returns>
		private String RunBaseImportFolderCommon()
		{
			// Runs the user creation script on the server, verifies the new schema, and recreates
			// the adx file when the user already existed. Returns "OK" on success, otherwise the
			// first failing result.
			String strComm = string.Empty;
			string createUserFile;
			var tmpFile = "_adxcreateuser.tra";
			var sep = "\\";
			// The runtime platform picks both the script extension and the path separator used for
			// every path built below.
			if (RuntimePlatform?.ToUpper() == "UNIX")
			{
				createUserFile = "_adxcreateuser.sh";
				sep = "/";
			}
			else
			{
				createUserFile = "_adxcreateuser.bat";
			}

			var wRepFilplat = GetSVGFolderPath(sep);

			var hlp = new SolutionHelper(AdxSolution, this.XmlComposantRuntime, Cfg);

			// Call _adxreateuser.bat
			AdxAdmSolution.AdxSadfsqCli.SetLongTimeout();

			TraceHelper.Info("Launching " + createUserFile + " ... (LibAdm.RunBaseImportFolderCommon)");
			// dbLogPrefix names the server log quoted on schema failure; each database branch sets
			// its own prefix.
			var dbLogPrefix = "adcrapss7";
			switch (DbType?.ToUpper())
			{
				case "ORACLE":
					// Oracle receives three passwords as arguments, and its output is always
					// redirected with ">", whatever the platform.
					strComm = wRepFilplat + sep + createUserFile + "  " + hlp.GetOracleSystemPwd() + " " +
									 hlp.GetOracleInternalPwd() + " " + hlp.GetSqlServerDbFolderPwd() + "  > " + wRepFilplat + sep + tmpFile;
					dbLogPrefix = "adcrapora";
					break;

				case "AZUREPOOL":
				case "SQLSERVER":
					strComm = wRepFilplat + sep + createUserFile + "  " + SqlInternalPwd + "  " + hlp.GetSqlServerDbFolderPwd() + " ";
					if (RuntimePlatform?.ToUpper() == "UNIX")
					{
						// On Unix, stderr and stdout are both appended to the same trace file; on
						// Windows only stdout is redirected, overwriting the file.
						strComm = strComm + " 2>>" + wRepFilplat + sep + tmpFile + "  1>>" + wRepFilplat + sep + tmpFile;
					}
					else
					{
						strComm = strComm + " > " + wRepFilplat + sep + tmpFile;
					}
					dbLogPrefix = "adcrapss7";
					break;

				case "AURORAPGSQL":
					strComm = wRepFilplat + sep + createUserFile + " " + SqlInternalPwd + " " +
									 hlp.GetAuroraDbFolderPwd() + " ";

					if (RuntimePlatform?.ToUpper() == "UNIX")
					{
						strComm = strComm + " 2>>" + wRepFilplat + sep + tmpFile + "  1>>" + wRepFilplat + sep + tmpFile;
					}
					else
					{
						strComm = strComm + " > " + wRepFilplat + sep + tmpFile;
					}
					dbLogPrefix = "adcrappgs";
					break;

				default:
					// With an unknown type, strComm stays empty and that empty command is still
					// passed to RunCmd below.
					TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.RunBaseImportFolderCommon)");
					break;
			}

			string strOut;
			string strErr;
			// Command debug logging is off around the call because the command line carries
			// passwords; the error path also prints the command as "<hidden>".
			AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = false;
			string wReturn = AdxAdmSolution.AdxSadfsqCli.RunCmd(strComm, out strOut, out strErr);
			AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = true;

			// Any output on stderr counts as failure, even when RunCmd itself reports success.
			if (wReturn != AdxServer.CST_RESPONSE_OK || !String.IsNullOrEmpty(strErr))
			{
				// Only a Unix "Permission denied" triggers one retry as sudoer; any other failure
				// goes straight to the error below.
				if (RuntimePlatform?.ToUpper() == "UNIX" && strErr.IndexOf("Permission denied") >= 0)
				{
					TraceHelper.Warning("Error while executing " + wRepFilplat + sep + createUserFile + ": " +
											wReturn + ". " + Config.LocalPlatformBr + strErr);
					TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") .....");
					AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = false;
					wReturn = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(strComm, asSudoer: true, out strOut, out strErr);
					AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = true;
				}
				if (wReturn != AdxServer.CST_RESPONSE_OK || !String.IsNullOrEmpty(strErr))
				{
					AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
					TraceHelper.Error("Error while executing " + wRepFilplat + sep + createUserFile + ": " + wReturn + ". (LibAdm.RunBaseImportFolderCommon)" +
						Config.LocalPlatformBr + strErr);
					TraceHelper.Debug("Command: \n" + wRepFilplat + sep + createUserFile + " <hidden>");
					return wReturn;
				}
			}
			else
			{
				TraceHelper.Info("Execution of " + createUserFile + " done.");
			}

			AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
			// The schema check runs only after the script has succeeded.
			wReturn = RunVerifSchemaBase(FoldernameToImport);
			if (wReturn?.ToUpper() != AdxServer.CST_RESPONSE_OK)
			{
				string tmpFileFullPath = wRepFilplat + sep + tmpFile;
				// The database log sits in the runtime temp directory. For example, Oracle with
				// folder DEMO gives "adcrapora_DEMO.log" there.
				string dbLog = GetX3RuntimeTmpDir(sep)
							+ sep + dbLogPrefix + "_" + FoldernameToImport + ".log";
				TraceHelper.Error("Error while creating database schema for '" + FoldernameToImport + "' folder. Please check files " + tmpFileFullPath + " and " + dbLog + " on server. (LibAdm.RunBaseImportFolderCommon)");
				var fileHelper = new AdxAdmFileHelper(this.AdxAdmAdxInstall, this.TraceHelper);
				TraceHelper.Info("Read " + tmpFileFullPath);
				// Both the redirected script output and the database log are echoed into the
				// trace.
				fileHelper.ShowFileContains(tmpFileFullPath);
				TraceHelper.Info("Read " + dbLog);
				fileHelper.ShowFileContains(dbLog);
				return wReturn;
			}

			if (userAlreadyExists)
			{
				if (hlp.HasSqlCmd())
				{
					// Oracle has no case here, so wReturn keeps the schema check result, which is
					// already OK at this point.
					switch (DbType?.ToUpper())
					{
						case "AZUREPOOL":
						case "SQLSERVER":
							wReturn = hlp.CreateAdxFile(FoldernameToImport, hlp.GetSqlServerDbFolderPwd(), TraceHelper);
							break;

						case "AURORAPGSQL":
							wReturn = hlp.CreateAdxFile(FoldernameToImport, hlp.GetAuroraDbFolderPwd(), TraceHelper);
							break;
					}
					if (wReturn?.ToUpper() != AdxServer.CST_RESPONSE_OK)
					{
						TraceHelper.Error("An error occured while creating AdxFile for '" + FoldernameToImport + "' folder");
						return wReturn;
					}
				}
			}
			return "OK";
		}

		private String CreateSrfFiles()
		{
			// Runs the shell script on Unix when multi-thread mode is off; in every other case,
			// including Unix with multi-thread mode, it runs the PowerShell script.
			var tStart = DateTime.Now;
			var sep = AdxAdmSolution.AdxSadfsqCli.PfSeparator;

			var wRepFilplat = GetSVGFolderPath(sep);
			bool multiThreadsMode = MultiThreadsMode;

			if (RuntimePlatform?.ToUpper() == ConfigCST.CST_UNIX && !multiThreadsMode)
			{
				/* (e) Launch script Bash (sh) : _adxcreatesrf.sh (UNIX only)
				* ------------------------------------------------------------------------------------------------*/
				var wReturn = CreateSrfFileUnix(wRepFilplat, out var createSrfFile, out var strOut, out var strErr, out var strComm);
				// Non-empty stderr is traced as warnings, but the returned value is still wReturn,
				// which may be OK.
				if (wReturn != AdxServer.CST_RESPONSE_OK || strErr != string.Empty)
				{
					TraceHelper.Warning("Error while launching script " + createSrfFile + ". " + wReturn + " (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr);
					TraceHelper.Warning(strComm + Config.LocalPlatformBr);
					TraceHelper.Warning(strErr + Config.LocalPlatformBr);
					TraceHelper.Warning(strOut + Config.LocalPlatformBr);
				}
				else
				{
					var tEnd = DateTime.Now;
					var tDiff = tEnd.Subtract(tStart);
					TraceHelper.Info("Execution of " + createSrfFile + " done in " + tDiff.ToString());
				}

				return wReturn;
			}
			else
			{
				// Send _adxcreatesrf.ps1 to server
				TraceHelper.Info("Processing .srf files ... ");
				var retVal = CreateSrfFilesPowerShell();
				if (retVal == AdxServer.CST_RESPONSE_OK)
				{
					var tEnd = DateTime.Now;
					var tDiff = tEnd.Subtract(tStart);
					TraceHelper.Info("Execution of PowerShell script '_adxcreatesrf.ps1' done in " + tDiff.ToString());
					return retVal;
				}
				else
				{
					TraceHelper.Error("An error occurred while processing .srf files CreateSrfFilesPowerShell: " + retVal);
					return retVal;
				}
			}

		}

		/// <summary>
		/// Uses the default source folder, no destination extension and no extra options.
		/// </summary>
		private string CreateSrfFilesPowerShell()
		{
			return CreateSrfFilesPowerShell(null, null, null);
		}

		/// <summary>
		/// Uploads the embedded _adxcreatesrf.ps1 and _common.ps1 into the source folder, runs the
		/// script on the server, then reads its error file. Returns CST_RESPONSE_OK, a put or
		/// launch error, "WNG_PROCESSING_SOME_SRF_FILES" when the error file is non-empty, or
		/// "ERR_CANT_CREATE_SRF_FILES" on an exception.
		/// </summary>
		private string CreateSrfFilesPowerShell(string overrideSourceFolder,
												string overrideDestinationExt,
												string otherOptions = null)
		{
			var sep = AdxAdmSolution.AdxSadfsqCli.PfSeparator;
			bool haserrors = false;

			try
			{
				var baseFileName = "_adxcreatesrf";
				var wRepFilplat = GetSVGFolderPath(sep);

				if (!String.IsNullOrEmpty(overrideSourceFolder))
				{
					// An override replaces the folder both as the upload target and as the -Source
					// argument.
					wRepFilplat = overrideSourceFolder;
				}

				var errorsFullpath = wRepFilplat + sep + baseFileName + "-errors.tra";
				var psFullPath = wRepFilplat + sep + baseFileName + ".ps1";

				var psFileContent = ParseHelper.ReadResource(typeof(ModuleSolution), "BeldeLix.Console.Solution.Configurators._adxcreatesrf.ps1");
				var wReturn = AdxAdmSolution.AdxSadfsqCli.PutFile(psFullPath, psFileContent);
				if (wReturn != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Error("Could NOT put file " + psFullPath + " (CreateSrfFilesPowerShell)");
					return wReturn;
				}

				// _common.ps1 is placed next to the main script in the same folder.
				var commonFileFullpath = wRepFilplat + sep + "_common.ps1";
				var commonFileContent = ParseHelper.ReadResource(typeof(ModuleSolution), "BeldeLix.Console.Solution.Configurators._common.ps1");
				wReturn = AdxAdmSolution.AdxSadfsqCli.PutFile(commonFileFullpath, commonFileContent);
				if (wReturn != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Error("Could Not put file " + commonFileFullpath + " (CreateSrfFilesPowerShell)");
					return wReturn;
				}

				TraceHelper.Info("Creation of '" + psFullPath + "', '_common.ps1' done");
				TraceHelper.Info("Executing script '" + baseFileName + ".ps1" + "' on '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "'");

				string strOut, strErr;
				var dbType = GetDbTypeId();
				// The error file is passed by bare name, while the check below looks for it in
				// wRepFilplat. For example, folder /data/SVG gives " -Source /data/SVG -SrcExt
				// *.srf -Type <id> -ErrorFile _adxcreatesrf-errors.tra".
				var otherParams = String.Format(" -Source {0} -SrcExt *.srf -Type {1}", wRepFilplat, dbType) +
							" -ErrorFile " + baseFileName + "-errors.tra";

				if (!String.IsNullOrEmpty(overrideDestinationExt))
				{
					otherParams += " -DestExt " + overrideDestinationExt;
				}

				if (!String.IsNullOrEmpty(otherOptions))
				{
					otherParams += " " + otherOptions;
				}

				// Unix runs the script with PowerShell Core, retrying as sudoer after any failure;
				// Windows uses RunPsScriptFile once.
				if (AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX")
				{
					wReturn = AdxAdmSolution.AdxSadfsqCli.RunPsCoreScriptFile(psFullPath, otherParams, out strOut, out strErr);

					if (wReturn != AdxServer.CST_RESPONSE_OK)
					{
						if (!string.IsNullOrEmpty(strErr))
						{
							TraceHelper.Warning(strErr);
						}

						TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") .....");
						wReturn = AdxAdmSolution.AdxSadfsqCli.RunPsCoreScriptFile(psFullPath, true, otherParams, ref strOut, ref strErr);
					}
				}
				else
				{
					wReturn = AdxAdmSolution.AdxSadfsqCli.RunPsScriptFile(psFullPath, otherParams, out strOut, out strErr);
				}

				if (wReturn != AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Error("Could not launch file " + psFullPath + " : " + wReturn + " - " + strErr + " (CreateSrfFilesPowerShell)");
					return wReturn;
				}

				// A missing error file counts as no errors; only a present, non-empty file marks
				// the run as partly failed.
				wReturn = AdxAdmSolution.AdxSadfsqCli.IsFileExist(errorsFullpath);
				if (wReturn == AdxServer.CST_RESPONSE_OK)
				{
					AdxAdmSolution.AdxSadfsqCli.GetFileSize(errorsFullpath, out ulong fileSize);
					if (fileSize > 0)
					{
						haserrors = true;
						TraceHelper.Warning("Please check file " + errorsFullpath + ". (CreateSrfFilesPowerShell)");
						wReturn = AdxAdmSolution.AdxSadfsqCli.ReadFile(errorsFullpath, out var content);
						if (wReturn == AdxServer.CST_RESPONSE_OK)
						{
							TraceHelper.Warning(content);
						}
					}
				}
			}
			catch (Exception e)
			{
				TraceHelper.Error("Error  " + e.Message + " - " + e.Source + " (CreateSrfFilesPowerShell)");
				return "ERR_CANT_CREATE_SRF_FILES";
			}

			if (haserrors)
			{
				TraceHelper.Warning("Warning  some srf files could Not be processed. Please import concerned table manually in application. (CreateSrfFilesPowerShell)");
				return "WNG_PROCESSING_SOME_SRF_FILES";
			}

			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// Maps DbType to the numeric DatabaseType id passed to both srf scripts. AZUREPOOL shares
		/// the SQLSERVER id, and an unknown or null type gives 0.
		/// </summary>
		private int GetDbTypeId()
		{
			var dbType = 0;

			switch (DbType?.ToUpper())
			{
				case "ORACLE":
					dbType = (int)DatabaseType.ORACLE;
					break;

				case "SQLSERVER":
				case "AZUREPOOL":
					dbType = (int)DatabaseType.SQLSERVER;
					break;
				case "AURORAPGSQL":
					dbType = (int)DatabaseType.AURORAPGSQL;
					break;
			}

			return dbType;
		}

		/// <summary>
		/// Uploads _adxcreatesrf.sh, makes it executable and runs it with /bin/sh, passing the
		/// folder, the database type id and X3RuntimeDir. The out values hold the last command's
		/// output and the command line for the caller's trace.
		/// </summary>
		private string CreateSrfFileUnix(String wRepFilplat, out string createSrfFile, out string strOut,
			out string strErr, out string strComm)
		{
			createSrfFile = "_adxcreatesrf.sh";
			var shFileContent = ParseHelper.ReadResource(typeof(ModuleSolution), "BeldeLix.Console.Solution.Configurators._adxcreatesrf.sh", true);
			var sep = AdxAdmSolution.AdxSadfsqCli.PfSeparator;
			var shFullPath = wRepFilplat + sep + createSrfFile;
			var wReturn = AdxAdmSolution.AdxSadfsqCli.PutFile(shFullPath, shFileContent);
			if (wReturn != AdxServer.CST_RESPONSE_OK)
			{
				// Retry with sudoer
				TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") .....");
				// The fallback writes the script to the runtime temp directory, then moves it into
				// place as sudoer. The results of these two calls are overwritten by the chmod
				// below.
				var remoteFilename = GetX3RuntimeTmpDir(sep) + sep + createSrfFile;
				wReturn = AdxAdmSolution.AdxSadfsqCli.PutFile(remoteFilename, shFileContent);
				wReturn = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd("mv \"" + remoteFilename + "\" \"" + shFullPath + "\"", asSudoer: true, out strOut, out strErr);
			}

			// Checked GRANT all on file _adxcreatesrf.sh
			wReturn = AdxAdmSolution.AdxSadfsqCli.RunCmd("chmod 755 \"" + shFullPath + "\"", out strOut, out strErr);
			if (wReturn != AdxServer.CST_RESPONSE_OK || strErr != string.Empty)
			{
				TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") .....");
				wReturn = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd("chmod 755 \"" + shFullPath + "\"", asSudoer: true, out strOut, out strErr);
				if (wReturn != AdxServer.CST_RESPONSE_OK || strErr != string.Empty)
				{
					TraceHelper.Error("Error while granting rights on file " + shFullPath + " : " + wReturn + ". (LibAdm.CreateFolderDef)" + Config.LocalPlatformBr + strErr);
				}
			}

			// Processing
			TraceHelper.Info("Processing srf files ... (LibAdm.CreateSrfFiles)");
			var dbType = GetDbTypeId();
			strComm = String.Format("/bin/sh {0} \"{1}\"  {2}  {3}", shFullPath, wRepFilplat,
									   dbType, X3RuntimeDir);

			wReturn = AdxAdmSolution.AdxSadfsqCli.RunCmd(strComm, out strOut, out strErr);
			// Only a "Permission denied" failure is retried as sudoer; other errors are returned
			// as they are.
			if (wReturn != AdxServer.CST_RESPONSE_OK && strErr.IndexOf("Permission denied") >= 0)
			{
				TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") .....");
				wReturn = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(strComm, asSudoer: true, out strOut, out strErr);
			}

			return wReturn;
		}

		/// <summary>
		/// Uploads and runs _checkdata.ps1 against the saved data folder, then reports its figures.
		/// Returns CST_RESPONSE_OK at once under bulk import, the launch error on failure, and
		/// otherwise "OK", even when no data was found.
		/// </summary>
		private String CheckedDataFilesPowershell(String wFldDirImport)
		{
			if (UseBulkDBImport)
			{
				return AdxServer.CST_RESPONSE_OK;
			}

			var sep = AdxAdmSolution.AdxSadfsqCli.PfSeparator;
			var baseFileName = "_checkdata";
			var psFullPath = GetSVGFolderPath(sep) + sep + baseFileName + ".ps1";

			var psFileContent = ParseHelper.ReadResource(typeof(ModuleSolution), "BeldeLix.Console.Solution.Configurators._checkdata.ps1");
			var wReturn = AdxAdmSolution.AdxSadfsqCli.PutFile(psFullPath, psFileContent);

			// A failed upload is only warned about; the script is still launched, so a copy
			// already on the server may be used.
			if (wReturn != AdxServer.CST_RESPONSE_OK)
			{
				TraceHelper.Warning("Could Not put file " + psFullPath + " (LibAdm.CheckedDataFiles)");
			}

			// Checked data files
			string strComm = " -Source " + GetSVGFolderPath(sep) + " " +
							 " -ErrorFile " + baseFileName + "-errors.tra";

			string strOut, strErr;

			if (AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX")
			{
				wReturn = AdxAdmSolution.AdxSadfsqCli.RunPsCoreScriptFile(psFullPath ?? "", strComm, out strOut, out strErr);
				if (wReturn != AdxServer.CST_RESPONSE_OK)
				{
					if (!string.IsNullOrEmpty(strErr))
					{
						TraceHelper.Warning(strErr);
					}

					TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") .....");
					wReturn = AdxAdmSolution.AdxSadfsqCli.RunPsCoreScriptFile(psFullPath ?? "", true, strComm, ref strOut, ref strErr);
				}
			}
			else
			{
				wReturn = AdxAdmSolution.AdxSadfsqCli.RunPsScriptFile(psFullPath ?? "", strComm, out strOut, out strErr);
			}

			if (wReturn != AdxServer.CST_RESPONSE_OK)
			{
				TraceHelper.Error("Could not launch file " + psFullPath + " : " + wReturn + " - " + strErr + " (LibAdm.CheckedDataFiles)");
				return wReturn;
			}

			// Parsing out and warning datas
			var dictionary = new Dictionary<string, string>();
			// Each output line of the form "KEY: value" becomes one entry. Only the text between
			// the first and second colon is kept, so "WARNING: a: b" stores "a", and the first
			// line with a given key wins.
			using (StringReader reader = new StringReader(strOut))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string[] temp = line.Split(':');
					if (temp.Length >= 2)
					{
						var key = temp[0]?.Trim();
						if (!dictionary.ContainsKey(key))
						{
							dictionary.Add(key, temp[1]?.Trim());
						}
					}
				}
			}

			if (dictionary.ContainsKey("TOTALSIZE") && dictionary["TOTALSIZE"] != null)
			{
				// A TOTALSIZE that does not parse leaves totalSize at 0 and goes to the info
				// branch, which prints zero kilobytes.
				if (Int64.TryParse(dictionary["TOTALSIZE"], out long totalSize) && totalSize == 0)
				{
					TraceHelper.Warning("Be carreful, you don't have any data to import (.dat files) or data size are empty.");
					TraceHelper.Warning("This folder probably contains data in native dump, or you didn't export data.");
					TraceHelper.Warning("Please, check " + GetSVGFolderPath(sep) + ", server " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ".");
				}
				else
				{
					TraceHelper.Info("Data from '" + GetSVGFolderPath(sep) + "', server '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "' checked. ");
					// Bytes become kilobytes by integer division and are padded with the invariant
					// format. For example, 2097152 bytes give 2048 and print as "000 002 048".
					TraceHelper.Info((totalSize / 1024).ToString("000 000 000", CultureInfo.InvariantCulture) + " KB data to import, " + dictionary["FILESCOUNT"] + " .dat file(s)");
				}
			}

			if (dictionary.ContainsKey("FREESPACE") && dictionary["FREESPACE"] != null)
			{
				if (Int64.TryParse(dictionary["FREESPACE"], out long freeSpace))
				{
					TraceHelper.Info((freeSpace / 1024).ToString("000 000 000", CultureInfo.InvariantCulture) + " KB of free space.");
				}
			}

			// The script's WARNING entry, when present, is passed through to the trace unchanged.
			if (dictionary.ContainsKey("WARNING") && dictionary["WARNING"] != null)
			{
				TraceHelper.Warning(dictionary["WARNING"]);
			}

			return "OK";
		}
	}
}
