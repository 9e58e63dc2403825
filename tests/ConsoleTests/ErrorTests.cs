/*
 * Each test starts from a freshly reset demo host and breaks a single input: the solution file, a
 * table file, /etc/services or adxinstalls.xml. It then runs a job and checks the failing step and
 * its error code. The last test calls UpdateAdxInstallsXml directly.
 */
using System.IO;
using Xunit;

namespace ConsoleTests
{
    /// <summary>The error paths that end a job in the code's own codes.</summary>
    [Collection("demo host")]
    public class ErrorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets the reset.
        /// </summary>
        public ErrorTests()
        {
            DemoHost.Reset();
        }

        [Fact]
        public void StartRefusesWrongArgumentsAndUnknownSolutions()
        {
            // Exit code 2 covers all three argument shapes here: a missing action, import with
            // only one name, and init with a bare -threads.
            Assert.Equal(2, DemoHost.Start("localhost", "DEMO").Exit);
            Assert.Equal(2, DemoHost.Start("localhost", "DEMO", "import", "SEED").Exit);
            Assert.Equal(2, DemoHost.Start("localhost", "DEMO", "init", "-threads").Exit);

            // A solution that is not listed gives exit code 1, not 2, and names the host in the
            // message.
            var (exit, output) = DemoHost.Start("localhost", "NOPE", "configure");
            Assert.Equal(1, exit);
            Assert.Contains("Solution NOPE is not listed on host localhost", output);
        }

        [Fact]
        public void UnknownDatabaseTypeFailsTheScriptsStep()
        {
            string solution = DemoHost.Root + "/solutions/DEMO/solution.xml";
            // Only the database type in solution.xml changes. The next Reset puts it back.
            File.WriteAllText(solution, File.ReadAllText(solution).Replace("AURORAPGSQL", "MYSQL"));

            var (exit, output) = DemoHost.Start("localhost", "DEMO", "configure");

            Assert.Equal(1, exit);
            Assert.Contains("[ko] Application scripts generation", output);
            Assert.Contains("ERROR: ERR_UNKNOWN_DATABASE_TYPE", output);
        }

        [Fact]
        public void TableThatValfilCannotMakeFailsTheLoadAndResetsTheRuntime()
        {
            // Without this table file the load fails with ERR_VALFIL_TEST, and the output reports
            // that the runtime status will be reset.
            File.Delete(DemoHost.Root + "/folders/X3/FILPLAT/BPARTNER.pgs");

            var (exit, output) = DemoHost.Start("localhost", "DEMO", "configure");

            Assert.Equal(1, exit);
            Assert.Contains("[ko] Data loading into database x3demo", output);
            Assert.Contains("ERROR: ERR_VALFIL_TEST", output);
            Assert.Contains("main runtime installation status will be reset", output);
        }

        [Fact]
        public void ServicesPortTakenByAnotherServiceFailsTheRuntimeStep()
        {
            // This test writes the real /etc/services, so it needs write access. The finally block
            // restores the saved text even when an assert fails.
            string services = File.ReadAllText("/etc/services");
            try
            {
                // Port 17000 is the one configure registers for X3RT, as JobTests checks, so this
                // entry makes it taken.
                File.WriteAllText("/etc/services", services + "other    17000/tcp\n");

                var (exit, output) = DemoHost.Start("localhost", "DEMO", "configure");

                Assert.Equal(1, exit);
                Assert.Contains("Port number 17000 is already used", output);
                Assert.Contains("[ko] Main runtime configuration", output);
            }
            finally
            {
                File.WriteAllText("/etc/services", services);
            }
        }

        [Fact]
        public void ComponentMissingFromAdxInstallsGivesKo()
        {
            string installs = DemoHost.Root + "/adxadmin/adxinstalls.xml";
            File.WriteAllText(installs, File.ReadAllText(installs).Replace("name=\"X3APP\"", "name=\"OTHER\""));

            // When the component is not found, the result is "KO", not an ERR_ code, and RuleTests
            // shows IsStatusNOTOK("KO") is false.
            Assert.Equal("KO", DemoHost.Helper("DEMO", "configure").UpdateAdxInstallsXml(null, "X3APP", "APPLICATION", "X3"));
        }
    }
}
