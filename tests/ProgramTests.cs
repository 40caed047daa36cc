/*
 * Runs the compiled program end to end under mono, each test in its own temporary root holding a
 * copy of the executable and a HOME folder. A test typically runs CadStandIn.exe with "install",
 * then the program, then CadStandIn.exe with no arguments, and checks the text it prints about
 * what each CAD profile loads. All three processes share the same HOME, so what one writes there
 * the next one reads, and the call order matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Civil_Profiler.Tests
{
    /// <summary>
    /// Runs a copy of "Civil Profiler.exe" with mono, HOME in a fresh folder, and reads what each CAD
    /// loads through the stand-in in stubs/.
    /// </summary>
    public class ProgramTests
    {
        static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for every test, so a fresh GUID gives each test its own
        /// folder and keeps tests from seeing each other's files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string appDir;

        public ProgramTests()
        {
            appDir = Path.Combine(root, "app");
            Directory.CreateDirectory(appDir);
            // The loader paths checked below are built from appDir, so the program must run from
            // this copy rather than from BinDir.
            File.Copy(Path.Combine(BinDir, "Civil Profiler.exe"), Path.Combine(appDir, "Civil Profiler.exe"));
        }

        string Mono(string exe, string args = "")
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Every process started here gets the same HOME under root, which is how state passes
            // from one run to the next.
            start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // Mono's IO map lets the Windows-style backslash paths in the expected output resolve
            // on the host file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string err = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test, and the message includes the process's standard
                // error.
                Assert.True(process.ExitCode == 0, exe + " " + args + " exited with " + process.ExitCode + ":\n" + err);
                return output;
            }
        }

        string StandIn(string args = "") => Mono(Path.Combine(BinDir, "CadStandIn.exe"), args);

        void RunProgram() => Mono(Path.Combine(appDir, "Civil Profiler.exe"));

        /// <summary>Installs the stand-in's CADs, runs the program once and returns what they load.</summary>
        string LoadsAfterOneRun()
        {
            StandIn("install");
            RunProgram();
            return StandIn();
        }

        /// <summary>The registered entry and, under it, the netload line that its file holds.</summary>
        string Loader(string cad) =>
            appDir + @"\civil_profiler_" + cad.ToLower() + ".lsp\n    (command \"_netload\" \"" +
            appDir.Replace('\\', '/') + "/Civil Profiler " + cad + ".dll\")\n";

        [Fact]
        public void AutoCADProfilesOfTheFourRootsLoadTheLoader()
        {
            string loads = LoadsAfterOneRun();

            Assert.Contains(@"acad-7101:409\profiles\fresh\dialogs\appload\startup" + "\n  1Startup " + Loader("AC"), loads, StringComparison.OrdinalIgnoreCase);
            // The existing entry stays as 1Startup, and the loader is appended as 2Startup.
            Assert.Contains(@"acad-7101:409\profiles\listed\dialogs\appload\startup" + "\n  1Startup C:\\Plugins\\other_ac.lsp\n  2Startup " + Loader("AC"), loads, StringComparison.OrdinalIgnoreCase);
            Assert.Contains(@"acad-7102:409\profiles\untouched has no Startup key", loads, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void BricsCADApploadDfsKeepsItsLinesAndGetsTheLoader()
        {
            // The existing line in appload.dfs is kept, and the loader goes after it.
            Assert.Contains("appload.dfs\n  C:\\Plugins\\other_bc.lsp\n  " + Loader("BC"), LoadsAfterOneRun());
        }

        [Fact]
        public void BricsCADProfilesWithAStartupKeyLoadTheLoader()
        {
            string loads = LoadsAfterOneRun();

            Assert.Contains(@"en_us\profiles\default\dialogs\appload\startup" + "\n  1Startup " + Loader("BC"), loads, StringComparison.OrdinalIgnoreCase);
            Assert.Contains(@"en_us\profiles\nostartup has no Startup key", loads, StringComparison.OrdinalIgnoreCase);
            Assert.Contains(@"v24x64\noprofiles has no Profiles key", loads, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void WithNoCADInstalledOnlyTheLoadersAreWritten()
        {
            RunProgram();

            Assert.True(File.Exists(Path.Combine(appDir, "civil_profiler_ac.lsp")));
            Assert.True(File.Exists(Path.Combine(appDir, "civil_profiler_bc.lsp")));
            // An empty listing means no profile was touched, even though both loader files were
            // written.
            Assert.Equal("", StandIn());
        }

        [Fact]
        public void RunningTwiceLoadsNothingTwice()
        {
            string once = LoadsAfterOneRun();
            RunProgram();

            // Identical output after a second run shows that entries already present are not added
            // again.
            Assert.Equal(once, StandIn());
        }
    }
}
