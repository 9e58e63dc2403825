/*
 * Holds the settings shared by the solution configurators and, in ApplicationHelper, checks one
 * table's files on the runtime server. ConfiguratorHelper carries runtime, database and web
 * settings as settable properties. It derives a runtime temp directory on first use and classifies
 * result strings by their OK, WNG_ and ERR_ prefixes. CheckValfilCommon picks a table from a local
 * list and builds Unix or Windows command scripts. It runs them through the solution admin's
 * client, first with valfilCmd and then with valfil -d, and checks the trace output and the .srf,
 * .fde and .dat files after each run. Results travel as strings: AdxServer.CST_RESPONSE_OK on
 * success, an ERR_ code otherwise.
 */
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;
using System;
using System.Xml;
namespace BeldeLix.Console.Solution.Configurators
{
    /// <summary>
    /// Abstract base whose settings callers fill in before the derived helpers run; the protected
    /// constructor is empty, so every property starts null or false until it is set.
    /// </summary>
    public abstract class ConfiguratorHelper
    {
        #region Property

        public string X3RuntimePort { get; set; }
        public string X3RuntimeName { get; set; }
        public string X3RuntimeHostname { get; set; }
        public string X3RuntimeType { get; set; }
        public string X3RuntimeDir { get; set; }

        /// <summary>
        /// Backing field for the temp directory; it stays null until SetX3RuntimeTmpDir assigns it,
        /// either directly or through GetX3RuntimeTmpDir.
        /// </summary>
        private string _runtimeTmpDir;
        /// <summary>
        /// X3 runtime directory, Ex: C:/Sage/LornetroRuntime
        /// if _runtimeTmpDir is empty, the class set the directory to : X3RuntimeDir + '/tmp'
        /// </summary>
        public string GetX3RuntimeTmpDir(string pfSep)
        {
            // Default on first use: when nothing is stored, the path is derived from X3RuntimeDir,
            // e.g. "/opt/rt" with pfSep "/" gives "/opt/rt/tmp". If X3RuntimeDir is also empty,
            // the field stays empty and the derivation is tried again on the next call.
            if (string.IsNullOrEmpty(_runtimeTmpDir))
            {
                this.SetX3RuntimeTmpDir(this.X3RuntimeDir, pfSep, null);
            }
            return _runtimeTmpDir;
        }

        /// <summary>
        /// An explicit tmpDirectory wins when it has any non-blank character, and it is stored as
        /// given, untrimmed. Otherwise the path is X3RuntimeDirectory + pfSep + "tmp". When both
        /// inputs are empty, the value stored earlier is kept unchanged.
        /// </summary>
        public void SetX3RuntimeTmpDir(string X3RuntimeDirectory, string pfSep, string tmpDirectory)
        {
            // The ?. keeps a null tmpDirectory from throwing; a whitespace-only value trims to ""
            // and falls through to the derived path.
            if (!string.IsNullOrEmpty(tmpDirectory?.Trim()))
            {
                this._runtimeTmpDir = tmpDirectory;
            }
            else
            {
                if (!string.IsNullOrEmpty(X3RuntimeDirectory))
                {
                    this._runtimeTmpDir = X3RuntimeDirectory + pfSep + "tmp";
                }
            }
        }

        // déduction de l'Admin serveur de la solution
        public IAdxAdmin AdxAdmSolution { get; set; }
        /// <summary>
        /// CheckValfilCommon uses this admin only to name the execution user in its sudo retry
        /// messages.
        /// </summary>
        public IAdxAdmin AdxAdmAdxInstall { get; set; }
        public IAdxAdmin AdxAdmAdxDatabase { get; set; }
        public string OraPort { get; set; }
        public string OraSid { get; set; }
        public string DbPlatform { get; set; }
        public string DbDir { get; set; }
        public string HttpHostPublic { get; set; }
        public string HttpPortPublic { get; set; }
        public string Status { get; set; }
        public string SolutionName { get; set; }
        public string SqlBase { get; set; }
        public ModulesCommons.ModuleCtrl Ctrl { get; set; }
        public IAdxSolution AdxSolution { get; set; }
        /// <summary>
        /// CheckValfilCommon compares folderName against this value; the matching folder gets its
        /// .srf from the database-specific file instead of from the .sr_ copy.
        /// </summary>
        public String ParentFldNameMain { get; set; }
        public string RuntimeVersion { get; set; }
        public string DbHome { get; set; }
        /// <summary>
        /// Read case-insensitively as ORACLE, SQLSERVER, AZUREPOOL or AURORAPGSQL, which selects
        /// the helper file name and the .srf source extension; any other value ends
        /// CheckValfilCommon with ERR_UNKNOWN_DATABASE_TYPE.
        /// </summary>
        public string DbType { get; set; }
        public bool DropSolution { get; set; }
        public bool BNTiers { get; set; }
        public XmlDocument XmlComposantRuntime { get; set; }
        public XmlDocument XmlComposantApplication { get; set; }

