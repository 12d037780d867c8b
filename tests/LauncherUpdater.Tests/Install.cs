/*
 * Builds a throwaway launcher install for each test and runs the real updater against it. Each
 * Install gets its own temp root with install, tmp and data folders. RunAsync points HOME,
 * XDG_DATA_HOME and TMPDIR there, so the updater's log and temp files land inside that root.
 * Downloads come from one in-process HTTPS host, started on the first Serve and shared by all
 * tests through a static file table, with redirect URLs reaching the same files under /r/. The
 * child is told to trust the stub certificate and to allow only localhost.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

/// <summary>
/// A launcher install in a temp folder: the updater's files beside CytaBex.App.exe, as the launcher
/// ships them, and the updater started from there as a child process with its data, temp and
/// log folders inside the same temp folder.
/// </summary>
internal sealed class Install
{
    /// <summary>
    /// Healthy appends a line to &lt;script&gt;.started and then sleeps, so it stays alive long
    /// enough to count as started; Crashing exits with 1 at once.
    /// </summary>
    public const string Healthy = "#!/bin/sh\necho >> \"$0.started\"\nexec sleep 40 >/dev/null 2>&1\n";
    public const string Crashing = "#!/bin/sh\nexit 1\n";

    public static readonly string RepoRoot = FindRepoRoot();
    private static readonly string StubCertificate = Path.Combine(RepoRoot, "stubs", "UpdateHost", "localhost");
    /// <summary>
    /// Each Serve call adds a fresh GUID name, and the table is concurrent so parallel tests can
    /// add files while the host reads them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Files = new();
    /// <summary>
    /// Lazy starts the host once, on the first Serve, and every Install shares it.
    /// </summary>
    private static readonly Lazy<string> BaseUrl = new(StartHost);

    public string Root { get; } = Directory.CreateTempSubdirectory("cytabex-").FullName;
    public string Dir => Path.Combine(Root, "install");
    public string Launcher => Path.Combine(Dir, "CytaBex.App.exe");
    public string UpdaterTemp => Path.Combine(Root, "tmp", "CytaBexUpdater");
    public string Log => File.ReadAllText(Path.Combine(Root, "data", "CytaBex", "updater.log"));

    public Install()
    {
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        // Copies every LauncherUpdater* build output except the test assemblies beside the fake
        // launcher, as in a shipped install.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "LauncherUpdater*").Where(f => !Path.GetFileName(f).Contains(".Tests")))
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        // The known text "old launcher" lets failure tests prove the target was left alone or
        // restored.
        File.WriteAllText(Launcher, "old launcher");
    }

    /// <summary>Serves the content on the loopback HTTPS host and returns its URL.</summary>
    public static string Serve(byte[] content, string extension = ".exe")
    {
        // The extension is kept on the name so the updater can tell a zip from an exe by its URL.
        var name = Guid.NewGuid().ToString("N") + extension;
        Files[name] = content;
        return BaseUrl.Value + "/f/" + name;
    }

    /// <summary>A URL that redirects to <paramref name="to"/>, or else to the served file.</summary>
    public static string Redirect(string servedUrl, string? to = null) =>
        servedUrl.Replace("/f/", "/r/") + (to is null ? string.Empty : "?to=" + Uri.EscapeDataString(to));

    /// <summary>
    /// Gives lowercase hex, the form passed to --sha256.
    /// </summary>
    public static string Sha256(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));

    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                // Each entry is written as text; disposing the writer closes the entry before the
                // next one is created.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        // The bytes are taken only after the archive is disposed, because that is when the zip's
        // central directory is written.
        return stream.ToArray();
    }

    /// <summary>
    /// Extra arguments such as --version and --parent-pid are added after --target.
    /// </summary>
    public Task<(int ExitCode, string Stderr)> UpdateAsync(string url, string sha256, params string[] more) =>
        RunAsync(["--url", url, "--sha256", sha256, "--target", Launcher, .. more]);

    public async Task<(int ExitCode, string Stderr)> RunAsync(params string[] args)
    {
        // Runs the LauncherUpdater executable in the install folder, with both output streams
        // captured.
        var start = new ProcessStartInfo(Path.Combine(Dir, "LauncherUpdater")) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Root;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Root, "data");
        start.Environment["TMPDIR"] = Path.Combine(Root, "tmp");
        start.Environment["WF_UPDATER_ALLOWED_HOSTS"] = "localhost";
        // On Unix, SSL_CERT_FILE makes the child trust the stub certificate, so the loopback HTTPS
        // host passes validation.
        start.Environment["SSL_CERT_FILE"] = StubCertificate + ".crt";
        // The stubs/bin folder goes first on PATH, so its commands take precedence for the child.
        start.Environment["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");

        using var process = Process.Start(start)!;
        // Both streams are drained while the process runs, so a child that writes a lot cannot
        // stall on a full pipe.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await stdout;
        return (process.ExitCode, await stderr);
    }

    /// <summary>A failure is reported by its code on stderr and in the log.</summary>
    public void AssertFailed((int ExitCode, string Stderr) run, int exitCode, string code)
    {
        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains("[" + code + "]", run.Stderr);
        Assert.Contains("[" + code + "]", Log);
    }

    private static string StartHost()
    {
        // This is the same certificate and key pair the child is told to trust through
        // SSL_CERT_FILE.
        var certificate = X509Certificate2.CreateFromPemFile(StubCertificate + ".crt", StubCertificate + ".key");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets Kestrel pick a free loopback port, and the chosen port is read back from
        // app.Urls.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapGet("/f/{name}", (string name) => Files.TryGetValue(name, out var content) ? Results.Bytes(content) : Results.NotFound());
        // Without a to parameter the host redirects to the file itself; with one it redirects to
        // any given target, which is how refused redirects are produced.
        app.MapGet("/r/{name}", (string name, string? to) => Results.Redirect(to ?? "/f/" + name));
        // Blocking here is needed because the factory passed to Lazy must return synchronously.
        app.StartAsync().GetAwaiter().GetResult();
        return "https://localhost:" + new Uri(app.Urls.First()).Port;
    }

    private static string FindRepoRoot()
    {
        // Walks up from the test output folder to the first folder holding the solution file; a
        // Parent of null at the filesystem root throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "CytaBex.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
