/*
 * Gets a fixed release package to the local machine and then starts the program inside it. A small
 * dialog opens and, on a worker thread, Installed.Resolve reuses an extracted copy that has a
 * ready marker. Otherwise Verified.EnsureZip supplies a zip whose byte size and SHA-256 both match
 * ReleaseConfig, either from a cache, from a local copy or from an HTTPS download. The zip is then
 * extracted into a directory named after the expected hash. Download progress goes back to the
 * dialog through BeginInvoke, and one CancellationTokenSource lets Cancel or closing the window
 * stop the work.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Windows.Forms;

/// <summary>
/// The approved package, described by where it comes from, its expected lowercase SHA-256 hex
/// digest and its exact length in bytes. Hash also names the cache and app directories.
/// </summary>
internal static class ReleaseConfig {
    internal const string Url = "https://files.example/downloads/DriverCloud-Portable.zip";
    internal const string Hash = "85c284b49effd7064719904f33179d7173ac4463d1500f3c204e578924f034bb";
    internal const long Size = 59282347;
}

internal static class Verified {
    /// <summary>
    /// BitConverter gives uppercase pairs joined by hyphens, so removing the hyphens and
    /// lowercasing yields 64 lowercase hex characters, the form Hash is stored in.
    /// </summary>
    internal static string Hash(string file) {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file)) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Short-circuit order: a missing or wrong-length file is rejected before the more costly full
    /// hash is read.
    /// </summary>
    internal static bool Valid(string file, string expected, long size) {
        return File.Exists(file) && new FileInfo(file).Length == size &&
               Hash(file).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Streams the response body into output and reports the running byte total. It refuses to
    /// write past the approved size, so an oversized body is never fully written.
    /// </summary>
    internal static void Download(Uri url, Stream output, long size, CancellationToken token, Action<long> progress) {
        if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("O download exige HTTPS.");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect = true;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 30000;
        request.UserAgent = "DriverCloud-Mini/1.0";
        // Aborting the request on cancellation unblocks a GetResponse or Read that is waiting on
        // the network, rather than waiting for the timeouts.
        using (var registration = token.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("O servidor nao entregou o pacote aprovado.");
            using (var input = response.GetResponseStream()) {
                var buffer = new byte[128 * 1024];
                long total = 0;
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                    token.ThrowIfCancellationRequested();
                    total += count;
                    // Checked before the write, so a chunk that would cross the limit is never
                    // written. Exactly Size bytes passes here, and the hash check in EnsureZip
                    // then decides.
                    if (total > size) throw new InvalidDataException("Arquivo maior que a versao aprovada.");
                    output.Write(buffer, 0, count);
                    if (progress != null) progress(total);
                }
                token.ThrowIfCancellationRequested();
            }
        }
    }
    /// <summary>
    /// Order of sources: the cached zip, then local copies that are copied over it, and only then a
    /// download. Each candidate must pass Valid before it is returned.
    /// </summary>
    internal static string EnsureZip(string dir, string expectedHash, long size, Uri url, CancellationToken token,
                                     Action<long> progress) {
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, "DriverCloud-Portable.zip");
        if (Valid(zip, expectedHash, size)) return zip;
        foreach (var local in LocalCopies()) {
            if (Valid(local, expectedHash, size)) {
                File.Copy(local, zip, true);
                return zip;
            }
        }
        // A random .part name with CreateNew keeps concurrent runs from writing into the same
        // file. The cached name only ever receives a file that has already been validated.
        var temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".part");
        try {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                Download(url, output, size, token, progress);
            token.ThrowIfCancellationRequested();
            if (!Valid(temp, expectedHash, size))
                throw new InvalidDataException("O arquivo recebido nao corresponde a versao aprovada. Nada foi aberto.");
            // File.Move does not overwrite an existing target, so any invalid zip left at that
            // path is removed first.
            if (File.Exists(zip)) File.Delete(zip);
            File.Move(temp, zip);
            return zip;
        } finally {
            // After a successful move the temp path no longer exists. On any failure or
            // cancellation the partial file is deleted, and cleanup errors are ignored so they do
            // not hide the original exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch {}
        }
    }
    /// <summary>
    /// Candidates are the program's own directory and the desktop. If resolving either folder
    /// throws, no local copies are offered.
    /// </summary>
    private static string[] LocalCopies() {
        try {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return new[] {
                Path.Combine(baseDir, "DriverCloud-Portable.zip"),
                Path.Combine(desktop, "DriverCloud-Portable.zip")};
        } catch {
            return new string[0];
        }
    }
}

internal static class Installed {
    private static string Root() {
        var fromEnv = Environment.GetEnvironmentVariable("DRIVERCLOUD_CACHE");
        // A non-blank DRIVERCLOUD_CACHE overrides the default root under local application data
        // and is made absolute.
        if (!string.IsNullOrWhiteSpace(fromEnv)) return Path.GetFullPath(fromEnv);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DriverCloud");
    }
    internal static string CacheDir() { return Path.Combine(Root(), "cache", ReleaseConfig.Hash); }
    internal static string AppDir() { return Path.Combine(Root(), "app", ReleaseConfig.Hash); }
    /// <summary>
    /// Fixed locations are tried first, and only then a recursive search. Search errors and no
    /// match both give null.
    /// </summary>
    internal static string FindExe(string baseDir) {
        foreach (var candidate in new[] {
            Path.Combine(baseDir, "app", "DriverCloud.exe"),
            Path.Combine(baseDir, "DriverCloud.exe")}) {
            if (File.Exists(candidate)) return candidate;
        }
        try {
            var found = Directory.GetFiles(baseDir, "DriverCloud.exe", SearchOption.AllDirectories);
            if (found.Length > 0) return found[0];
        } catch {}
        return null;
    }

    internal static string Resolve(CancellationToken token, Action<long> progress) {
        var appDir = AppDir();
        var marker = Path.Combine(appDir, ".ready");
        // The marker is written only after a successful extraction, so an interrupted extraction
        // leaves no marker and is redone. A marker with no exe found also falls through to
        // reinstall.
        if (File.Exists(marker)) {
            var exe = FindExe(appDir);
            if (exe != null) return exe;
        }
        var zip = Verified.EnsureZip(CacheDir(), ReleaseConfig.Hash, ReleaseConfig.Size,
            new Uri(ReleaseConfig.Url), token, progress);
        token.ThrowIfCancellationRequested();
        // Clears any partial or stale extraction before extracting afresh. Delete failures are
        // ignored.
        if (Directory.Exists(appDir)) { try { Directory.Delete(appDir, true); } catch {} }
        Directory.CreateDirectory(appDir);
        ZipFile.ExtractToDirectory(zip, appDir);
        var extracted = FindExe(appDir);
        if (extracted == null) throw new InvalidDataException("Pacote extraido nao contem DriverCloud.exe.");
        File.WriteAllText(marker, ReleaseConfig.Hash);
        return extracted;
    }
}

internal sealed class MiniWindow : Form {
    private readonly Label status;
    private readonly ProgressBar bar;
    private readonly Button cancel;
    private readonly CancellationTokenSource cts = new CancellationTokenSource();
    /// <summary>
    /// Set only after the process starts, so OnFormClosing does not cancel once the hand-off has
    /// happened.
    /// </summary>
    private bool launched;

    internal MiniWindow() {
        Text = "DriverCloud";
        ClientSize = new Size(470, 210);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        var header = new Panel { BackColor = Color.FromArgb(21, 87, 214), Dock = DockStyle.Top, Height = 64 };
        header.Controls.Add(new Label { Text = "DriverCloud", ForeColor = Color.White,
            Font = new Font("Segoe UI", 16f, FontStyle.Bold), Location = new Point(20, 10), AutoSize = true });
        header.Controls.Add(new Label { Text = "Drivers sob demanda", ForeColor = Color.White,
            Location = new Point(22, 40), AutoSize = true });
        Controls.Add(header);

        Controls.Add(new Label { Text = "Preparando o DriverCloud. Na primeira vez o programa e\n" +
            "baixado; nas proximas, a copia verificada e reutilizada.",
            Location = new Point(20, 76), Size = new Size(430, 40) });
        status = new Label { Text = "Iniciando...", Location = new Point(20, 122), Size = new Size(430, 20) };
        Controls.Add(status);
        bar = new ProgressBar { Location = new Point(20, 146), Size = new Size(430, 16) };
        Controls.Add(bar);
        cancel = new Button { Text = "Cancelar", Location = new Point(330, 172), Size = new Size(120, 30) };
        cancel.Click += delegate { cts.Cancel(); Close(); };
        Controls.Add(cancel);
        // Work starts when the window is first shown, so its handle already exists for Progress to
        // BeginInvoke onto.
        Shown += async delegate { await Begin(); };
    }

    /// <summary>
    /// Runs on the worker thread and marshals to the UI thread. For example, 29,641,174 of
    /// 59,282,347 bytes gives 2,964,117,400 / 59,282,347, which is 50 percent and shows as "28.3 /
    /// 56.5 MB".
    /// </summary>
    private void Progress(long bytes) {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(delegate {
            if (IsDisposed) return;
            // Keeps the bar within 0..100 even if a later read pushes the count past Size;
            // Download throws once total exceeds Size, so exactly Size bytes gives 100.
            long size = ReleaseConfig.Size;
            bar.Value = Math.Max(0, Math.Min(100, (int)(bytes * 100 / size)));
            status.Text = "Baixando " + (bytes / 1048576.0).ToString("0.0") + " / " +
                          (size / 1048576.0).ToString("0.0") + " MB...";
        }));
    }

    private async Task Begin() {
        try {
            // Resolve runs on the thread pool. The await resumes on the UI thread, so the controls
            // below can be touched directly.
            var path = await Task.Run(delegate { return Installed.Resolve(cts.Token, Progress); });
            // Cancel may have been pressed while the last step was running, and in that case
            // nothing is launched.
            cts.Token.ThrowIfCancellationRequested();
            status.Text = "Verificado. Abrindo o DriverCloud...";
            bar.Value = 100;
            var startInfo = new ProcessStartInfo(path);
            startInfo.WorkingDirectory = Path.GetDirectoryName(path);
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
            launched = true;
            Close();
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            // Errors after a cancellation or close are dropped. Otherwise the message is shown and
            // the button, which still cancels and closes, is relabelled.
            if (cts.IsCancellationRequested || IsDisposed) return;
            status.Text = ex.Message;
            bar.Value = 0;
            cancel.Text = "Fechar";
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Closing the window any way other than after a launch cancels the download or extraction
        // still running.
        if (!launched) { try { cts.Cancel(); } catch {} }
        base.OnFormClosing(e);
    }
}

internal static class MiniMain {
    [STAThread]
    private static int Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Run blocks until the dialog closes. The exit code is 0 whether or not the program was
        // launched.
        using (var window = new MiniWindow()) Application.Run(window);
        return 0;
    }
}
