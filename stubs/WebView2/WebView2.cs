// Stand-in for the Microsoft Edge WebView2 SDK and runtime, which run only on Windows; it has only
// the members that src/ calls. An engine is a folder holding msedgewebview2.exe and a
// <version>.manifest file whose name gives the version. The browser process is that
// msedgewebview2.exe, started with its standard input redirected, and it ends when the control
// closes that input.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    [Flags]
    public enum CoreWebView2ReleaseChannels { None = 0, Stable = 1 }

    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2ReleaseChannels ReleaseChannels { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal string Folder;

        public string BrowserVersionString { get; private set; }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder,
            CoreWebView2EnvironmentOptions options)
        {
            return Version(Find(browserExecutableFolder, options));
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            var folder = Find(browserExecutableFolder, options);
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment
            {
                Folder = folder,
                BrowserVersionString = Version(folder)
            });
        }

        /// <summary>
        /// A given folder is a fixed engine. Null looks for the system engine: the highest version
        /// folder under LocalApplicationData's Microsoft/EdgeWebView/Application, where the Stable
        /// channel installs. No engine throws, as the real SDK does.
        /// </summary>
        static string Find(string folder, CoreWebView2EnvironmentOptions options)
        {
            var found = folder;
            if (folder == null)
            {
                var root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "EdgeWebView", "Application");
                found = !Directory.Exists(root)
                    || (options.ReleaseChannels & CoreWebView2ReleaseChannels.Stable) == 0
                    ? null
                    : Directory.GetDirectories(root).Where(IsEngine)
                        .OrderByDescending(engine => System.Version.Parse(Version(engine)))
                        .FirstOrDefault();
            }
            if (found == null || !IsEngine(found))
            {
                throw new FileNotFoundException(
                    "Couldn't find a compatible WebView2 Runtime installation.", folder);
            }
            return found;
        }

        static bool IsEngine(string folder)
        {
            return File.Exists(Path.Combine(folder, "msedgewebview2.exe")) && Version(folder) != null;
        }

        static string Version(string folder)
        {
            System.Version parsed;
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.manifest")
                .Select(Path.GetFileNameWithoutExtension)
                .FirstOrDefault(name => System.Version.TryParse(name, out parsed)) : null;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
            // Every failed navigation reports ConnectionAborted in this stub, unlike WebView2,
            // which sets the error status that matches the actual failure.
            WebErrorStatus = isSuccess
                ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted;
        }

        public bool IsSuccess { get; private set; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2
    {
        readonly Process browser;
        readonly Control host;
        string page;

        internal CoreWebView2(Process browser, Control host)
        {
            this.browser = browser;
            this.host = host;
        }

        public uint BrowserProcessId { get { return (uint)browser.Id; } }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal void NavigateToString(string html)
        {
            // Completion is raised afterwards on the UI thread, and succeeds only while the browser
            // process runs.
            host.BeginInvoke(new Action(() =>
            {
                page = browser.HasExited ? null : html;
                var handler = NavigationCompleted;
                if (handler != null)
                {
                    handler(this, new CoreWebView2NavigationCompletedEventArgs(page != null));
                }
            }));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Any other script throws in this stub, unlike WebView2, which runs arbitrary
            // JavaScript in the page and returns its JSON-encoded result.
            if (javaScript != "document.body.textContent")
            {
                throw new NotSupportedException("The stand-in runs only document.body.textContent.");
            }
            if (page == null) { return Task.FromResult("null"); }
            var body = Regex.Match(page, "<body[^>]*>(.*?)</body>",
                RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
            // Script results come back JSON-encoded, as WebView2 returns them.
            return Task.FromResult(new JavaScriptSerializer().Serialize(
                WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", ""))));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Process browser;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                // The browser process starts synchronously and the returned task is already
                // complete in this stub, unlike WebView2, where initialization finishes
                // asynchronously.
                browser = Process.Start(new ProcessStartInfo(
                    Path.Combine(environment.Folder, "msedgewebview2.exe"))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                });
                CoreWebView2 = new CoreWebView2(browser, this);
            }
            return Task.FromResult(0);
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.NavigateToString(htmlContent);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && browser != null)
            {
                // Closing the input ends the browser process.
                browser.StandardInput.Close();
                browser.Dispose();
                browser = null;
            }
            base.Dispose(disposing);
        }
    }
}
