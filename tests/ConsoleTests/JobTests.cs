/*
 * Each test resets the demo host and runs the console's Main with one action on DEMO or DEMOBI. It
 * then checks the exit code, the progress lines, files under /tmp/beldelix, PostgreSQL roles and
 * rows, and /etc/services. Drop, import and init run configure first so there is something to act
 * on. The last test uses an ApplicationHelper without running a job.
 */
using System.IO;
using Xunit;

namespace ConsoleTests
{
    /// <summary>One test an action, each run through the start on the demo host.</summary>
    [Collection("demo host")]
    public class JobTests
    {
        public JobTests()
        {
            DemoHost.Reset();
        }

        [Fact]
        public void ConfigureSetsUpTheApplicationOnTheHost()
        {
            var (exit, output) = DemoHost.Start("localhost", "DEMO", "configure");

            Assert.Equal(0, exit);
            Assert.Contains("[ok] Database admin user creation", output);
            Assert.Contains("[ok] Data loading into database x3demo", output);
            // The runtime profile must export the folders directory as APPLIDIR.
            Assert.Contains("export APPLIDIR='/tmp/beldelix/folders'", DemoHost.Text("/runtime/.profile"));
            Assert.NotNull(DemoHost.Text("/folders/X3/X3APPLI.ini"));
            // string_agg sorted by name yields exactly these three roles, so an extra or missing
            // x3 role fails the test.
            Assert.Equal("x3,x3_adx,x3_adx_sys", DemoHost.Sql("select string_agg(rolname, ',' order by rolname) from pg_roles where rolname like 'x3%'"));
            Assert.Equal("x3", DemoHost.Sql("select nspname from pg_namespace where nspname = 'x3'"));
            Assert.Equal("1", DemoHost.Sql("select count(*) from x3.adxmisc"));
            Assert.Contains("Alias \"/Lornetro_DEMO\"", DemoHost.Text("/apache/conf/httpd.conf"));
            Assert.Contains("<component.application.installstatus>active<", DemoHost.Text("/adxadmin/adxinstalls.xml"));
            Assert.Contains("<application.http.alias>/Lornetro_DEMO<", DemoHost.Text("/solutions/DEMO/solution.xml"));
            // Assert.Single requires exactly one matching line, so a duplicate X3RT entry would
            // fail.
            Assert.Single(File.ReadAllLines("/etc/services"), line => line.StartsWith("X3RT    17000/tcp"));
        }

        [Fact]
        public void UpdateSendsX3NewAndCreatesNoUser()
        {
            var (exit, output) = DemoHost.Start("localhost", "DEMO", "update");

            Assert.Equal(0, exit);
            // Update has no admin user creation step and does not write _adxcreatex3.sh.
            Assert.DoesNotContain("Database admin user creation", output);
            Assert.NotNull(DemoHost.Text("/folders/X3/X3.new"));
            Assert.Null(DemoHost.Text("/folders/X3/FILPLAT/_adxcreatex3.sh"));
        }

        [Fact]
        public void DropRemovesTheSolutionFromTheHost()
        {
            Assert.Equal(0, DemoHost.Start("localhost", "DEMO", "configure").Exit);

            var (exit, output) = DemoHost.Start("localhost", "DEMO", "drop");

            Assert.Equal(0, exit);
            Assert.Contains("[ok] Main runtime deletion", output);
            // After drop, the runtime's profile and pid file are gone, as are the folder's ini and
            // .users files.
            Assert.Null(DemoHost.Text("/runtime/.profile"));
            Assert.Null(DemoHost.Text("/runtime/adxd.pid"));
            Assert.Null(DemoHost.Text("/folders/X3/X3APPLI.ini"));
            Assert.Null(DemoHost.Text("/folders/X3/.users"));
            Assert.DoesNotContain("Lornetro_DEMO", DemoHost.Text("/apache/conf/httpd.conf"));
            Assert.Contains("<component.application.installstatus>idle<", DemoHost.Text("/adxadmin/adxinstalls.xml"));
            Assert.Null(DemoHost.Text("/solutions/DEMO/solution.xml"));
            // The solution's record must also disappear from solutions.xml.
            Assert.DoesNotContain("\"DEMO\"", DemoHost.Text("/adxadmin/solutions.xml"));
        }

