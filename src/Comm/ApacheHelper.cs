using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using BeldeLix.Console.AdxComponents;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;

namespace BeldeLix.Console.Comm
{
    /// <summary>The web server of the application host: its version, its port, its advanced parameters.</summary>
    public class ApacheHelper
    {
        /// <summary>Parameters application.http.mpm.&lt;Directive&gt; set that directive in httpd.conf.</summary>
        private const string MpmParameterPrefix = "application.http.mpm.";

        private readonly MonitoredMemoryTrace _trace;
        private readonly IAdxAdmin _adxAdmin;

        public ApacheHelper(MonitoredMemoryTrace trace, IAdxAdmin adxAdmin)
        {
            _trace = trace;
            _adxAdmin = adxAdmin;
        }

        /// <summary>Runs the server's "-v" on the host: its output in apacheVersionDesc, its errors in warningMessage.</summary>
        public string GetApacheVersionDesc(out string apacheVersionDesc, out string warningMessage, string apacheDir, string pfSeparator)
        {
            string httpd = apacheDir + pfSeparator + "bin" + pfSeparator + "httpd";
            string cmd = pfSeparator == "/"
                ? "if [ -x \"" + httpd + "\" ]; then \"" + httpd + "\" -v; elif command -v httpd >/dev/null; then httpd -v; else apache2 -v; fi"
                : "\"" + httpd + ".exe\" -v";
            return _adxAdmin.AdxSadfsqCli.RunCmd(cmd, out apacheVersionDesc, out warningMessage);
        }

        /// <summary>"Apache/2.4.57" gives "Apache2.4" and minor 4; an unreadable description keeps the defaults.</summary>
        public string GetApacheVersion(string defaultVersion, ref int apacheMinorVersion, string apacheVersionDesc)
        {
            Match version = Regex.Match(apacheVersionDesc ?? string.Empty, @"Apache/(\d+)\.(\d+)");
            if (!version.Success)
                return defaultVersion;
            apacheMinorVersion = int.Parse(version.Groups[2].Value);
            return "Apache" + version.Groups[1].Value + "." + version.Groups[2].Value;
        }

        /// <summary>The port of the first Listen line of the httpd.conf fetched into localTempPath, else WNG_HTTP_PORT.</summary>
        public string FetchHttpPort(string apacheDir, string localTempPath)
        {
            foreach (string line in File.ReadAllLines(localTempPath + Config.LocalPlatformSep + "httpd.conf"))
            {
                Match listen = Regex.Match(line, @"^\s*Listen\s+(?:\S*:)?(\d+)");
                if (listen.Success)
                    return listen.Groups[1].Value;
            }
            _trace.Error("No Listen line in the httpd.conf of " + apacheDir + ". (ApacheHelper.FetchHttpPort)");
            return "WNG_HTTP_PORT";
        }

        /// <summary>
        /// Writes each application.http.mpm.&lt;Directive&gt; parameter of the component as
        /// "&lt;Directive&gt; &lt;value&gt;" in httpd.conf, in place of the directive's former lines.
        /// Returns isError, set when the file can't be rewritten.
        /// </summary>
        public bool ApacheAdvancedParams(string httpdConfFilePath, bool isError, IAdxComponent appComponent, string lineBreak)
        {
            try
            {
                var lines = File.ReadAllLines(httpdConfFilePath).ToList();
                foreach (XmlNode parameter in appComponent.ToXml().DocumentElement.ChildNodes)
                {
                    if (!parameter.Name.StartsWith(MpmParameterPrefix) || string.IsNullOrEmpty(parameter.InnerText))
                        continue;
                    string directive = parameter.Name.Substring(MpmParameterPrefix.Length);
                    lines.RemoveAll(l => Regex.IsMatch(l, @"^\s*" + Regex.Escape(directive) + @"\s", RegexOptions.IgnoreCase));
                    lines.Add(directive + " " + parameter.InnerText);
                }
                File.WriteAllText(httpdConfFilePath, string.Join(lineBreak, lines) + lineBreak);
                return isError;
            }
            catch (Exception ex)
            {
                _trace.Warning("Apache advanced parameters not written: " + ex.Message + ". (ApacheHelper.ApacheAdvancedParams)");
                return true;
            }
        }
    }
}
