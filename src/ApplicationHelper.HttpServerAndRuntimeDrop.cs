/*
 * Removes a solution's Apache alias from the remote httpd.conf and restarts Apache, drops the main
 * runtime through a RuntimeConfigurator, and builds the alias block that configuration appends.
 * UnconfigureHttpServer downloads httpd.conf to a local temp path and hands it to CleanHttpConf,
 * which strips the marked solution section and any MPM section. It then writes the file back,
 * falling back to a sudo copy on UNIX, and calls RestartApache. AddApacheAlias writes the same
 * START/END marker text that CleanHttpConf searches for, so both must keep the marker format and
 * SolutionName in step. Results travel as status strings: the response-OK constant or WNG_/ERR_
 * codes.
 */
using System;
using System.IO;
using System.Xml;

using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Comm.Server;
using BeldeLix.Console.Resources.Data;
using BeldeLix.Console.Traces;
using BeldeLix.Console.Modules.Interfaces;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Resources;
using BeldeLix.Console.Resources.Configuration;

namespace BeldeLix.Console.Solution.Configurators
{
	/// <summary>
	/// Solution application configurator
	/// </summary>
	public partial class ApplicationHelper : ConfiguratorHelper
	{
        #region Local Http Server
        /// <summary>
        /// Désinstalle la configuration du serveur Web.
        /// <returns>true = OK, false = Erreur</returns>
        /// </summary>
        private string UnconfigureHttpServer()
        {
      // The local copy sits in the temp script directory and is edited in place. The remote file
      // is only overwritten after CleanHttpConf has found a complete section.
      string wLocalHttpdConfFile = GetLocalTempScriptPath(false) + Config.LocalPlatformSep + "httpd.conf";
      string wServiceName = "Apache2";
      // Default used when the version lookup fails; GetApacheVersion can replace both this and the
      // service name.
      int wApacheMinorVersion = 4;
      // Collects non-fatal problems. If any step sets it, the method ends with
      // WNG_UNCONFIGURE_HTTP instead of the OK constant.
      bool wWarning = false;

      IAdxComponent wAdxCompApplication = CAdxComponentFactory.GetAdxComponentFromType("APPLICATION", true, Cfg);
      wAdxCompApplication.FromXml(XmlComposantApplication);

      ApacheHelper wApacheHelper = new ApacheHelper(TraceHelper, AdxAdmSolution);

      // Without an Apache directory there is nothing to clean. This counts as a warning only when
      // the application component says Apache is used; otherwise it is reported as success.
      if (string.IsNullOrEmpty(ApacheDir))
      {
        string wMessage = "Apache directory hasn't been configured. Http unconfiguration skipped. " + Config.LocalPlatformBr
          + "Parameter application.http.apachedir: " + (string.IsNullOrEmpty(wAdxCompApplication.GetStringValue("application.http.apachedir")) ? "empty" : wAdxCompApplication.GetStringValue("application.http.apachedir"))
          + ", application.http.useapache: " + wAdxCompApplication.GetStringValue("application.http.useapache") + Config.LocalPlatformBr;
        if (wAdxCompApplication.GetBoolValue("application.http.useapache"))
        {
          TraceHelper.Warning(wMessage);
          return "WNG_UNCONFIGURE_HTTP";
        }
        TraceHelper.Info(wMessage);
        return AdxServer.CST_RESPONSE_OK;
      }

      // récupération de la version d apache
      string wApacheVersionDesc;
      string wWarningMsg;
      // A failed lookup or a non-empty warning message only raises the warning flag. The method
      // carries on with the default service name "Apache2".
      string wReturn = wApacheHelper.GetApacheVersionDesc(out wApacheVersionDesc, out wWarningMsg, ApacheDir, AdxAdmSolution.AdxSadfsqCli.PfSeparator);
      if (wReturn != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(wWarningMsg))
      {
        string wError = "Error while retrieving Apache version " + wServiceName + " on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + " : " + wReturn + ". (LibAdm.ConfigureHttpServer)" + Config.LocalPlatformBr
          + wWarningMsg;
        TraceHelper.Warning(wError);
        wWarning = true;
      }
      else
      {
        // The name returned here is the one RestartApache stops and starts on Windows.
        wServiceName = wApacheHelper.GetApacheVersion(wServiceName, ref wApacheMinorVersion, wApacheVersionDesc);
      }

      // This reassigns the ApacheDir property itself, so later joins avoid a doubled separator.
      // For example, "/opt/apache/" becomes "/opt/apache" before "/conf/httpd.conf" is appended.
      if (ApacheDir.EndsWith(AdxAdmSolution.PfSeparator))
        ApacheDir = ApacheDir.Substring(0, ApacheDir.Length - 1);

		  //remote file copy - start
		  string wRemoteHttpdConfFile = ApacheDir + AdxAdmSolution.PfSeparator + "conf" + AdxAdmSolution.PfSeparator + "httpd.conf";

		  // Looks first under conf/ in ApacheDir, then in ApacheDir itself. If neither file
		  // exists, the method returns before anything is downloaded or changed.
		  wReturn = AdxAdmSolution.AdxSadfsqCli.IsFileExist(wRemoteHttpdConfFile);
		  if (wReturn != AdxServer.CST_RESPONSE_OK)
		  {
			  // try again with "httpd.conf" in the root of the Apache directory...
			  wRemoteHttpdConfFile = ApacheDir + AdxAdmSolution.PfSeparator + "httpd.conf";
			  wReturn = AdxAdmSolution.AdxSadfsqCli.IsFileExist(wRemoteHttpdConfFile);
			  if (wReturn != AdxServer.CST_RESPONSE_OK)
			  {
				  TraceHelper.Error("Could not find file " + wRemoteHttpdConfFile + " : " + wReturn + ". (LibAdm.UnconfigureHttpServer)");
				  return "WNG_CANT_UNCONFIGURE_HTTP";
			  }
		  }

      // Downloads to the same local path that CleanHttpConf rewrites in place.
      wReturn = AdxAdmSolution.AdxSadfsqCli.GetFile(wRemoteHttpdConfFile, wLocalHttpdConfFile);
      if (wReturn != AdxServer.CST_RESPONSE_OK)
      {
        TraceHelper.Error("Could not read file " + wRemoteHttpdConfFile + " : " + wReturn + ". (LibAdm.UnconfigureHttpServer)");
        return "WNG_CANT_UNCONFIGURE_HTTP";
      }
      else
      {
        TraceHelper.Info("File " + wRemoteHttpdConfFile + " retrieved.");
      }

      // Keeps an untouched local copy beside the one about to be edited, replacing any earlier
      // .bak.
      File.Copy(wLocalHttpdConfFile, wLocalHttpdConfFile + ".bak", true);

      // A true result means the START marker for this solution was seen but no matching END line
      // followed. In that case the remote file is not overwritten.
      if (CleanHttpConf(wLocalHttpdConfFile, ref wWarning, wAdxCompApplication))
      {
        TraceHelper.Error("Could not find end of section #A_D_O_N_I_X_Solution_Alias_END : " + SolutionName + " # (LibAdm.UnconfigureHttpServer)" + Config.LocalPlatformBr);
        return "WNG_CANT_UNCONFIGURE_HTTP";
      }

		  //remote file copy
		  wReturn = AdxAdmSolution.AdxSadfsqCli.CopyFile(wLocalHttpdConfFile, wRemoteHttpdConfFile);
		  if (wReturn != AdxServer.CST_RESPONSE_OK)
		  {
			  // in UNIX case, needs to put this modified file in runtime Temp folder, then
			  // - if login user has been configured as a sudoer, try to launch a copy file
			  // - if not ask to launch manually : copy tempfile from runtime tmp dir to program dir with windows explorer
			  // with sudo
			  string wRuntimeTmpDir = GetX3RuntimeTmpDir("/") + "/httpd.conf";
			  // The sudo route is tried only on UNIX when the remote user is not root. The user
			  // check goes through the solution client, but the copy and cp run through the
			  // AdxAdmAdxInstall client.
			  if (RuntimePlatform?.ToUpper() == "UNIX" && !AdxAdmSolution.AdxSadfsqCli.GetExecutionUser().Equals("root"))
			  {
				  TraceHelper.Warning("Retrying as sudoer (" + AdxAdmAdxInstall.AdxSadfsqCli.GetExecutionUser() + ")...");
				  // The cp runs only when this copy succeeded, and its result then reaches the
				  // check below.
				  wReturn = AdxAdmAdxInstall.AdxSadfsqCli.CopyFile(wLocalHttpdConfFile, wRuntimeTmpDir);

				  string wResult;
				  string wError;
				  // Each single quote in a path becomes '\'' so that the path stays one shell
				  // word. For example, a/b'c is passed as 'a/b'\''c'.
				  if (wReturn == AdxServer.CST_RESPONSE_OK)
					  wReturn = AdxAdmAdxInstall.AdxSadfsqCli.RunUnixCmd("cp" + " '" + wRuntimeTmpDir.Replace("'", "'\\''") + "' '" + wRemoteHttpdConfFile.Replace("'", "'\\''") + "'", true, out wResult, out wError);
			  }

			  // Reached when the plain copy failed outside the sudo case, or when the sudo copy or
			  // cp failed. The manual instructions then point to whichever file was prepared.
			  if (wReturn != AdxServer.CST_RESPONSE_OK)
			  {
				  TraceHelper.Error("Error when sending file " + wRemoteHttpdConfFile + " on application server " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ": " + wReturn + ". (LibAdm.UnconfigureHttpServer)");
				  TraceHelper.Warning("Apache configuration file '" + wRemoteHttpdConfFile + "' couldn't be saved on server " + AdxAdmSolution.AdxSadfsqCli.GetHostName());
				  if (RuntimePlatform?.ToUpper() == "UNIX")
				  {
					  TraceHelper.Warning("You can copy the file manually from " + wRuntimeTmpDir + " to " + wRemoteHttpdConfFile + " with the following command: ");
					  TraceHelper.Warning("sudo cp " + wRuntimeTmpDir + " " + wRemoteHttpdConfFile);
				  }
				  else
				  {
					  TraceHelper.Warning("You can copy the file manually from " + wLocalHttpdConfFile + " to " + wRemoteHttpdConfFile);
				  }
				  TraceHelper.Warning("Please restart the httpd service after editing the configuration file");
				  if (RuntimePlatform?.ToUpper() == "UNIX")
				  {
					  TraceHelper.Warning("sudo systemctl restart httpd");
				  }
				  return "WNG_CANT_UNCONFIGURE_HTTP";
			  }
		  }

		  //redémarrage service Apache
		  if (!RestartApache(wServiceName)) wWarning = true;

      // A failed restart only downgrades the result to a warning, because the cleaned
      // configuration is already on the server.
      if (!wWarning)
      {
        TraceHelper.Info("Apache web publication server unconfigured with success.");
        return AdxServer.CST_RESPONSE_OK;
      }
      TraceHelper.Info("Apache web publication server unconfigured with warnings. (LibAdm.UnconfigureHttpServer)");
      return "WNG_UNCONFIGURE_HTTP";
    }

