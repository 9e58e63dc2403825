using System;
using BeldeLix.Console.Resources.Configuration;

namespace BeldeLix.Console.Comm
{
    /// <summary>The runtime a solution runs, with what its host needs.</summary>
    public class RuntimeDefinition
    {
        public RuntimeDefinition(Config cfg)
        {
            Requirements = new RuntimeRequirements(cfg);
        }

        public RuntimeRequirements Requirements { get; }
    }

    /// <summary>The host requirements of the runtimes, from the settings.</summary>
    public class RuntimeRequirements
    {
        /// <summary>Module parameter: the least version of the PowerShell SqlServer module.</summary>
        public const string CST_PSMODULES_MINVERSION_KEY = "requirements.powershell.modules.minversion";

        private readonly Config _cfg;

        public RuntimeRequirements(Config cfg)
        {
            _cfg = cfg;
        }

        /// <summary>The requirement of that runtime version: "<key>.R096" when set, else "<key>".</summary>
        public RuntimeRequirement GetRequirement(string runtimeVersion)
        {
            string key = _cfg.GetModuleParameter(CST_PSMODULES_MINVERSION_KEY);
            string version = runtimeVersion?.Split('.')[0].ToUpper();
            return new RuntimeRequirement(_cfg.GetValue(key + "." + version) ?? _cfg.GetValue(key));
        }
    }

    public class RuntimeRequirement
    {
        public RuntimeRequirement(string powershellModulesMinVersion)
        {
            PowershellModulesMinVersion = powershellModulesMinVersion;
        }

        public string PowershellModulesMinVersion { get; }
    }

    public static class RequirementHelper
    {
        /// <summary>The public name of a SQL Server release from its major version (15 gives 2019).</summary>
        public static string GetPublicSQLVersion(Version version)
        {
            switch (version.Major)
            {
                case 10: return "2008";
                case 11: return "2012";
                case 12: return "2014";
                case 13: return "2016";
                case 14: return "2017";
                case 15: return "2019";
                case 16: return "2022";
                default: return version.ToString();
            }
        }
    }
}
