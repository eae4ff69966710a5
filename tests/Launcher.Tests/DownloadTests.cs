/*
 * Tests the runtime package record and the download and signature steps without a network. Server
 * hand-writes HTTP replies on a loopback port, can be told to misbehave, and records each
 * request's headers. Package turns that port into a record that is passed straight to Fetch, since
 * Read itself rejects plain HTTP. Signing builds a throwaway root CA on first use, signs copies of
 * an executable, and publishes the root through an environment variable. Each test gets a fresh
 * folder, because xUnit creates a new instance per test, and the tests run one at a time under the
 * assembly-wide attribute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrimeNex.Tests
{
    /// <summary>
    /// Signs files with osslsigncode by certificates from a test root that openssl makes, which the
    /// PowerShell stand-in trusts through RUNTIME_SIGNATURE_CA_FILE.
    /// </summary>
    static class Signing
    {
        /// <summary>
        /// Created once per test run. Every openssl and osslsigncode step runs in this folder, so
        /// key, certificate and serial files are read and written by relative name.
        /// </summary>
        static readonly string root = StartTests.Temp("Root");

        /// <summary>
        /// The static constructor runs before the first Sign call, so the root exists and the
        /// variable is set before any signature is checked.
        /// </summary>
        static Signing()
        {
            Shell("openssl req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.pem -days 2"
                + " -subj /CN=Test-Root -addext basicConstraints=critical,CA:TRUE"
                + " -addext keyUsage=critical,keyCertSign");
            Environment.SetEnvironmentVariable("RUNTIME_SIGNATURE_CA_FILE", Path.Combine(root, "root.pem"));
        }

        /// <summary>
        /// Each call issues a new code-signing leaf under the root and writes the signed copy
        /// beside the input as file.signed, removing an earlier one first. The organization and
        /// path sit in single quotes inside a double-quoted bash -c string, so neither may contain
        /// either quote character.
        /// </summary>
        internal static string Sign(string file, string organization)
        {
            Shell("openssl req -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj '/O="
                + organization + "/CN=" + organization + "' && echo extendedKeyUsage=codeSigning > ext"
                + " && openssl x509 -req -in leaf.csr -CA root.pem -CAkey root.key -CAcreateserial"
                + " -out leaf.pem -days 2 -extfile ext && rm -f '" + file + ".signed' && osslsigncode sign -certs leaf.pem -key leaf.key"
                + " -in '" + file + "' -out '" + file + ".signed'");
            return file + ".signed";
        }

        static void Shell(string command)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", "-c \"" + command + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = root
            }))
            {
                process.WaitForExit();
                // A failing openssl or osslsigncode step fails the test here instead of surfacing
                // later as a bad signature.
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    public class DownloadTests
    {
        /// <summary>
        /// 200000 deterministic bytes computed from the index. The server, the hashes and the
        /// partial files all use this array, so every comparison is against the same content.
        /// </summary>
        static readonly byte[] file = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7919 >> 3)).ToArray();
        readonly string folder = StartTests.Temp("Download");

        /// <summary>
        /// Lowercase hex without dashes, 64 characters, which is the form Read accepts; the Read
        /// test shows that an uppercase hash is rejected.
        /// </summary>
        internal static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Keeps only the latest reported count, so a test can check that the last report equals
        /// the whole file length.
        /// </summary>
        sealed class Reports : IProgress<long>
        {
            internal long Last;

            public void Report(long value) { Last = value; }
        }

        /// <summary>
        /// Serves the file on 127.0.0.1 with Range support, one connection a request. A fault makes
        /// the server ignore Range, send a wrong Content-Range, close the stream halfway, or stall
        /// there.
        /// </summary>
        sealed class Server : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which Package reads back from
            /// LocalEndpoint.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            internal readonly List<string> Requests = new List<string>();

            internal Server(string fault = null)
            {
                listener.Start();
                // Serves one connection at a time. It reads the headers up to the blank line,
                // records them, and answers with a reply that closes the connection.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        using (var client = await listener.AcceptTcpClientAsync())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            string line, request = "";
                            while ((line = reader.ReadLine()) != "") { request += line + "\n"; }
                            Requests.Add(request);
                            var range = request.Split('\n').FirstOrDefault(l => l.StartsWith("Range: bytes="));
                            // The start offset comes from Range: bytes=N-, where Substring(13)
                            // skips the prefix and TrimEnd drops the dash, so bytes=1000- gives
                            // 1000. ignore-range forces 0 and thus a full 200 reply.
                            var from = range == null || fault == "ignore-range"
                                ? 0 : int.Parse(range.Substring(13).TrimEnd('-'));
                            // Only a 206 carries Content-Range, because the conditional picks the
                            // 200 line alone. wrong-range states a total of 200001 instead of
                            // 200000.
                            var head = from == 0 ? "HTTP/1.1 200 OK\r\n" : "HTTP/1.1 206 Partial Content\r\n"
                                + "Content-Range: bytes " + from + "-" + (file.Length - 1) + "/"
                                + (fault == "wrong-range" ? file.Length + 1 : file.Length) + "\r\n";
                            var half = fault == "short" || fault == "stall";
                            // For short and stall the body is half of what remains, so 100000
                            // bytes from the start. Otherwise Take with the full length simply
                            // returns the rest.
                            var body = file.Skip(from).Take(half ? (file.Length - from) / 2 : file.Length).ToArray();
                            // A short stream has no Content-Length: the body ends where the connection closes.
                            head += (half ? "" : "Content-Length: " + body.Length + "\r\n")
                                + "Connection: close\r\n\r\n";
                            var bytes = Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
                            await stream.WriteAsync(bytes, 0, bytes.Length);
                            // Holding the connection open after half the body leaves the client
                            // waiting on a read that only cancellation can end.
                            if (fault == "stall") { await Task.Delay(10000); }
                        }
                    }
                });
            }

            /// <summary>
            /// The optional hash lets a test supply a wrong digest for a download that is otherwise
            /// served correctly.
            /// </summary>
            internal RuntimePackage Package(string sha256 = null)
            {
                return new RuntimePackage
                {
                    url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/components/runtime.exe",
                    size = file.Length,
                    sha256 = sha256 ?? Sha256(file)
                };
            }

            /// <summary>
            /// Stopping the listener makes further accepts fail, which ends the serving task.
            /// </summary>
            public void Dispose() { listener.Stop(); }
        }

        string Destination { get { return Path.Combine(folder, "runtime.exe"); } }

        /// <summary>
        /// Leaves the first length bytes as the .part file, the state an interrupted download
        /// leaves behind.
        /// </summary>
        void Part(int length)
        {
            File.WriteAllBytes(Destination + ".part", file.Take(length).ToArray());
        }

        [Fact]
        public void ReadAcceptsAGoodRecordAndRejectsEachBrokenRule()
        {
            // Writes the record to runtime-config.json in the output folder, where Read finds it.
            // Tests run serially, so no other test reads that file mid-write.
            Func<string, long, string, RuntimePackage> read = (url, size, sha256) =>
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime-config.json"),
                    "{\"mode\":\"hybrid\",\"url\":\"" + url + "\",\"size\":" + size + ",\"sha256\":\"" + sha256 + "\"}");
                return RuntimePackage.Read();
            };
            const string good = "https://downloads.example/components/runtime.exe";
            const long gibibyte = 1024L * 1024 * 1024;
            var hash = new string('a', 64);
            // Exactly 1 GiB with a lowercase 64-character hash on the accepted host and path
            // passes; the next case, one byte more, shows that the limit is inclusive.
            Assert.Equal(good, read(good, gibibyte, hash).url);
            // Each record breaks one rule: zero size, one byte over 1 GiB, an uppercase or
            // 63-character hash, plain HTTP, another host, an explicit port, another folder, a
            // non-exe file, user info, or a fragment.
            var broken = new[]
            {
                Tuple.Create(good, 0L, hash),
                Tuple.Create(good, gibibyte + 1, hash),
                Tuple.Create(good, 1L, new string('A', 64)),
                Tuple.Create(good, 1L, new string('a', 63)),
                Tuple.Create("http://downloads.example/components/runtime.exe", 1L, hash),
                Tuple.Create("https://other.example/components/runtime.exe", 1L, hash),
                Tuple.Create("https://downloads.example:8443/components/runtime.exe", 1L, hash),
                Tuple.Create("https://downloads.example/other/runtime.exe", 1L, hash),
                Tuple.Create("https://downloads.example/components/runtime.zip", 1L, hash),
                Tuple.Create("https://user@downloads.example/components/runtime.exe", 1L, hash),
                Tuple.Create(good + "#part", 1L, hash)
            };
            foreach (var record in broken)
            {
                Assert.Throws<InvalidDataException>(() => read(record.Item1, record.Item2, record.Item3));
            }
        }

        [Fact]
        public async Task FetchDownloadsTheWholeFile()
        {
            using (var server = new Server())
            {
                var progress = new Reports();
                // With no .part file and no destination, one 200 reply delivers everything. No
                // .part remains afterwards, and the last report equals the file length.
                await RuntimeDownload.Fetch(server.Package(), Destination, progress, CancellationToken.None);
                Assert.Equal(file, File.ReadAllBytes(Destination));
                Assert.False(File.Exists(Destination + ".part"));
                Assert.Equal(file.Length, progress.Last);
            }
            // Closing the window mid-download reports a cancellation, not a failure.
            using (var server = new Server("stall"))
            using (var cancel = new CancellationTokenSource(1000))
            {
                // The first block left a matching file here, which Fetch would keep without
                // sending a request. Deleting it forces a download from the stalling server, which
                // the one-second token cancels.
                File.Delete(Destination);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RuntimeDownload.Fetch(
                    server.Package(), Destination, new Reports(), cancel.Token));
            }
        }

        [Fact]
        public async Task FetchResumesAPartialFileAndRestartsOnA200()
        {
            using (var server = new Server())
            {
                Part(1000);
                await RuntimeDownload.Fetch(server.Package(), Destination, new Reports(), CancellationToken.None);
                // A 1000-byte part produces exactly one request, and it asks for bytes from 1000
                // onward.
                Assert.Contains("Range: bytes=1000-", server.Requests.Single());
                Assert.Equal(file, File.ReadAllBytes(Destination));
            }
            // Removed so the next Fetch downloads again instead of keeping the complete file.
            File.Delete(Destination);
            using (var server = new Server("ignore-range"))
            {
                Part(1000);
                await RuntimeDownload.Fetch(server.Package(), Destination, new Reports(), CancellationToken.None);
                // The server answers the range request with a full 200 body. The result equals the
                // file rather than 201000 bytes, so the part was not appended to.
                Assert.Equal(file, File.ReadAllBytes(Destination));
            }
        }

        [Fact]
        public async Task FetchRejectsABadReplyOrFile()
        {
            using (var server = new Server("wrong-range"))
            {
                Part(1000);
                // A 206 whose Content-Range total differs from the record's size of 200000 is
                // rejected.
                await Assert.ThrowsAsync<IOException>(() => RuntimeDownload.Fetch(
                    server.Package(), Destination, new Reports(), CancellationToken.None));
            }
            using (var server = new Server("short"))
            {
                // With no part, the server sends 100000 bytes and closes. Fetch throws but keeps
                // those bytes in .part for a later resume.
                File.Delete(Destination + ".part");
                await Assert.ThrowsAsync<IOException>(() => RuntimeDownload.Fetch(
                    server.Package(), Destination, new Reports(), CancellationToken.None));
                Assert.Equal(file.Length / 2, new FileInfo(Destination + ".part").Length);
            }
            using (var server = new Server())
            {
                // The .part left by the short reply is resumed from 100000, so the file arrives
                // whole. It still fails the supplied wrong hash, and both the part and the
                // destination are removed.
                await Assert.ThrowsAsync<IOException>(() => RuntimeDownload.Fetch(
                    server.Package(new string('0', 64)), Destination, new Reports(), CancellationToken.None));
                Assert.False(File.Exists(Destination + ".part"));
                Assert.False(File.Exists(Destination));
            }
        }

        [Fact]
        public async Task FetchKeepsADestinationThatMatches()
        {
            using (var server = new Server())
            {
                File.WriteAllBytes(Destination, file);
                await RuntimeDownload.Fetch(server.Package(), Destination, new Reports(), CancellationToken.None);
                // A destination whose content already matches the record is kept without
                // contacting the server at all.
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public async Task VerifySignatureAcceptsOnlyAMicrosoftSignature()
        {
            // The PowerShell stand-in lies where the program finds it when started from its output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // VerifySignature writes its result to this log, which the assertion below reads.
            RuntimePrerequisite.LogPath = Path.Combine(folder, "webview2.log");
            var unsigned = Path.Combine(folder, "Installer.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe"), unsigned);
            // This call passes no token, and the signer's subject appears in the log.
            await RuntimeDownload.VerifySignature(Signing.Sign(unsigned, "Microsoft Corporation"));
            Assert.Contains("Status=Valid; Signer=/O=Microsoft Corporation/", File.ReadAllText(RuntimePrerequisite.LogPath));
            // The original copy carries no signature and is rejected with IOException.
            await Assert.ThrowsAsync<IOException>(() => RuntimeDownload.VerifySignature(unsigned));
            // This signature comes from the same test root but carries a longer organization name,
            // and it is rejected. The organization must therefore match exactly, not only as a
            // prefix.
            await Assert.ThrowsAsync<IOException>(() => RuntimeDownload.VerifySignature(
                Signing.Sign(unsigned, "Microsoft Corporation Fake")));
        }
    }
}
