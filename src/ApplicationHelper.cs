/*
 * Configures the application component of a solution. It reads component settings from the
 * application and runtime XML documents and the solution's database component into properties. It
 * also writes install status back to adxinstalls.xml and saves or deletes solution.xml.
 * ConfigureApplication builds an ordered list of step labels, then runs the steps in the same
 * order. Each step's state is kept in arrays parallel to the labels, and after every change the
 * state is republished as an XML progress document through ProgressChanged. The step position
 * _nCurrStep moves forward only in StepStateUpdate. A failing step throws and ends the sequence;
 * if the main runtime was configured in the same run, RollbackMain resets its status first.
 */
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.ModulesCommons;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;


namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        #region solution

        /// <summary>
        /// Index of the step being run, shared by every step runner; it is reset to 0 before a
        /// sequence and advanced only by StepStateUpdate after an "OK" or "WNG_" result.
        /// </summary>
        private int _nCurrStep;
        /// <summary>
        /// Per-step state, parallel to _lstStepText: "wait" before the run starts, "run" while
        /// executing, then "ok", "warn" or "ko".
        /// </summary>
        private string[] _lstStepState;
        /// <summary>
        /// Step labels shown in the progress document, in the order the runners execute them.
        /// </summary>
        private string[] _lstStepText;

        private string _product;
        /// <summary>
        /// Main folder name derived by the Product setter from the product code.
        /// </summary>
        private string _MainFldName;

        /// <summary>
        /// true si l'utilisateur (oracle) existe déjà
        /// </summary>
        private bool userAlreadyExists;
        private int groupedBy;

        public event EventHandler ProgressChanged;
        public XmlDocument Xmlprogress { get; private set; }


        /// <summary>
        /// Rebuilds the whole progress document from the two step arrays on each call, rather than
        /// editing the previous one. It needs _lstStepText to be at least as long as _lstStepState,
        /// which ConfigureApplication ensures by building both from the same list.
        /// </summary>
        public void CreateProgressFile()
        {
            StringBuilder wstrbuilder = new StringBuilder();
            wstrbuilder.Append("<progress>");
            wstrbuilder.Append("<header>");
            wstrbuilder.Append("<title/>" + "<endtime/>");
            wstrbuilder.Append("</header>");
            // Writes one step element per state entry, pairing label i with state i; title and
            // endtime stay empty here.
            for (int i = 0, loopTo = _lstStepState.Length - 1; i <= loopTo; i++)
            {
                wstrbuilder.Append("<step>");
                wstrbuilder.Append("<label/>");
                wstrbuilder.Append("<task>" + _lstStepText[i] + "</task>");
                wstrbuilder.Append("<status>" + _lstStepState[i] + "</status>");
                wstrbuilder.Append("</step>");
            }
            wstrbuilder.Append("</progress>");
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(wstrbuilder.ToString());
            // Replaces the document object before raising the event, so handlers reading
            // Xmlprogress see the state that triggered the call.
            Xmlprogress = xmlDoc;
            // raise the event:
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
        #region Properties

        public bool ModeTest { get; set; }

        public bool HistoOnly { get; set; }

        public bool MultiThreadsMode { get; set; }

        public int NumberOfThreads { get; set; }

        public bool SvgDel { get; set; }

        public bool DoView { get; set; }

        public bool Histo { get; set; }

        public bool NoSupervisorInit { get; set; }

        public bool NoSVGData { get; set; }

        public bool UseBulkDBImport { get; set; }

        public bool OriginalSize { get; set; }

        public string FolderHistory { get; set; }

        public string DosDos { get; set; }

        public string LornetroUser { get; set; }

        public string LornetroPasswd { get; set; }

        public string ReferenceFolder { get; set; }

        public string DosCop { get; set; }

        public bool DbManualConf { get; set; }

        public string DbVersion { get; set; }


        // informations folder
        public string RemoteMainFolderDir { get; set; }

        // informations main runtime
        public bool BAdxMain { get; set; }

        public bool BValfil { get; set; }

        public string SqlInstance { get; set; }

        // informations runtime
        public string RuntimeServer { get; set; }

        // informations target server
        public string DatabaseServer { get; set; }


        public string RuntimePlatform { get; set; }


        public string FoldernameToImport { get; set; }
        public string FolderImportData { get; set; }

        public string FolderFullPath { get; set; }

        public string RemoteFoldersDir { get; set; }


        public string SolutionLabel { get; set; }

        public string SolutionComment { get; set; }

        public bool BUpdate { get; set; }

        public bool BImportFolder { get; set; }

        public bool ConfigureHttp { get; set; }

        public bool GenerateScripts { get; set; }

        /// <summary>
        /// Setting the product also sets _mainFldName, compared without regard to case; for example
        /// "abe" gives "ABELX3", "adx" gives "X3", and any unlisted code such as "foo" gives its
        /// upper-case form "FOO".
        /// </summary>
        public string Product
        {
            get
            {
                return _product;
            }
            set
            {
                _product = value;
                switch (Product?.ToUpper())
                {
                    case "X3": case "ADX":
                        {
                            _MainFldName = "X3";
                            break;
                        }

                    case "ABE":
                        {
                            _MainFldName = "ABELX3";
                            break;
                        }

                    case "INN":
                        {
                            _MainFldName = "PAIE";
                            break;
                        }

                    case "GEO":
                        {
                            _MainFldName = "GX";
                            break;
                        }

                    default:
                        {
                            _MainFldName = Product.ToUpper();
                            break;
                        }
                }
            }
        }

        public string SqlInternalPwd { get; set; }
        public string DatabaseName { get; set; }
        public string FolderName { get; set; }
        public string FldType { get; set; }
        public string AdxTargetRuntimeVersion { get; set; }

        public string DbStatus { get; set; }


        public IServer FolderRuntimeServer { get; set; }
        public IServer DbReqSrv { get; set; }
        public string ProgressFile { get; set; }

        public string OraDirDat { get; set; }

        public string AdxFicParams { get; set; }

        public string HttpPort { get; set; }

        public string HttpUncPath { get; set; }

        public string HttpAlias { get; set; }

        public string ApacheDir { get; set; }

        public string ImpOraSizDat { get; set; }

        public string ImpOraSizIdx { get; set; }

        public string SqlOtherFileGroup { get; set; }

        public string AdxStatus { get; set; }
        public IAdxAdmin AdxAdmAdxRuntime { get; set; }

        public MonitoredMemoryTrace TraceHelper { get; private set; }

        /// <summary>
        /// Keeps the trace, controller and configuration for later use; the controller and
        /// configuration are what GenSolutionXml and RollbackMain use to save solution.xml.
        /// </summary>
        public ApplicationHelper(MonitoredMemoryTrace Tr, ModuleCtrl pCtrl, ref Config pCfg)
        {
            this.TraceHelper = Tr;
            Ctrl = pCtrl;
            Cfg = pCfg;
        }


        private string valfilCmd = "valfil ";

        #endregion


        #region "Read and write XML"

        /// <summary>
        /// Loads the properties of one component family into this helper, chosen by family without
        /// regard to case. APPLICATION and RUNTIME read from the component XML documents, and
        /// DATABASE reads from the solution's database component. Any other family reads nothing.
        /// The result is always CST_RESPONSE_OK, even after an unknown database type has been
        /// traced.
        /// </summary>
        public string ReadAdxInstallsXml(IServer RqServer, string name, string family, string type)
        {
            int wIndex;
            switch (Strings.UCase(family))
            {
                case "APPLICATION":
                    {
                        Status = XmlComposantApplication.SelectSingleNode("/module/component.application.installstatus").InnerText;
                        RuntimeVersion = XmlComposantApplication.SelectSingleNode("/module/component.application.version").InnerText;
                        Product = XmlComposantApplication.DocumentElement.GetAttribute("type");
                        RemoteFoldersDir = XmlComposantApplication.SelectSingleNode("/module/component.application.path").InnerText;
                        RemoteMainFolderDir = XmlComposantApplication.SelectSingleNode("/module/application.folders.flddirmain").InnerText;
                        // The parent main folder name is the last path segment. For example
                        // "/apps/folders/SEED" with separator "/" gives index 13 and the name
                        // "SEED". With no separator, the index is -1 and Substring(0) keeps the
                        // whole path.
                        wIndex = RemoteMainFolderDir.LastIndexOf(AdxAdmSolution.AdxSadfsqCli.PfSeparator);
                        ParentFldNameMain = RemoteMainFolderDir.Substring(wIndex + 1)?.ToUpper();
                        break;
                    }

                case "DATABASE":
                    {
                        DbStatus = AdxSolution.ComponentDatabase.GetStringValue("component.database.installstatus");
                        DbType = AdxSolution.ComponentDatabase.Type;
                        // In the n-tiers case dbhome is not read from the database component; the
                        // RUNTIME branch fills it from the runtime's ODBC setting instead, if it
                        // is still empty.
                        if (!BNTiers)
                        {
                            DbHome = AdxSolution.ComponentDatabase.GetStringValue("database.software.dbhome");
                        }
                        
                        switch (DbType?.ToUpper())
                        {
                            case "ORACLE":
                                {
                                    OraSid = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.orasid");
                                    OraDirDat = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.oradirdat");
                                    OraPort = AdxSolution.ComponentDatabase.GetStringValue("database.software.oraport");
                                    // Passwords are stored encrypted in the component settings;
                                    // SqlInternalPwd holds the decrypted value for later use.
                                    SqlInternalPwd = AdxServer.DecryptPasswd(AdxSolution.ComponentDatabase.GetStringValue("database.software.orainternalpwd"));
                                    break;
                                }

                            // Azure pool and SQL Server share the same settings, including the
                            // instance name; Aurora PostgreSQL reads the same base and password
                            // but no instance.
                            case "AZUREPOOL":
                            case "SQLSERVER":
                                {
                                    SqlBase = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlbase");
                                    SqlInstance = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlinstance");
                                    SqlInternalPwd = AdxServer.DecryptPasswd(AdxSolution.ComponentDatabase.GetStringValue("database.software.sqlinternalpwd"));
                                    break;
                                }

                            case "AURORAPGSQL":
                                {
                                    SqlBase = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlbase");
                                    SqlInternalPwd = AdxServer.DecryptPasswd(AdxSolution.ComponentDatabase.GetStringValue("database.software.sqlinternalpwd"));
                                    break;
                                }
                            default:
                                TraceHelper.Error("Unknown database type  " + this.DbType + ". (LibAdm.ReadAdxInstallsXml)");
                                break;
                        }

                        break;
                    }

                case "RUNTIME":
                    {
                        AdxTargetRuntimeVersion = XmlComposantRuntime.SelectSingleNode("/module/component.runtime.version").InnerText;
                        AdxStatus = XmlComposantRuntime.SelectSingleNode("/module/component.runtime.installstatus").InnerText;
                        X3RuntimeDir = XmlComposantRuntime.SelectSingleNode("/module/component.runtime.path").InnerText;
                        // Platform and tmpdir nodes are optional here; a missing platform node
                        // counts as non-UNIX, so the backslash separator is used.
                        string platform = XmlComposantRuntime.SelectSingleNode("/module/component.runtime.platform")?.InnerText;
                        string tmpDirXmlSection = XmlComposantRuntime.SelectSingleNode("/module/runtime.adxd.tmpdir")?.InnerText;
                        SetX3RuntimeTmpDir(X3RuntimeDir, platform == "UNIX" ? "/" : "\\", tmpDirXmlSection);

                        // This fallback depends on the DATABASE family having been read first when
                        // dbhome is set there; otherwise it fills DbHome from the runtime's ODBC
                        // setting.
                        if (BNTiers && string.IsNullOrEmpty(DbHome))
                            DbHome = XmlComposantRuntime.SelectSingleNode("/module/runtime.odbc.dbhome").InnerText;
                        break;
                    }
            }
            return AdxServer.CST_RESPONSE_OK;
        }


        /// <summary>
        /// Marks the application component in adxinstalls.xml as "active", or as "idle" when the
        /// solution is being dropped. It fetches the install list, finds the component whose name,
        /// type and family match the attributes of the application XML, and copies the whole
        /// application XML into it. The list is then sent back. It returns "KO" when no component
        /// matches, and it returns the error code if the fetch or the send fails.
        /// </summary>
        public string UpdateAdxInstallsXml(IServer RqServer, string Name, string family, string type)
        {
            string wRes;
            CAdxInstall wAdxIns;
            wRes = AdxAdmAdxInstall.GetAdxInstall(out wAdxIns);
            if (wRes != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error when adding module : " + wRes + ". (LibAdm.UpdateAdxInstallsXml)");
                return wRes;
            }

            // looking for Component to change Status
            IAdxComponent wAdxComposantToModify = null;
            foreach (IAdxComponent wAdxComp in wAdxIns.Components)
            {
                // Only the first component matching all three attributes is changed, because the
                // loop stops at the first match.
                if (wAdxComp.Name == XmlComposantApplication.DocumentElement.GetAttribute("name") && wAdxComp.Type == XmlComposantApplication.DocumentElement.GetAttribute("type") && wAdxComp.Family == XmlComposantApplication.DocumentElement.GetAttribute("family"))
                {
                    wAdxComposantToModify = wAdxComp;
                    break;
                }
            }
            if (wAdxComposantToModify == null)
            {
                TraceHelper.Error("Error : Component not Found . (LibAdm.UpdateAdxInstallsXml)");
                return "KO";
            }

            if (DropSolution)
            {
                // The status is written into the application XML itself, so the FromXml below
                // copies it into the matched component along with every other setting.
                XmlComposantApplication.SelectSingleNode("/module/component.application.installstatus").InnerText = "idle";
            }
            else
            {
                XmlComposantApplication.SelectSingleNode("/module/component.application.installstatus").InnerText = "active";
            }
            wAdxComposantToModify.FromXml(XmlComposantApplication);
            wRes = AdxAdmAdxInstall.SetAdxInstall(wAdxIns);
            if (wRes != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error when sending file adxinstalls.xml : " + wRes + ". (LibAdm.UpdateAdxInstallsXml)");
                return wRes;
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Copies solution label and comment; runtime, folder and database details are read only
        /// when not generating scripts. When a folder is imported rather than dropped, the runtime
        /// host, database name, dbhome fallback and runtime port are also read. The port node is
        /// required in that case. Always returns CST_RESPONSE_OK.
        /// </summary>
        public string ReadSolutionXml()
        {
            SolutionLabel = AdxSolution.Label;
            SolutionComment = AdxSolution.Comment;
            if (!GenerateScripts)
            {
                X3RuntimeName = XmlComposantRuntime.DocumentElement.GetAttribute("name");
                // When importing, the folder name comes from FoldernameToImport; otherwise it is
                // the application component's name.
                FolderName = BImportFolder ? FoldernameToImport : AdxSolution.ComponentApplication.Name;
                if (!DropSolution && BImportFolder)
                {
                    X3RuntimeHostname = XmlComposantRuntime.SelectSingleNode("/module/component.runtime.servername")?.InnerText;
                    DatabaseName = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlbase");

                    // import folder for sqlserver needs dbhome: take it from the runtime when database.software.dbhome is not set
                    if (string.IsNullOrEmpty(this.DbHome))
                    {
                        this.DbHome = XmlComposantRuntime.SelectSingleNode("/module/runtime.odbc.dbhome")?.InnerText;
                    }

                    X3RuntimePort = XmlComposantRuntime.SelectSingleNode("/module/runtime.adxd.adxport").InnerText;
                }
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Copies the application XML into every solution component matching its name, type and
        /// family, since the loop does not stop at the first match. It then saves the solution
        /// through the controller and returns the controller's error code on failure.
        /// </summary>
        public string GenSolutionXml()
        {
            string wRes;
            foreach (IAdxComponent wAdxComp in AdxSolution.Components)
            {
                if (wAdxComp.Name == XmlComposantApplication.DocumentElement.GetAttribute("name") && wAdxComp.Type == XmlComposantApplication.DocumentElement.GetAttribute("type") && wAdxComp.Family == XmlComposantApplication.DocumentElement.GetAttribute("family"))
                {
                    wAdxComp.FromXml(XmlComposantApplication);
                }
            }

            // Send datas to Lornetro Server 
            wRes = Ctrl.SaveSolutionXmlAndJson(AdxSolution, Cfg);
            if (wRes != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while sending solution.xml : " + wRes + ". (LibAdm.GenSolutionXml)");

                return wRes;
            }
            TraceHelper.Info("File solution.xml on application server updated.");

            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Removes the solution in three steps: it deletes solution.xml under the solution's config
        /// path, reads the solution list, then saves the list without this solution's name. Each
        /// failure returns "ERR_DROP_SOLUTION" and stops at that point. Steps already done are
        /// kept, so a later failure leaves the file deleted while the name may still be listed.
        /// </summary>
        public string DelSolutionXml()
        {
            string fullConfigPath = AdxSolution.ConfigPath + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "solution.xml";
            string wRes;
            CAdxSolutionList wListSolution;

            wRes = AdxAdmSolution.AdxSadfsqCli.DelFile(fullConfigPath);
            if (wRes != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error when deleting solution. (LibAdm.DelSolutionXml)");

                return "ERR_DROP_SOLUTION";
            }
            TraceHelper.Info("Solution deleted on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ".");

            wRes = AdxAdmSolution.GetListSolutions(out wListSolution);
            if (wRes != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error when reading listsolution on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ". (LibAdm.DelSolutionXml)");
                return "ERR_DROP_SOLUTION";
            }
            TraceHelper.Info("ListSolution retrieved on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ". (LibAdm.DelSolutionXml)");

            wListSolution.Remove(AdxSolution.Name);
            wRes = AdxAdmSolution.SetSaveListSolutions(wListSolution);
            if (wRes != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error when updating listsolution on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ". (LibAdm.DelSolutionXml)");
                return "ERR_DROP_SOLUTION";
            }

            TraceHelper.Info("ListSolution updated on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ".");

            return AdxServer.CST_RESPONSE_OK;
        }

        #endregion
        #region "Configuration"

        /// <summary>
        /// Builds the step list for this run, marks every step "wait", publishes it, and then runs
        /// the steps. The runner must go through the same conditions in the same order, because
        /// each executed step writes to the next index. For example, with main runtime, data
        /// loading and HTTP on Oracle, and without update or scripts, there are 4 steps: runtime,
        /// tablespace, data loading and web, at indices 0 to 3.
        /// </summary>
        public string ConfigureApplication()
        {
            List<string> lstSteps = new List<string>();

            // The product is compared case-sensitively here, so only the exact value "BI" takes
            // the reduced list; BI lists only the main runtime configuration or deletion steps.
            if (_product != "BI")
            {
                if (this.BAdxMain && !this.DropSolution)
                {
                    lstSteps.Add("Main runtime configuration");
                }

                if (this.GenerateScripts)
                {
                    lstSteps.Add("Application scripts generation");
                    lstSteps.Add("Application scripts transfer");
                }

                if (this.BValfil)
                {
                    // An update run skips creating the tablespace or admin user and only reloads
                    // data; any database type other than Oracle, including an unknown or null one,
                    // gets the admin user step.
                    if (!BUpdate)
                    {
                        switch (DbType?.ToUpper())
                        {
                            case "ORACLE":
                                lstSteps.Add("Database tablespace creation");
                                break;
                            case "AZUREPOOL":
                            case "SQLSERVER":
                            case "AURORAPGSQL":
                            default:
                                lstSteps.Add("Database admin user creation");
                                break;
                        }
                    }
                    lstSteps.Add("Data loading into database " + DatabaseName);
                }

                if (this.ConfigureHttp)
                {
                    lstSteps.Add("Web publication server configuration");
                }

                if (this.DropSolution)
                {
                    lstSteps.Add("Main runtime deletion");
                    lstSteps.Add("Application files cleaning");
                }
            }

            else // Product == "BI"
            {
                if (this.BAdxMain && !this.DropSolution)
                {
                    lstSteps.Add("Main runtime configuration");
                }

                if (this.DropSolution)
                {
                    lstSteps.Add("Main runtime deletion");
                }

            }

            // ToArray creates two separate arrays, so overwriting the states with "wait" leaves
            // the labels intact.
            _lstStepText = lstSteps.ToArray();
            _lstStepState = lstSteps.ToArray();
            for (int i = 0, loopTo = lstSteps.Count - 1; i <= loopTo; i++)
                _lstStepState[i] = "wait";
            CreateProgressFile();
            // Runs the steps before returning; a failing step throws, so OK is returned only when
            // every step ended "ok" or "warn".
            ThreadConfigureRuntimeAndRunScripts();
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Runs the steps listed by ConfigureApplication from index 0, starting with result "OK".
        /// mainRuntimeOK records whether this run configured the main runtime, so that later
        /// failures know whether to roll it back. For BI only the runtime configuration or deletion
        /// runs, matching the reduced list; other products go through
        /// StepsConfigureRuntimeApplication.
        /// </summary>
        private void ThreadConfigureRuntimeAndRunScripts()
        {
            _nCurrStep = 0;
            string wResu = "OK";
            bool mainRuntimeOK = false; // set to true when main runtime is installed @ current process execution

            try
            {
                if (_product == "BI")
                {

                    // main runtime installation 
                    if (this.BAdxMain && !this.DropSolution && IsStatusOK(wResu))
                    {
                        // Each step follows the same pattern: mark "run" and publish, execute,
                        // then let StepStateUpdate record the result and advance or throw.
                        _lstStepState[_nCurrStep] = "run";
                        CreateProgressFile();
                        wResu = ConfigureMainRuntime();
                        StepStateUpdate(wResu);
                        if (IsStatusOK(wResu)) mainRuntimeOK = true;
                    }

                    // main runtime deletion 
                    if (this.DropSolution && IsStatusOK(wResu))
                    {
                        _lstStepState[_nCurrStep] = "run";
                        CreateProgressFile();
                        wResu = DeleteMainRuntime();
                        StepStateUpdate(wResu);
                    }
                }

                else
                {
                    StepsConfigureRuntimeApplication(ref wResu, ref mainRuntimeOK);
                }
            }

            catch (Exception ex)
            {
                // In command-line and interactive modes the error and stack trace are shown to the
                // user; in every mode the exception is rethrown with its original stack.
                switch (Trace.RunMode)
                {
                    case Trace.RunningMode.COMMAND_LINE:
                    case Trace.RunningMode.INTERACTIF:
                        {
                            PromptHelper.ShowPromptError(ex.Message);
                            PromptHelper.ShowPromptWarning(ex.StackTrace);
                            break;
                        }
                }
                throw;
            }
        }


        /// <summary>
        /// Runs the non-BI steps in the exact order and under the same conditions that
        /// ConfigureApplication used to list them, so each result lands on the matching label. The
        /// result and the main-runtime flag are shared through ref parameters. Any result other
        /// than "OK" or "WNG_" ends the run by throwing from StepStateUpdate.
        /// </summary>
        private void StepsConfigureRuntimeApplication(ref string wResu, ref bool mainRuntimeOK)
        {
            // main runtime installation 
            if (this.BAdxMain && !this.DropSolution && IsStatusOK(wResu))
            {
                _lstStepState[_nCurrStep] = "run";
                CreateProgressFile();
                wResu = ConfigureMainRuntime();
                StepStateUpdate(wResu);
                if (IsStatusOK(wResu)) mainRuntimeOK = true;
            }

            // generate scripts 
            if (GenerateScripts)
            {
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    // UNIX runtimes get the Unix script generator; every other platform value,
                    // including null, gets the NT one.
                    wResu = (RuntimePlatform?.ToUpper() == "UNIX") ? GenerationScriptsAppliUnix() : GenerationScriptsAppliNT();
                    StepStateUpdate(wResu);
                }
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = TransferScriptsApplication();
                    StepStateUpdate(wResu);
                }
            }

            // Standard Import
            if (this.BValfil)
            {
                // creation of datafile and user
                if (IsStatusOK(wResu))
                {
                    if (!BUpdate)
                    {
                        _lstStepState[_nCurrStep] = "run";
                        CreateProgressFile();
                        wResu = (RuntimePlatform?.ToUpper() == "UNIX") ? RunCreateUserMainUnix() : RunCreateUserMainNT();
                        // Rollback runs before StepStateUpdate, because StepStateUpdate throws on
                        // failure and nothing after it would run.
                        if (mainRuntimeOK && IsStatusNOTOK(wResu)) RollbackMain();
                        StepStateUpdate(wResu);
                    }
                }

                // valfil execution
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = RunValFilMain();
                    if (mainRuntimeOK && IsStatusNOTOK(wResu)) RollbackMain();
                    StepStateUpdate(wResu);
                }
            }

            // web publisher installation 
            if (this.ConfigureHttp && IsStatusOK(wResu))
            {
                _lstStepState[_nCurrStep] = "run";
                CreateProgressFile();
                wResu = ConfigureHttpServer();
                StepStateUpdate(wResu);
            }

            // delete
            if (DropSolution)
            {

                // main runtime deletion 
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = DeleteMainRuntime();
                    StepStateUpdate(wResu);
                }

                // official files cleaning 
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = CleanApplicationFiles();
                    StepStateUpdate(wResu);
                }
            }
        }

        #endregion
        #region "Import folder"

        /// <summary>
        /// Checks the database client configuration and then runs the import steps from index 0.
        /// For a disconnected database, mandatory parameters are checked for SQL Server, Azure pool
        /// and Aurora PostgreSQL, and SQL Server types also need their ODBC datasource. Other types
        /// are not checked. A failed check throws ApplicationException before any step runs. The
        /// step arrays must already hold an entry for each step that StepsImportFolderCommon will
        /// run.
        /// </summary>
        private void ThreadImportFolder()
        {
            string wResu;
            SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
            // check DBMS'client configuration
            if (solutionHelper.IsDisconnectedDatabase())
            {
                switch (DbType?.ToUpper())
                {
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        wResu = solutionHelper.CheckMandatoryParametersSQLServer();
                        if (!string.IsNullOrEmpty(wResu))
                        {
                            throw new ApplicationException("Import cancelled: " + wResu);
                        }
                        if (string.IsNullOrEmpty(SqlBase)) // check only after checking database.software.dbhome
                        {
                            TraceHelper.Warning("Parameter 'database.adonix.sqlbase' is empty");
                        }

                        // check ODBC datasource
                        string odbcDatasource = solutionHelper.DbLinkODBCName();
                        // The datasource name is checked in upper case; on a Linux client the
                        // error message adds where the datasource is expected to be declared.
                        if (!solutionHelper.CheckOdbcDatasource(odbcDatasource?.ToUpper(), TraceHelper))
                        {
                            string errMsg = "Odbc datasource '" + odbcDatasource?.ToUpper() + "' is not configured. ";
                            if (solutionHelper.IsLinuxDbClientPlatform())
                                errMsg += "Please add it in /etc/odbc.ini";
                            throw new ApplicationException(errMsg);
                        }
                        break;
                    case "AURORAPGSQL":
                        wResu = solutionHelper.CheckMandatoryParametersAuroraPostgresql();
                        if (!string.IsNullOrEmpty(wResu))
                        {
                            throw new ApplicationException("Import cancelled: " + wResu);
                        }
                        if (string.IsNullOrEmpty(SqlBase)) // check only after checking database.software.dbhome
                        {
                            TraceHelper.Warning("Parameter 'database.adonix.sqlbase' is empty");
                        }
                        break;
                }
            }

            _nCurrStep = 0;

            // The returned value is not used further, because a failed step has already thrown
            // from StepStateUpdate.
            wResu = StepsImportFolderCommon();
        }

        /// <summary>
        /// Runs up to five import steps in a fixed order: load script generation, script execution,
        /// srf creation and folder import, all only when BValfil is set, and then folder definition
        /// creation, which always runs. It returns the last result, which is "OK" or a "WNG_" code,
        /// since other results throw.
        /// </summary>
        private string StepsImportFolderCommon()
        {
            string wResu = AdxServer.CST_RESPONSE_OK;

            if (this.BValfil)
            {

                // load's script generation 
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = (RuntimePlatform?.ToUpper() == "UNIX") ? GenScriptsImportFolderUnix() : GenScriptsImportFolderNT();
                    StepStateUpdate(wResu);
                }

                // scripts execution 
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = RunBaseImportFolderCommon();
                    StepStateUpdate(wResu);
                }

                // srf creation 
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = CreateSrfFiles();
                    StepStateUpdate(wResu);
                }

                // importation of folder 
                if (IsStatusOK(wResu))
                {
                    _lstStepState[_nCurrStep] = "run";
                    CreateProgressFile();
                    wResu = (RuntimePlatform?.ToUpper() == "UNIX") ? RunValfilImportFolderUnix() : RunValfilImportFolderNT();
                    StepStateUpdate(wResu);
                }
            }

            // new folder file creation 
            if (IsStatusOK(wResu))
            {
                _lstStepState[_nCurrStep] = "run";
                CreateProgressFile();
                wResu = CreateFolderDef();
                StepStateUpdate(wResu);
            }
            return wResu;
        }

        #endregion
        #region "Utilities"

        /// <summary>
        /// Records the result of the current step and advances to the next one. "OK", in any case,
        /// gives "ok". A result starting with "WNG_", in any case, gives "warn" and the sequence
        /// goes on; for example "wng_disk" becomes "warn". Anything else, including null or empty,
        /// gives "ko", publishes it and throws with the result as the message. On failure the index
        /// does not move, so the failed step stays at its own index.
        /// </summary>
        private void StepStateUpdate(string res)
        {
            if (res?.ToUpper() == "OK")
            {
                _lstStepState[_nCurrStep] = "ok";
            }
            else if (!string.IsNullOrEmpty(res) && res.ToUpper().StartsWith("WNG_"))
            {
                _lstStepState[_nCurrStep] = "warn";
            }
            else
            {
                _lstStepState[_nCurrStep] = "ko";
                CreateProgressFile();
                throw new ApplicationException(res);
            }

            CreateProgressFile();
            _nCurrStep++;
        }

        /// <summary>
        /// Update back the initial status of solution.xml and adxinstalls.xml (runtime version for rsup repair case)
        /// </summary>
        private void RollbackMain()
        {
            // Update local (on this running server) solution.xml content 
            IAdxComponent solComp = AdxSolution.GetComponentRuntimeMain(this.X3RuntimeName, this.X3RuntimeHostname);
            string solCompStatus;
            if (this.BUpdate)
            {
                solCompStatus = "update";
                solComp.Status = CAdxComponentStatus.UPDATE;
            }
            else
            {
                solCompStatus = "idle";
                solComp.Status = CAdxComponentStatus.IDLE;
            }
            TraceHelper.Info("Application configuration failed : main runtime installation status will be reset To '" + solCompStatus + "'. (LibAdm. RollbackMain)");

            // Update local solution.xml on the current server
            string result = Ctrl.SaveSolutionXmlAndJson(AdxSolution, Cfg);
            if (result != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Can't rollback file solution.xml");
                throw new ApplicationException(result);
            }

            // Update on runtime server : adxinstall.xml 
            result = AdxAdmAdxRuntime.GetAdxInstall(out CAdxInstall wAdxIns);
            if (result != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Can't rollback file adxinstalls.xml from runtime");
                throw new ApplicationException(result);
            }

            // looking for Component to change Status
            IAdxComponent wAdxComposantToModify = null;
            // Unlike the other lookups, this loop does not break, so when several components
            // match, the last one is the one updated.
            foreach (IAdxComponent wAdxComp in wAdxIns.Components)
            {
                if (wAdxComp.Name == solComp.Name && wAdxComp.Family == solComp.Family && wAdxComp.Type == solComp.Type)
                {
                    wAdxComposantToModify = wAdxComp;
                }
            }
            if (wAdxComposantToModify == null)
            {
                TraceHelper.Error("Can't rollback file adxinstalls.xml from runtime");
                throw new ApplicationException(result);
            }
            // The whole runtime component, including the reset status, is copied into the runtime
            // server's entry before the list is sent back.
            wAdxComposantToModify.FromXml(solComp.ToXml());
            result = AdxAdmAdxRuntime.SetAdxInstall(wAdxIns);
            if (result != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Can't rollback file adxinstalls.xml from runtime");
                throw new ApplicationException(result);
            }

            // the runtime process may still exist: warn the user
            // do it only if we do create RUNTIME
            if (!this.BUpdate)
            {
                switch (RuntimePlatform?.ToUpper())
                {
                    case "WIN32":
                    case "WIN64":
                        {
                            result = AdxAdmAdxRuntime.AdxSadfsqCli.RunCmd(this.X3RuntimeDir + "\\bin\\gessrv.exe -d " + "\"" + X3RuntimeName?.ToUpper() + "\"", out _, out string strResult);
                            if (result != AdxServer.CST_RESPONSE_OK || !(String.IsNullOrEmpty(strResult)))
                            {
                                TraceHelper.Warning("Runtime service may still be existing. Delete runtime service manually using 'gessrv' before re-configuration. (LibAdm.RollbackMain)");
                            }
                            break;
                        }
                    case "UNIX":
                        {
                            TraceHelper.Warning("Runtime adxd listener might be running. Please check and kill adxd before re-configuration. (LibAdm.RollbackMain)");
                            break;
                        }
                }
            }
        }
        #endregion
    }
}