        [Fact]
        public void BiApplicationOnlyConfiguresAndDeletesTheMainRuntime()
        {
            var (exit, output) = DemoHost.Start("localhost", "DEMOBI", "configure");
            Assert.Equal(0, exit);
            // The last "Progress:" header plus 43 characters covers exactly "Progress:\n  [ok]
            // Main runtime configuration" (9+1+2+4+1+26). So the first step after that header must
            // be the main runtime.
            Assert.EndsWith("Progress:\n  [ok] Main runtime configuration", output.Substring(0, output.LastIndexOf("Progress:") + 43).Replace("\r", ""));

            (exit, output) = DemoHost.Start("localhost", "DEMOBI", "drop");
            Assert.Equal(0, exit);
            // For the BI application, drop's progress must list main runtime deletion as its own
            // line, and there is no files cleaning step.
            Assert.Contains("Progress:\n  [ok] Main runtime deletion\n", output.Replace("\r", ""));
            Assert.DoesNotContain("Application files cleaning", output);
        }

        /// <summary>
        /// The threads value is "0" and then "2".
        /// </summary>
        [Theory]
        [InlineData("0")]
        [InlineData("2")]
        public void ImportLoadsTheFolderBackup(string threads)
        {
            Assert.Equal(0, DemoHost.Start("localhost", "DEMO", "configure").Exit);

            var (exit, output) = DemoHost.Start("localhost", "DEMO", "import", "SEED", "SVG", "-threads", threads);

            Assert.Equal(0, exit);
            Assert.Contains("[ok] Folder import SEED : Folder definition generation", output);
            // The _valfilmanager.import.ps1 script appears in the output only when threads is not
            // "0".
            Assert.Equal(threads != "0", output.Contains("_valfilmanager.import.ps1"));
            Assert.NotNull(DemoHost.Text("/folders/SEED/FIL/SORDER.srf"));
            // After import the table has its .srf file and no .dat file.
            Assert.Null(DemoHost.Text("/folders/SEED/FIL/SORDER.dat"));
            Assert.Equal("seed,seed_adx", DemoHost.Sql("select string_agg(rolname, ',' order by rolname) from pg_roles where rolname like 'seed%'"));
        }

        [Fact]
        public void ImportRerunStartsFromFreshTracesAndDropsTheFolderViews()
        {
            Assert.Equal(0, DemoHost.Start("localhost", "DEMO", "configure").Exit);
            Assert.Equal(0, DemoHost.Start("localhost", "DEMO", "import", "SEED", "SVG").Exit);
            // These plant an earlier load's trace and a leftover view pair, to check that a rerun
            // neither echoes the old trace nor keeps the view.
            File.WriteAllText(DemoHost.Root + "/folders/SEED/FIL/SORDER.tra", "Error: line of the earlier load\n");
            File.WriteAllText(DemoHost.Root + "/folders/SEED/FIL/OLDVIEW.viw", "");
            File.WriteAllText(DemoHost.Root + "/folders/SEED/FIL/OLDVIEW.srf", "");

            var (exit, output) = DemoHost.Start("localhost", "DEMO", "import", "SEED", "SVG");

            Assert.Equal(0, exit);
            Assert.Contains("[ok] Folder import SEED : Data loading into database x3demo", output);
            Assert.DoesNotContain("earlier load", output);
            Assert.DoesNotContain("Error launching database cleaning script file", output);
            Assert.Null(DemoHost.Text("/folders/SEED/FIL/OLDVIEW.srf"));
        }

        [Fact]
        public void InitStartsTheStoppedRuntimeAndInitialisesTheSupervisor()
        {
            Assert.Equal(0, DemoHost.Start("localhost", "DEMO", "configure").Exit);
            // This kills the process whose id is stored in runtime/adxd.pid, so init finds the
            // runtime stopped.
            DemoHost.Run("sh", "-c \"kill $(cat " + DemoHost.Root + "/runtime/adxd.pid)\"");

            var (exit, output) = DemoHost.Start("localhost", "DEMO", "init");

            Assert.Equal(0, exit);
            Assert.Contains("Runtime service X3RT started", output);
            Assert.Contains("Supervisor initialization done", output);
        }

        [Fact]
        public void SolutionRecordsAreReadFromTheComponentsAndWrittenBack()
        {
            // The helper is built for the drop action, but only its solution record methods run.
            var helper = DemoHost.Helper("DEMO", "drop");
            Assert.Equal("OK", helper.ReadSolutionXml());
            Assert.Equal("X3", helper.ParentFldNameMain);
            // The tmp directory is the runtime directory plus "/tmp", the fallback RuleTests
            // checks.
            Assert.Equal("/tmp/beldelix/runtime/tmp", helper.GetX3RuntimeTmpDir("/"));
            Assert.Equal("X3RT", helper.X3RuntimeName);

            Assert.Equal("OK", helper.UpdateAdxInstallsXml(null, "X3APP", "APPLICATION", "X3"));
            Assert.Equal("OK", helper.DelSolutionXml());
            // Once the record is deleted, a second delete returns ERR_DROP_SOLUTION.
            Assert.Equal("ERR_DROP_SOLUTION", helper.DelSolutionXml());
        }
    }
}
