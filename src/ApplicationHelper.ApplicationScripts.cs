/*
 * Builds the files needed to set up an application folder, partly in a local temporary scripts
 * folder and partly on the remote runtime host. There is one entry point for Windows hosts and one
 * for Unix hosts. Both first obtain X3APPLI.ini. Only when not updating do they write a
 * database-specific user or schema creation script. Both then run the shared FILPLAT generation
 * and finish by creating empty marker files remotely, or a local x3.new holding one space when
 * updating. Every step returns a status string, and each caller stops at the first value that
 * differs from AdxServer.CST_RESPONSE_OK, passing it back unchanged.
 */
using BeldeLix.Console.Comm.Adxinstall;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Comm;
using System;
using System.IO;
using System.Windows.Forms;

namespace BeldeLix.Console.Solution.Configurators
{
	public partial class ApplicationHelper : ConfiguratorHelper
    {
		/// <summary>
		/// Runs the Windows steps in a fixed order: X3APPLI.ini, then the database user script
		/// chosen by DbType (fresh install only), then the common FILPLAT lists, then the marker
		/// files. Every database branch writes the same .bat name from GetCreateUserScriptName, so
		/// later steps can rely on one name.
		/// </summary>
		private string GenerationScriptsAppliNT()
        {
            string scriptsPath = GetLocalTempScriptPath(false);
            // The remote separator is fixed to a backslash because this path targets Windows
            // hosts; the Unix variant asks the client for its separator instead.
            string pfSep = "\\";
            string remoteFilPlatDir = RemoteMainFolderDir + pfSep + "FILPLAT";
            string remoteFilPlatSysDir = RemoteMainFolderDir + pfSep + "FILPLATSYS";
            string adxCreateX3 = GetCreateUserScriptName(ParentFldNameMain);
            // One SolutionHelper is built per run and handed to every step, so login and
            // runtime-version questions get the same answers throughout.
            SolutionHelper solHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            // X3APPLI.ini comes first; a failure here aborts before any database script is
            // written.
            var status = GenerationScriptsX3AppliCreateX3APPLIini(scriptsPath, pfSep);
            if (status != AdxServer.CST_RESPONSE_OK)
                return status;

            // In update mode the whole switch is skipped, so an unknown DbType is only reported
            // for a fresh install.
            if (!BUpdate)
            {
                // DbType is compared upper-cased, so "Oracle" and "oracle" both match; a null
                // DbType stays null and falls to default, returning ERR_UNKNOWN_DATABASE_TYPE.
                switch (DbType?.ToUpper())
                {
                    case "ORACLE":
                        status = GenerationScriptsAppliNTCreateX3ScriptBatOracle(scriptsPath, pfSep, adxCreateX3, solHelper);
                        if (status != AdxServer.CST_RESPONSE_OK)
                            return status;
                        break;
                    // AZUREPOOL shares the SQL Server generator, which tells the two apart through
                    // DbType itself.
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        status = GenerationScriptsAppliNTCrUsrBatSQLServer(scriptsPath, pfSep, adxCreateX3, solHelper);
                        if (status != AdxServer.CST_RESPONSE_OK)
                            return status;
                        break;
					case "AURORAPGSQL":
						status = GenerationScriptsAppliNTCrUsrBatAuroraPostgreSQL(scriptsPath, pfSep, adxCreateX3, solHelper);
						if (status != AdxServer.CST_RESPONSE_OK)
							return status;
						break;
					default:
                        TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.GenerationScriptsAppliNT)");
                        return "ERR_UNKNOWN_DATABASE_TYPE";
                }
            }

            // The FILPLAT lists are generated for fresh installs and updates alike.
            status = GenerationScriptsApplilstFilPlatCommon(scriptsPath, remoteFilPlatDir, remoteFilPlatSysDir, pfSep, solHelper);
            if (status != AdxServer.CST_RESPONSE_OK)
                return status;

            status = GenerationScriptsAppliNTPassword(scriptsPath, solHelper);
            if (status != AdxServer.CST_RESPONSE_OK)
                return status;

            return AdxServer.CST_RESPONSE_OK;
        }

