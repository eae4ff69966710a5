/*
 * Runs the built Launcher.exe as a separate process, each time against a private copy of the
 * output folder, a runtime-config.json written for that test, and a private XDG_DATA_HOME. The
 * launcher keeps its log and downloads under that home, and .NET locates LocalApplicationData
 * there. Tests arrange which engines exist, either the bundled one under runtime/webview2 or a
 * system one laid in the home folder, then check the exit code and the log. Parallel runs are
 * turned off for the assembly because these tests and DownloadTests change process-wide state such
 * as environment variables, the current directory and the config file in the output folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrimeNex.Tests
{
    /// <summary>
    /// Runs the built Launcher.exe as a user, and the launcher itself for its child, would: in a
    /// copy of its output folder with its own runtime-config.json and its own XDG_DATA_HOME.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh folders and a fresh
        /// copy.
        /// </summary>
        readonly string folder = Temp("Launcher");
        readonly string home = Temp("Home");

        public StartTests()
        {
            var output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                // The trailing separator was trimmed, so Substring(length + 1) leaves the relative
                // path; /out and /out/runtime/webview2/msedge.dll give
                // runtime/webview2/msedge.dll.
                var copy = Path.Combine(folder, file.Substring(output.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        internal static string Temp(string name)
        {
            // The GUID in N format keeps names from colliding between tests and runs, and the
            // folder already exists when the path is returned.
            var path = Path.Combine(Path.GetTempPath(),
                "Launcher-Tests-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        string LogFile
        {
            // Matches the layout the launcher uses, where logs and downloads sit side by side in
            // its folder under the home.
            get { return Path.Combine(home, "com.brimedex.zxmchatgptlauncher", "logs", "webview2.log"); }
        }

        string Log { get { return File.ReadAllText(LogFile); } }

        string Bundled(string file)
        {
            return Path.Combine(folder, "runtime", "webview2", file);
        }

        void Config(string mode, int minimumMajorVersion, string record = "")
        {
            // The record is spliced in raw before the closing brace, so it must be empty or begin
            // with a comma.
            File.WriteAllText(Path.Combine(folder, "runtime-config.json"), "{\"mode\":\"" + mode
                + "\",\"minimumMajorVersion\":" + minimumMajorVersion + record + "}");
        }

        int Run(string arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(folder, "Launcher.exe"), arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = folder
            };
            // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so the launcher and the
            // installer built below both resolve their paths into this private home.
            start.EnvironmentVariables["XDG_DATA_HOME"] = home;
            using (var process = Process.Start(start))
            {
                // A hung launcher is killed after two minutes before the assertion fails, so it
                // does not outlive the test run.
                var exited = process.WaitForExit(120000);
                if (!exited) { process.Kill(); }
                Assert.True(exited);
                return process.ExitCode;
            }
        }

        string LaySystemEngine()
        {
            // Creates a version folder holding the bundled engine executable and a matching empty
            // manifest. The path is returned so that a test can damage the engine.
            var engine = Path.Combine(home, "Microsoft", "EdgeWebView", "Application", "131.0.2903.70");
            Directory.CreateDirectory(engine);
            File.Copy(Bundled("msedgewebview2.exe"), Path.Combine(engine, "msedgewebview2.exe"));
            File.WriteAllText(Path.Combine(engine, "131.0.2903.70.manifest"), "");
            return engine;
        }

        [Fact]
        public void SelfTestPasses()
        {
            Assert.Equal(0, Run("--self-test"));
        }

        [Fact]
        public void VerificationChildPassesOnTheBundledEngine()
        {
            Config("fixed", 131);
            // The arguments sit where Main reads them: mode third and log path fifth.
            Assert.Equal(0, Run("--verify-webview2 --runtime-mode fixed --runtime-log \"" + LogFile + "\""));
            Assert.Contains("Bundled browser navigation and JavaScript passed. Mode=fixed", Log);
        }

        [Fact]
        public void VerificationChildFindsNoSuitableEngine()
        {
            const string arguments = "--verify-webview2 --runtime-mode fixed --runtime-log child.log";
            Config("fixed", 132);
            // Requiring major version 132 from a 131 engine exits with 10, and so does a 131
            // engine missing msedge.dll.
            Assert.Equal(10, Run(arguments));
            Config("fixed", 131);
            File.Delete(Bundled("msedge.dll"));
            Assert.Equal(10, Run(arguments));
        }

        [Fact]
        public void HybridStartSelectsTheSystemEngine()
        {
            Config("hybrid", 131);
            LaySystemEngine();
            // The absence of any Mode=fixed line shows that the bundled engine is not tried once
            // the system engine passes.
            Assert.Equal(0, Run(""));
            Assert.Contains("Browser navigation and JavaScript passed. Mode=system", Log);
            Assert.DoesNotContain("Mode=fixed", Log);
        }

        [Fact]
        public void HybridStartFallsBackToTheBundledEngine()
        {
            Config("hybrid", 131);
            // Replacing the executable with text lets the system verification start but not pass,
            // so the launcher falls back to the bundled engine.
            File.WriteAllText(Path.Combine(LaySystemEngine(), "msedgewebview2.exe"), "not a program");
            Assert.Equal(0, Run(""));
            Assert.Contains("Begin WebView2 verification. Mode=system", Log);
            Assert.DoesNotContain("passed. Mode=system", Log);
            Assert.Contains("Bundled browser navigation and JavaScript passed. Mode=fixed", Log);
        }

        [Fact]
        public void OtherModesStartOnlyTheBundledEngine()
        {
            Config("fixed", 131);
            LaySystemEngine();
            Assert.Equal(0, Run(""));
            Assert.Contains("Bundled browser navigation and JavaScript passed. Mode=fixed", Log);
            Assert.DoesNotContain("Mode=system", Log);
        }

        [Fact]
        public void LightweightStartInstallsTheCheckedRuntimeAndSelectsAgain()
        {
            // No engine passes at first. The installer was downloaded before, so it is checked,
            // signed, run with its switches, and lays the system engine that is selected next.
            File.Delete(Bundled("msedge.dll"));
            // The installer is placed where Start computes its destination: the downloads folder
            // beside the logs, named after the URL's last segment.
            var downloads = Path.Combine(home, "com.brimedex.zxmchatgptlauncher", "downloads");
            Directory.CreateDirectory(downloads);
            var source = Path.Combine(downloads, "source.exe");
            using (var compiler = new Microsoft.CSharp.CSharpCodeProvider())
            {
                // The built program exits with 2 unless its arguments are exactly /silent
                // /install. Otherwise it lays the same system engine that LaySystemEngine does.
                var built = compiler.CompileAssemblyFromSource(
                    new CompilerParameters { GenerateExecutable = true, OutputAssembly = source },
                    @"using System; using System.IO; static class Installer { static int Main(string[] args) {
                        if (string.Join("" "", args) != ""/silent /install"") return 2;
                        var engine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            ""Microsoft"", ""EdgeWebView"", ""Application"", ""131.0.2903.70"");
                        Directory.CreateDirectory(engine);
                        File.Copy(@""" + Bundled("msedgewebview2.exe") + @""", Path.Combine(engine, ""msedgewebview2.exe""));
                        File.WriteAllText(Path.Combine(engine, ""131.0.2903.70.manifest""), """");
                        return 0; } }");
                Assert.Empty(built.Errors);
            }
            var installer = Path.Combine(downloads, "Installer.exe");
            File.Move(Signing.Sign(source, "Microsoft Corporation"), installer);
            var bytes = File.ReadAllBytes(installer);
            // Size and hash describe the file already in place, so Fetch keeps it without
            // contacting the host in the URL.
            Config("hybrid", 131, ",\"url\":\"https://downloads.example/components/Installer.exe\",\"size\":"
                + bytes.Length + ",\"sha256\":\"" + DownloadTests.Sha256(bytes) + "\"");
            Assert.Equal(0, Run(""));
            // The exit-code line is logged by Start, and the system pass after it comes from the
            // second selection.
            Assert.Contains("Runtime installer exited with code 0.", Log);
            Assert.Contains("Browser navigation and JavaScript passed. Mode=system", Log);
        }
    }
}
