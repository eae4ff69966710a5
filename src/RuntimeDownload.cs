/*
 * Downloads a runtime package with resume support, checks its size and SHA-256 hash before moving
 * it into place, and checks an installer's signature with a PowerShell script. Fetch first reuses
 * a destination file whose hash already matches. Otherwise it continues a ".part" file using an
 * HTTP range request, copies the response into it while reporting progress, and renames it only
 * after Matches confirms the hash. Cancelling aborts the request, and the resulting error is
 * rethrown as OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrimeNex
{
    internal static class RuntimeDownload
    {
        /// <summary>
        /// Progress reports the absolute byte count, including bytes resumed from an earlier
        /// attempt, so it can be compared directly with package.size.
        /// </summary>
        internal static async Task Fetch(RuntimePackage package, string destination, IProgress<long> progress,
            CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string downloadFile = destination + ".part";
            if (File.Exists(destination))
            {
                if (await Matches(destination, package, token)) { progress.Report(package.size); return; }
                File.Delete(destination);
            }
            // The existing part file's length is the resume offset. A file longer than the package
            // cannot be a valid prefix, so it is discarded. When offset equals size, the request
            // is skipped and the file goes straight to hashing.
            long offset = File.Exists(downloadFile) ? new FileInfo(downloadFile).Length : 0;
            if (offset > package.size) { File.Delete(downloadFile); offset = 0; }
            if (offset < package.size)
            {
                var drive = new DriveInfo(Path.GetPathRoot(destination));
                // The space needed is the remaining bytes plus 1536 MiB. For example, with size
                // 500 MiB and offset 200 MiB, at least 1836 MiB must be free.
                if (drive.AvailableFreeSpace < package.size - offset + 1536L * 1024 * 1024)
                    throw new IOException("磁盘可用空间不足，请腾出组件下载空间及约 1.5 GB 安装空间。");
                var request = (HttpWebRequest)WebRequest.Create(package.url);
                request.Proxy = null;
                // With redirects off, a 3xx response reaches the final else branch and throws with
                // its status code.
                request.AllowAutoRedirect = false;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                // Compressed bodies would break the byte counts, which must match the file size.
                // The check after the response enforces this.
                request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                if (offset > 0) request.AddRange(offset);
                using (token.Register(request.Abort))
                {
                    // The watchdog aborts the request after 30 seconds without progress, including
                    // the wait for the response. Each successful read resets it.
                    var watchdog = new Timer(_ => request.Abort(), null, 30000, Timeout.Infinite);
                    try
                    {
                        using (var response = (HttpWebResponse)await request.GetResponseAsync())
                        {
                            if (!string.IsNullOrEmpty(response.ContentEncoding)
                                && response.ContentEncoding != "identity")
                                throw new IOException("组件服务器返回了不支持的编码，请重试。");
                            // A 200 means the server ignored the range and is sending the whole
                            // file. Resetting offset makes the stream below open with
                            // FileMode.Create, which truncates the part file.
                            if (response.StatusCode == HttpStatusCode.OK) offset = 0;
                            else if (response.StatusCode == HttpStatusCode.PartialContent)
                            {
                                // For offset 100 and size 1000, the header must read exactly
                                // "bytes 100-999/1000".
                                string expected = "bytes " + offset + "-" + (package.size - 1) + "/" + package.size;
                                if (response.Headers["Content-Range"] != expected)
                                    throw new IOException("组件续传响应无效，请重试。");
                            }
                            else throw new IOException("组件下载失败，服务器状态 " + (int)response.StatusCode);
                            // ContentLength is -1 when the server sends none, and then this check
                            // is skipped.
                            if (response.ContentLength >= 0 && response.ContentLength != package.size - offset)
                                throw new IOException("组件下载大小与发布记录不符。");
                            using (var input = response.GetResponseStream())
                            using (var output = new FileStream(downloadFile,
                                offset == 0 ? FileMode.Create : FileMode.Append,
                                FileAccess.Write, FileShare.None, 65536, true))
                            {
                                long copied = offset;
                                progress.Report(copied);
                                var buffer = new byte[65536];
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                                {
                                    watchdog.Change(30000, Timeout.Infinite);
                                    copied += read;
                                    // This check runs before the write, so the part file never
                                    // grows past package.size.
                                    if (copied > package.size) throw new IOException("组件下载超出预期大小。");
                                    await output.WriteAsync(buffer, 0, read, token);
                                    progress.Report(copied);
                                }
                                // A short stream leaves the part file in place, so the next call
                                // resumes from its length.
                                if (copied != package.size)
                                    throw new IOException("组件下载连接中断，点击重试可以继续下载。");
                            }
                        }
                    }
                    // Cancelling aborts the request, which surfaces as a web or IO error; it is
                    // reported as the cancellation it is.
                    catch (Exception error) when (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(error.Message, error, token);
                    }
                    finally { watchdog.Dispose(); }
                }
            }
            // A cancellation that comes after the copy still stops before hashing starts.
            token.ThrowIfCancellationRequested();
            // The whole part file is hashed, including resumed bytes, so a corrupt earlier prefix
            // is caught here and deleted so the next attempt starts fresh.
            if (!await Matches(downloadFile, package, token))
            {
                File.Delete(downloadFile);
                throw new IOException("组件文件校验失败，请重新下载。");
            }
            File.Move(downloadFile, destination);
        }

        /// <summary>
        /// Comparing the length first avoids hashing a file that cannot match. Hashing runs on the
        /// thread pool in 1 MiB blocks and checks cancellation before each block. package.sha256
        /// must be lowercase hex without separators to compare equal.
        /// </summary>
        internal static Task<bool> Matches(string file, RuntimePackage package, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var info = new FileInfo(file);
                if (info.Length != package.size) return false;
                using (var stream = File.OpenRead(file))
                using (var sha = SHA256.Create())
                {
                    var buffer = new byte[1 << 20];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, buffer, 0);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() == package.sha256;
                }
            }, token);
        }

        /// <summary>
        /// Success depends only on the script's exit code. The installer path is placed inside
        /// quotes in the command line.
        /// </summary>
        internal static async Task VerifySignature(string installer, CancellationToken token = default(CancellationToken))
        {
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            var startup = new ProcessStartInfo(powershell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "verify-runtime-signature.ps1")
                + "\" -TargetFile \"" + installer + "\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
              RedirectStandardError = true };
            using (var process = Process.Start(startup))
            {
                // On cancellation the process is killed. InvalidOperationException is ignored for
                // the case where it has already ended.
                using (token.Register(() => { try { if (!process.HasExited) process.Kill(); }
                    catch (InvalidOperationException) { } }))
                {
                    // Both pipes are drained concurrently before waiting, so the child cannot
                    // stall on a full output buffer.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    bool completed = await Task.Run(() => process.WaitForExit(60000));
                    if (!completed) { process.Kill(); throw new IOException("组件数字签名验证超时，请重试。"); }
                    token.ThrowIfCancellationRequested();
                    // Standard output and standard error are logged together before the exit code
                    // is checked, so failures still leave the script's messages in the log.
                    string result = await output + await error;
                    RuntimePrerequisite.Log(result);
                    if (process.ExitCode != 0) throw new IOException("组件微软数字签名校验失败，请重新下载安装包。");
                }
            }
        }
    }
}
