using System.Diagnostics;
using System.IO;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Solution.Configurators;
using BeldeLix.Console.Traces;
using Xunit;

namespace ConsoleTests
{
    /// <summary>
    /// The demo host of stubs/demo.sh, laid out afresh for each test, and the start run on it as a
    /// user runs it.
    /// </summary>
    public static class DemoHost
    {
        public const string Root = "/tmp/beldelix";

        public static void Reset()
        {
            Assert.Equal(0, Run("bash", Path.GetFullPath("../../../../../stubs/demo.sh") + " " + Root).ExitCode);
        }

        /// <summary>Runs console.exe's Main and returns its exit code with what it printed.</summary>
        public static (int Exit, string Output) Start(params string[] args)
        {
            var output = new StringWriter();
            System.Console.SetOut(output);
            System.Console.SetError(output);
            int exit = BeldeLix.Console.Program.Main(args);
            return (exit, output.ToString());
        }

        /// <summary>An ApplicationHelper filled as the start fills it.</summary>
        public static ApplicationHelper Helper(string solution, string action)
        {
            return BeldeLix.Console.Program.ReadSolution("localhost", solution, action, Config.Load(), new MonitoredMemoryTrace());
        }

        public static string Text(string path) => File.Exists(Root + path) ? File.ReadAllText(Root + path) : null;

        /// <summary>One value of the demo PostgreSQL.</summary>
        public static string Sql(string query)
        {
            Process psql = Run("psql", "-h localhost -U postgres -d x3demo -tAc \"" + query + "\"");
            return psql.StandardOutput.ReadToEnd().Trim();
        }

        public static Process Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["PGPASSWORD"] = "postgres";
            Process process = Process.Start(info);
            process.WaitForExit();
            return process;
        }
    }
}