        /// <summary>
        /// Only this class and its derived classes can replace it.
        /// </summary>
        public Config Cfg { get; protected set; }
        #endregion // Property

        #region Protected Method
        /// <summary>
        /// True when the first four characters, upper-cased, are "WNG_", e.g. "wng_retry"; null
        /// gives false.
        /// </summary>
        protected static bool IsStatusWarning(string wResu)
        {
            return ((wResu != null) && (Strings.Left(Strings.UCase(wResu), 4) == "WNG_"));
        }

        /// <summary>
        /// Case-insensitive test for an "ERR_" prefix; null gives false.
        /// </summary>
        protected static bool IsStatusNOTOK(string wResu)
        {
            return ((wResu != null) && wResu.ToUpper().StartsWith("ERR_"));
        }

        protected static bool IsStatusOK(string wResu)
        {
            // Warnings count as success here, so "OK", "ok" and "WNG_x" pass, while "ERR_x", ""
            // and null fail; a WNG_ value is therefore true for both this method and
            // IsStatusWarning.
            return ((wResu != null) && ((wResu.ToUpper() == "OK") || wResu.ToUpper().StartsWith("WNG_")));
        }

        #endregion // Protected Method

        #region Constructor

        protected ConfiguratorHelper()
        {
        }

        #endregion // Constructor

        #region Statique Member

        /// <summary>
        /// Latin-1 encoding, created once when the type is first used and shared by every instance.
        /// </summary>
        public static readonly System.Text.Encoding Codage_8859_1 = System.Text.Encoding.GetEncoding("iso-8859-1");

        #endregion

    }

    public partial class ApplicationHelper : ConfiguratorHelper
    {

        #region Property

        /// <summary>
        /// Numeric codes for each database kind; AZUREPOOL and SQLSERVER share the value 5, so the
        /// two members compare equal and casting 5 cannot tell them apart.
        /// </summary>
        public enum DatabaseType
        {
            ORACLE = 3,
            SQLSERVER = 5,
            AZUREPOOL = 5,
            AURORAPGSQL = 8
        }

        #endregion // Property

        #region Method
        /// <summary>
        /// Runs the valfil check for one table of folderName under remoteFolderPath, using
        /// svgRemoteFullPath as the source of its .sr_, .fde and .dat files and as the place for
        /// _valfiltest.tra. It logs each failure reason and returns CST_RESPONSE_OK or an ERR_
        /// string.
        /// </summary>
        private string CheckValfilCommon(string folderName, string remoteFolderPath,
         string filplatOrSvgFoldername, string svgRemoteFullPath)
        {
            // Every remote command and file check goes through the solution admin's client; the
            // default timeout is set first, and it is restored after each long run.
            IAdxClient _AdxSadfsqCli = AdxAdmSolution.AdxSadfsqCli;
            _AdxSadfsqCli.SetDefaultTimeout();
            // Separator for remote paths: backslash, unless RuntimePlatform is UNIX in any letter
            // case.
            string SepPathPlateform = "\\";
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                SepPathPlateform = "/";
            }
            // The table comes from a local file named after the folder in the local temp script
            // directory, built with the local separator. GetTableList filters on ".dat", and the
            // first entry is used, or the last in multi-thread mode; e.g. the list [A, B, C] gives
            // A normally and C when MultiThreadsMode is set.
            string fileSvgName = GetFilPlatFileName(folderName);

