/*
 * Tests download, cache reuse and launch of the portable package against a fresh temp folder per
 * test class, which Dispose deletes. ReleaseServer plays the release server: it answers exactly
 * one HTTPS GET on loopback with a fixed body. While a ReleaseServer is alive, server certificate
 * checks are switched off for the whole process. VerifiedTests checks that Verified.EnsureZip
 * keeps a zip only when its size and SHA-256 match, and leaves no .part file behind.
 * InstalledTests covers Installed.FindExe and MiniWindow starting a ready copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Answers one GET over TLS on 127.0.0.1 with the given body, standing in for the release server.
internal sealed class ReleaseServer : IDisposable {
    /// <summary>
    /// Port 0 lets the OS choose a free port; the constructor reads it back after Start to build
    /// Url.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Task serving;
    internal readonly Uri Url;

    internal ReleaseServer(byte[] body) {
        listener.Start();
        Url = new Uri("https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/pkg.zip");
        // This callback is process-wide, so any HTTPS client in the test run accepts the server's
        // certificate until Dispose sets it back to null.
        ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        // Accepts a single connection, then the task finishes; a second request to the same server
        // gets no answer.
        serving = Task.Run(delegate {
            using (var client = listener.AcceptTcpClient())
            using (var tls = new SslStream(client.GetStream())) {
                // The certificate is read from localhost.pfx beside the test binaries, and only
                // TLS 1.2 is offered.
                tls.AuthenticateAsServer(new X509Certificate2(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), ""),
                    false, SslProtocols.Tls12, false);
                var request = new StringBuilder();
                while (!request.ToString().EndsWith("\r\n\r\n")) request.Append((char)tls.ReadByte());
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length +
                                                   "\r\nConnection: close\r\n\r\n");
                tls.Write(head, 0, head.Length);
                // The client may close early, as in the oversize and cancel tests; the IOException
                // is swallowed so the task still ends normally.
                try { tls.Write(body, 0, body.Length); } catch (IOException) {}
            }
        });
    }

    public void Dispose() {
        listener.Stop();
        // Stop makes a pending AcceptTcpClient throw; Wait wraps that in an AggregateException,
        // which is ignored, and gives up after 5 seconds.
        try { serving.Wait(5000); } catch (AggregateException) {}
        ServicePointManager.ServerCertificateValidationCallback = null;
    }
}

public class VerifiedTests : IDisposable {
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private static readonly byte[] Package = Encoding.ASCII.GetBytes("approved package bytes");

    /// <summary>
    /// Gives 64 lowercase hex characters with no dashes, the form EnsureZip is given as the
    /// expected hash.
    /// </summary>
    private static string Sha(byte[] data) {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    private string Zip { get { return Path.Combine(dir, "DriverCloud-Portable.zip"); } }
    /// <summary>
    /// A leftover .part file would show an interrupted download that was not cleaned up.
    /// </summary>
    private bool PartLeft() { return Directory.Exists(dir) && Directory.GetFiles(dir, "*.part").Any(); }
    // Download refuses this address before any request, so a test that uses it sees no download.
    private static readonly Uri NoDownload = new Uri("http://localhost/pkg.zip");
    public void Dispose() { try { Directory.Delete(dir, true); } catch {} }

    [Fact]
    public void DownloadsTheApprovedZipAndReplacesAStaleOne() {
        long last = 0;
        using (var server = new ReleaseServer(Package))
            Assert.Equal(Zip, Verified.EnsureZip(dir, Sha(Package), Package.Length, server.Url,
                CancellationToken.None, delegate(long bytes) { last = bytes; }));
        Assert.Equal(Package, File.ReadAllBytes(Zip));
        Assert.Equal(Package.Length, last);
        Assert.False(PartLeft());

        // A file at the target path whose content is wrong must be downloaded again, not reused.
        File.WriteAllText(Zip, "stale");
        using (var server = new ReleaseServer(Package))
            Verified.EnsureZip(dir, Sha(Package), Package.Length, server.Url, CancellationToken.None, null);
        Assert.Equal(Package, File.ReadAllBytes(Zip));
    }

    [Fact]
    public void RefusesPlainHttpOversizedAndWrongHash() {
        var http = Assert.Throws<InvalidDataException>(delegate {
            Verified.EnsureZip(dir, Sha(Package), Package.Length, NoDownload, CancellationToken.None, null);
        });
        Assert.Equal("O download exige HTTPS.", http.Message);

        using (var server = new ReleaseServer(Package)) {
            var oversized = Assert.Throws<InvalidDataException>(delegate {
                // The allowed size is one byte short, so the server's body exceeds it and must be
                // refused.
                Verified.EnsureZip(dir, Sha(Package), Package.Length - 1, server.Url, CancellationToken.None, null);
            });
            Assert.Equal("Arquivo maior que a versao aprovada.", oversized.Message);
        }

        using (var server = new ReleaseServer(Package)) {
            var wrongHash = Assert.Throws<InvalidDataException>(delegate {
                // The expected hash belongs to different data, so the downloaded bytes must fail
                // verification.
                Verified.EnsureZip(dir, Sha(new byte[1]), Package.Length, server.Url, CancellationToken.None, null);
            });
            Assert.Contains("nao corresponde a versao aprovada", wrongHash.Message);
        }
        // After the refusals, neither the zip nor any partial file may remain.
        Assert.False(File.Exists(Zip));
        Assert.False(PartLeft());
    }

    [Fact]
    public void ReusesAValidCacheOrProgramFolderCopyWithoutDownloading() {
        // A correct copy beside the test binaries; with NoDownload, the result can only come from
        // this copy being copied into dir.
        var besideProgram = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverCloud-Portable.zip");
        File.WriteAllBytes(besideProgram, Package);
        try {
            Assert.Equal(Zip, Verified.EnsureZip(dir, Sha(Package), Package.Length, NoDownload,
                CancellationToken.None, null));
        } finally {
            File.Delete(besideProgram);
        }
        Assert.Equal(Package, File.ReadAllBytes(Zip));
        // The copy beside the program is gone now, so success shows that the zip already in dir is
        // reused.
        Assert.Equal(Zip, Verified.EnsureZip(dir, Sha(Package), Package.Length, NoDownload,
            CancellationToken.None, null));
    }

    [Fact]
    public void CancelDuringDownloadLeavesNothingBehind() {
        // At 512 KiB, the download goes on after the first progress callback, which cancels it.
        var big = new byte[512 * 1024];
        new Random(1).NextBytes(big);
        using (var cts = new CancellationTokenSource())
        using (var server = new ReleaseServer(big))
            Assert.ThrowsAny<Exception>(delegate {
                Verified.EnsureZip(dir, Sha(big), big.Length, server.Url, cts.Token,
                    delegate { cts.Cancel(); });
            });
        Assert.False(File.Exists(Zip));
        Assert.False(PartLeft());
    }
}

public class InstalledTests : IDisposable {
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(dir, true); } catch {} }

    /// <summary>
    /// Creates an empty file at dir joined with the parts, making any missing folders first.
    /// </summary>
    private string Put(params string[] parts) {
        var path = Path.Combine(dir, Path.Combine(parts));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void FindExePrefersAppThenRootThenSearches() {
        var inApp = Put("app", "DriverCloud.exe");
        var atRoot = Put("DriverCloud.exe");
        Assert.Equal(inApp, Installed.FindExe(dir));
        File.Delete(inApp);
        Assert.Equal(atRoot, Installed.FindExe(dir));
        File.Delete(atRoot);
        var deeper = Put("pkg", "bin", "DriverCloud.exe");
        Assert.Equal(deeper, Installed.FindExe(dir));
        File.Delete(deeper);
        Assert.Null(Installed.FindExe(dir));
    }

    // Starts the launcher window on a ready copy in DRIVERCLOUD_CACHE; the window closes by
    // itself once the program inside has been started in its own folder.
    [Fact]
    public async Task WindowStartsTheReadyCopyAndCloses() {
        // AppDir is read after the variable is set, so it points inside dir.
        Environment.SetEnvironmentVariable("DRIVERCLOUD_CACHE", dir);
        try {
            var appDir = Installed.AppDir();
            // A folder named after ReleaseConfig.Hash, together with the .ready marker made below,
            // makes this copy count as ready.
            var exe = Put("app", ReleaseConfig.Hash, "DriverCloud.exe");
            // The script records its working directory in "started", which shows it ran in appDir;
            // the chmod call makes this test need a Unix-like system.
            File.WriteAllText(exe, "#!/bin/sh\npwd > started\n");
            Process.Start("chmod", "+x " + exe).WaitForExit();
            Put("app", ReleaseConfig.Hash, ".ready");

            var run = Task.Run(delegate { Application.Run(new MiniWindow()); });
            // The window must close by itself within 30 seconds, or the test fails.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(30000)));
            var started = Path.Combine(appDir, "started");
            // Polls for up to 5 seconds, because the started process may write its file after the
            // window has closed.
            for (int i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
            Assert.Equal(appDir, File.ReadAllText(started).Trim());
        } finally {
            // Clears the variable so that other tests see the default cache location.
            Environment.SetEnvironmentVariable("DRIVERCLOUD_CACHE", null);
        }
    }
}
