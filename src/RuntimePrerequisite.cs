/*
 * Decides which WebView2 browser runtime the app will use and proves it works before the app
 * relies on it. Configure reads an optional runtime-config.json beside the executable to set the
 * minimum major version and whether the system runtime may be tried, then clears WebView2
 * environment variables so they cannot redirect the runtime. SelectAsync walks the allowed modes:
 * Available checks the bundled files and the reported version, and a child copy of the executable
 * started with --verify-webview2 gives an exit code that decides the mode. VerifyBrowser produces
 * that exit code by opening a hidden WebView2, checking which browser executable actually started,
 * and loading a marker page. Mode is shared static state read by every check, so it must be set
 * before Available or VerifyBrowser runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BrimeNex
{
    /// <summary>
    /// Deserialization target for runtime-config.json; Read checks the download fields, while
    /// Configure uses only mode and minimumMajorVersion.
    /// </summary>
    sealed class RuntimePackage
    {
        public string mode { get; set; }
        public int minimumMajorVersion { get; set; }
        public string installerVersion { get; set; }
        public string source { get; set; }
        public string officialPage { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }

        internal static RuntimePackage Read()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime-config.json");
            var package = new JavaScriptSerializer()
                .Deserialize<RuntimePackage>(File.ReadAllText(path));
            // Size must lie in (0, 1 GiB] and the hash must be exactly 64 lowercase hex
            // characters, so 0 bytes, 2 GiB or an uppercase hash all fail.
            if (package == null || package.size <= 0 || package.size > 1024L * 1024 * 1024
                || package.sha256 == null
                || !System.Text.RegularExpressions.Regex.IsMatch(package.sha256, "^[a-f0-9]{64}$"))
            {
                throw new InvalidDataException("组件下载配置无效，请重新下载安装包。");
            }
            Uri uri;
            // The URL must be absolute with no user info and the exact scheme-and-host prefix; a
            // non-default port changes that prefix and fails. The path must sit under /components/
            // and end in .exe, compared case-sensitively, with no fragment.
            if (!Uri.TryCreate(package.url, UriKind.Absolute, out uri)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || uri.GetLeftPart(UriPartial.Authority) != "https://downloads.example"
                || !uri.AbsolutePath.StartsWith("/components/", StringComparison.Ordinal)
                || !uri.AbsolutePath.EndsWith(".exe", StringComparison.Ordinal)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new InvalidDataException("组件下载配置无效，请重新下载安装包。");
            }
            return package;
        }
    }

    static class RuntimePrerequisite
    {
        /// <summary>
        /// "fixed" means the bundled runtime under FixedFolder and "system" means the installed
        /// runtime; SelectAsync overwrites it while trying modes.
        /// </summary>
        internal static string Mode = "fixed";
        internal static int MinimumMajorVersion = 131;
        /// <summary>
        /// True only when the config's mode is "hybrid", which lets SelectAsync try the system
        /// runtime before the bundled one.
        /// </summary>
        internal static bool Lightweight = false;
        internal static string FixedFolder
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "runtime",
                    "webview2");
            }
        }
        internal static string BrowserFolder
        {
            // A null folder makes the WebView2 loader look for an installed runtime instead of a
            // specific directory.
            get { return Mode == "system" ? null : FixedFolder; }
        }
        /// <summary>
        /// Passed to the verification child on its command line.
        /// </summary>
        internal static string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "com.brimedex.zxmchatgptlauncher",
            "logs",
            "webview2.log");

        /// <summary>
        /// Built fresh for each call; both the version query and environment creation use it so
        /// they resolve the same Stable-channel runtime.
        /// </summary>
        internal static CoreWebView2EnvironmentOptions Options()
        {
            return new CoreWebView2EnvironmentOptions
            {
                ReleaseChannels = CoreWebView2ReleaseChannels.Stable
            };
        }

        /// <summary>
        /// Every failure, including an unwritable folder, is swallowed so logging can never abort a
        /// runtime check.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + " " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Without a config file the defaults stay: fixed mode, version 131, not lightweight.
        /// </summary>
        internal static void Configure()
        {
            var configPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "runtime-config.json");
            if (File.Exists(configPath))
            {
                var package = new JavaScriptSerializer()
                    .Deserialize<RuntimePackage>(File.ReadAllText(configPath));
                Lightweight = package.mode == "hybrid";
                MinimumMajorVersion = package.minimumMajorVersion;
                if (Lightweight)
                {
                    Mode = "system";
                }
            }
            // These variables could point WebView2 at another browser folder, profile, arguments
            // or channel, overriding BrowserFolder and Options.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", null);
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", null);
            Environment.SetEnvironmentVariable("WEBVIEW2_RELEASE_CHANNEL_PREFERENCE", null);
            Environment.SetEnvironmentVariable("WEBVIEW2_RELEASE_CHANNELS", null);
            Environment.SetEnvironmentVariable("WEBVIEW2_CHANNEL_SEARCH_KIND", null);
        }

        /// <summary>
        /// Only existence is checked; the first missing file throws with its name in FileName.
        /// </summary>
        internal static void ValidateFiles(string folder)
        {
            string[] files =
            {
                "msedgewebview2.exe", "msedge.dll", "msedge_elf.dll",
                "icudtl.dat", "resources.pak"
            };
            foreach (var file in files)
            {
                if (!File.Exists(Path.Combine(folder, file)))
                {
                    throw new FileNotFoundException(
                        "软件自带的浏览内核文件缺失，请重新运行完整版安装包。", file);
                }
            }
        }

        /// <summary>
        /// Any exception becomes false plus a log line. Example: "131.0.2903.70" parses to Major
        /// 131, which passes the default minimum of 131, while "130.0.1" fails.
        /// </summary>
        internal static bool Available()
        {
            try
            {
                // In fixed mode a missing bundled file throws here before the loader is asked for
                // a version.
                if (Mode == "fixed") { ValidateFiles(FixedFolder); }
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString(
                    BrowserFolder, Options());
                Version parsed;
                return !string.IsNullOrEmpty(version)
                    && Version.TryParse(version, out parsed)
                    && parsed.Major >= MinimumMajorVersion;
            }
            catch (Exception error)
            {
                Log(error.Message);
                return false;
            }
        }

        /// <summary>
        /// Both sides are made absolute and compared ignoring case, so a relative path or different
        /// casing to the same file still matches.
        /// </summary>
        internal static bool IsBundledBrowser(string file)
        {
            return string.Equals(
                Path.GetFullPath(file),
                Path.GetFullPath(Path.Combine(FixedFolder, "msedgewebview2.exe")),
                StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsSelectedBrowser(string file)
        {
            // In system mode the installed runtime's folder is not known beforehand, so only the
            // file name is compared.
            return Mode == "fixed" ? IsBundledBrowser(file) : string.Equals(
                Path.GetFileName(file),
                "msedgewebview2.exe",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true on the first mode whose child exits with 0; on false, Mode is left at the
        /// last mode tried.
        /// </summary>
        internal static async Task<bool> SelectAsync()
        {
            var modes = Lightweight ? new[] { "system", "fixed" } : new[] { "fixed" };
            foreach (var mode in modes)
            {
                Mode = mode;
                if (!Available()) { continue; }
                // LogPath is quoted because it may contain spaces; the child writes to the same
                // log.
                using (var process = Process.Start(new ProcessStartInfo(
                    Application.ExecutablePath,
                    "--verify-webview2 --runtime-mode " + mode
                    + " --runtime-log \"" + LogPath + "\"")
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    // The wait runs on a pool thread so the caller's thread stays free; 50 s is
                    // longer than the child's own 45 s timer, so the child normally ends itself
                    // with code 12 first.
                    var finished = await Task.Run(()
                        => process.WaitForExit(50000));
                    if (!finished)
                    {
                        // A killed or non-zero child falls through to the next mode.
                        process.Kill();
                        Log("Runtime verification process timed out.");
                    }
                    else if (process.ExitCode == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Exit codes: 0 passed, 10 runtime unavailable or too old, 11 creation or page check
        /// failed, 12 timed out.
        /// </summary>
        internal static int VerifyBrowser()
        {
            Log("Begin WebView2 verification. Mode=" + Mode + "; OS="
                + Environment.OSVersion + "; x64=" + Environment.Is64BitProcess
                + "; folder=" + BrowserFolder);
            if (!Available()) { return 10; }
            // Starts as failure so any path that closes the form without reaching the success step
            // reports 11.
            var result = 11;
            // A unique throwaway profile keeps the check from touching real user data; it is
            // deleted on a best-effort basis after the window closes.
            var profile = Path.Combine(Path.GetTempPath(),
                "IXNELIX-WebView2-Check-" + Guid.NewGuid().ToString("N"));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Fully transparent and hidden from the taskbar, yet still a real window, which the
            // WebView2 control needs to host the browser.
            using (var form = new Form
            {
                ShowInTaskbar = false,
                Opacity = 0,
                Width = 400,
                Height = 300
            })
            {
                using (var view = new Microsoft.Web.WebView2.WinForms.WebView2
                {
                    Dock = DockStyle.Fill
                })
                {
                    using (var timeout = new Timer { Interval = 45000 })
                    {
                        form.Controls.Add(view);
                        // Runs on the UI thread, so it can close the form directly and end
                        // Application.Run.
                        timeout.Tick += delegate
                        {
                            Log("Timed out creating or navigating bundled WebView2.");
                            result = 12;
                            form.Close();
                        };
                        // Starts only after the window is shown, when the control has a window
                        // handle to attach to.
                        form.Shown += async delegate
                        {
                            timeout.Start();
                            try
                            {
                                var environment = await CoreWebView2Environment.CreateAsync(
                                    BrowserFolder, profile, Options());
                                await view.EnsureCoreWebView2Async(environment);
                                string browserFile;
                                // Reads the executable of the browser process that actually
                                // started, since the loader may resolve a different runtime than
                                // the mode intended.
                                using (var browserProcess = Process.GetProcessById(
                                    (int)view.CoreWebView2.BrowserProcessId))
                                {
                                    browserFile = browserProcess.MainModule.FileName;
                                }
                                Log("Browser=" + browserFile + "; version="
                                    + environment.BrowserVersionString);
                                if (!IsSelectedBrowser(browserFile))
                                {
                                    throw new InvalidOperationException(
                                        "浏览内核路径与选择的运行模式不符。");
                                }
                                // Subscribed before navigating so the completion event cannot be
                                // missed.
                                view.CoreWebView2.NavigationCompleted += async (sender, args) =>
                                {
                                    try
                                    {
                                        if (!args.IsSuccess)
                                        {
                                            throw new Exception("浏览内核页面验证失败："
                                                + args.WebErrorStatus);
                                        }
                                        // ExecuteScriptAsync returns JSON, so the expected text
                                        // arrives wrapped in double quotes.
                                        var marker = await view.CoreWebView2
                                            .ExecuteScriptAsync("document.body.textContent");
                                        if (marker != "\"IXNELIX_RUNTIME_OK\"")
                                        {
                                            throw new Exception("浏览内核脚本验证失败。");
                                        }
                                        result = 0;
                                        Log((Mode == "fixed" ? "Bundled browser" : "Browser")
                                            + " navigation and JavaScript passed. Mode="
                                            + Mode);
                                    }
                                    catch (Exception error)
                                    {
                                        Log(error.ToString());
                                        result = 11;
                                    }
                                    finally
                                    {
                                        // Every outcome stops the timer and closes the form,
                                        // ending Application.Run.
                                        timeout.Stop();
                                        form.Close();
                                    }
                                };
                                view.NavigateToString(
                                    "<!doctype html><html><body>IXNELIX_RUNTIME_OK</body></html>");
                            }
                            catch (Exception error)
                            {
                                Log(error.ToString());
                                timeout.Stop();
                                form.Close();
                            }
                        };
                        // Blocks in a message loop until the form closes, which lets the async
                        // handlers run on this thread.
                        Application.Run(form);
                    }
                }
            }
            try { Directory.Delete(profile, true); } catch { }
            return result;
        }

        /// <summary>
        /// Exercises ValidateFiles and IsBundledBrowser in a temp folder: an empty folder must
        /// throw, the full set must pass, removing one file must throw again, and only the
        /// FixedFolder path counts as bundled. Any unmet expectation returns false, and the folder
        /// is removed in every case.
        /// </summary>
        internal static bool SelfTest()
        {
            var folder = Path.Combine(Path.GetTempPath(),
                "IXNELIX-Runtime-Test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                try
                {
                    ValidateFiles(folder);
                    return false;
                }
                catch (FileNotFoundException) { }
                string[] files =
                {
                    "msedgewebview2.exe", "msedge.dll", "msedge_elf.dll",
                    "icudtl.dat", "resources.pak"
                };
                foreach (var file in files)
                {
                    // File content does not matter because ValidateFiles only checks that each
                    // file exists.
                    File.WriteAllText(Path.Combine(folder, file), "fixture");
                }
                ValidateFiles(folder);
                File.Delete(Path.Combine(folder, "msedge.dll"));
                try
                {
                    ValidateFiles(folder);
                    return false;
                }
                catch (FileNotFoundException) { }
                return IsBundledBrowser(Path.Combine(FixedFolder, "msedgewebview2.exe"))
                    && !IsBundledBrowser(
                        Path.Combine(folder, "msedgewebview2.exe"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
