/*
 * Runs the real updater on single-executable updates and checks the result on disk and in the log.
 * The cases are success through a redirect, a checksum mismatch, a new launcher that fails on
 * start, and redirects to plain HTTP or to a host outside the allowlist. Every failure case also
 * checks that the old launcher is still in place.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

public class ExeUpdateTests
{
    /// <summary>
    /// Healthy is a shell script, so the start of the new launcher can be seen through the .started
    /// file it writes.
    /// </summary>
    private static readonly byte[] Healthy = Encoding.UTF8.GetBytes(Install.Healthy);

    [Fact]
    public async Task ReplacesTheLauncherWithAnExeDownloadedThroughARedirect()
    {
        var install = new Install();
        // A short-lived real process supplies a live PID for --parent-pid.
        using var parent = Process.Start("sleep", "1");

        var (exitCode, _) = await install.UpdateAsync(
            Install.Redirect(Install.Serve(Healthy)), Install.Sha256(Healthy),
            "--version", "1.0.1", "--parent-pid", parent.Id.ToString());

        Assert.Equal(0, exitCode);
        Assert.Equal(Install.Healthy, File.ReadAllText(install.Launcher));
        Assert.True(File.Exists(install.Launcher + ".started"));
        // The absence of a .bak file shows the backup was removed after the success.
        Assert.False(File.Exists(install.Launcher + ".bak"));
        Assert.Contains("Following redirect (302)", install.Log);
        Assert.Contains("Update completed successfully.", install.Log);
    }

    [Fact]
    public async Task ChecksumMismatchLeavesTheTargetAndRemovesTheDownload()
    {
        var install = new Install();

        // Sixty-four zeros are well-formed hex that cannot match the served bytes, so the run
        // fails on the hash rather than on argument format.
        var run = await install.UpdateAsync(Install.Serve(Healthy), new string('0', 64));

        install.AssertFailed(run, 4, "FILE_HASH_MISMATCH");
        Assert.Equal("old launcher", File.ReadAllText(install.Launcher));
        // An empty updater temp folder shows the rejected download was deleted.
        Assert.Empty(Directory.GetFileSystemEntries(install.UpdaterTemp));
    }

    [Fact]
    public async Task ANewLauncherThatCrashesIsRolledBack()
    {
        var install = new Install();
        var crashing = Encoding.UTF8.GetBytes(Install.Crashing);

        // The Crashing script exits with 1 at once, and the updater answers with a rollback and
        // exit 6.
        var run = await install.UpdateAsync(Install.Serve(crashing), Install.Sha256(crashing));

        install.AssertFailed(run, 6, "UPDATE_INSTALL_FAILED");
        Assert.Equal("old launcher", File.ReadAllText(install.Launcher));
        Assert.False(File.Exists(install.Launcher + ".bak"));
        Assert.Contains("[ROLLBACK] Restored", install.Log);
    }

    /// <summary>
    /// Both targets are refused with exit 1: the first because it is plain http, the second because
    /// its host is not on the localhost-only allowlist.
    /// </summary>
    [Theory]
    [InlineData("http://localhost/next.exe")]
    [InlineData("https://updates.invalid/next.exe")]
    public async Task ARedirectToHttpOrToAHostNotAllowedIsRefused(string to)
    {
        var install = new Install();

        var run = await install.UpdateAsync(Install.Redirect(Install.Serve(Healthy), to), Install.Sha256(Healthy));

        install.AssertFailed(run, 1, "UPDATE_INTERNAL_ERROR");
        Assert.Contains("Refused redirect to disallowed target", install.Log);
        Assert.Equal("old launcher", File.ReadAllText(install.Launcher));
    }
}
