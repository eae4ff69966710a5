/*
 * Starts the launcher in one of three ways chosen by the first argument: a verification child that
 * checks a browser engine and returns its code, a self-test, or a small status window. The
 * window's Shown handler drives Start, which selects an engine. In the lightweight edition, Start
 * also downloads the engine installer, checks its signature, runs it silently and then selects
 * again. A shared CancellationTokenSource links closing the window to stopping that work. The
 * process exit code is 0 only when an engine was selected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrimeNex
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Runs before the argument checks, so the verification child and the self-test see the
            // same configuration as a normal start.
            RuntimePrerequisite.Configure();
            // The verification child returns here, before anything that calls SelectAsync(), so it
            // never starts children of its own.
            if (args.Length > 0 && args[0] == "--verify-webview2")
            {
                // Arguments are read by position, as in --verify-webview2 --runtime-mode fixed
                // --runtime-log path, with the mode at index 2 and the log path at index 4.
                RuntimePrerequisite.Mode = args[2];
                RuntimePrerequisite.LogPath = args[4];
                return RuntimePrerequisite.VerifyBrowser();
            }
            if (args.Length > 0 && args[0] == "--self-test")
            {
                return RuntimePrerequisite.SelfTest() ? 0 : 1;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Stays 1 on every path except a successful Start, so a missing engine, a closed
            // window or a declined retry all exit with 1.
            var result = 1;
            using (var cancel = new CancellationTokenSource())
            using (var form = new Form
            {
                Text = "BrimeNex",
                Width = 420,
                Height = 130,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterScreen
            })
            {
                var status = new Label { Dock = DockStyle.Top, Height = 40 };
                var progress = new ProgressBar { Dock = DockStyle.Top, Visible = false };
                form.Controls.Add(progress);
                form.Controls.Add(status);
                // Closing the window cancels a download or signature check in progress.
                form.FormClosing += delegate { cancel.Cancel(); };
                form.Shown += async delegate
                {
                    // Retry starts again from the selection, and a partial download resumes.
                    while (true)
                    {
                        try
                        {
                            // Awaited on the UI thread, which keeps pumping messages meanwhile.
                            if (await Start(status, progress, cancel.Token)) { result = 0; }
                            else
                            {
                                MessageBox.Show(form, "未找到可用的浏览内核，请重新运行完整版安装包。",
                                    form.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            break;
                        }
                        catch (Exception error)
                        {
                            // Closing the window cancels the token, so the exception that follows
                            // ends the loop quietly instead of offering a retry.
                            if (cancel.IsCancellationRequested) { break; }
                            RuntimePrerequisite.Log(error.ToString());
                            if (MessageBox.Show(form, error.Message, form.Text,
                                MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) != DialogResult.Retry)
                            {
                                break;
                            }
                        }
                    }
                    form.Close();
                };
                Application.Run(form);
            }
            return result;
        }

        /// <summary>
        /// Selects an engine. When none passes, the lightweight edition downloads, checks and runs
        /// the engine's installer, then selects again.
        /// </summary>
        static async Task<bool> Start(Label status, ProgressBar progress, CancellationToken token)
        {
            status.Text = "正在检查浏览内核……";
            progress.Visible = false;
            if (await RuntimePrerequisite.SelectAsync()) { return true; }
            if (!RuntimePrerequisite.Lightweight) { return false; }
            // A record that breaks one of Read's rules throws InvalidDataException, which reaches
            // the retry dialog in the Shown handler.
            var package = RuntimePackage.Read();
            // The installer is kept in a downloads folder beside the log folder, named as in the URL.
            var destination = Path.Combine(
                Path.GetDirectoryName(Path.GetDirectoryName(RuntimePrerequisite.LogPath)),
                "downloads",
                Path.GetFileName(new Uri(package.url).AbsolutePath));
            status.Text = "正在下载浏览内核组件……";
            progress.Visible = true;
            await RuntimeDownload.Fetch(package, destination,
                new Progress<long>(done => progress.Value = (int)(done * 100 / package.size)), token);
            status.Text = "正在校验组件数字签名……";
            await RuntimeDownload.VerifySignature(destination, token);
            status.Text = "正在安装浏览内核……";
            using (var installer = Process.Start(new ProcessStartInfo(destination, "/silent /install")
            {
                UseShellExecute = false
            }))
            {
                // Waiting on a worker thread keeps the window responsive while the installer runs.
                // Its exit code is only logged, and success is judged by the selection that
                // follows.
                await Task.Run(() => installer.WaitForExit());
                RuntimePrerequisite.Log("Runtime installer exited with code " + installer.ExitCode + ".");
            }
            status.Text = "正在检查浏览内核……";
            return await RuntimePrerequisite.SelectAsync();
        }
    }
}
