/*
 * Cleans an application's files on a remote server and generates the scripts that import one
 * folder into it, for Windows and Unix servers. Every remote action goes through
 * AdxAdmSolution.AdxSadfsqCli, and each call's status string is compared with
 * AdxServer.CST_RESPONSE_OK. CleanApplicationFiles runs a fixed list of deletions, logs each
 * failure as a warning and keeps going, then reports one overall result. ImportFolder builds the
 * progress step list and starts ThreadImportFolder. The NT and Unix generators write scripts to a
 * local temp directory, fetch file lists from the server's folder data directory, copy the scripts
 * back and generate the ini file. When the folder's database storage does not exist yet,
 * GenScriptsImportFolderNTAdxcreateuser also sets userAlreadyExists or removes scripts left by
 * earlier runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Comm.Log;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        //*****************************************************************************
        //*                         MAIN SOLUTION TASKS
        //*****************************************************************************
        //******************************************
        //*             LOCAL FUNCTIONS
        //******************************************

        /// <summary>
        /// Delete application folder files (FILPLATSYS, files in folder directory, ".passwd" and ".users" files 
        /// for Unix)
        /// </summary>
        /// <returns>OK if every cleaning operation has been executed with success, or WNG_CLEAN_FILES if at least one has failed</returns>
        private string CleanApplicationFiles()
        {
            // sRet holds the status of the most recent remote call. If RuntimePlatform matches
            // none of the cases below, sCmd stays empty and is passed to RunCmd unchanged.
            string sRet,
                sCmd = string.Empty;
            // Set by any failed step. No step stops the method, so the later deletions still run
            // and the final result becomes WNG_CLEAN_FILES.
            bool bWarning = false;
            
            

            // The platform chooses the shell syntax. For example, RemoteMainFolderDir "/srv/app"
            // on UNIX gives rm /srv/app/FILPLAT/_*.*, while "D:\app" on WIN32 gives del
            // "D:\app\FILPLAT\_*.*".
            switch (Strings.UCase(RuntimePlatform))
            {
                case "UNIX":
                    sCmd = "rm " + RemoteMainFolderDir + "/FILPLAT/_*.*";
                    break;
                case "WIN32":
                case "WIN64":
                    // The path is quoted so that del keeps directory names that contain spaces as
                    // one argument.
                    sCmd = "del \"" + RemoteMainFolderDir + "\\FILPLAT\\_*.*\"";
                    break;
            }
            
            string sOutputString, sErrorString;
            // RunCmd can report failure in two ways, a non-OK status or text written to stderr.
            // The check below treats either one as a failed deletion.
            sRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(sCmd, out sOutputString, out sErrorString);
            if (sRet != AdxServer.CST_RESPONSE_OK || sErrorString != string.Empty)
            {
                TraceHelper.Warning("Could not delete files _*.* in FILPLAT directory on server : " + sRet
                    + ". (LibAdm.CleanApplicationFiles)" 
                    + Config.LocalPlatformBr
                    + sErrorString);
                bWarning = true;
            }

            // This is the same deletion as above, applied to FILPLATSYS. The Unix case below also
            // gets a sudo retry.
            switch (RuntimePlatform?.ToUpper())
            {
                case "UNIX":
                    sCmd = "rm " + RemoteMainFolderDir + "/FILPLATSYS/_*.*";
                    break;
                case "WIN32":
                case "WIN64":
                    sCmd = "del \"" + RemoteMainFolderDir + "\\FILPLATSYS\\_*.*\"";
                    break;
            }
            
            sRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(sCmd, out sOutputString, out sErrorString);
            if (sRet != AdxServer.CST_RESPONSE_OK || sErrorString != string.Empty)
            {
                // The retry happens only on a UNIX server when the execution user is not root.
                // RunUnixCmd overwrites sRet and sErrorString, so the check that follows judges
                // only the retry.
                if (AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX" && !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                {
                    TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                    sRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(sCmd, true, out sOutputString, out sErrorString); // we want to see stderr file content
                }
                // Without a retry, this test sees the same values as the first failed attempt, so
                // the failure is logged here.
                if (sRet != AdxServer.CST_RESPONSE_OK || sErrorString != string.Empty)
                {
                    TraceHelper.Warning("Could not delete files _*.* in FILPLATSYS directory on server : " + sRet
                        +". (LibAdm.CleanApplicationFiles)" 
                        + Config.LocalPlatformBr
                        + sErrorString);
                    bWarning = true;
                }
            }

            // DelFile returns only a status, so the first test looks at sRet alone. The path is
            // joined with the client's PfSeparator, which is the remote platform's separator.
            sRet = AdxAdmSolution.AdxSadfsqCli.DelFile(RemoteMainFolderDir
                + AdxAdmSolution.AdxSadfsqCli.PfSeparator
                + ".users");
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                if (AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX" && !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                {
                    TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                    // rm -f does not fail when the file is already missing, so the retry only
                    // reports real deletion errors.
                    sRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd("rm -f " + RemoteMainFolderDir
                                                                  + AdxAdmSolution.AdxSadfsqCli.PfSeparator
                                                                  + ".users"
                                                                  ,true, out sOutputString, out sErrorString); // we want to see stderr file content
                }
                // After a sudo retry, sErrorString holds the retry's stderr. Any text in it turns
                // the step into a warning even when the status is OK.
                if (sRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(sErrorString))
                {
                    TraceHelper.Warning("Could not delete file .users : " + sRet
                        + ". (LibAdm.CleanApplicationFiles)" 
                        + Config.LocalPlatformBr
                        + sErrorString);
                    bWarning = true;
                }
            }
            // DelFile does not write sErrorString, yet the checks for .passwd and X3APPLI.ini read
            // it. The reset keeps stderr text from an earlier command from turning those steps
            // into warnings.
            sErrorString = string.Empty;
            // Unlike .users, .passwd has no sudo retry. A failure is recorded as a warning
            // straight away.
            sRet = AdxAdmSolution.AdxSadfsqCli.DelFile(
                RemoteMainFolderDir+ AdxAdmSolution.AdxSadfsqCli.PfSeparator + ".passwd");
            if (sRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(sErrorString))
            {
                TraceHelper.Warning("Could not delete file .passwd : " + sRet
                    + ". (LibAdm.CleanApplicationFiles)" 
                    + Config.LocalPlatformBr
                    + sErrorString);
                bWarning = true;
            }

            //**************************************************************
            //* Check whether X3APPLI.ini file exists
            //* *************************************************************
            sCmd = RemoteMainFolderDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "X3APPLI.ini";
            // IsFileExist returns OK only when the file is present. A missing X3APPLI.ini is
            // therefore skipped and does not count as a warning.
            sRet = AdxAdmSolution.AdxSadfsqCli.IsFileExist(sCmd);
            if (sRet == AdxServer.CST_RESPONSE_OK)
            {
                //**************************************************************
                //* Delete X3APPLI.ini file
                //**************************************************************
                sRet = AdxAdmSolution.AdxSadfsqCli.DelFile(
                    RemoteMainFolderDir 
                    + AdxAdmSolution.AdxSadfsqCli.PfSeparator 
                    + "X3APPLI.ini");
                if (sRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(sErrorString))
                {
                    TraceHelper.Warning("Could not delete file X3APPLI.ini : " + sRet
                        + ". (LibAdm.CleanApplicationFiles)" 
                        + Config.LocalPlatformBr
                        + sErrorString);
                    bWarning = true;
                }
            }

            //**************************************************************
            //* Delete FOLDERS.xml file
            //**************************************************************
            sRet = AdxAdmSolution.AdxSadfsqCli.DelFile(
                RemoteFoldersDir 
                + AdxAdmSolution.AdxSadfsqCli.PfSeparator
                + "FOLDERS.xml");
            // FOLDERS.xml lives under RemoteFoldersDir, not RemoteMainFolderDir. It is deleted
            // without an existence check, so a missing file also goes through the retry and
            // warning path.
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                if (AdxAdmSolution.AdxSadfsqCli.Platform == "UNIX" && !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
                {
                    TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                    sRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd("rm -f " + RemoteFoldersDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "FOLDERS.xml"
                        , true, out sOutputString, out sErrorString); 
                }
                if (sRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(sErrorString))
                {
                    TraceHelper.Warning("Could not delete file FOLDERS.xml : " + sRet
                        + ". (LibAdm.CleanApplicationFiles)" 
                        + Config.LocalPlatformBr
                        + sErrorString);
                    bWarning = true;
                }
            }
            
            //**************************************************************
            //* Check whether X3.new file exists
            //**************************************************************

            sCmd = RemoteMainFolderDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "X3.new";
            // As with X3APPLI.ini, X3.new is deleted only when present. Its absence is not a
            // warning.
            sRet = AdxAdmSolution.AdxSadfsqCli.IsFileExist(sCmd);

            // if X3.new file exists
            if (sRet == AdxServer.CST_RESPONSE_OK)
            {
                //***************************************************************************
                //* Delete X3.new file
                //***************************************************************************
                sErrorString = string.Empty;
                sRet = AdxAdmSolution.AdxSadfsqCli.DelFile(
                    RemoteMainFolderDir 
                    + AdxAdmSolution.AdxSadfsqCli.PfSeparator 
                    + "X3.new");
                if (sRet != AdxServer.CST_RESPONSE_OK || sErrorString != string.Empty)
                {
                    TraceHelper.Warning("Could not delete file X3.new : " + sRet
                        + ". (LibAdm.CleanApplicationFiles)"
                        + Config.LocalPlatformBr
                        + sErrorString);
                    bWarning = true;
                }
            }

            // UnconfigureHttpServer's own status is folded into bWarning. Its failure is not
            // logged separately here.
            sRet = UnconfigureHttpServer();
            if (sRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(sErrorString))
            {
                bWarning = true;
            }
            
            
            // The result strings are literals: "OK" when every step passed, and "WNG_CLEAN_FILES"
            // when at least one step set bWarning.
            if (!bWarning)
            {
                TraceHelper.Info("File cleaning process performed with success. (LibAdm.CleanApplicationFiles)");
                return "OK";
            }
            else
            {
                TraceHelper.Info("File cleaning process performed with warnings. (LibAdm.CleanApplicationFiles)");
                return "WNG_CLEAN_FILES";
            }
        }

        //*****************************************************************************
        //*                            IMPORT FOLDER
        //*****************************************************************************

        /// <summary>
        /// Import a folder
        /// </summary>
        /// <returns>OK if success, error message otherwise.</returns>
        public string ImportFolder()
        {
            // Each label starts with the folder name. For example, FoldernameToImport "DEMO" gives
            // "Folder import DEMO : Folder definition generation". With BValfil true there are
            // five steps; otherwise there is only this last one.
            List<string> lstUserSteps = new List<string>();
            string sSteps = "Folder import " + FoldernameToImport + " :";
            if (BValfil)
            {
                lstUserSteps.Add(sSteps + " Folder scripts generation");
                lstUserSteps.Add(sSteps + " Database user creation");
                lstUserSteps.Add(sSteps + " Srf files generation");
                lstUserSteps.Add(sSteps + " Data loading into database " + DatabaseName );
            }
            lstUserSteps.Add(sSteps + " Folder definition generation" );

            // _lstStepText and _lstStepState are separate arrays of the same length, so index i
            // refers to the same step in both. The state array starts as a copy of the labels and
            // is then overwritten.
            _lstStepText = lstUserSteps.ToArray();
            _lstStepState = lstUserSteps.ToArray();

            // Every entry is set to "wait". The reverse order has no effect on the outcome.
            for (int i = lstUserSteps.Count - 1; i >= 0; i--)
            {
                _lstStepState[i] = "wait";
            }
            
            // The progress file is created before ThreadImportFolder runs. Whatever
            // ThreadImportFolder does, this method returns CST_RESPONSE_OK.
            CreateProgressFile();
            ThreadImportFolder();
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// For Windows : Launch the scripts generation in batch mode
        /// </summary>
        /// <returns>OK if success, or error status.</returns>
        private string GenScriptsImportFolderNT()
        {
            // Scripts are written to this local temp directory first and then copied to the
            // server.
            string wScriptsDirLoc = GetLocalTempScriptPath(false);
            string adx_createuser = "_adxcreateuser";
            var solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
            // The separator is fixed to a backslash because this generator targets Windows servers
            // only. GetSVGFolderPath uses it to build the remote data directory of the imported
            // folder.
            string pfSep = "\\";
            string wFilPlatDirLoc = GetSVGFolderPath(pfSep);
            string wFilPlatFilename = GetFilPlatFileName(FoldernameToImport);

            string wFldDirImport = RemoteFoldersDir + pfSep + FoldernameToImport;

            string sRet = AdxServer.CST_RESPONSE_OK;

            // File to generate
            string wScriptsFile = wFilPlatDirLoc + pfSep + FoldernameToImport + ".log";
            // Removes any earlier "<folder>.log" in the remote data directory. The status of this
            // deletion is not examined.
            AdxAdmSolution.AdxSadfsqCli.DelFile(wScriptsFile);
            
            //********************************************
            //* _adxcreateuser.bat generation
             
             //************
            //* Generate _adxcreateuser.bat specific scripts
            //************
            
            string rRet = GenScriptsImportFolderNTAdxcreateuser(wScriptsDirLoc, adx_createuser, solutionHelper, pfSep, wFldDirImport);
            // Any failure while writing or preparing _adxcreateuser.bat is returned as is, before
            // any remote listing starts.
            if (rRet != AdxServer.CST_RESPONSE_OK)
            {
                return rRet;
            }

            
            //********************************************
            //* List creation Folder files
            //* Creation of a file containing the list of folder files, fileplat_xxx.doss
            //********************************************
            string wCmdFil = "dir \"" + wFilPlatDirLoc + "\\*.dat\" /b > \"" + wFilPlatDirLoc + "\\" + wFilPlatFilename + "\"";
            // /b lists bare file names. In MultiThreadsMode, /o-s also sorts them by size in
            // descending order, so the largest .dat file is listed first.
            if (MultiThreadsMode)
            {
                wCmdFil = "dir \"" + wFilPlatDirLoc + "\\*.dat\" /b /o-s  > \""+ wFilPlatDirLoc + "\\" + wFilPlatFilename + "\"";
            }
            // A command that returns OK but writes to stderr is still treated as a failure below.
            sRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(wCmdFil, out string sOutputString, out string sErrorString);
            
            if (sRet != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(sErrorString))
            {
                TraceHelper.Error("Error while creating tables list for folder to import from "
                    + AdxAdmSolution.AdxSadfsqCli.GetHostName()
                    + " : " + sRet + ". (LibAdm.GenScriptsImportFolderNT)"
                    + Config.LocalPlatformBr 
                    + sErrorString);
                // The directory, destination file and exact command are logged so that a failed
                // listing can be reproduced by hand.
                TraceHelper.Warning("FilPlat directory: " + wFilPlatDirLoc + "   Destination file: " + wFilPlatDirLoc + "\\" + wFilPlatFilename);
                TraceHelper.Warning("Command launched:" + Config.LocalPlatformBr + wCmdFil + "  " + Config.LocalPlatformBr);
                return sRet;
            }
            TraceHelper.Info("Tables list for folder to import created. (LibAdm.GenScriptsImportFolderNT)");

            
            //********************************************
            //* Get file containing tables list for folder to import
            //********************************************
             sRet = AdxAdmSolution.AdxSadfsqCli.GetFile(wFilPlatDirLoc + pfSep + wFilPlatFilename, wScriptsDirLoc + Config.LocalPlatformSep + wFilPlatFilename);
             // The status is upper-cased before the comparison, so "ok" is accepted. A null status
             // does not equal CST_RESPONSE_OK and is reported as an error.
             if (sRet?.ToUpper() != AdxServer.CST_RESPONSE_OK)
             {
                 TraceHelper.Error("Error while retrieving tables list for folder to import : " + sRet
                                   + ". (LibAdm.GenScriptsImportFolderNT)");
                 return sRet;
             }
            
             // The sequence handling gets the remote data directory and the name of the table list
             // file that was just produced.
             sRet = LaunchScriptSequencesPowerShell(pfSep, wFilPlatDirLoc, wFilPlatFilename);
             if (sRet != AdxServer.CST_RESPONSE_OK)
             {
                return sRet;
             }
            
            //************
            //* Scripts copy to X3 folder
            //************
            sRet = AdxAdmSolution.AdxSadfsqCli.CopyFile(wScriptsDirLoc + Config.LocalPlatformSep + adx_createuser + ".bat",
                wFilPlatDirLoc + pfSep + adx_createuser + ".bat");
                    
            // _adxcreateuser.bat is copied from the local temp directory into the remote data
            // directory, next to the table list.
            if (sRet == AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Info("File '" + wFilPlatDirLoc + pfSep +
                    adx_createuser + ".bat' sent on application server.");
            }
            else
            {
                TraceHelper.Error("Error when sending file '" + adx_createuser + ".bat' on application server : " + sRet
                    + ". (LibAdm.GenScriptsImportFolderNT)");
                return sRet;
            }

            // The ini file is generated only after the batch has been placed on the server. A
            // failure stops here, before .users and .passwd are prepared.
            sRet = GenerateAplIniImportFolder(pfSep, wFldDirImport);
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                return sRet;
            }

            //********************************************
            //* creation of .users and .passwd files
            //* Create Folder users and passwd file the command "type NUL > fileName" create a empty file
            //* when old file exists, its content is overwritten
            //********************************************
            string sCmd = "type NUL > \"" + wFldDirImport + "\\.users\"\r\n";
            // The \r\n separates the two commands so that one RunCmd runs both. "type NUL >"
            // creates an empty file or truncates an existing one.
            sCmd += "type NUL > \"" + wFldDirImport + "\\.passwd\"\r\n";

            // The outcome of this command is not examined. The method reports "OK" once the ini
            // step has succeeded.
            sRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(sCmd, out string sOutputString2, out string sErrorString2);
            
            return "OK";
        }

        /// <summary>
        /// <para>For Windows : Generation of '_adxcreateuser.bat' scripts</para>
        /// <para>Used for import and update.</para>
        /// </summary>
        /// <param name="scriptsPath">Scripts generation path</param>
        /// <param name="adxCreateUser">Name of the "create user" script</param>
        /// <param name="solutionHelper">Solution helper used</param>
        /// <param name="pfSep">Remote platform directory separator</param>
        /// <param name="wFldDirImport">Folder to import remote data directory</param>
        /// <returns>
        /// Return : OK, or
        /// error string :
        /// storage detection error,
        /// 'ERR_UNKNOWN_DATABASE_TYPE',
        /// cleaning error</returns>
        string GenScriptsImportFolderNTAdxcreateuser(string scriptsPath, string adxCreateUser,
                SolutionHelper solutionHelper, string pfSep, string wFldDirImport)
        {
            // Becomes true only when RunVerifSchemaBase answers ERR_USER_CREATION for a supported
            // DbType. It triggers the cleanup that runs after the batch is written.
            bool lFolderNotCreated = false;
            // The batch is always built locally at scriptsPath. The caller copies it to the server
            // afterwards.
            TraceHelper.Info("Starting creation of " + scriptsPath + Config.LocalPlatformSep + adxCreateUser + ".bat.");
            //*******************************************
            //* Writing "_adxcreateuser.bat" on local machine
            //*******************************************
            using (var streamBat = new StreamWriter(
                scriptsPath+Config.LocalPlatformSep+adxCreateUser+".bat", 
                false, 
                ConfiguratorHelper.Codage_8859_1))
            {
                // The writer was opened with append set to false, so an earlier batch is
                // overwritten, and it uses ISO-8859-1 encoding. The first line loads the runtime
                // environment from X3RuntimeDir.
                streamBat.WriteLine("Call \"{0}\\bin\\env.bat\"", X3RuntimeDir);
                streamBat.WriteLine(" ");
                streamBat.WriteLine("Rem *****************************************************");
                streamBat.WriteLine(" ");

                //* Generation of folder user creation script 
                if (!BUpdate)
                {
                    // With BUpdate true this block is skipped. The batch then holds only the
                    // header and footer, and lFolderNotCreated stays false, so no cleanup runs.
                    string cr_dos;

                    // A null or unlisted DbType reaches default and returns
                    // ERR_UNKNOWN_DATABASE_TYPE. Any return inside the using block disposes the
                    // writer, so the lines written so far stay in the file.
                    switch (DbType?.ToUpper())
                    {
                        case "ORACLE":
                            // RunVerifSchemaBase has three outcomes here. OK means the storage
                            // exists, ERR_USER_CREATION means it must be created, and anything
                            // else stops generation with that value.
                            cr_dos = RunVerifSchemaBase(FoldernameToImport);
                            if (cr_dos?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                // userAlreadyExists is a class field, so other members of
                                // ApplicationHelper can see that the storage was already there.
                                userAlreadyExists = true;
                                TraceHelper.Info("Tablespace for folder " + FoldernameToImport
                                    + " exists.");
                            }
                            else if (cr_dos?.ToUpper() == "ERR_USER_CREATION")
                            {
                                lFolderNotCreated = true;
                                TraceHelper.Info("Tablespace for folder " + FoldernameToImport + " will be created.");
                                
                                //FIAL-99-000753-313587 we need to pass "entity" as parameter to pass on external folder creation
                                string cr_ora = "Call \"" + X3RuntimeDir
                                    + "\\ebin\\adcrapora.bat\" " + ImpOraSizDat + " " + ImpOraSizIdx + " " 
                                    + FoldernameToImport + " ";
                                // In both branches the appended value equals DosDos, because the
                                // else branch runs only when the two strings are equal.
                                if (FoldernameToImport != DosDos)
                                {
                                    cr_ora += DosDos +" " ;
                                }
                                else
                                {
                                    cr_ora += FoldernameToImport + " ";
                                }
                                
                                // %1 and %3 are batch arguments, taken when _adxcreateuser.bat
                                // itself is run and passed on to adcrapora.bat. With login
                                // variables, the line becomes: sizes, folder, entity, a double
                                // space, the login, %1, folder, OraSid, the quoted temp dir, then
                                // %3.
                                if (!solutionHelper.HasLoginPasswordVariables())
                                {
                                    cr_ora += " %1 " + FoldernameToImport + " "
                                        + OraSid + " \"" 
                                               + GetX3RuntimeTmpDir("\\") + "\"";
                                }
                                else
                                {
                                    cr_ora += " " + solutionHelper.GetOracleSystemLogin() + " %1 " 
                                               + FoldernameToImport + " " 
                                               + OraSid + " \""+GetX3RuntimeTmpDir("\\") + "\" %3";
                                }

                                // Only the ERR_USER_CREATION branch writes a creation line. When
                                // the storage exists, the batch gets no creation command.
                                streamBat.WriteLine(cr_ora);
                            }
                            else
                            {
                                TraceHelper.Error("Error while detecting tablespace existence for folder " 
                                                  + FoldernameToImport + "  " + cr_dos
                                                  + ". (LibAdm.GenerationScriptsAppliUnix)");
                                // An unexpected detection status is returned unchanged, and the
                                // caller stops on it.
                                return cr_dos;
                            }
                            break;
                        // AZUREPOOL and SQLSERVER share detection and the adcrapss7.bat call. They
                        // differ only in the isAzure and wDelFil values set below.
                        case "AZUREPOOL":
                        case "SQLSERVER":
                            //Other groups of files enabled if parameter 47 créations, data files placed in several file groups is valued with 2
                            string wDelFil = "NO";
                            // wDelFil is YES only when SqlOtherFileGroup is exactly "2". Any other
                            // value, including null, leaves it NO.
                            if ( SqlOtherFileGroup == "2")
                            {
                                wDelFil = "YES";
                            }


                            string cr_dos1 = RunVerifSchemaBase(FoldernameToImport);
                            if (cr_dos1?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                userAlreadyExists = true;
                                TraceHelper.Info("Storage for folder " + FoldernameToImport
                                    + " exists. (LibAdm.GenScriptsImportFolderNT)");
                            }
                            else if (cr_dos1?.ToUpper() == "ERR_USER_CREATION")
                            {
                                lFolderNotCreated = true;
                                TraceHelper.Info("Tablespace for folder " + FoldernameToImport 
                                                                          + " will be created. (LibAdm.GenScriptsImportFolderNT)");
                                // Arguments are appended to this call in an order that depends on
                                // the login variables and the runtime level.
                                string cr_dos2 = "Call \"" + X3RuntimeDir + "\\ebin\\adcrapss7.bat\" ";
                                // FIAL-99-000753-313587, add entity as parameter to pass on external folder creation
                                string entityStr = FoldernameToImport != DosDos ? DosDos : FoldernameToImport;

                                // A null temp dir becomes empty text, so the batch line receives
                                // an empty quoted argument "" instead of nothing.
                                string filNamStr = GetX3RuntimeTmpDir("\\") ?? string.Empty;

                                // Without login variables, the order is: folder, SqlBase, quoted
                                // temp dir, entity, quoted %1, wDelFil, then the data and index
                                // sizes.
                                if (!solutionHelper.HasLoginPasswordVariables())
                                {
                                    cr_dos2 += FoldernameToImport + " " + SqlBase +
                                               " \"" + filNamStr +
                                               "\" " +// 3
                                               entityStr + " " + // FIAL-99-000753-313587
                                               "\"%1\" " + // 
                                               wDelFil + " " + // 4
                                               ImpOraSizDat +" "+ ImpOraSizIdx;
                                }
                                else
                                {
                                    // From this runtime level on, the arguments add the server
                                    // login, quoted %1 and %2, DbType and isAzure. For AZUREPOOL,
                                    // wDelFil is forced back to NO whatever SqlOtherFileGroup
                                    // says.
                                    if (solutionHelper.RuntimeSuperiorOrEqualsToR095()) 
                                    {
                                        string isAzure = "NO";
                                        if(DbType?.ToUpper()=="AZUREPOOL")
                                        {
                                            isAzure = "YES";
                                            wDelFil = "NO";
                                        }
                                        // The Rem line is written into the batch to document which
                                        // two arguments %1 and %2 expect.
                                        string cr_rem = "Rem Usage : _adxcreateuser.bat [Database administrative system password]  [X3 Folder password for X3 Folder name to create]";
                                        streamBat.WriteLine(cr_rem);
                                        
                                        // Both branches produce the same order: folder, base, temp
                                        // dir, entity, login, %1, %2, wDelFil, sizes, DbType,
                                        // isAzure. For example, DbType "sqlserver" is written as
                                        // SQLSERVER followed by NO.
                                        if (solutionHelper.RuntimeSuperiorOrEqualsToR096())
                                        {
                                            // Updated for R096
                                            //FIAL-99-000753-313587, add entity as parameter to pass on external folder creation
                                            cr_dos2 += FoldernameToImport + " " + SqlBase +
                                                       " \"" + filNamStr + "\"  " +
                                                       entityStr + " " + // FIAL-99-000753-313587
                                                       solutionHelper.GetSqlServerLogin() + " " +
                                                       //PARAMETER FOR DBA SERVER LOGIN IN PARAMETERS.XML,"177","SQL_SERVER_LOGIN_NAME", "DBA server login name (for Microsoft Azure SQL Pool)", "sadfsq", "S", ".*"
                                                       "\"%1\" " +
                                                       "\"%2\" " +
                                                       " " + // 4 param is removed as Azure Pool is deprecated on R096
                                                       wDelFil + " " + // 4 Placeholder replaced for Spid 360, GetSqlPasswordForX3Entity, DbPool = NO
                                                       ImpOraSizDat + " " + ImpOraSizIdx + " " +
                                                       DbType?.ToUpper() + " " + //PARAMETER EXTERNAL DATABASE TYPE IN PARAMETERS.XML FOR ADX_DATABASE_EXT_TYPE, 344,"19","EXTERNAL_DB_TYPE","External Database type to use","sadfsq_api_ext_db","L","AZUREPOOL|AURORAPGSQL|MANAGEDSQLSERVER|POSTGRESPRO|AURORA_DSQL_PGSQL",
                                                       isAzure;
                                        }
                                        else
                                        {
                                            //FIAL-99-000753-313587, add entity as parameter to pass on external folder creation
                                            cr_dos2 += FoldernameToImport + " " + SqlBase +
                                                       " \"" + filNamStr + "\"  " +
                                                       entityStr + " " + // FIAL-99-000753-313587
                                                       solutionHelper.GetSqlServerLogin() + " " +
                                                       //PARAMETER FOR DBA SERVER LOGIN IN PARAMETERS.XML,"177","SQL_SERVER_LOGIN_NAME", "DBA server login name (for Microsoft Azure SQL Pool)", "sadfsq", "S", ".*"
                                                       "\"%1\" " +
                                                       "\"%2\" " +
                                                       " " +
                                                       wDelFil + " " + // 4 Placeholder replaced for Spid 360, GetSqlPasswordForX3Entity, DbPool = NO
                                                       ImpOraSizDat + " " + ImpOraSizIdx + " " +
                                                       DbType?.ToUpper()+" "+ //PARAMETER EXTERNAL DATABASE TYPE IN PARAMETERS.XML FOR ADX_DATABASE_EXT_TYPE, 344,"19","EXTERNAL_DB_TYPE","External Database type to use","sadfsq_api_ext_db","L","AZUREPOOL|AURORAPGSQL|MANAGEDSQLSERVER|POSTGRESPRO|AURORA_DSQL_PGSQL",
                                                       isAzure;
                                        }
                                    }
                                    else // This part will be never used since A095 was released in 2020. Is retro compatible with R9 generation for safety.
                                    {
                                        // old version before 095 retro compatibility
                                        cr_dos2 +=  FoldernameToImport + " " + SqlBase +
                                               " \"" + GetX3RuntimeTmpDir("\\") + "\" " +
                                               entityStr +" "+ // FIAL-99-000753-313587
                                               solutionHelper.GetSqlServerLogin()+ " " +
                                               "\"%1\" " +
                                               "\"%2\"  " +
                                               wDelFil+" "+ // 4 Placeholder replaced for Spid 360, GetSqlPasswordForX3Entity
                                               ImpOraSizDat + " " + ImpOraSizIdx
                                               ;
                                    }
                                }
                                    
                                // As in the ORACLE case, the creation line is written only when
                                // the storage still has to be created.
                                streamBat.WriteLine(cr_dos2);
                            }
                            else
                            {
                                TraceHelper.Error("Error While detecting storage existence For folder "
                                                  + FoldernameToImport + "  " + cr_dos1
                                                  + ". (LibAdm.GenScriptsImportFolderNT)");
                                // Any status other than OK or ERR_USER_CREATION is passed back to
                                // the caller unchanged.
                                return cr_dos1;
                            }
                            break;
                        case "AURORAPGSQL":
                            string cr_dos3 = RunVerifSchemaBase(FoldernameToImport);
                            // Only OK and ERR_USER_CREATION go on. Any other result stops generation,
                            // as for the other types.
                            if (cr_dos3?.ToUpper() == AdxServer.CST_RESPONSE_OK)
                            {
                                userAlreadyExists = true;
                                TraceHelper.Info("Storage for folder " + FoldernameToImport
                                    + " exists. (LibAdm.GenScriptsImportFolderNT)");
                            }
                            else if (cr_dos3?.ToUpper() == "ERR_USER_CREATION")
                            {
                                lFolderNotCreated = true;
                                TraceHelper.Info("Roles for folder " + FoldernameToImport
                                    + " will be created. (LibAdm.GenScriptsImportFolderNT)");
                                string filNamStr = GetX3RuntimeTmpDir("\\") ?? string.Empty;
                                // FIAL-99-000753-313587, add entity as parameter to pass on external folder creation
                                string entityStr = FoldernameToImport != DosDos ? DosDos : FoldernameToImport;
                                // adcrappgs.bat takes folder, SqlBase, the quoted temp dir,
                                // entity, the login, and quoted %1 and %2. There are no size or
                                // wDelFil arguments for this type.
                                string cr_dos4 = "Call \"" + X3RuntimeDir + "\\ebin\\adcrappgs.bat\" ";

                                // FIAL-80-000746-312312 / Add folder connection login name to sadcrappgs 
                                cr_dos4 += FoldernameToImport + " " + SqlBase +
                                           " \"" + filNamStr + "\"  " +
                                           entityStr + " " +
                                           solutionHelper.GetAuroraPostgreSQLLogin() + " " +
                                           "\"%1\" " +
                                           "\"%2\" ";
                                        
                                // Written only on the ERR_USER_CREATION path. When the roles
                                // exist, the batch gets no creation command.
                                streamBat.WriteLine(cr_dos4);
                            }
                            else
                            {
                                TraceHelper.Error("Error While detecting storage existence For folder "
                                                  + FoldernameToImport + "  " + cr_dos3
                                                  + ". (LibAdm.GenScriptsImportFolderNT)");
                                return cr_dos3;
                            }
                            break;

                        // The folder-not-created cleanup below is never reached for an unknown
                        // type.
                        default:
                            TraceHelper.Error("Unknown database type " + DbType + ". (LibAdm.GenScriptsImportFolderNTAdxcreateuser)");
                            return "ERR_UNKNOWN_DATABASE_TYPE";
                    }
                }

                // The footer is written for every path that gets this far, including update mode.
                streamBat.WriteLine(" ");
                streamBat.WriteLine("REM *****************************************************");
                streamBat.WriteLine(" ");
            } // using (StreamWriter streamBat
            
            // Logged after the using block has closed the file, so the batch is complete on disk
            // at this point.
            TraceHelper.Info("Creation of " + adxCreateUser + ".bat done. ");

            //**************************************************************************************************************
            //** Delete all files on application server containing scripts generated by import and update for current folder
            //**************************************************************************************************************
            if (lFolderNotCreated) // Folder is new
            {
                // Cleanup runs only for a new folder. CleanUpFILDirectoryCommon's status is
                // returned unchanged, while a failure of the second cleanup is mapped to
                // CST_RESPONSE_NOK.
                var sRet = CleanUpFILDirectoryCommon(pfSep, wFldDirImport);

                if (sRet!=AdxServer.CST_RESPONSE_OK)
                {
                    return sRet;
                }

                // The directory passed here ends with a separator, unlike wFldDirImport.
                sRet = CleanUpAdxOdbcAdxOraCommon(pfSep, RemoteFoldersDir + pfSep + FoldernameToImport + pfSep);

                if (sRet != AdxServer.CST_RESPONSE_OK)
                {
                    return AdxServer.CST_RESPONSE_NOK;
                }
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        #region GenScriptsImportFolderNT Sequences fillers related

        /// <summary>
        /// Get the sequence number for the table given entered in parameter.
        /// </summary>
        /// <param name="fLstFilSeq">Sequence file name.</param>
        /// <param name="tabname">Tablename we want the sequence number.</param>
        /// <returns>Sequence number found.</returns>
        private string FetchSequenceValue(string fLstFilSeq, string tabname)
        {
            // Counts the non-matching lines read after the first one. A value of 1 after the loop
            // means the file held exactly one non-matching line, which is the case the single-line
            // fallback below handles.
            int lineCounter = 0;
            using (StreamReader readerSeq = new StreamReader(fLstFilSeq, ConfiguratorHelper.Codage_8859_1))
            {
                // Only the first line is upper-cased without trimming. Later lines are trimmed of
                // trailing whitespace, since TrimEnd with an empty array trims whitespace, and
                // then upper-cased.
                string lReadSeq = readerSeq.ReadLine()?.ToUpper();
                string tabSeq = tabname + ".SEQ";


                while (lReadSeq != null)
                {
                    // A match needs the line to start with "<tabname>.SEQ", ignoring case. On Unix
                    // the list comes from grep -n over several files, so "TAB1.SEQ:1:1500" splits
                    // into three parts and part 2, "1500", is returned.
                    if (lReadSeq.IndexOf(tabSeq, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        if (AdxAdmSolution.AdxSadfsqCli.Platform == ConfigCST.CST_UNIX)
                        {
                            return lReadSeq.Split(':')[2];
                        }
                        // On other platforms the value is the line that follows the match. It is
                        // returned as read, without trimming or upper-casing.
                        return readerSeq.ReadLine();
                    }
                    else
                    {
                        lReadSeq = readerSeq.ReadLine()?.TrimEnd(Array.Empty<char>())?.ToUpper();
                        lineCounter++;
                    }
                }
            }

            // grep -n over a single .seq file omits the file name. The list then holds a single
            // "line:value" entry that cannot match tabname, so it is re-read here.
            if (lineCounter == 1 && AdxAdmSolution.AdxSadfsqCli.Platform == ConfigCST.CST_UNIX)
            {
                using (StreamReader readerSeq = new StreamReader(fLstFilSeq, ConfiguratorHelper.Codage_8859_1))
                {
                    // we cut the string into multiple pieces which are separated by a colon
                    string[] parts = readerSeq.ReadLine()?.ToUpper().Split(':');
                    if (parts.Length == 2)
                    {
                        // For example, "2:1500" splits into two parts and returns "1500". Any
                        // other shape falls through to the not-found status.
                        return parts[1];
                    }
                }
            }
            // A status string, not a number, that callers can distinguish from a sequence value.
            return "WNG_SEQNUMBER_NOT_FOUND";
        }

        #endregion

        /// <summary>
        /// <para>For Unix : Generation of 'nohup_adxcreateuser_importfolder.sh' and 'adxcreateuser_importfolder.sh' scripts</para>
        /// </summary>
        /// <returns>
        /// Return : OK, or
        /// error status
        /// </returns>
        private string GenScriptsImportFolderUnix()
        {
            // The Unix generator follows the same stages as the NT one: a local script, remote
            // file lists, fetching them, generating scripts, copying them to the server, then ini
            // and user files.
            string wScriptsDirLoc = GetLocalTempScriptPath(false);
            string adx_createuser = "_adxcreateuser";
            string wFilPlatDirLoc = GetSVGFolderPath("/");
            string wFilPlatFilename = GetFilPlatFileName(FoldernameToImport);
            string wFldDirImport = RemoteFoldersDir+"/"+FoldernameToImport;
            // Name of the sequence list produced by the grep below. It is also the file that is
            // fetched into the local temp directory.
            string wFilListeSequences = GetListSequencesFilename(FoldernameToImport);
            
            string sRet = AdxServer.CST_RESPONSE_OK;

            //* Creation of "_adxcreateuser.bat" file users tables et adx_sequence files
            //* Copy of file used.. if reference folder must be added, or if reference folder 
            //* must be modified since first creation
            sRet = GenerateUserScriptImportFolderUnix(wScriptsDirLoc, adx_createuser);
            // A failure to build the user-creation script stops generation before anything runs on
            // the server.
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                return sRet;
            }
            
            //* List creation Folder files
            //* Creation of a file containing the list of folder files, fileplat_xxx.doss
            sRet = GenerateFilplatImportFolderUnix(wScriptsDirLoc, wFilPlatFilename);
            // The table list has to exist before the sequence list is built, and any failure is
            // returned unchanged.
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                return sRet;
            }

            //* List creation Folder sequences
            //* Creation of a file containing the list of folder sequences fileseqlist_xxx.seq
            string sCmd = "cd " + wFilPlatDirLoc + "\n"
                          + "grep -n \"[0-9]\" *.seq > "
                          + wFilListeSequences;
            // The "\n" makes cd apply to the grep. grep -n "[0-9]" keeps the lines that contain a
            // digit, prefixed by "file:line:", for example "TAB1.seq:1:1500". That is the format
            // FetchSequenceValue parses.
            sRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(sCmd, out string sOutputString, out string sErrorString);

            if (sRet != AdxServer.CST_RESPONSE_OK || sErrorString != string.Empty)
            {
                // This retry runs for any failure, without the platform or root checks used in
                // CleanApplicationFiles.
                TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                sRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(sCmd, true, out sOutputString, out sErrorString); // we want to see stderr file content
                if (sRet != AdxServer.CST_RESPONSE_OK || sErrorString != string.Empty)
                {
                    TraceHelper.Error("Error while creating tables list for folder to import : "
                        + sRet + ". (LibAdm.GenScriptsImportFolderUnix)"
                        + Config.LocalPlatformBr 
                        + sErrorString);
                        return sRet;
                }
            }
            else
            {
                // Logged only when the first attempt succeeds. A successful sudo retry goes on
                // without this message.
                TraceHelper.Info("Tables sequences list for folder to import created. ");
            }

            // The client timeout is reset before the transfer, again on failure and again after
            // success.
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            // Get file containing sequences tables list for folder to import
            sRet = AdxAdmSolution.AdxSadfsqCli.GetFile(wFilPlatDirLoc + AdxAdmSolution.AdxSadfsqCli.PfSeparator + wFilListeSequences,
                                        wScriptsDirLoc + Config.LocalPlatformSep + wFilListeSequences);
            // The status is compared with the literal "OK" after upper-casing. A null status
            // counts as a failure.
            if (sRet?.ToUpper() != "OK")
            {
                AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                TraceHelper.Error("Error while retrieving tables sequences list for folder to import : " + sRet
                    + ". (LibAdm.GenScriptsImportFolderUnix)");
                return sRet;
            }


            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            // script to modify seq files to be able to use uxadsad -q parameter
            sRet = GenerateSequencesSqlScriptImportFolder(wScriptsDirLoc);
            // Generation of the SQL sequence script must succeed before the shell script that uses
            // it is generated.
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                return sRet;
            }            
            
            // _adxsequencesmodif.sh generation
            sRet = GenerateSequencesScriptImportFolderUnix(wScriptsDirLoc, GetSequenceFilename(FoldernameToImport, ""));
            // GetSequenceFilename with an empty extension gives the base name used here and in the
            // transfer. The ".sh" form is used for chmod below.
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                return sRet;
            }





            //***************
            //* Scripts copy to X3 folder
            //* nohup_adxcreateuser_importfolder.sh
            //* adxcreateuser_importfolder.sh
            //* adxsequencesmodif_importfolder.sh
            //* adxloadfolder_importfolder.sh
            //***************
            sRet = TransferScriptsImportFolderUnix(wScriptsDirLoc, wFilPlatDirLoc, adx_createuser, GetSequenceFilename(FoldernameToImport, ""));

            // A failed transfer stops generation before the rights or the ini file are set.
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                return sRet;
            }

            // adxsequencesmodif_importfolder.sh gets execution rights
            sCmd = "chmod 775 " + wFilPlatDirLoc + "/" + GetSequenceFilename(FoldernameToImport, ".sh");

            // 775 gives owner and group read, write and execute, and others read and execute. A
            // failure here is only logged, and generation continues.
            sRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(sCmd, out sOutputString, out sErrorString);
            if (sRet != AdxServer.CST_RESPONSE_OK || sErrorString != string.Empty)
            {
                TraceHelper.Error("Error while granting rights on file "
                    + GetSequenceFilename(FoldernameToImport, ".sh")+ " : " + sRet
                    + ". (LibAdm.GenScriptsImportFolderUnix)"
                    + Config.LocalPlatformBr 
                    + sErrorString);
            }


            //* Generation of application instance initialization file editing.ini
            sRet = GenerateAplIniImportFolder(AdxAdmSolution.AdxSadfsqCli.PfSeparator, wFldDirImport);
            // Uses the client's PfSeparator, whereas the NT path passes a fixed backslash.
            if (sRet != AdxServer.CST_RESPONSE_OK)
            {
                return sRet;
            }

            
            //********************************************
            //* Files .users and .passwd emptying. Commands touch if the file doesn't exist create one, if exists update it's date
            //********************************************
            sCmd = "touch " + wFldDirImport + "/.users\n";
            // Unlike "type NUL >" in the NT path, touch keeps the content of existing files and
            // only creates the missing ones.
            sCmd += "touch " + wFldDirImport + "/.passwd\n";

            sRet = AdxAdmSolution.AdxSadfsqCli.RunCmd(sCmd, out string sOutputString2, out string sErrorString2);
            // The method returns CST_RESPONSE_OK whether or not the touch or its sudo retry
            // succeeded.
            if (sRet != AdxServer.CST_RESPONSE_OK )
            {
                TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                sRet = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(sCmd, true, out sOutputString, out sErrorString); // we want to see stderr file content
            }
            return AdxServer.CST_RESPONSE_OK;
        }
        #region Utils
        /// <summary>
        /// Return SVG folder path using path separator in entry.
        /// </summary>
        /// <returns> Path to the WSVG folder</returns>
        private string GetSVGFolderPath(string pfSeparator)
        {
            // A null or empty separator defaults to a backslash. For example, RemoteFoldersDir
            // "/srv/folders", FoldernameToImport "DEMO" and FolderImportData "DATA" with "/" give
            // "/srv/folders/DEMO/DATA".
            if (string.IsNullOrEmpty(pfSeparator)) pfSeparator = "\\";
            // windows adds a [scV]:\SADFSQ_RUNTIME\folders directory to the other parameters returned here
            var wFilPlatDirLoc = RemoteFoldersDir + pfSeparator + FoldernameToImport + pfSeparator + FolderImportData;

            // A non-empty FolderFullPath replaces the computed path entirely, and the separator
            // argument is not applied to it.
            if (!string.IsNullOrEmpty(FolderFullPath)) wFilPlatDirLoc = FolderFullPath;
            return wFilPlatDirLoc;
        }
        #endregion
    }
}
