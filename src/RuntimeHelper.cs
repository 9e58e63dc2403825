/*
 * Drives part of a runtime's install and removal on a remote host. It builds a registry file with
 * the runtime, database, service and PATH values and imports it remotely. It checks or creates the
 * application folder or its symbolic link, and adds a name/port entry to the remote services file.
 * Steps run through a shared step list (_lstStepState) and index (_nCurrStep), which UpdateStep
 * advances after writing the progress file. Results pass between methods as strings: "OK", a
 * "WNG_"-prefixed warning, or an error code that UpdateStep turns into an exception.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Policy;
using System.Text;
using ConsoleModulesDll;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.ModulesCommons;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Comm.Driver;
using Newtonsoft.Json;
using System.Net.Sockets;
using Strings = BeldeLix.Console.Comm.Strings;
using File = System.IO.File;
using AdxServerClient = BeldeLix.Console.Comm.Client.AdxServer;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class RuntimeHelper : ConfiguratorHelper
    {
        /// <summary>
        /// Runs two removal steps in order: stop the runtime, then remove its files. Each runs only
        /// when IsStatusOK accepts the result held so far. UpdateStep advances _nCurrStep between
        /// them, so the second block marks the next slot in _lstStepState. If the first step fails,
        /// UpdateStep throws and the file removal never starts. Returns the last result produced.
        /// </summary>
        private string DropSolutionStepsUnix(string wResu)
        {
            if (IsStatusOK(wResu))
            {
                // The step is marked "run" and the progress file rewritten before the action
                // starts, so a long or hanging action shows as in progress.
                _lstStepState[_nCurrStep] = "run";
                CreateProgressFile();
                wResu = StopAdxdRuntimeUnix();
                UpdateStep(wResu);
            }
            // Tested against the stop step's result, so a warning result continues only if
            // IsStatusOK accepts it.
            if (IsStatusOK(wResu))
            {
                _lstStepState[_nCurrStep] = "run";
                CreateProgressFile();
                wResu = RemoveFilesUnix();
                UpdateStep(wResu);
            }
            return wResu;
        }

        /// <summary>
        /// Classifies a step result without regard to case. Exactly "OK" gives "ok", anything
        /// starting with "WNG_" gives "warn", and everything else gives "ko". For example,
        /// "wng_update_service_file" becomes "WNG_UPDATE_SERVICE_FILE" and is recorded as a
        /// warning, while "ERR_ADDING_SERVICE" fails the step.
        /// </summary>
        private void UpdateStep(string res)
        {
            if (Strings.UCase(res) == "OK")
            {
                _lstStepState[_nCurrStep] = "ok";
            }
            else if (Strings.Left(Strings.UCase(res), 4) == "WNG_")
            {
                _lstStepState[_nCurrStep] = "warn";
            }
            else
            {
                // On failure the index is not advanced, so the progress file keeps pointing at the
                // failed step.
                _lstStepState[_nCurrStep] = "ko";
                // The progress file is written before throwing so the "ko" state reaches it; the
                // ApplicationException message is the raw result text.
                CreateProgressFile();
                throw new ApplicationException(res);
            }

            // Written while _nCurrStep still points at the finished step, then advanced; swapping
            // these two lines would record the state against the wrong slot.
            CreateProgressFile();
            _nCurrStep++;
        }

        /// <summary>
        /// Builds the connection options as JSON from the three values that
        /// ValidateEncryptionParams returns through out parameters. With appendEscapeSequences
        /// true, the JSON is escaped so it can sit inside a quoted .reg string value.
        /// </summary>
        private string GetConnectStrOptions(bool appendEscapeSequences)
        {
            string nbOpenConnections, poolSize, sqlSpecOptions;
            ValidateEncryptionParams(out nbOpenConnections, out poolSize, out sqlSpecOptions);

            // The anonymous type takes its property names from these locals, so the JSON keys are
            // exactly nbOpenConnections, poolSize and sqlSpecOptions; renaming a local changes the
            // output key.
            var options = new {nbOpenConnections, poolSize, sqlSpecOptions};

            if (appendEscapeSequences)
            {
                return EscapeJsonForReg(JsonConvert.SerializeObject(options));
            }
            
            return JsonConvert.SerializeObject(options);

        }

        /// <summary>
        /// Writes one "key"="value" line without escaping anything, so the caller must pass a value
        /// already escaped for .reg syntax, as SetupRegistry does with GetConnectStrOptions(true).
        /// The finished line is also logged at debug level.
        /// </summary>
        private void WriteRegistryKey(string wKey, string value, StringWriter ftxt) {
            string valueFormatted = $"\"{wKey}\"=\"{value}\"";
            ftxt.WriteLine(valueFormatted);
            TraceHelper.Debug("Registry key made with the following value: " + valueFormatted);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. Reversing the order would double the
        /// backslash added in front of each quote. Example: {"a":"b\c"} becomes {\"a\":\"b\\c\"}.
        /// </summary>
        private string EscapeJsonForReg(string input) {
            return input.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Writes a whole .reg file in memory: a header, one key under HKEY_LOCAL_MACHINE named
        /// after the upper-cased runtime name, then one value line per setting. It then imports
        /// that file on the remote host through Ctrl.AdxRegistryImport. Returns CST_RESPONSE_OK,
        /// the import's error text, or "ERR_ADDING_SERVICE" when WINDIR cannot be read. In local or
        /// restricted mode, a failed import is turned into success after the file is left on the
        /// host for manual import.
        /// </summary>
        private string SetupRegistry()
        {
            string parmString, parmString1, parmString2;
            string logMessage = string.Empty;
            string sysOutError = string.Empty;

            SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            TraceHelper.Info($"Starting registry update process on {AdxAdmAdxInstall.AdxSadfsqCli.GetHostName()}. (LibAdm.SetupRegistry)");
            string x3RuntimeDirtemp = X3RuntimeDir;
            string wDbHome = DbHome;
            // WINDIR is read from the remote host, not the local machine, because the SHELL value
            // must point at the target's cmd.exe.
            string wWindir = AdxAdmAdxInstall.AdxdWhatCli.AskWhat("WINDIR");
            if (wWindir.StartsWith(CommCST.CST_ERR_MESSAGE_PREFIX))
            {
                TraceHelper.Error($"Error while retrieving value for WINDIR : {wWindir}. (LibAdm.SetupRegistry)");
                return "ERR_ADDING_SERVICE";
            }
            // Only used for the SHELL value further down.
            string wCmdExe = $"{wWindir}\\system32\\cmd.exe";

            StringWriter ftxt = new StringWriter();
            ftxt.WriteLine(RegistryHeader);
            ftxt.WriteLine();
            // Backslashes in the key path stay single because section headers in .reg syntax are
            // not escaped, unlike quoted values.
            ftxt.WriteLine(@"[HKEY_LOCAL_MACHINE\SOFTWARE\LORNETRO\X3RUNTIME\" + Strings.UCase(X3RuntimeName) + @"]");

            // ADXHSD
            if (Strings.UCase(X3RuntimeType) == "FULL")
            {
                // Written as an empty string; only FULL runtimes get the ADXHSD value at all.
                ftxt.WriteLine(@"""ADXHSD""=""" + string.Empty + @"""");
            }

            // ADXDIR
            ftxt.WriteLine(@"""ADXDIR""=""" + X3RuntimeDir.Replace(@"\", @"\\") + @"""");

            // Sets only the database kind. AZUREPOOL and SQLSERVER both map to SQLS7. A null
            // DbType reaches default through the null-conditional, and an unknown type is only
            // logged, so the file is still produced without DBTYP.
            switch (DbType?.ToUpper())
            {
                case "ORACLE":
                    ftxt.WriteLine(@"""ADXORAOPT""=""2""");
                    ftxt.WriteLine(@"""DBTYP""=""ORACLE""");
                    break;
                case "AZUREPOOL":
                case "SQLSERVER":
                    ftxt.WriteLine(@"""DBTYP""=""SQLS7""");
                    break;
                case "AURORAPGSQL":
                    ftxt.WriteLine(@"""DBTYP""=""" + DbType?.ToUpper() + @"""");
                    break;
                default:
                    TraceHelper.Error($"Unknown database type  {DbType}. (LibAdm.SetupRegistry)");
                    break;
            }

            // NLS_SORT
            ftxt.WriteLine(@"""NLS_SORT""=""BINARY""");

            // UserService
            if (AdxServiceUsr == string.Empty)
            {
                // An empty service user falls back to the local system account.
                ftxt.WriteLine(@"""UserService""=""localsystem""");
            }
            else
            {
                parmString = "UserService";
                parmString1 = AdxServiceUsr;
                parmString1 = parmString1.Replace(@"\", @"\\");
                ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString1 + @"""");
            }

            // UserServicePwd
            string strEncrypted = string.Empty;
            // The password is encrypted only when it has at least two characters; otherwise
            // UserServicePwd is written empty. The first six characters of CryptPasswd's result
            // are removed before it is stored. If encryption throws, the in-memory AdxServicePwd
            // is cleared instead of failing the whole registry setup.
            try
            {
                if (AdxServicePwd.Length > 1)
                {
                    strEncrypted = AdxServerClient.CryptPasswd(AdxServicePwd);
                    strEncrypted = strEncrypted.Substring(6, strEncrypted.Length - 6);
                }
            }
            catch (Exception)
            {
                AdxServicePwd = string.Empty;
            }

            ftxt.WriteLine(@"""UserServicePwd""=""" + strEncrypted + @"""");

            // SIZREQ
            ftxt.WriteLine(@"""SIZREQ""=""1400""");

            string sqlCmdToolsFolder = null;
            // The node in the runtime component XML wins. Otherwise the default main runtime
            // component's value is used, and null means no EXE_PWSH line is written later.
            string runTimePowershellPath = XmlComposantRuntime?.SelectSingleNode("/module/runtime.powershell.path")?.InnerText ?? AdxSolution.DefaultMainRuntimeComponent?.GetStringValue("runtime.powershell.path");

            // Writes the database-specific values. Unlike the first switch, it has no default, so
            // an unknown type adds nothing here.
            switch (Strings.UCase(DbType))
            {
                case "ORACLE":
                    parmString = "ORACLE_HOME";
                    parmString2 = wDbHome;
                    parmString2 = parmString2.Replace(@"\", @"\\");
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // ORACLE_SID
                    parmString = "ORACLE_SID";
                    parmString2 = OraSid;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // ORACLE_VER
                    parmString = "ORACLE_VER";
                    // Concatenating string.Empty turns the version into text, so the value line
                    // holds e.g. 19 as "19".
                    parmString2 = DatabaseMajorVersion + string.Empty;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // ORACLE_SVER
                    parmString = "ORACLE_SVER";
                    parmString2 = DatabaseMinorVersion + string.Empty;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // With BNTiers set, LOCAL carries the ODBC link name and TNS_ADMIN points at
                    // the runtime directory. Otherwise LOCAL is written empty and TNS_ADMIN is
                    // omitted.
                    if (BNTiers)
                    {
                        parmString = "LOCAL";
                        parmString2 = DbLinkODBCName;
                        ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                        parmString = "TNS_ADMIN";
                        parmString2 = x3RuntimeDirtemp;
                        parmString2 = parmString2.Replace(@"\", @"\\");
                        ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");
                    }
                    else
                    {
                        parmString = "LOCAL";
                        parmString2 = string.Empty;
                        ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");
                    }

                    // NLS_LANG
                    parmString = "NLS_LANG";
                    parmString2 = "AMERICAN_AMERICA.AL32UTF8";
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");
                    if (BNTiers)
                    {
                        parmString = "CONNECTSTR";
                        // Written only with BNTiers, as //server:port/sid; e.g. DbServer "db1",
                        // OraPort 1521 and OraSid "X3" give //db1:1521/X3.
                        parmString2 = "//" + DbServer + ":" + OraPort + "/" + OraSid;
                        ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");
                    }

                    break;
                case "AZUREPOOL":
                case "SQLSERVER":
                    parmString = "SQLS7_OSQL";
                    parmString2 = wDbHome.Replace(@"\", @"\\");
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    parmString = "SQLS7_SQLCMD";
                    // The tools directory is escaped for the registry line, while the unescaped
                    // path is kept in sqlCmdToolsFolder so it can be added to PATH below.
                    parmString2 = solutionHelper.GetOdbcToolsDirectory().Replace(@"\", @"\\");
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");
                    sqlCmdToolsFolder = solutionHelper.GetOdbcToolsDirectory();

                    // SQLS7_SID
                    parmString = "SQLS7_SID";
                    parmString2 = SqlBase;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // DATASOURCE
                    parmString = "DATASOURCE";
                    parmString2 = DbLinkODBCName;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // SQL_INSTANCE
                    parmString = "SQL_INSTANCE";
                    parmString2 = SqlInstance.Replace(@"\", @"\\");
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // CONNECTSTR
                    parmString = "CONNECTSTR";
                    // Whatever GetSqlInstanceString returns is joined to the database name with
                    // "#", and backslashes are doubled only after joining. Example: srv\inst plus
                    // x3 gives srv\\inst#x3 in the file.
                    parmString2 = solutionHelper.GetSqlInstanceString(DbServer, SqlInstance, false) + "#" + SqlBase;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2.Replace(@"\", @"\\") + @"""");
                    
                    // CONNECTSTR_OPTIONS
                    if (solutionHelper.RuntimeSuperiorOrEqualsToR096()) {
                        // Written only when the runtime passes the R096 check; the JSON is
                        // pre-escaped because WriteRegistryKey adds only the surrounding quotes.
                        WriteRegistryKey("CONNECTSTR_OPTIONS", GetConnectStrOptions(true), ftxt);
                    }
                    break;
                case "AURORAPGSQL":
                    // PSQL_SID
                    parmString = "PSQL_SID";
                    parmString2 = SqlBase;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

                    // CONNECTSTR
                    parmString = "CONNECTSTR";
                    // Same server#database layout as the SQL Server case, with the server part
                    // coming from GetPSQLString.
                    parmString2 = solutionHelper.GetPSQLString() + "#" + SqlBase;
                    ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2.Replace(@"\", @"\\") + @"""");
                    break;
            }

            // EXE_PWSH
            if (!string.IsNullOrEmpty(runTimePowershellPath))
            {
                parmString = "EXE_PWSH";
                // Backslashes are doubled as in every other path value, since .reg string values
                // treat a backslash as an escape.
                parmString2 = runTimePowershellPath.Replace(@"\", @"\\");
                ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");
            }

            // Port
            ftxt.WriteLine(@"""Port""=""" + X3RuntimePort + @"""");

            // Service
            ftxt.WriteLine(@"""Service""=""" + X3RuntimeName + @"""");

            // SHELL
            parmString = "SHELL";
            // Uses the remote WINDIR read at the start, so the shell path matches the target host.
            parmString2 = wCmdExe.Replace(@"\", @"\\");
            ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

            // TMPDIR
            parmString = "TMPDIR";
            // Defaults to the Tmp folder under the runtime directory, unless GetX3RuntimeTmpDir
            // returns a non-empty path, which then replaces it. Either path is escaped afterwards.
            parmString2 = $@"{x3RuntimeDirtemp}\Tmp";
            if (!string.IsNullOrEmpty(GetX3RuntimeTmpDir(@"\")))
            {
                parmString2 = GetX3RuntimeTmpDir(@"\");
            }
            parmString2 = parmString2.Replace(@"\", @"\\");
            ftxt.WriteLine(@"""" + parmString + @"""=""" + parmString2 + @"""");

            // STUSIZE
            if (RuntimeV6(RuntimeVersion))
            {
                // STUSIZE is written only when RuntimeV6 accepts the runtime version.
                ftxt.WriteLine(@"""STUSIZE""=""3""");
            }

            // PERFCNT
            ftxt.WriteLine(@"""PERFCNT""=""" + string.Empty + @"""");

            // The module parameter gives the name of the configuration entry; the value is then
            // read from Cfg under that name.
            string configEntry = Cfg.GetModuleParameter(CST_MODULE_RUNTIME_USEADXSDC_ENABLED_KEY);

            // ADXSDC
            if (Strings.UCase(X3RuntimeType) == "FULL" && Cfg.ContainsKey(configEntry))
            {
                // Trimmed and upper-cased, so " true ", "On" and "TRUE" all enable ADXSDC. This
                // applies only to FULL runtimes whose configuration holds the entry.
                string runtimeParameterValue = Cfg.GetValue(configEntry).Trim().ToUpper();
                if (runtimeParameterValue == "TRUE" ||
                    runtimeParameterValue == "ON")
                {
                    ftxt.WriteLine(@"""ADXSDC""=""" + string.Empty + @"""");
                }
            }

            // ADXNOAR
            var noAdxnoarConfigEntry = Cfg.GetModuleParameter(CST_MODULE_RUNTIME_ADXNOAR_ENABLED_KEY);
            // Same TRUE/ON test as ADXSDC, but applied to every runtime type.
            if (Cfg.ContainsKey(noAdxnoarConfigEntry))
            {
                string noAdxnoarRuntimeParameterValue = Cfg.GetValue(noAdxnoarConfigEntry).Trim().ToUpper();
                if (noAdxnoarRuntimeParameterValue == "TRUE" ||
                    noAdxnoarRuntimeParameterValue == "ON")
                {
                    ftxt.WriteLine(@"""ADXNOAR""=""1"""); // value used for Nbad i.e. No Access Rights
                }
            }

            // ADXGEN
            ftxt.WriteLine(@"""ADXGEN""=""TRUE""");

            // PATH starts from the database home plus its binary folder: bin for Oracle and
            // PostgreSQL, binn for SQL Server. An empty home adds nothing. Example: home C:\ora
            // and runtime dir D:\rt on Oracle, with no sqlcmd folder, give
            // C:\ora\bin;D:\rt\bin;D:\rt\ebin;D:\rt\lib;%PATH%.
            parmString1 = wDbHome;
            if (!string.IsNullOrEmpty(parmString1))
            {
                switch (DbType?.ToUpper())
                {
                    case "ORACLE":
                        parmString1 = parmString1 + @"\bin;";
                        break;
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        parmString1 = parmString1 + @"\binn;";
                        break;
                    case "AURORAPGSQL":
                        parmString1 = parmString1 + @"\bin;";
                        break;
                    default:
                        TraceHelper.Error($"Unknown database type  {DbType}. (LibAdm.SetupRegistry)");
                        break;
                }
            }

            // PATH
            parmString1 += x3RuntimeDirtemp + @"\bin;" + x3RuntimeDirtemp + @"\ebin;";

            // Set only in the SQL Server branch, so other database types get no tools folder in
            // PATH.
            if (!string.IsNullOrEmpty(sqlCmdToolsFolder))
            {
                parmString1 = parmString1 + sqlCmdToolsFolder + @";";
            }

            parmString1 = parmString1 + x3RuntimeDirtemp + @"\lib;%PATH%";
            parmString = "PATH";
            // hex(2) stores an expandable string, so %PATH% stays literal in the registry and is
            // expanded when read. The key prefix is passed only so ToHex can size the first
            // wrapped line.
            parmString2 = "hex(2):" + ToHex(parmString1, "\"" + parmString + "\"=");
            ftxt.WriteLine(@"""" + parmString + @"""=" + parmString2);
            // Closing the StringWriter does not discard its text; ToString is still read for the
            // import and the fallback file.
            ftxt.Close();


            // The import runs in native mode when solutionHelper reports sqlcmd, otherwise as
            // 32-bit on 64-bit, so the values land in the matching registry view.
            parmString = Ctrl.AdxRegistryImport(AdxAdmAdxInstall.AdxSadfsqCli, ftxt.ToString(),
                solutionHelper.HasSqlCmd() ? ModuleCtrl.Architecture.NativeMode : ModuleCtrl.Architecture.Win32on64, Cfg, "regfile.reg");

            if (parmString != AdxServerClient.CST_RESPONSE_OK)
            {
                TraceHelper.Error($"Error in distant registry configuration : {parmString}. (LibAdm.SetupRegistry){Config.LocalPlatformBr}{logMessage}{Config.LocalPlatformBr}{sysOutError}");
                TraceHelper.Warning($"Check if user {AdxAdmAdxInstall.AdxSadfsqCli.GetUser()} - {AdxAdmAdxInstall.AdxSadfsqCli.GetHostName()} has enough privileges to update registry as a Windows Service.");

                // In local or restricted mode the failure is downgraded: the file is placed in the
                // host's temp folder and the user is told to run reg import on it.
                if (Config.LocalMode || Config.RestrictedMode)
                {
                    // Copy file to a location
                    string regFileName = $@"{AdxAdmAdxInstall.AdxSadfsqCli.AdxDirTmp}\regfileEnv.reg";
                    // A regfileEnv.reg left by an earlier run is overwritten with the values built
                    // this time.
                    AdxAdmAdxInstall.AdxSadfsqCli.PutFile(regFileName, ftxt.ToString(), AdxServerClient.ENCODING_UTF_8);

                    TraceHelper.Warning("RestrictedMode: ignore error");
                    TraceHelper.Warning($"WARNING: Please launch manually this command to import entries in your registry:{Config.LocalPlatformBr}reg import {regFileName}{Config.LocalPlatformBr}");
					
                    // Returning OK here lets the caller carry on as if the registry had been
                    // updated.
                    return AdxServerClient.CST_RESPONSE_OK;
                }
				
                // Outside those modes the import's own error text goes back to the caller.
                TraceHelper.Warning($"Launch the Console in restricted mode if needed: {Config.LocalPlatformBr}console.exe -restricted{Config.LocalPlatformBr}");
                return parmString;
            }
			
            TraceHelper.Info("Distant registry configuration finished.");

            return AdxServerClient.CST_RESPONSE_OK;
        }


        /// <summary>
        /// Turns a string into the comma-separated hex bytes of a .reg hex(2) value, wrapped the
        /// way .reg files continue long lines. Each character becomes its code in lowercase hex
        /// followed by a 00 byte. The result ends with a two-byte zero terminator. Lines end with a
        /// backslash when adding the next byte would reach 79 columns, counting the key name and
        /// "hex(2):" on the first line.
        /// </summary>
        private static string ToHex(string str, string keyName)
        {
            string result = string.Empty;
            // Null or empty input returns an empty string, without even the terminator.
            if (string.IsNullOrEmpty(str)) return result;
            foreach (char c in str.ToCharArray())
            {
                // A ",00," separator goes before every character except the first. Example: "C:"
                // gives 43,00,3a, and the tail below turns it into 43,00,3a,00,00,00.
                if (!string.IsNullOrEmpty(result))
                {
                    result += ",00,";
                }

                int tmp = Convert.ToInt32(c);
                result += $"{tmp:x}";
            }

            // The first 00 completes the last character's second byte, and the two more make the
            // terminating zero character.
            result += ",00,00,00";

            string[] parts = result.Split(',');
            result = string.Empty;
            string expectedTmp = keyName + "hex(2):";
            string tmp2 = expectedTmp;
            for (int i = 0; i < parts.Length; i++)
            {
                // Every part but the last keeps its trailing comma, so a wrapped line ends in ",\"
                // as .reg continuation requires.
                string part = parts[i] + (i < (parts.Length - 1) ? "," : string.Empty);
                // Only while prefix plus parts stay under 79 characters does a part join the
                // current line; otherwise the line is closed.
                if (tmp2.Length + part.Length < 79)
                {
                    tmp2 += part;
                }
                else
                {
                    tmp2 += @"\" + Environment.NewLine;
                    result += tmp2;
                    // Continuation lines start with two spaces, and the part that overflowed opens
                    // the new line.
                    tmp2 = "  " + part;
                }
            }

            result += tmp2;
            // The key name and "hex(2):" were only there to measure the first line; they are cut
            // off because SetupRegistry writes them itself. The keyName passed must therefore
            // match that written prefix exactly.
            result = result.Substring(expectedTmp.Length);
            return result;
        }

        /// <summary>
        /// Makes sure the runtime host can reach the application folder. FULL runtimes are skipped.
        /// An enabled Apache setup needs an Apache directory, and the application path must be set.
        /// Without a UNC path, the application path must already exist. On non-Unix hosts with a
        /// UNC path, a missing path is created as a directory symbolic link to it. Without one, an
        /// existing link's target is recorded as the UNC path. The application component is updated
        /// at the end.
        /// </summary>
        private string CreateSharedFolder()
        {
            TraceHelper.Info($"Check application folders on {AdxAdmAdxInstall.AdxSadfsqCli.GetHostName()}");

            // Each value comes from the runtime component XML when it is loaded, otherwise from
            // the solution's default main runtime component.
            string runtimeComponentType = XmlComposantRuntime?.DocumentElement.Attributes["type"]?.InnerText ?? AdxSolution.DefaultMainRuntimeComponent.Type;
            string wRuntimeName = XmlComposantRuntime?.DocumentElement.Attributes["name"]?.InnerText ?? AdxSolution.DefaultMainRuntimeComponent.Name;
            string runtimeServerName = XmlComposantRuntime?.SelectSingleNode("/module/component.runtime.servername")?.InnerText ?? AdxSolution.DefaultMainRuntimeComponent.ServerName;

            if (runtimeComponentType.Equals("FULL", StringComparison.CurrentCultureIgnoreCase)) {
                TraceHelper.Info($"Runtime '{wRuntimeName}', server {runtimeServerName} is a '{runtimeComponentType}' type : No 'folders' directory to check.");
                return AdxServerClient.CST_RESPONSE_OK;
            }

            // Only the exact text "true" enables this check.
            if (XmlComposantApplication.SelectSingleNode("/module/application.http.useapache")?.InnerText == "true")
            {
                if (string.IsNullOrEmpty(XmlComposantApplication.SelectSingleNode("/module/application.http.apachedir")?.InnerText))
                {
                    TraceHelper.Error("Error: Parameter 'application.http.apachedir' has no value.");
                    return "ERR_CHECK_APACHEDIR";
                }
            }

            string wUncPath = XmlComposantApplication.SelectSingleNode("/module/component.application.uncpath")?.InnerText;
            string wFullPathName = AdxSolution.ComponentApplication.GetStringValue("component.application.path");
            if (string.IsNullOrEmpty(wFullPathName))
            {
                TraceHelper.Error("Error: Parameter 'component.application.path' has no value.");
                return "ERR_CHECK_SHAREDFOLDER";
            }

            string parmRes = AdxServerClient.CST_RESPONSE_OK;
            // Here the literal placeholder text counts the same as an empty UNC path, so the
            // application path itself must already exist on the host.
            if (string.IsNullOrEmpty(wUncPath) || wUncPath.Equals(@"${network_path.directory.path}", StringComparison.InvariantCultureIgnoreCase))
            {
                TraceHelper.Info($"Application path: {wFullPathName}. Parameter 'component.application.uncpath' is empty : no UNC path specified. ");

                parmRes = AdxAdmAdxInstall.AdxSadfsqCli.IsFileExist(wFullPathName);
                if (parmRes != AdxServerClient.CST_RESPONSE_OK)
                {
                    TraceHelper.Error($"Error while verifying application path {wFullPathName} : {parmRes}. (LibAdm.CreateSharedFolder)");
                    return "ERR_CHECK_SHAREDFOLDER";
                }
            }

            // On Unix nothing beyond the existence check above is done.
            if (Strings.UCase(AdxPlatform) != "UNIX")
            {
                if (!string.IsNullOrEmpty(wUncPath))
                {
                    // A missing path starts link creation; an existing one is only checked for
                    // being a link.
                    parmRes = AdxAdmAdxInstall.AdxSadfsqCli.IsFileExistPs1(wFullPathName);
                    if (parmRes != AdxServerClient.CST_RESPONSE_OK)
                    {
                        TraceHelper.Info($"Creating symbolic link to application path {wFullPathName} => {wUncPath}. (LibAdm.CreateSharedFolder)");

                        // The parent folder is the text before the last backslash. "D:\X3\Folders"
                        // gives "D:\X3". A path with no backslash, or only a leading one, gets
                        // null and no parent is created.
                        string wSubDirectory = wFullPathName.LastIndexOf('\\') > 0 ? wFullPathName.Substring(0, wFullPathName.LastIndexOf('\\')) : null;

                        if (!string.IsNullOrEmpty(wSubDirectory))
                        {
                            parmRes = AdxAdmAdxInstall.AdxSadfsqCli.IsFileExistPs1(wSubDirectory);
                            if (parmRes != AdxServerClient.CST_RESPONSE_OK)
                            {
                                // Create the subdirectory
                                string mkdirStdOut;
                                string mkdirStdErr;
                                // A failed mkdir is not treated as an error here; mklink is still
                                // attempted and reports its own failure.
                                parmRes = AdxAdmAdxInstall.AdxSadfsqCli.RunCmd("mkdir \"" + wSubDirectory + "\"", out mkdirStdOut, out mkdirStdErr);
                                if (parmRes == AdxServerClient.CST_RESPONSE_OK && string.IsNullOrEmpty(mkdirStdErr))
                                {
                                    TraceHelper.Info($"Subdirectory  {wSubDirectory} created");
                                }
                            }
                        }

                        // Run the mklink command
                        string parmCommand = $"mklink /D \"{wFullPathName}\"  \"{wUncPath}\"";
                        // mklink /D takes the link path first and the UNC target second. Success
                        // needs both an OK status and empty standard error.
                        parmRes = AdxAdmAdxInstall.AdxSadfsqCli.RunCmd(parmCommand, out var parmStdOut, out var parmStdErr);
                        TraceHelper.Debug(parmStdOut);
                        if (parmRes == AdxServerClient.CST_RESPONSE_OK && string.IsNullOrEmpty(parmStdErr))
                        {
                            TraceHelper.Info($"Symbolic link to application path {wFullPathName} => {wUncPath} created");
                        }
                        else
                        {
                            TraceHelper.Error($"Error while creating Symbolic link to application path {wFullPathName} => {wUncPath} created : {parmStdOut}  {parmStdErr}");
                            TraceHelper.Warning($"Cannot create link {wFullPathName} on server '{AdxAdmAdxInstall.AdxSadfsqCli.GetHostName()}', as user '{AdxAdmAdxInstall.AdxSadfsqCli.GetUser()}'");
                            TraceHelper.Warning($"The command '{parmCommand}' failed. Please run the command manually or check your configuration and restart the process");

                            // Only for paths with a drive letter: the text up to the colon, e.g.
                            // "E:" from "E:\X3", is tested with an if exist command. The extra
                            // warnings appear only when the output says "does not exist".
                            if (wFullPathName.IndexOf(":") > 0)
                            {
                                var wDrive = wFullPathName.Substring(0, wFullPathName.IndexOf(":") + 1);
                                parmCommand = $"if exist \"{wDrive}\\\" (     echo exists ) else (     echo does not exist )";
                                parmRes = AdxAdmAdxInstall.AdxSadfsqCli.RunCmd(parmCommand, out parmStdOut, out parmStdErr);
                                if (parmRes == AdxServerClient.CST_RESPONSE_OK && string.IsNullOrEmpty(parmStdErr) &&
                                    parmStdOut?.IndexOf("does not exist", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                {
                                    TraceHelper.Warning("");
                                    TraceHelper.Warning($"The drive '{wDrive}' doesn't seem to exist on the host {AdxAdmAdxInstall.AdxSadfsqCli.GetHostName()}.");
                                    TraceHelper.Warning($"Each Runtime must use the same path '{wFullPathName}' to access to the X3 Application folder, with a symbolic link or not.");
                                    TraceHelper.Warning("Make sure the network path and the installation path are the same for all Runtimes stations.");
                                }
                            }
                            // The error code is returned whatever the drive check found.
                            return "ERR_CREATE_SHAREDFOLDER";
                        }
                    }
                    else
                    {
                        TraceHelper.Info($"Directory '{wFullPathName}' already exists. No action made. UNC path: {wUncPath}");

                        // An existing plain directory only triggers a warning. The status of this
                        // check stays in parmRes and becomes the method's return value.
                        parmRes = SolutionHelper.IsItSymbolicLinkPath(wFullPathName, AdxAdmAdxInstall.AdxSadfsqCli, out var parmOutput);

                        if (parmRes == AdxServerClient.CST_RESPONSE_OK && parmOutput.Equals("notsymlink", StringComparison.InvariantCultureIgnoreCase))
                        {
                            TraceHelper.Warning($"Directory '{wFullPathName}' is NOT a symbolic link but there is a value in UNC path ({wUncPath}). Please check if it's coherent.");
                        }
                    }
                }
                else
                {
                    // Without a UNC path, an existing symbolic link's target is stored as
                    // component.application.uncpath. parmRes is then forced to OK, so failures in
                    // this check are only logged.
                    parmRes = SolutionHelper.IsItSymbolicLinkPath(wFullPathName, AdxAdmAdxInstall.AdxSadfsqCli, out var parmOutput);

                    if (parmRes != AdxServerClient.CST_RESPONSE_OK)
                    {
                        TraceHelper.Error($"Error while verifying path {wFullPathName} : {parmRes}. {parmOutput} (LibAdm.CreateSharedFolder)");
                    }
                    else if (parmOutput.IndexOf("itssymlink", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        parmRes = SolutionHelper.GetSymbolicLink(wFullPathName, AdxAdmAdxInstall.AdxSadfsqCli, ref parmOutput);
                        TraceHelper.Info($"{wFullPathName} is a symbolic link to {parmOutput}");
                        AdxSolution.ComponentApplication.SetOrAdd("component.application.uncpath", parmOutput);
                    }
                    else
                    {
                        TraceHelper.Info($"{wFullPathName} checked.");
                    }

                    parmRes = AdxServerClient.CST_RESPONSE_OK;
                }
            }

            AdxSolution.UpdateApplicationComponent(XmlComposantApplication);

            TraceHelper.Info("Check application folders done");
            return parmRes;
        }

        /// <summary>
        /// Downloads the remote services file to a local temp folder and rewrites it line by line
        /// into servicesnew, keeping lines that are not runtime entries. Appends the runtime's
        /// name/port entry when missing, then uploads the result over the original. Returns "OK"
        /// when the file holds or received the entry, "WNG_UPDATE_SERVICE_FILE" when the upload
        /// failed, and "ERR_ADDING_SERVICE" when WINDIR or the download fails or the port belongs
        /// to another name. Line endings follow the target platform.
        /// </summary>
        private string UpdateServicesFile()
        {
            string fileName;
            var warningWhileUpdating = false;
            string hostSeparator;
            string workfolder = GetLocalTempScriptPath();

            if (Strings.UCase(AdxPlatform) == "UNIX")
            {
                fileName = @"/etc/services";
                hostSeparator = "\n";
            }
            else
            {
                string wWindir = AdxAdmAdxInstall.AdxdWhatCli.AskWhat("WINDIR");
                if (wWindir.StartsWith(CommCST.CST_ERR_MESSAGE_PREFIX))
                {
                    TraceHelper.Error($"Error while retrieving value for WINDIR : {wWindir}. (LibAdm.UpdServicesFile)");
                    return "ERR_ADDING_SERVICE";
                }
                fileName = wWindir + @"\system32\drivers\etc\Services";
                hostSeparator = "\r\n";
            }

            string parmRes = AdxAdmAdxInstall.AdxSadfsqCli.GetFile(fileName, workfolder + Config.LocalPlatformSep + "services");
            if (parmRes != AdxServerClient.CST_RESPONSE_OK)
            {
                TraceHelper.Error($"Error while retrieving Services file : {parmRes}. (LibAdm.UpdServicesFile)");
                return "ERR_ADDING_SERVICE";
            }

            // The entry to add: name, port with /tcp, and a trailing comment that ends with the
            // solution name. It already carries the platform line ending.
            string linea = $"{X3RuntimeName}    {X3RuntimePort}/tcp    #Sage X3 Solution" + AdxSolution.Name + hostSeparator;
            bool alreadyIn = false;
            bool contrapuesta = false;
            // The download is read and the copy written in ISO-8859-1, so every byte of the
            // original file is kept.
            using (StreamWriter txtf = new StreamWriter(workfolder + Config.LocalPlatformSep + "servicesnew", false, System.Text.Encoding.GetEncoding("ISO-8859-1")))
            {
                using (StreamReader txti = new StreamReader(workfolder + Config.LocalPlatformSep + "services", System.Text.Encoding.GetEncoding("ISO-8859-1")))
                {
                    string line = txti.ReadLine();
                    while (line != null)
                    {
                        // Fields split on spaces and tabs with empty entries dropped, so "X3RT
                        // 1801/tcp" gives ["X3RT","1801/tcp"]. Lines with fewer than two fields,
                        // and comment lines, are copied unchanged.
                        string[] infoline = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (infoline.Length > 1)
                        {
                            // An exact name and port match marks the entry as present and keeps
                            // the line.
                            if ((!line.Trim().StartsWith("#")) &&
                                (X3RuntimeName == infoline[0].Trim() && infoline[1].Trim() == $"{X3RuntimePort}/tcp"))
                            {
                                // Service X3 already exists in file
                                alreadyIn = true;
                                // Copy original line
                                txtf.Write(line + hostSeparator);
                            }
                            else if ((!line.Trim().StartsWith("#")) && (X3RuntimeName == infoline[0].Trim()))
                            {
                                // Service exists with other port
                                if (!contrapuesta)
                                {
                                    TraceHelper.Warning($"Service name {X3RuntimeName} already used in Services file {fileName}. Port assigned to service will be updated.");
                                    TraceHelper.Warning(line ?? "");
                                }
                            }
                            else if ((!line.Trim().StartsWith("#")) && (infoline[1].Trim() == $"{X3RuntimePort}/tcp"))
                            {
                                // Port is already used
                                contrapuesta = true;
                                TraceHelper.Error($"Port number {X3RuntimePort} is already used in Services file {fileName} : ");
                                TraceHelper.Error(line ?? "");
                                TraceHelper.Warning($"Please use a different port than {X3RuntimePort} : this port is already reserved on your server for an other service. ");
                                TraceHelper.Warning($"For example, ports 20100, 20101, 20102 or 20200 are generally available. Check the file {fileName}.");
                            }
                            else
                            {
                                // Copy original line
                                txtf.Write(line + hostSeparator);
                            }
                        }
                        else
                        {
                            // Copy original line
                            txtf.Write(line + hostSeparator);
                        }

                        line = txti.ReadLine();
                    }
                }

                // Appended only when neither an exact match nor a port conflict was found.
                if (!alreadyIn && !contrapuesta)
                {
                    // Add X3Port at end of the file
                    txtf.Write(linea);
                }
            }

            // On a conflict servicesnew is left locally and nothing is uploaded.
            if (contrapuesta)
            {
                return "ERR_ADDING_SERVICE";
            }

            // The upload happens only when the entry was added. A file that already holds the
            // exact entry is left as it is, even if the local copy dropped other lines.
            if (!alreadyIn && !contrapuesta)
            {
                parmRes = AdxAdmAdxInstall.AdxSadfsqCli.CopyFile(workfolder + Config.LocalPlatformSep + "servicesnew", fileName, false);
                if (parmRes != AdxServerClient.CST_RESPONSE_OK)
                {
                    // Retry as sudoer when not running as root
                    if (Strings.UCase(AdxPlatform) == "UNIX" &&
                        !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                    {
                        TraceHelper.Warning($"Retrying as sudoer ({AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser()})...");
                        // The copy is first placed in the runtime temp folder under the host's own
                        // separator, then copied over the system file by a shell cp command.
                        string tempFile = GetX3RuntimeTmpDir(AdxAdmAdxInstall.AdxSadfsqCli.PfSeparator) + AdxAdmAdxInstall.AdxSadfsqCli.PfSeparator + "services";

                        parmRes = AdxAdmAdxInstall.AdxSadfsqCli.CopyFile(workfolder + Config.LocalPlatformSep + "servicesnew", tempFile);
                        if (parmRes == AdxServerClient.CST_RESPONSE_OK)
                        {
                            parmRes = AdxAdmAdxInstall.AdxSadfsqCli.RunUnixCmd("cp " + "\"" + tempFile + "\"" + " \"" + fileName + "\"", true, out _, out _);
                        }
                    }

                    // If the upload still fails, the step ends with a warning and the line to add
                    // by hand. A caller passing this result to UpdateStep records "warn" instead
                    // of throwing.
                    if (parmRes != AdxServerClient.CST_RESPONSE_OK)
                    {
                        TraceHelper.Warning($"Could not update Services file '{fileName}'" + $", using port number instead of service name to start service . (LibAdm.UpdateServicesFile)");
                        TraceHelper.Warning($"or add manually the following line to '{fileName}': ");
                        TraceHelper.Warning($"{linea}");
                        warningWhileUpdating = true;
                    }
                }
            }

            if (warningWhileUpdating == false)
            {
                if (alreadyIn)
                {
                    TraceHelper.Info("Services file '" + fileName + $"' contains '{X3RuntimeName}" + $"  {X3RuntimePort}" + "/tcp': File not modified. (LibAdm.UpdateServicesFile)");
                }
                else
                {
                    TraceHelper.Info("Services file '" + fileName + "' updated. (LibAdm.UpdateServicesFile)");
                }

                return "OK";
            }

            TraceHelper.Info("Services file updated with warnings. (LibAdm.UpdateServicesFile)");
            return "WNG_UPDATE_SERVICE_FILE";
        }

        /// <summary>
        /// Writes one environment variable line in the syntax of the configured server's platform.
        /// The platform is read from a sadfsq client opened and disposed just for this. On Unix the
        /// value is single-quoted after export, so ("X","a b") gives export X='a b'; elsewhere it
        /// gives SET X=a b with no quoting.
        /// </summary>
        private void WriteValueToEnvironmentFile(string environmentVariable, string value, StreamWriter ftxt)
        {
            string envVarLine;
            using (ISadFsq sadfsqServer = ClientBuilder.NewSadfsq(ServerProvider.GetServer(AdxServer, Cfg), Cfg))
            {
                if (sadfsqServer.Platform == ConfigCST.CST_UNIX)
                {
                    envVarLine = "export " + environmentVariable + @"='" + value + @"'";
                }
                else
                {
                    envVarLine = "SET " + environmentVariable + @"=" + value;
                }
            }

            ftxt.WriteLine(envVarLine);
        }
    }
}