		/// <summary>
		/// In update mode, writes a local x3.New containing one space. Otherwise it creates empty
		/// .users and .passwd files in the remote main folder. In both modes it then creates an
		/// empty .users in X3_PUB under RemoteFoldersDir. A remote call counts as failed when its
		/// status is not OK or when anything came back on the error stream.
		/// </summary>
		private string GenerationScriptsAppliNTPassword(string scriptsPath, SolutionHelper solutionHelper)
		{
			if (BUpdate)
			{
				using (StreamWriter sw = new StreamWriter(scriptsPath + Config.LocalPlatformSep + "x3.New", false, Codage_8859_1))
				{
					sw.Write(" ");
				}
			}
			else
			{
				// 1ère actions obligatoires, ces fichiers doivent être créés car ils sont attendus par X3 pour se lancer.
				string argCmd;
				// cmd's "type NUL >" creates the file or empties an existing one. Both lines are
				// joined with CRLF so one RunCmd does both, and the paths are quoted so spaces
				// survive.
				argCmd = "type NUL > \"" + RemoteMainFolderDir + "\\.users\"\r\n";
				argCmd = argCmd + "type NUL > \"" + RemoteMainFolderDir + "\\.passwd\"\r\n";

				string retVal, rep, er;
				retVal = AdxAdmSolution.AdxSadfsqCli.RunCmd(argCmd, out rep, out er);
				// With an OK status but non-empty error output, the value returned is still
				// retVal.
				if (retVal != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(er))
				{
					TraceHelper.Error("Error when creating files .users And .passwd in main folder  " + retVal + ". (LibAdm.GenerationScriptsAppliNT)" + Config.LocalPlatformBr + er);
					return retVal;
				}
			}

			// User and password for legacy mode one folder <=> one user
			string argCmd2;
			argCmd2 = "type NUL > \"" + RemoteFoldersDir + "\\X3_PUB\\.users\"\r\n";
			TraceHelper.Debug("Launching " + argCmd2);
			string retVal2, rep2, er2;
			retVal2 = AdxAdmSolution.AdxSadfsqCli.RunCmd(argCmd2, out rep2, out er2);
			if (retVal2 != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(er2))
			{
				// This failure is traced at Info level but still ends the method with retVal2.
				TraceHelper.Info("Error when creating file .users in X3_PUB  " + retVal2 + ". (LibAdm.GenerationScriptsAppliNT)" + Config.LocalPlatformBr + er2);
				return retVal2;
			}

			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// Writes &lt;adxCreateX3&gt;.bat for Oracle: a header that calls env.bat and changes into
		/// the folder's FIL directory, then a body chosen by RunVerifSchemaBase. "OK" writes only a
		/// remark, "ERR_USER_CREATION" writes the role and schema creation commands, and any other
		/// answer aborts with that answer. The batch reads its passwords from positional arguments
		/// %1, %2 and %3.
		/// </summary>
		private string GenerationScriptsAppliNTCreateX3ScriptBatOracle(string scriptsPath, string pfSep, string adxCreateX3, SolutionHelper solutionHelper)
		{
			TraceHelper.Info("Creation of " + adxCreateX3 + ".bat. ");
			string strPath = scriptsPath + Config.LocalPlatformSep + adxCreateX3 + ".bat";
			using (StreamWriter sw = new StreamWriter(strPath, false, Codage_8859_1))
			{
				sw.WriteLine("REM");
				sw.WriteLine("REM Usage : " + adxCreateX3 + ".sh [system password]" + " [SYSDBA password]" + " [Db Folder password]");
				sw.WriteLine("REM");
				sw.WriteLine("Call \"" + X3RuntimeDir + "\\bin\\env.bat\"");
				sw.WriteLine("Cd \"" + RemoteMainFolderDir + "\\FIL\"");
				sw.WriteLine(" ");

				sw.WriteLine("Rem *****************************************************");
				sw.WriteLine(" ");

				// If Tablespace for SchemaBase already exists we don't create it.
				string response = RunVerifSchemaBase(ParentFldNameMain);

				// The null-conditional upper-casing sends a null response to the final else, which
				// returns it as is.
				if (response?.ToUpper() == "OK")
				{
					TraceHelper.Info("Tablespace for folder " + ParentFldNameMain + " exists, it will not be created. (LibAdm.GenerationScriptsAppliNT)");
					sw.WriteLine("rem Tablespace for folder " + ParentFldNameMain + " exists, it will not be created.");
				}
				else if (response?.ToUpper() == "ERR_USER_CREATION")
				{
					// Création du schema base pour Oracle
					string cmde = "Call \"" + X3RuntimeDir + "\\ebin\\adcrapora.bat\" 250 120 " + ParentFldNameMain + " " + ParentFldNameMain + " %1" + " " + ParentFldNameMain + " " + OraSid + " \"" + GetX3RuntimeTmpDir("\\") + "\"";

					// With login/password variables, the Oracle system login is inserted before %1
					// and %3 is appended, so the generated batch then also consumes its third
					// argument.
					if (solutionHelper.HasLoginPasswordVariables())
					{
						cmde = "Call \"" + X3RuntimeDir + "\\ebin\\adcrapora.bat\" 250 120 " + ParentFldNameMain + " " + ParentFldNameMain + " " + solutionHelper.GetOracleSystemLogin() + " %1" + " " + ParentFldNameMain + " " + OraSid + " \"" + GetX3RuntimeTmpDir("\\") + "\"" + " %3";
					}

					// Checked first, so for R092 or later the remote file check is never made and
					// the sqlplus roles call is written only as a REM line next to the schema
					// command.
					if (solutionHelper.RuntimeSuperiorOrEqualsToR092())
					{
						sw.WriteLine("REM ");
						sw.WriteLine("REM Note: Execution of rolesOra.sql has been moved in scripts cr6_base_ORASID.cmd and cr6_base_ORASID.sql");
						sw.WriteLine("REM sqlplus \"" + solutionHelper.GetOracleInternalLogin() + "/%2 as sysdba\" @" + X3RuntimeDir + "\\ebin\\rolesora.sql " + ParentFldNameMain);
						sw.WriteLine("REM ");
						sw.WriteLine(cmde);
					}
					else if (AdxAdmSolution.AdxSadfsqCli.IsFileExist(X3RuntimeDir + "\\ebin\\rolesora.sql") != AdxServer.CST_RESPONSE_OK)
					{
						// Older runtime without rolesora.sql: the batch runs a roles.sql from the
						// runtime tmp directory, connecting with the internal login and %2 as
						// sysdba; that file is uploaded by Create_ADX_SYSRoles just below.
						sw.Write("sqlplus \"" + solutionHelper.GetOracleInternalLogin() + "/%2 as sysdba\" @" + GetX3RuntimeTmpDir("\\") + "\\roles.sql\r\n");
						sw.Write("\r\n");
						sw.WriteLine(cmde);
						response = Create_ADX_SYSRoles(GetX3RuntimeTmpDir("\\") + "\\roles.sql");
						// On upload failure the upload status is returned; the using block still
						// closes the partly written batch file.
						if (response != AdxServer.CST_RESPONSE_OK)
						{
							TraceHelper.Error("Error in creation database roles" + response + ". (LibAdm.GenerationScriptsAppliNT)" + Config.LocalPlatformBr);
							return response;
						}
					}
					else
					{
						// Older runtime that has rolesora.sql: it is run directly with the folder
						// name as its argument.
						sw.Write("sqlplus \"" + solutionHelper.GetOracleInternalLogin() + "/%2 as sysdba\" @" + X3RuntimeDir + "\\ebin\\rolesora.sql " + ParentFldNameMain + "\r\n");
						sw.Write("\r\n");
						sw.WriteLine(cmde);
					}

					TraceHelper.Info("Tablespace for folder " + ParentFldNameMain + " will be created.");
				}
				else
				{
					// Any answer other than OK or ERR_USER_CREATION is treated as a detection
					// failure and returned unchanged.
					TraceHelper.Error("Error while detecting tablespace existence for folder " + ParentFldNameMain + " : " + response + ". (LibAdm.GenerationScriptsAppliNT)");
					return response;
				}
				sw.WriteLine(" ");
				sw.WriteLine("Rem *****************************************************");
				sw.WriteLine(" ");
			}

			TraceHelper.Info("Creation of " + adxCreateX3 + ".bat done. ");
			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// SQL Server and Azure pool variant of the user script. RunVerifSchemaBase decides between
		/// a remark, an adcrapss7.bat call, or returning its answer. Whenever the method does not
		/// return early, it ends the batch with an Echo line that, when run, writes
		/// &lt;adxCreateX3&gt;.end into FILPLAT, both for an existing user and for one being
		/// created.
		/// </summary>
		private string GenerationScriptsAppliNTCrUsrBatSQLServer(string scriptsPath, string pfSep, string adxCreateX3, SolutionHelper solutionHelper)
		{
			// Ends with a backslash so the .end file name can be appended directly.
			string remoteFilPlatDir = RemoteMainFolderDir + "\\FILPLAT" + "\\";

			string strPath = scriptsPath + Config.LocalPlatformSep + adxCreateX3 + ".bat";
			using (StreamWriter sw = new StreamWriter(strPath, false, Codage_8859_1))
			{
				sw.WriteLine("REM ");
				// The usage line names the SQL Server admin login from SolutionHelper; %1 and %2
				// are the two passwords it lists.
				sw.WriteLine("REM Usage : " + adxCreateX3 + ".bat [SQLAdmin password" + " (" + solutionHelper.GetSqlServerLogin() + ")" + "] [Db folder password]");
				sw.WriteLine("REM ");
				sw.WriteLine("Call \"{0}\\bin\\env.bat\"", X3RuntimeDir);

				// Si la base et le user existe on passe
				string response = RunVerifSchemaBase(ParentFldNameMain);
				// Unlike the Oracle variant, the upper-cased answer is compared with
				// AdxServer.CST_RESPONSE_OK rather than the literal "OK".
				if (response?.ToUpper() == AdxServer.CST_RESPONSE_OK)
				{
					TraceHelper.Info("User for folder " + _MainFldName + " exists, it will not be created. (LibAdm.GenerationScriptsAppliNT)");
					sw.WriteLine("rem User for folder " + _MainFldName + " exists, it will not be created.");
				}
				else if (response?.ToUpper() == "ERR_USER_CREATION")
				{
					// Kept as the literal %ADXDIR%\tmp so cmd expands it when the batch runs on
					// the host.
					string dcPath = "%ADXDIR%\\tmp";
					// "YES" only for AZUREPOOL; only the R095-and-later call passes it.
					string az = DbType?.ToUpper() == "AZUREPOOL" ? "YES" : "NO";

					// Three call shapes: without login variables only %1 is passed; for R095 or
					// later the login, %1, %2, the upper-cased DbType and the Azure flag;
					// otherwise the login, %1 and %2 without the last two.
					if (!solutionHelper.HasLoginPasswordVariables())
					{
						sw.WriteLine("Call \"" + X3RuntimeDir + "\\ebin\\adcrapss7.bat\" " + _MainFldName + " " + SqlBase + " " + dcPath + " " + _MainFldName + " \"%1\" NO 100 100");
					}
					else if (solutionHelper.RuntimeSuperiorOrEqualsToR095())
					{
						sw.WriteLine("Call \"" + X3RuntimeDir + "\\ebin\\adcrapss7.bat\" " + _MainFldName + " " + SqlBase + " " + dcPath + " " + _MainFldName + "  " + solutionHelper.GetSqlServerLogin() + " \"%1\" \"%2\" NO 100 100 " + DbType?.ToUpper() + " " + az + " ");
					}
					else
					{
						sw.WriteLine("Call \"" + X3RuntimeDir + "\\ebin\\adcrapss7.bat\" " + _MainFldName + " " + SqlBase + " " + dcPath + " " + _MainFldName + " " + solutionHelper.GetSqlServerLogin() + " \"%1\" \"%2\" NO 100 100");
					}

					TraceHelper.Info("User for folder " + _MainFldName + " will be created. (LibAdm.GenerationScriptsAppliNT)");
				}
				else
				{
					TraceHelper.Error("Error while detecting user existence for folder " + _MainFldName + " : " + response + ". (LibAdm.GenerationScriptsAppliNT)");
					return response;
				}
				sw.WriteLine("Echo " + adxCreateX3 + ".bat > " + remoteFilPlatDir + adxCreateX3 + ".end");
			}

			TraceHelper.Info("Creation of " + adxCreateX3 + ".bat done. ");
			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// Aurora PostgreSQL variant. When RunVerifSchemaBase answers OK, it sets userAlreadyExists
		/// and returns OK without writing any batch. On "ERR_USER_CREATION" it writes a batch
		/// calling adcrappgs.bat. Any other answer is returned after the header lines are already
		/// in the file.
		/// </summary>
		private string GenerationScriptsAppliNTCrUsrBatAuroraPostgreSQL(string scriptsPath, string pfSep, string adxCreateX3, SolutionHelper solutionHelper)
		{
			TraceHelper.Error("AURORAPGSQL: TODO GenerationScriptsAppliNTCrUsrBatPostgreSQL");

			// Si la base et le user existent déjà, on passe.
			string response = RunVerifSchemaBase(ParentFldNameMain);
			if (response?.ToUpper() == AdxServer.CST_RESPONSE_OK)
			{
				// Sets the shared userAlreadyExists field; this method never sets it back to
				// false.
				userAlreadyExists = true;
				TraceHelper.Info("User for folder " + _MainFldName + " exists, it will NOT be created. (LibAdm.GenerationScriptsAppliNT)");
				return AdxServer.CST_RESPONSE_OK;
			}

			string strPath = scriptsPath + Config.LocalPlatformSep + adxCreateX3 + ".bat";
			using (StreamWriter sw = new StreamWriter(strPath, false, Codage_8859_1))
			{
				sw.WriteLine("REM ");
				sw.WriteLine("REM Usage : " + adxCreateX3 + ".bat [SQLAdmin password" + " (" + solutionHelper.GetAuroraPostgreSQLLogin() + ")" + "] [Db folder password]");
				sw.WriteLine("REM ");
				sw.WriteLine("Call \"{0}\\bin\\env.bat\"", X3RuntimeDir);

				if (response?.ToUpper() == "ERR_USER_CREATION")
				{
					// %TMPDIR% stays literal so it is expanded when the batch runs.
					string tmpDir = "%TMPDIR%";
					sw.WriteLine("Call \"" + X3RuntimeDir + "\\ebin\\adcrappgs.bat\" " + _MainFldName + " " + SqlBase + " " + tmpDir + " " + _MainFldName + "  " + solutionHelper.GetAuroraPostgreSQLLogin() + " \"%1\" \"%2\" ");

					TraceHelper.Info("User for folder " + _MainFldName + " will be created. (LibAdm.GenerationScriptsAppliNT)");
				}
				else
				{
					TraceHelper.Error("Error while detecting user existence for folder " + _MainFldName + " : " + response + ". (LibAdm.GenerationScriptsAppliNT)");
					return response;
				}
			}

			TraceHelper.Info("Creation of '" + scriptsPath + Config.LocalPlatformSep + adxCreateX3 + ".bat' done. ");
			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// Deletes any adxodbc, adxora and adxpgs files in remoteFolder on the remote host, using a
		/// POSIX shell command when RuntimePlatform is UNIX and a cmd batch otherwise. Each delete
		/// is guarded by an existence test. On failure on Unix with an execution user other than
		/// root, it retries once through RunUnixCmd with the sudo flag. The final status is
		/// returned when the error persists.
		/// </summary>
		private string CleanUpAdxOdbcAdxOraCommon(string pfSep, string remoteFolder)
		{
			// Adds a trailing separator so file names can be concatenated; for example "/opt/app"
			// with "/" becomes "/opt/app/". remoteFolder must not be null.
			if (!remoteFolder.EndsWith(pfSep))
				remoteFolder += pfSep;

			string argCmd;
			if (RuntimePlatform?.ToUpper() == "UNIX")
			{
				// "[ -f ] && rm -f" runs rm only when the file exists; the three tests are joined
				// with LF into one script.
				argCmd = "[ -f \"" + remoteFolder + "adxodbc" + "\" ]  &&  rm -f " + remoteFolder + "adxodbc" + "\n";
				argCmd += "[ -f \"" + remoteFolder + "adxora" + "\" ]  &&  rm -f " + remoteFolder + "adxora" + "\n";
				argCmd += "[ -f \"" + remoteFolder + "adxpgs" + "\" ]  &&  rm -f " + remoteFolder + "adxpgs" + "\n";
			}
			else // NT
			{
				// IF EXIST guards each DEL; /F /Q force deletion without prompting.
				argCmd = "IF EXIST " + remoteFolder + "adxora" + "  DEL /F /Q " + remoteFolder + "adxora" + "\r\n";
				argCmd += "IF EXIST " + remoteFolder + "adxodbc" + "  DEL /F /Q " + remoteFolder + "adxodbc" + "\r\n";
				argCmd += "IF EXIST " + remoteFolder + "adxpgs" + "  DEL /F /Q " + remoteFolder + "adxpgs" + "\r\n";
			}

			string retVal, rep, er;
			retVal = AdxAdmSolution.AdxSadfsqCli.RunCmd(argCmd, out rep, out er);

			// Any non-empty error output counts as failure even when the status is OK.
			if (retVal != AdxServer.CST_RESPONSE_OK || er != string.Empty)
			{
				// The retry happens only on UNIX and only when the execution user is not exactly
				// "root" (ordinal, case-sensitive).
				if (RuntimePlatform?.ToUpper() == "UNIX" && !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root", StringComparison.Ordinal))
				{
					TraceHelper.Warning("Retrying as sudoer (" + AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser() + ")...");
					retVal = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(argCmd, true, out rep, out er);
				}
				// After a retry this checks the retry's results; otherwise it checks the first
				// attempt again, so that failure is returned.
				if (retVal != AdxServer.CST_RESPONSE_OK || er != string.Empty)
				{
					TraceHelper.Error("Error while deleting existing files adxodbc, adxora or adxpgs. (LibAdm.CleanUpAdxOdbcAdxOraCommon)" + Config.LocalPlatformBr + er);
					return retVal;
				}
			}

			return AdxServer.CST_RESPONSE_OK;
		}

		/// <summary>
		/// Création du fichier X3appli.ini
		/// </summary>
		/// <param name="scriptsPath">Chemin physique du dossier des scripts</param>
		/// <param name="pfSep">Séparateur de dossiers sur le poste cible</param>
		/// <returns></returns>
		private string GenerationScriptsX3AppliCreateX3APPLIini(string scriptsPath, string pfSep)
		{
			// Stays empty unless the switch below sets it from OraSid or SqlBase.
			string strBaseName = string.Empty;

			// Si déjà généré (Cas des backups de X3APPLI.ini supprimés à la main ou par une version antérieur à la 4.9)
			string strPath = scriptsPath + Config.LocalPlatformSep + "X3APPLI.ini";
			// Removes any local X3APPLI.ini left from an earlier run before downloading or
			// regenerating it.
			if (File.Exists(strPath))
				File.Delete(strPath);

			// Récupération du X3APPLI.ini depuis le Runtime remote (récupération du fichier et modification de ce qui est nécessaire puis écriture en local)
            if (AdxAdmSolution.AdxSadfsqCli.GetFile(RemoteMainFolderDir + pfSep + "X3APPLI.ini", strPath)?.ToUpper() == AdxServer.CST_RESPONSE_OK)
			{
				// A remote copy returned with OK (compared case-insensitively) is kept locally as
				// is.
				TraceHelper.Info("File '" + RemoteMainFolderDir + pfSep + "X3APPLI.ini" + "' retrieved from '" + AdxAdmSolution.AdxSadfsqCli.GetHostName() + "'. (LibAdm.GenerationScriptsX3AppliCreateX3APPLIini)");
			}
			else
			{
				// The fallback writes a one-line file of '#'-separated fields. For Oracle with
				// DbVersion "19" the database label is "CR Oracle19" and the base name is OraSid.
				StreamWriter swADXCfg = new StreamWriter(strPath, false, Codage_8859_1);
				try
				{
					string strCr;
					// An unknown or null DbType returns ERR_UNKNOWN_DATABASE_TYPE from inside the
					// try; the finally block still disposes the writer, leaving an empty local
					// X3APPLI.ini.
					switch (DbType?.ToUpper())
					{
						case "ORACLE":
							strCr = "CR Oracle" + DbVersion;
							strBaseName = OraSid;
							break;
						case "AZUREPOOL":
                        case "SQLSERVER":
							strCr = "SQL Server";
							strBaseName = SqlBase;
                            break;
						case "AURORAPGSQL":
							strCr = "PostgreSQL";
							strBaseName = SqlBase;
							break;
						default:
							TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.GenerationScriptsX3AppliCreateX3APPLIini)");
							return "ERR_UNKNOWN_DATABASE_TYPE";
					}

					// Thirteen fields: folder name, runtime server, port, main folder dir,
					// database label, the constant X73, folder name again, base name, then five
					// empty fields.
					swADXCfg.WriteLine(ParentFldNameMain + "#" + RuntimeServer + "#" + X3RuntimePort + "#" + RemoteMainFolderDir + "#" + strCr + "#" + "X73" + "#" + ParentFldNameMain + "#" + strBaseName + "#" + "" + "#" + "" + "#" + "" + "#" + "" + "#" + "");
				}
				finally
				{
					if (swADXCfg != null)
						swADXCfg.Dispose();
				}
				TraceHelper.Info("Creation of '" + RemoteMainFolderDir + pfSep + "X3APPLI.ini" + "' done.");
			}
			return AdxServer.CST_RESPONSE_OK;
		}

		#region create role

		/// <summary>
		/// Fonction qui construit un string avec le contenu du script de création des roles SQL. 
		/// </summary>
		/// <returns>string: Le contenu du script de création des roles SQL.</returns>
		/// <remarks>Attention la syntaxe du script est bien "comme elle".</remarks>
		private string GetADXSysRolesScript()
		{
			// In SQL*Plus, DEFINE sets DOSSREF to the folder name and the period in
			// &DOSSREF._ADX_SYS ends the variable, so folder "X3" gives role X3_ADX_SYS. The
			// script grants session and object creation rights plus SELECT on dictionary and v_$
			// views to that role. It grants the DBA_* views to SYSTEM with grant option, then
			// exits so sqlplus returns to the calling batch.
			return
				  "DEFINE DOSSREF=" + ParentFldNameMain + "                                         \r\n" +
				  "                                                                            \r\n" +
				  "CREATE ROLE &DOSSREF._ADX_SYS;                                              \r\n" +
				  "                                                                            \r\n" +
				  "grant                                                                       \r\n" +
				  "        create session,                                                     \r\n" +
				  "        create table,                                                       \r\n" +
				  "        create view,                                                        \r\n" +
				  "        create trigger,                                                     \r\n" +
				  "        create ANY trigger,                                                     \r\n" +
				  "        create sequence,                                                    \r\n" +
				  "        create procedure,                                                   \r\n" +
				  "        alter session                                                       \r\n" +
				  "        to &DOSSREF._ADX_SYS ;                                              \r\n" +
				  "                                                                            \r\n" +
				  "grant select on sys.obj$ to &DOSSREF._ADX_SYS ;                             \r\n" +
				  "grant select on sys.ind$ to &DOSSREF._ADX_SYS ;                             \r\n" +
				  "grant select on sys.col$ to &DOSSREF._ADX_SYS ;                             \r\n" +
				  "grant select on sys.icol$ to &DOSSREF._ADX_SYS ;                            \r\n" +
				  "grant select on sys.user$ to &DOSSREF._ADX_SYS ;                            \r\n" +
				  "                                                                            \r\n" +
				  "grant select on v_$session to &DOSSREF._ADX_SYS ;                           \r\n" +
				  "grant select on v_$process to &DOSSREF._ADX_SYS ;                           \r\n" +
				  "grant select on v_$parameter to &DOSSREF._ADX_SYS ;                         \r\n" +
				  "                                                                            \r\n" +
				  "REM --------------------------                                              \r\n" +
				  "REM                                                                         \r\n" +
				  "                                                                            \r\n" +
				  "grant select on v_$database to &DOSSREF._ADX_SYS;                           \r\n" +
				  "grant select on v_$instance to &DOSSREF._ADX_SYS;                           \r\n" +
				  "                                                                            \r\n" +
				  "REM --------------------------                                              \r\n" +
				  "grant select on v_$sgainfo to &DOSSREF._ADX_SYS;                            \r\n" +
				  "                                                                            \r\n" +
				  "grant select on v_$pgastat to &DOSSREF._ADX_SYS;                            \r\n" +
				  "grant select on v_$sgastat to &DOSSREF._ADX_SYS;                            \r\n" +
				  "grant select on v_$statname to &DOSSREF._ADX_SYS ;                          \r\n" +
				  "grant select on v_$sesstat  to &DOSSREF._ADX_SYS ;                          \r\n" +
				  "grant select on v_$sqltext_with_newlines  to &DOSSREF._ADX_SYS ;            \r\n" +
				  "grant select on v_$LOCK   to &DOSSREF._ADX_SYS ;                            \r\n" +
				  "                                                                            \r\n" +
				  "REM --------------------------                                              \r\n" +
				  "REM This rights need to be set on users too                                 \r\n" +
				  "                                                                            \r\n" +
				  "grant select on DBA_OBJECTS  to &DOSSREF._ADX_SYS ;                         \r\n" +
				  "grant select on dba_tab_privs to &DOSSREF._ADX_SYS;                         \r\n" +
				  "grant select on dba_role_privs to &DOSSREF._ADX_SYS;                        \r\n" +
				  "grant select on dba_roles to &DOSSREF._ADX_SYS;                             \r\n" +
				  "                                                                            \r\n" +
				  "REM ------------------------------------------;                             \r\n" +
				  "REM GRANT FOR SYSTEM                                                        \r\n" +
				  "REM ------------------------------------------;                             \r\n" +
				  "                                                                            \r\n" +
				  "grant select on DBA_OBJECTS  to SYSTEM with grant option ;                  \r\n" +
				  "grant select on dba_tab_privs to SYSTEM with grant option;                  \r\n" +
				  "grant select on dba_role_privs to SYSTEM with grant option;                 \r\n" +
				  "grant select on dba_roles to SYSTEM with grant option;                      \r\n" +
				  "                                                                            \r\n" +
				  "                                                                            \r\n" +
				  "exit                                                                        \r\n";
		}

		/// <summary>
		/// Uploads the generated roles script text to the remote path and returns PutFile's status.
		/// </summary>
		private string Create_ADX_SYSRoles(string remoteSqlFilename)
		{
			return AdxAdmSolution.AdxSadfsqCli.PutFile(remoteSqlFilename, GetADXSysRolesScript());
		}
		#endregion create role

		/// <summary>
		/// Unix entry point, in the same order as the Windows one. Remote paths use the client's
		/// PfSeparator, database creation is delegated to one shell-script generator with no DbType
		/// switch here, and marker files are made with touch. In update mode it writes a lowercase
		/// x3.new locally.
		/// </summary>
		private string GenerationScriptsAppliUnix()
		{
			string strFilePath = GetLocalTempScriptPath(false);

			// Taken from the remote client so remote paths match the host's convention.
			string pfSepUnix = AdxAdmSolution.AdxSadfsqCli.PfSeparator;
			string remoteFilPlatDir = RemoteMainFolderDir + pfSepUnix + "FILPLAT";
			string remoteFilPlatSysDir = RemoteMainFolderDir + pfSepUnix + "FILPLATSYS";
			string adxCreateX3 = GetCreateUserScriptName(ParentFldNameMain);
			SolutionHelper solHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

			string retVal;
            
			// Générer X3APPLI.INI
			retVal = GenerationScriptsX3AppliCreateX3APPLIini(strFilePath, pfSepUnix);
			if (retVal != AdxServer.CST_RESPONSE_OK)
				return retVal;

			// Cas Create DB only
			if (!BUpdate)
			{
				// Called only for a fresh install; the database-specific choice happens inside
				// this generator.
				retVal = GenerationScriptsAppliUnixAdxcreateX3Sh(strFilePath, remoteFilPlatDir, adxCreateX3, pfSepUnix, solHelper);
				if (retVal != AdxServer.CST_RESPONSE_OK)
					return retVal;
			}

			//generation de FILPLAT commun
			retVal = GenerationScriptsApplilstFilPlatCommon(strFilePath, remoteFilPlatDir, remoteFilPlatSysDir, pfSepUnix, solHelper);
			if (retVal != AdxServer.CST_RESPONSE_OK)
				return retVal;

			// Si upgrade, on print juste espace pour .new sinon on recrée les fichiers de référence (.users et .passwd) vides
			string argCmd;
			string rep, er;
			if (BUpdate)
			{
				// The update marker is a local file holding a single space, written instead of
				// touching remote files.
				using (StreamWriter sw = new StreamWriter(strFilePath + Config.LocalPlatformSep + "x3.new", false, Codage_8859_1))
				{
					sw.Write(" ");
				}
			}
			else
			{
				// 1ère actions obligatoires, ces fichiers doivent être créés car ils sont attendus par X3 pour se lancer.
				argCmd = "touch " + RemoteMainFolderDir + "/.users\n";
				argCmd = argCmd + "touch " + RemoteMainFolderDir + "/.passwd\n";
				// Both touch lines run in one RunCmd. touch creates a missing file but keeps an
				// existing one's content, unlike the Windows "type NUL >" form, which empties it.
				retVal = AdxAdmSolution.AdxSadfsqCli.RunCmd(argCmd, out rep, out er);
				if (retVal != AdxServer.CST_RESPONSE_OK || er != string.Empty)
				{
					TraceHelper.Error("Error when creating files .users and .passwd in main folder : " + retVal + ". (LibAdm.GenerationScriptsAppliUnix)" + Config.LocalPlatformBr + er);
					return retVal;
				}
			}
            
			// User and password for legacy mode one folder <=> one user
			argCmd = "touch " + RemoteFoldersDir + "/X3_PUB/.users\n";
			// Runs in both modes; argCmd, rep and er are reused, so earlier output is overwritten.
			retVal = AdxAdmSolution.AdxSadfsqCli.RunCmd(argCmd, out rep, out er);
			if (retVal != AdxServer.CST_RESPONSE_OK || er != string.Empty)
			{
				TraceHelper.Error("Error when creating file .users in X3_PUB : " + retVal + ". (LibAdm.GenerationScriptsAppliUnix)" + Config.LocalPlatformBr + er);
				return retVal;
			}

			return AdxServer.CST_RESPONSE_OK;
		}
    }
}