    /// <summary>
    /// Nettoie le fichier httpd.conf des définitions de la solution
    /// </summary>
    /// <param name="localHttpdConfFile">chemin du fichier httpd.conf local</param>
    private bool CleanHttpConf(string localHttpdConfFile, ref bool isWarning, IAdxComponent adxAppliComp)
    {
      // The input moves to a .tmp copy so that the original path can be rebuilt by the writer.
      // After the delete, the appending StreamWriter starts from an empty file.
      File.Copy(localHttpdConfFile, localHttpdConfFile + ".tmp", true);
      File.Delete(localHttpdConfFile);

      // Stays true while inside this solution's section. Its final value is the return value, so
      // it is still true when the END marker never appeared.
      bool wSolutionAliasFound = false;

      using (StreamReader sr = new StreamReader(localHttpdConfFile + ".tmp", Codage_8859_1))
      {
        using (StreamWriter sw = new StreamWriter(localHttpdConfFile, true, Codage_8859_1))
        {
          // Unlike the solution section, the MPM section is removed without any solution name in
          // its marker.
          bool wMpmModuleFound = false;
          while (sr.Peek() != -1)
          {
            string wLine = sr.ReadLine();

            // This is a substring match, so a marker counts wherever it appears on the line.
            if (wLine.IndexOf("#A_D_O_N_I_X_Solution_Alias_START : " + SolutionName + " #") != -1)
              wSolutionAliasFound = true;

            if (wLine.IndexOf("A_D_O_N_I_X_MPM_START") != -1)
              wMpmModuleFound = true;

            // The END line is blanked and the flag cleared before the write test, so it is written
            // as an empty line rather than dropped. For example, the lines x, START, alias, END, y
            // come out as x, an empty line, y.
            if (wSolutionAliasFound && wLine.IndexOf("#A_D_O_N_I_X_Solution_Alias_END : " + SolutionName + " #") != -1)
            {
              wSolutionAliasFound = false;
              wLine = string.Empty;
            }

            // The MPM END line is blanked the same way, even when no MPM START was seen before it.
            if (wLine.IndexOf("A_D_O_N_I_X_MPM_END") != -1)
            {
              wMpmModuleFound = false;
              wLine = string.Empty;
            }

            // Lines are rejoined with the remote platform's line break, so line endings match the
            // server rather than the local machine.
            if (!wSolutionAliasFound && !wMpmModuleFound)
              sw.Write(wLine + AdxAdmSolution.AdxSadfsqCli.PfBreakRow);
          }
        }
      }

      // When the END marker never came, every line from START to the end of the file has been left
      // out, and the method returns true.
      File.Delete(localHttpdConfFile + ".tmp");
      return wSolutionAliasFound;
    }