            string SvgDir = GetLocalTempScriptPath(false);
            string wFileName = SvgDir + Config.LocalPlatformSep + fileSvgName;
            string sUnFileName = null;
            System.Collections.Generic.List<string> wList = GetTableList(wFileName, ".dat");
            if (wList.Count > 0)
            {
                sUnFileName = wList[0];
                if (MultiThreadsMode)
                {
                    sUnFileName = wList[wList.Count - 1];
                }
            }
            // An empty list returns ERR_VALFIL_TEST before any remote command runs.
            if (string.IsNullOrEmpty(sUnFileName))
            {
                TraceHelper.Error("Error reading file " + wFileName + " : No table found. (LibAdm.CheckValfilCommon)");
                return "ERR_VALFIL_TEST";
            }
            // First script: environment setup (env.bat on Windows, .profile sourced on Unix), a cd
            // into FIL, a copy of the structure file, then valfil -n and valfil -d on the table,
            // with line endings matching the platform.
            string wCmdFile = "call \"" + X3RuntimeDir + "\\bin\\env.bat\"\r\n";
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                wCmdFile = ". " + X3RuntimeDir + "/.profile\n";
            }
            wCmdFile = wCmdFile + "cd " + remoteFolderPath + SepPathPlateform + "FIL" + (RuntimePlatform?.ToUpper() == "UNIX" ? "\n" : "\r\n");
            // The main folder takes its .srf from the database-specific file; any other folder
            // copies the .sr_ file, renamed to .srf.
            if (folderName == ParentFldNameMain)
            {
                wCmdFile += CopySrfFilesToFilDirCommon(svgRemoteFullPath, remoteFolderPath, sUnFileName);
            }
            else
            {
                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    wCmdFile = wCmdFile + "cp -f " + svgRemoteFullPath + "/" + sUnFileName + ".sr_ " + remoteFolderPath + "/FIL/" + sUnFileName + ".srf\n";
                }
                else
                {
                    wCmdFile = wCmdFile + "copy \"" + svgRemoteFullPath + "\\" + sUnFileName + ".sr_\" \"" + remoteFolderPath + "\\FIL\\" + sUnFileName + ".srf\"\r\n";
                }
            }
            // In verbose mode "-h" goes before the option, e.g. "valfil -h -n FOLDER TBL";
            // otherwise the option follows after extra spaces.
            bool bVerboseParam = SolutionHelper.ValfilVerbose();
            wCmdFile = wCmdFile + "valfil " + (bVerboseParam ? "-h" : string.Empty) + " -n " + folderName + " " + sUnFileName + "\n";
            wCmdFile = wCmdFile + "valfil " + (bVerboseParam ? "-h" : string.Empty) + " -d " + folderName + " " + sUnFileName + "\n";
            // cmd file create and execute manually
            string wResu, wSvgrResult;
            // Only a non-OK response on Unix, with "Permission denied" in either stream, reruns
            // the script as sudoer; the outcome of this first script is not checked beyond that,
            // and execution continues.
            if (_AdxSadfsqCli.RunCmd(wCmdFile, out wResu, out wSvgrResult) != AdxServer.CST_RESPONSE_OK)
            {
                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    if ((wSvgrResult.IndexOf("Permission denied") >= 0) || (wResu.IndexOf("Permission denied") >= 0))
                    {
                        TraceHelper.Warning("Retrying as sudoer (" + AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser() + ")...");
                        _AdxSadfsqCli.RunUnixCmd(wCmdFile, true, out wResu, out wSvgrResult);
                    }
                }
            }
            // The login-failed text is searched without regard to case and logged from its first
            // occurrence to the end of the output, with a password hint.
            string loginFailedExpression = "Login failed For user ";

            if (wResu?.IndexOf(loginFailedExpression,
              System.StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                TraceHelper.Warning(
                  wResu.Substring(wResu.IndexOf(loginFailedExpression,
                  System.StringComparison.CurrentCultureIgnoreCase))
                  + ". If user already exists, Please, check the entered password. ");
            }
            string execValFileFileName;
            // Chooses the helper file name for the database kind; an unknown kind returns
            // ERR_UNKNOWN_DATABASE_TYPE, after the first script has already run.
            switch (DbType?.ToUpper())
            {
                case "ORACLE":
                    execValFileFileName = remoteFolderPath + SepPathPlateform + "adxora";
                    break;
                case "AZUREPOOL":
                case "SQLSERVER":
                    execValFileFileName = remoteFolderPath + SepPathPlateform + "adxodbc";
                    break;
                case "AURORAPGSQL":
                    execValFileFileName = remoteFolderPath + SepPathPlateform + "adxpgs";
                    break;
                default:
                    TraceHelper.Error("Unknown database type: " + DbType + ". (LibAdm.CheckValfilCommon)");
                    return "ERR_UNKNOWN_DATABASE_TYPE";
            }

            // Only a warning: when the runtime version supports SQL commands and the helper file
            // is missing, the manual command is printed and the check goes on.
            if (SolutionHelper.HasSqlCmd(AdxTargetRuntimeVersion) && _AdxSadfsqCli.IsFileExist(execValFileFileName)
              != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Warning("Warning : file '" + execValFileFileName + "' is missing on server "
                  + _AdxSadfsqCli.GetHostName() + ". ");
                TraceHelper.Warning("Please generate this file manually with the command :");
                TraceHelper.Warning(execValFileFileName
                  + " -b [database - Ex: " + DatabaseName
                  + "] -u [folder - Ex:" + folderName
                  + "] -p password [folder password]");
                TraceHelper.Warning("-");
            }
            // Old .srf and .fde files in FIL are deleted here, so the existence checks after the
            // next run reflect that run alone.
            string svrFilesDir = remoteFolderPath + SepPathPlateform + "FIL" + SepPathPlateform;

            string wIsFileExist = _AdxSadfsqCli.IsFileExist(svrFilesDir + sUnFileName + ".srf");
            if (wIsFileExist == AdxServer.CST_RESPONSE_OK)
            {
                _AdxSadfsqCli.DelFile(svrFilesDir + sUnFileName + ".srf");
            }
            wIsFileExist = _AdxSadfsqCli.IsFileExist(svrFilesDir + sUnFileName + ".fde");
            if (wIsFileExist == AdxServer.CST_RESPONSE_OK)
            {
                _AdxSadfsqCli.DelFile(svrFilesDir + sUnFileName + ".fde");
            }

            // triggers generation
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                // Second script, rebuilt from scratch: environment setup, a cd into FIL (quoted on
                // Windows), then the .srf, .fde and .dat copied in from svgRemoteFullPath.
                wCmdFile = ". " + X3RuntimeDir + "/.profile\n";
                wCmdFile = wCmdFile + "cd " + remoteFolderPath + "/FIL\n";
            }
            else
            {
                wCmdFile = "call \"" + X3RuntimeDir + "\\bin\\env.bat\"\r\n";
                wCmdFile = wCmdFile + "cd \"" + remoteFolderPath + "\\FIL\"\r\n";
            }
            if (folderName == ParentFldNameMain)
            {
                wCmdFile += CopySrfFilesToFilDirCommon(svgRemoteFullPath, remoteFolderPath, sUnFileName);
            }
            else
            {
                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    wCmdFile = wCmdFile + "cp -f " + svgRemoteFullPath + "/" + sUnFileName + ".sr_ "
                      + remoteFolderPath + "/FIL/" + sUnFileName + ".srf\n";
                }
                else
                {
                    wCmdFile = wCmdFile + "copy /Y \"" + svgRemoteFullPath + "\\" + sUnFileName + ".sr_\" \"" + remoteFolderPath
                      + "\\FIL\\" + sUnFileName + ".srf\"\r\n";
                }
            }

            // Récup FDE
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                wCmdFile = wCmdFile + "cp -f " + svgRemoteFullPath + "/" + sUnFileName + ".fde " + remoteFolderPath + "/FIL/" + sUnFileName
                  + ".fde\n";
            }
            else
            {
                wCmdFile = wCmdFile + "copy /Y \"" + svgRemoteFullPath + "\\" + sUnFileName + ".fde\" \"" + remoteFolderPath + "\\FIL\\"
                  + sUnFileName + ".fde\"\r\n";
            }

            // Récup DAT
            if (NoSVGData)
            {
                // With NoSVGData, Unix gets only a comment line and no .dat, while Windows also
                // creates an empty .dat with "type NUL".
                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    wCmdFile += "# NODATA\n";
                }
                else
                {
                    wCmdFile += "rem #NODATA\r\n";
                    wCmdFile = wCmdFile + "type NUL > \"" + remoteFolderPath + "\\FIL\\" + sUnFileName + ".dat\"\r\n";
                }
            }
            else
            {
                // Without NoSVGData, the .dat is copied from svgRemoteFullPath like the .fde.
                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    wCmdFile = wCmdFile + "cp -f " + svgRemoteFullPath + "/" + sUnFileName + ".dat " + remoteFolderPath + "/FIL/" + sUnFileName
                      + ".dat\n";
                }
                else
                {
                    wCmdFile = wCmdFile + "copy /Y \"" + svgRemoteFullPath + "\\" + sUnFileName + ".dat\" \"" + remoteFolderPath + "\\FIL\\"
                      + sUnFileName + ".dat\"\r\n";
                }
            } // NoSVGData

            // Runs valfilCmd with -h under GDEBUG or -s otherwise, with its stdout redirected to
            // _valfiltest.tra in svgRemoteFullPath, where CheckValFilTrace later reads it.
            wCmdFile = wCmdFile + "    " + valfilCmd + (Config.GDEBUG ? " -h " : " -s ") + folderName + " " + sUnFileName + " > " + svgRemoteFullPath
              + "/_valfiltest.tra" + (RuntimePlatform?.ToUpper() == "UNIX" ? "\n" : "\r\n");

            // The long timeout applies to this run alone; the default is restored right after it,
            // before the failure check.
            _AdxSadfsqCli.SetLongTimeout();
            wIsFileExist = _AdxSadfsqCli.RunCmd(wCmdFile, out wResu, out wSvgrResult);
            _AdxSadfsqCli.SetDefaultTimeout();
            if (Config.GDEBUG)
            {
                TraceHelper.Debug("Launching command in CheckValfilCommon(). Command: " + wCmdFile + "  Result: " + wIsFileExist + "  StrOut: " + wResu + "  Error: " + wSvgrResult);
            }
            // A run fails on a non-OK response or on any text in the error stream, even when the
            // response is OK.
            if (wIsFileExist != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(wSvgrResult))
            {
                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    if ((wSvgrResult.IndexOf("Permission denied") >= 0) || (wResu.IndexOf("Permission denied") >= 0))
                    {
                        TraceHelper.Debug("Error while performing valfil -d test on " + sUnFileName + " : " + wIsFileExist + ". "
                          + Config.LocalPlatformBr + " " + wSvgrResult);

                        TraceHelper.Warning("Retrying as sudoer (" + AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser() + ")...");
                        _AdxSadfsqCli.SetLongTimeout();
                        wIsFileExist = _AdxSadfsqCli.RunUnixCmd(wCmdFile, true, out wResu, out wSvgrResult);
                        _AdxSadfsqCli.SetDefaultTimeout();
                    }
                }
                // Evaluated again after a possible sudo retry. If the run still fails, known
                // library messages get hints: "so.19" points to the Oracle client version,
                // "libpq.so.5" to a missing PostgreSQL client library.
                if (wIsFileExist != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(wSvgrResult))
                {
                    TraceHelper.Error("Error while performing valfil test on " + sUnFileName + " : " + wIsFileExist + ". " +
                      "(LibAdm.CheckValfilCommon) Executing vafil error !" + Config.LocalPlatformBr + wSvgrResult);
                    if (wSvgrResult?.IndexOf("so.19") >= 0)
                    {
                        TraceHelper.Warning("Your Runtime is in version " + RuntimeVersion + ". "
                          + "Please check the version of your Oracle Client");
                    }

                    if (wSvgrResult?.IndexOf("libpq.so.5") >= 0)
                    {
                        TraceHelper.Warning("It seems that PostgreSQL client library is not installed. " + Config.LocalPlatformBr
                          + " Please launch the command 'sudo yum install postgresql-libs' on your server "
                          + _AdxSadfsqCli.GetHostName() + ".");
                    }

                    return "ERR_VALFIL_TEST";
                }
            }

            // Check FDE
            wIsFileExist = CheckValFilTrace(svgRemoteFullPath + SepPathPlateform + "_valfiltest.tra");
            // Any ERR_-prefixed result from CheckValFilTrace stops the check with ERR_VALFIL_TEST.
            if (wIsFileExist.StartsWith("ERR_"))
            {
                TraceHelper.Error("Error while checking valfil test on " + sUnFileName + " : " + wIsFileExist + ". "
                  + "(LibAdm.CheckValfilCommon)");
                return "ERR_VALFIL_TEST";
            }

            // After this run, the .srf and .fde must exist in FIL and the .dat must be gone; each
            // breach returns ERR_VALFIL_TEST.
            wIsFileExist = _AdxSadfsqCli.IsFileExist(svrFilesDir + sUnFileName + ".srf");
            if (wIsFileExist != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while checking valfil test on " + sUnFileName + " : " + wIsFileExist + ". " +
                  "(LibAdm.CheckValfilCommon) " + sUnFileName + ".srf not Found !");
                return "ERR_VALFIL_TEST";

            }
            wIsFileExist = _AdxSadfsqCli.IsFileExist(svrFilesDir + sUnFileName + ".fde");
            if (wIsFileExist != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Info("Error while checking valfil test on " + sUnFileName + " : " + wIsFileExist + ". " +
                  "(LibAdm.CheckValfilCommon) " + sUnFileName + ".fde not Found !");
                return "ERR_VALFIL_TEST";

            }
            wIsFileExist = _AdxSadfsqCli.IsFileExist(svrFilesDir + sUnFileName + ".dat");
            if (wIsFileExist == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Info("Error while checking valfil test on " + sUnFileName + ". " +
                  "(LibAdm.CheckValfilCommon) " + sUnFileName + ".dat still exist !");
                return "ERR_VALFIL_TEST";
            }

            // Third script: valfil -d on the same table, with output again sent to
            // _valfiltest.tra; unlike the second run, it keeps the default timeout.
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                wCmdFile = ". " + X3RuntimeDir + "/.profile\n";
                wCmdFile = wCmdFile + "cd " + remoteFolderPath + "/FIL\n";
            }
            else
            {
                wCmdFile = "call \"" + X3RuntimeDir + "\\bin\\env.bat\"\r\n";
                wCmdFile = wCmdFile + "cd \"" + remoteFolderPath + "\\FIL\"\r\n";
            }
            wCmdFile = wCmdFile + "valfil -d " + folderName + " " + sUnFileName + " > " + svgRemoteFullPath + "/_valfiltest.tra" + (RuntimePlatform?.ToUpper() == "UNIX" ? "\n" : "\r\n");
            wIsFileExist = _AdxSadfsqCli.RunCmd(wCmdFile, out wResu, out wSvgrResult);
            // Same failure and sudo-retry rule as the second run.
            if (wIsFileExist != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(wSvgrResult))
            {
                if (RuntimePlatform?.ToUpper() == "UNIX")
                {
                    if ((wSvgrResult.IndexOf("Permission denied") >= 0) || (wResu.IndexOf("Permission denied") >= 0))
                    {
                        TraceHelper.Debug("Error while performing valfil -d test on " + sUnFileName + " : " +
                          wIsFileExist + ". " + wSvgrResult);
                        TraceHelper.Warning("Retrying as sudoer (" + AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser() + ")...");
                        wIsFileExist = _AdxSadfsqCli.RunUnixCmd(wCmdFile, true, out wResu, out wSvgrResult);
                    }
                }
                if (wIsFileExist != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(wSvgrResult))
                {
                    TraceHelper.Error("Error while performing valfil -d test on " + sUnFileName + " : " + wIsFileExist + ". " +
                      "(LibAdm.CheckValfilCommon)");
                    return "ERR_VALFIL_TEST";
                }
            }
            // Check FDE
            wIsFileExist = CheckValFilTrace(svgRemoteFullPath + SepPathPlateform + "_valfiltest.tra");
            // The trace file now holds the valfil -d output, checked by the same ERR_ prefix rule.
            if (wIsFileExist.StartsWith("ERR_"))
            {
                TraceHelper.Error("Error while checking valfil test on " + sUnFileName + " : " + wIsFileExist + ". " +
                  "(LibAdm.CheckValfilCommon)");
                return "ERR_VALFIL_TEST";
            }

            // After valfil -d, the .srf and .fde must no longer exist in FIL; either one still
            // present returns ERR_VALFIL_TEST.
            wIsFileExist = _AdxSadfsqCli.IsFileExist(svrFilesDir + sUnFileName + ".srf");
            if (wIsFileExist == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while checking valfil -d test on " + sUnFileName + ". " +
                  "(LibAdm.CheckValfilCommon) " + sUnFileName + ".srf not Found !");
                return "ERR_VALFIL_TEST";
            }
            wIsFileExist = _AdxSadfsqCli.IsFileExist(svrFilesDir + sUnFileName + ".fde");
            if (wIsFileExist == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while checking valfil -d test on " + sUnFileName + ". " +
                  "(LibAdm.CheckValfilCommon) " + sUnFileName + ".fde not Found !");
                return "ERR_VALFIL_TEST";
            }
            // Reached only when the second and third runs and every trace and file check passed.
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Returns one copy command line, not executed here, that puts tableName's
        /// database-specific file from svgOrfilplatDirectory into remoteMainFolderDir's FIL as
        /// tableName.srf. On Unix with SQL Server, for example, it returns cp -f
        /// "&lt;dir&gt;/TBL.ss7" "&lt;main&gt;/FIL/TBL.srf"; on Windows it uses Copy with quoted
        /// paths and CRLF.
        /// </summary>
        private string CopySrfFilesToFilDirCommon(string svgOrfilplatDirectory, string remoteMainFolderDir, string tableName)
        {
            string sChaine = string.Empty;
            string sFileExtension = GetSrfExtension();
            if (RuntimePlatform?.ToUpper() == "UNIX")
            {
                //cp -f Y:/x3/PRODUCTS/X3V12/37_AVAILABLE_DEVELOPPEMENT/REFSVG37AA/LORNETRO37_7/FILPLAT/KINTCLI.ss7 X:/adxruntime/FIL/KINTCLI.srf
                sChaine = sChaine + "cp  -f  \"" + svgOrfilplatDirectory + "/" + tableName + sFileExtension + "\"  \"" + remoteMainFolderDir + "/FIL/" + tableName + ".srf\"\n";
            }
            else
            {
                //copy /Y "Y:\x3\PRODUCTS\X3V12\37_AVAILABLE_DEVELOPPEMENT\REFSVG37AA\LORNETRO37_7\FILPLAT\AORDCLI.ss7" "X:\worktt\FIL\AORDCLI.srf"
                sChaine = sChaine + "Copy \"" + svgOrfilplatDirectory + "\\" + tableName + sFileExtension + "\" \"" + remoteMainFolderDir + "\\FIL\\" + tableName + ".srf\"\r\n";
            }
            return sChaine;
        }

        /// <summary>
        /// Maps DbType case-insensitively: ORACLE gives .ora, SQLSERVER and AZUREPOOL give .ss7,
        /// AURORAPGSQL gives .pgs. Null or any other value logs an error and returns the
        /// ERR_UNKNOWN_DATABASE_TYPE string in place of an extension.
        /// </summary>
        private string GetSrfExtension()
        {
            string sFileExtension = string.Empty;
            switch (DbType?.ToUpper())
            {
                case "ORACLE":
                    sFileExtension = ".ora";
                    break;
                case "AZUREPOOL":
                case "SQLSERVER":
                    sFileExtension = ".ss7";
                    break;
                case "AURORAPGSQL":
                    sFileExtension = ".pgs";
                    break;
                default:
                    TraceHelper.Error("Unknown database type : " + DbType + ". (LibAdm.CopySrfFilesToFilDirCommon)");
                    return "ERR_UNKNOWN_DATABASE_TYPE";
            }
            return sFileExtension;
        }

        #endregion // Method
    }
}