    /// <summary>
    /// Restart the Apache service on a Windows platform.
    /// <param name="wServiceName">service name</param>
    /// </summary>
    private bool RestartApache(string wServiceName)
    {
      // Each failed step sets wSuccess to false. Platforms other than WIN32, WIN64 and UNIX
      // return true without restarting anything.
      bool wSuccess = true;
	    string wParams;
	    string wResult;
	    string wReturn;
	    string wError;

      // A null RuntimePlatform gives null here, which matches no case, so the method returns true.
      switch (RuntimePlatform?.ToUpper())
      {
        case "WIN32":
        case "WIN64":
          // Restart service
          // ----> Stop Apache and change the configuration
          wParams = "net stop" + " " + wServiceName;
          // A non-empty error output counts as failure even when the command reports OK. A failed
          // stop still goes on to attempt the start.
          wReturn = AdxAdmSolution.AdxSadfsqCli.RunCmd(wParams, out wResult, out wError);
          if (wReturn != AdxServer.CST_RESPONSE_OK || wError != string.Empty)
          {
            TraceHelper.Warning("Error while stopping MS Windows service '" + wServiceName + "' on  " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + " : " + wReturn + ". (LibAdm.ConfigureHttpServer)" + Config.LocalPlatformBr + wError);
            wSuccess = false;
          }
          else
          {
            TraceHelper.Info("MS Microsoft Service '" + wServiceName + "' stopped on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ". ");
          }

          // ----> Start
          wParams = "net start" + " " + wServiceName;
          wReturn = AdxAdmSolution.AdxSadfsqCli.RunCmd(wParams, out wResult, out wError);
          if (wReturn != AdxServer.CST_RESPONSE_OK || wError != string.Empty)
          {
            TraceHelper.Warning("Error while starting MS Windows service '" + wServiceName + "' on  " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + " : " + wReturn + ". (LibAdm.ConfigureHttpServer)" + Config.LocalPlatformBr + wError);
            wSuccess = false;
          }
          else
          {
	          TraceHelper.Info("MS Windows Service '" + wServiceName + "' started on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ". ");
          }
          break;
        case "UNIX":
	        // Try as sudoer
            string wParamsUnixCmd = "systemctl restart httpd";
            // The first attempt runs without sudo (false), and the same command is retried with
            // sudo only if that fails.
            wReturn = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(wParamsUnixCmd, false, out wResult, out wError);
            if (!wReturn.Equals(AdxServer.CST_RESPONSE_OK) || !string.IsNullOrEmpty(wError))
            {
                TraceHelper.Warning(wError);
                TraceHelper.Warning("Retrying as sudoer (" + AdxAdmSolution.AdxSadfsqCli.GetExecutionUser() + ") ...");
                wReturn = AdxAdmSolution.AdxSadfsqCli.RunUnixCmd(wParamsUnixCmd, true, out wResult, out wError);
                if (!wReturn.Equals(AdxServer.CST_RESPONSE_OK) || !string.IsNullOrEmpty(wError))
                {
                    TraceHelper.Debug("Command failed: " + wParamsUnixCmd + "  Error: " + wError);
                    TraceHelper.Warning("Error while restart service " + wServiceName + " : " + wReturn + ". (LibAdm.ConfigureHttpServer)" + Config.LocalPlatformBr + wError);
                    TraceHelper.Warning("Apache server listener should be restarted manually on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ". " + Config.LocalPlatformBr + "ex: '" + wParamsUnixCmd + "' ");
                    wSuccess = false;
                }
            }

            // Logs success if either attempt ended with OK and no error output.
            if (wReturn.Equals(AdxServer.CST_RESPONSE_OK) && string.IsNullOrEmpty(wError))
            {
                TraceHelper.Info("Service '" + wServiceName + "' restarted on " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + ".");
            }
	        break;
      }
      return wSuccess;
    }
    #endregion

    #region Delete MainRuntime
    /// <summary>
    /// Supprime l'environnement d'exploitation de la solution
    /// </summary>
    private string DeleteMainRuntime()
    {
      RuntimeConfigurator wRuntimeAdxInstall;

      // Chemin local de dépôt de la config du runtime principal
      string wLocalPath = ResourceHelper.GetTempDirectory(Cfg) + Config.LocalPlatformSep + @"Components" + Config.LocalPlatformSep + this.RuntimeServer + "_" + this.X3RuntimeName + "_MAIN";
      // The per-runtime component folder under the temp directory is recreated empty on every
      // call.
      if (!Directory.Exists(wLocalPath))
        Directory.CreateDirectory(wLocalPath);
      else
      {
        Directory.Delete(wLocalPath, true);
        Directory.CreateDirectory(wLocalPath);
      }

	    try
      {
        // The server comes from the runtime component's servername node. A missing node throws,
        // which the catch below turns into ERR_ON_MAIN_RUNTIME_INSTALL.
        this.FolderRuntimeServer = ServerProvider.GetServer(this.XmlComposantRuntime.SelectSingleNode("module/component.runtime.servername").InnerText, Cfg);

        // créé le configurateur du runtime
        wRuntimeAdxInstall = new RuntimeConfigurator(AdxSolution, this.XmlComposantRuntime, this.XmlComposantApplication, new string[] { "/MAIN", "/DROP", FolderRuntimeServer.GetHostName(), FolderRuntimeServer.GetPort(), FolderRuntimeServer.GetUser(), FolderRuntimeServer.GetUser(), this.X3RuntimeName, this.SolutionName }, this.Ctrl, this.Cfg);
        // Forwards the runtime configurator's trace output to this helper's MonitorRuntimeTrace
        // handler.
        wRuntimeAdxInstall.ConfiguratorTrace.TraceWrited += MonitorRuntimeTrace;
        TraceHelper.Info("Execution order of runtime " + this.X3RuntimeName + " deletion ok. (LibAdm.DeleteMainRuntime)");

        wRuntimeAdxInstall.LaunchConfigurator();
      }
      catch (Exception)
      {
        // Any exception while resolving the server, building the configurator or launching it ends
        // here, and the progress XML is never read.
        TraceHelper.Error("Error in execution order of runtime " + this.X3RuntimeName + " deletion. (LibAdm.DeleteMainRuntime)");
	      return "ERR_ON_MAIN_RUNTIME_INSTALL";
      }

      // Each step status overwrites the result in order: ok leaves it unchanged, warn sets
      // [Warning], and every other value clears it. So ok,warn,ok gives a warning, warn,ko gives
      // an error, and an empty list gives OK.
      string wStatus = "[End]";
      XmlNodeList wXmlHistoryStatus = wRuntimeAdxInstall.XmlProgress.SelectNodes(@"/progress/step/status");
      foreach (XmlNode wXmlStatus in wXmlHistoryStatus)
      {
        if (wXmlStatus.InnerText == "ko")
        {
          wStatus = string.Empty;
          continue;
        }
        if (wXmlStatus.InnerText == "wait")
        {
          wStatus = string.Empty;
          continue;
        }
        if (wXmlStatus.InnerText == "run")
        {
          wStatus = string.Empty;
          continue;
        }
        if (wXmlStatus.InnerText == "warn")
        {
          wStatus = "[Warning]";
          continue;
        }
        if (wXmlStatus.InnerText == "ok")
        {
          continue;
        }
        wStatus = string.Empty;
        // A status outside the five known values counts like a failure, and its text is logged.
        TraceHelper.Error("Unknow status : \"" + wXmlStatus.InnerText + "\" (LibAdm.ConfigureMainRuntime)");
      }

      // Only the untouched initial marker yields OK. An empty status matches neither check and
      // falls through to the error return.
      if (wStatus.IndexOf("[End]") != -1)
      {
        TraceHelper.Info("Main runtime " + this.X3RuntimeName + " deleted from solution. (LibAdm.DeleteMainRuntime)");
        TraceHelper.Info("---------------------------------------------------------------------");
        TraceHelper.Info("Runtime " + this.X3RuntimeName + " setup finished with status : Ok");
        TraceHelper.Info("---------------------------------------------------------------------");
        return "OK";
      }
      if (wStatus.IndexOf("[Warning]") != -1)
      {
	      TraceHelper.Warning("Warning while deleting main runtime " + this.X3RuntimeName + ". (LibAdm.DeleteMainRuntime)");
        TraceHelper.Info("---------------------------------------------------------------------");
        TraceHelper.Info("Runtime " + this.X3RuntimeName + " setup finished with status : Warning");
        TraceHelper.Info("---------------------------------------------------------------------");
	      return "WNG_ON_MAIN_RUNTIME_DROP";
      }
      TraceHelper.Error("Error while deleting main runtime " + this.X3RuntimeName + ". (LibAdm.DeleteMainRuntime)");
      TraceHelper.Info("---------------------------------------------------------------------");
      TraceHelper.Info("Runtime " + this.X3RuntimeName + " setup finished with status : Error");
      TraceHelper.Info("---------------------------------------------------------------------");
      return "ERR_ON_MAIN_RUNTIME_DROP";
    }
    #endregion
    #region Apache Configuration
    /// <summary>
    /// Ajoute l'alias Http de la solution dans un fichier httpd.conf.
    /// </summary>
    /// <param name="localHttpdConfFile">Nom du fichier httpd.conf </param>
    /// <param name="apacheMinorVersion">Microversion du serveur apache</param>
    /// <param name="compBusObj">objet contenant les informations de la configuration du busobj</param>
    /// <returns>Text de la configuration de l'alias</returns>
    private string AddApacheAlias(string localHttpdConfFile, int apacheMinorVersion, ref IAdxComponent compBusObj, string platformBr)
    {
      // This overwrites the HttpAlias property on every call, for example "/Lornetro_S1" for
      // solution S1.
      HttpAlias = "/Lornetro_" + SolutionName;

      // The block is built in memory first so it can be both appended to the file and returned to
      // the caller.
      StringWriter wStringWr = new StringWriter();

      // The leading break keeps the block separate from whatever the file ended with.
      wStringWr.Write(platformBr);
      wStringWr.Write("#A_D_O_N_I_X_Solution_Alias_START : " + SolutionName + " #" + platformBr);
      wStringWr.Write("#" + platformBr);
      // The alias points at X3_PUB under RemoteFoldersDir, joined with the remote platform's
      // separator.
      wStringWr.Write("Alias \"" + HttpAlias + "\" \"" + this.RemoteFoldersDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "X3_PUB\"" + platformBr);

      // The break below stops after the first BUSOBJ component. If there is none, compBusObj is
      // left as the caller passed it and no proxy block is written.
      foreach (IAdxComponent wAdxCompCurrent in this.AdxSolution.Components)
      {
        if (wAdxCompCurrent.Family == "BUSOBJ")
        {
          compBusObj = wAdxCompCurrent;

          string newAlias = "/businessobjects/";
          wStringWr.Write("#" + platformBr);
          // The proxy modules are loaded only when mod_proxy is not already loaded.
          wStringWr.Write("<IfModule !mod_proxy.c>" + platformBr);
          wStringWr.Write("    LoadModule proxy_module modules/mod_proxy.so" + platformBr);
          wStringWr.Write("    LoadModule proxy_connect_module modules/mod_proxy_connect.so" + platformBr);
          wStringWr.Write("    LoadModule proxy_http_module modules/mod_proxy_http.so" + platformBr);
          wStringWr.Write("    LoadModule proxy_ftp_module modules/mod_proxy_ftp.so" + platformBr);
          wStringWr.Write("</IfModule>" + platformBr);
          wStringWr.Write("<IfModule mod_proxy.c>" + platformBr);
          // A non-blank version other than "R2" proxies under the solution alias to the backend
          // root, for example /Lornetro_S1/businessobjects/. Otherwise /businessobjects/ maps
          // straight through. The R2 comparison is not trimmed, so " R2" takes this branch.
          if (compBusObj.ContainsKey("busobj.cms.version") 
            && compBusObj.GetStringValue("busobj.cms.version") != "R2"
            && compBusObj.GetStringValue("busobj.cms.version").Trim() != string.Empty)
          {
            newAlias = HttpAlias + newAlias;

            wStringWr.Write("    <Location " + newAlias + ">" + platformBr);
            wStringWr.Write("        AddDefaultCharset Off" + platformBr);
            wStringWr.Write("        ProxyPass http://" + wAdxCompCurrent.ServerName + ":" + wAdxCompCurrent.GetStringValue("busobj.tomcat.port") + "/" + platformBr);
            wStringWr.Write("        ProxyPassReverse http://" + wAdxCompCurrent.ServerName + ":" + wAdxCompCurrent.GetStringValue("busobj.tomcat.port") + "/" + platformBr);
            // Rewrites cookie domains from the backend host:port to this host's name and HttpPort,
            // so the browser keeps the cookies on the proxied site.
            wStringWr.Write("        ProxyPassReverseCookieDomain \"" + wAdxCompCurrent.ServerName + ":" + wAdxCompCurrent.GetStringValue("busobj.tomcat.port") + "\" \"" + AdxAdmSolution.GetHostName() + ":" + this.HttpPort + "\"" + platformBr);
            wStringWr.Write("        ProxyPassReverseCookiePath \"/\" \"" + newAlias + "\"" + platformBr);
          }
          else
          {
            wStringWr.Write("    <Location " + newAlias + ">" + platformBr);
            wStringWr.Write("        AddDefaultCharset Off" + platformBr);
            // In this branch the public path and the backend path are both /businessobjects/.
            wStringWr.Write("        ProxyPass http://" + wAdxCompCurrent.ServerName + ":" + wAdxCompCurrent.GetStringValue("busobj.tomcat.port") + "/businessobjects/" + platformBr);
          }
          wStringWr.Write("    </Location>" + platformBr);
          wStringWr.Write("</IfModule>" + platformBr);
          wStringWr.Write("#" + platformBr);

          break;
        }
      }
      wStringWr.Write("#" + platformBr);
      wStringWr.Write("   <Directory \"" + this.RemoteFoldersDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "X3_PUB\">" + platformBr);
      wStringWr.Write("      Options FollowSymlinks MultiViews" + platformBr);
      wStringWr.Write("      AllowOverride None" + platformBr);
      // Only minor version 2 gets the Order/Allow access syntax. Any other value, including the
      // default 4 from UnconfigureHttpServer, gets Require all granted.
      if (apacheMinorVersion == 2)
      {
        wStringWr.Write("      Order allow,deny" + platformBr);
        wStringWr.Write("      Allow from all" + platformBr);
      }
      else
      {
        wStringWr.Write("      Require all granted" + platformBr);
      }
      wStringWr.Write("      AddType text/x-component .htc" + platformBr);
      // EnableSendfile Off is added only for UNIX runtimes.
      if (RuntimePlatform?.ToUpper() == "UNIX")
      {
        wStringWr.Write("      EnableSendfile Off" + platformBr);
      }
      wStringWr.Write("      AddDefaultCharset Off" + platformBr);

      wStringWr.Write("   </Directory>" + platformBr);
      wStringWr.Write("#" + platformBr);
      // The END marker must match the text CleanHttpConf looks for exactly, or a later
      // unconfiguration will not find the section's end.
      wStringWr.Write("#A_D_O_N_I_X_Solution_Alias_END : " + SolutionName + " #" + platformBr);

      // Appends to the local file only; the caller is responsible for sending it to the server.
      using (StreamWriter sw = new StreamWriter(localHttpdConfFile, true, Codage_8859_1))
      {
        sw.Write(wStringWr.ToString());
      }

      TraceHelper.Info("Solution alias added to file httpd.conf. (LibAdm.ConfigureHttpServer)");
      if (Config.GDEBUG)
      {
        TraceHelper.Debug("Temporary file httpd.conf written: " + localHttpdConfFile);
      }
      return wStringWr.ToString();
    }
    #endregion
  }
}
