/*
 * Runs the real updater on zip packages. A package whose files all sit under one folder is applied
 * into the install. An entry that would escape the extraction folder, or a corrupt archive, is
 * rejected before anything is written. A package without the launcher is rolled back.
 */
using Xunit;

public class ZipUpdateTests
{
    [Fact]
    public async Task AppliesAZipWhoseLauncherSitsInANestedFolder()
    {
        var install = new Install();
        var updaterDll = Path.Combine(install.Dir, "LauncherUpdater.dll");
        var updaterBefore = File.ReadAllBytes(updaterDll);
        // Because the launcher sits in pkg/, pkg becomes the source root and its contents land
        // directly in the install folder. "a..b" inside a file name is allowed, unlike a .. path
        // segment, and the packaged updater dll must not replace the running one.
        var zip = Install.Zip(
            ("pkg/CytaBex.App.exe", Install.Healthy),
            ("pkg/data/a..b.cfg", "config"),
            ("pkg/LauncherUpdater.dll", "not the running updater"));

        var (exitCode, _) = await install.UpdateAsync(Install.Serve(zip, ".zip"), Install.Sha256(zip));

        Assert.Equal(0, exitCode);
        Assert.Equal(Install.Healthy, File.ReadAllText(install.Launcher));
        Assert.Equal("config", File.ReadAllText(Path.Combine(install.Dir, "data", "a..b.cfg")));
        // Byte-for-byte equality proves the updater skipped its own dll.
        Assert.Equal(updaterBefore, File.ReadAllBytes(updaterDll));
        Assert.True(File.Exists(install.Launcher + ".started"));
        Assert.False(File.Exists(install.Launcher + ".bak"));
        Assert.Contains("Update completed successfully.", install.Log);
    }

    [Theory]
    [InlineData("../evil.txt")]
    [InlineData("..\\evil.txt")]
    [InlineData("/evil.txt")]
    [InlineData("C:/evil.txt")]
    [InlineData(null)]
    public async Task AnUnsafeOrCorruptZipIsRejectedBeforeExtraction(string? entry)
    {
        var install = new Install();
        // The null row sends bytes that are not a zip at all, and it must fail with the same exit
        // code and error code as an unsafe entry.
        var zip = entry is null
            ? "not a zip archive"u8.ToArray()
            : Install.Zip(("CytaBex.App.exe", Install.Healthy), (entry, "evil"));

        var run = await install.UpdateAsync(Install.Serve(zip, ".zip"), Install.Sha256(zip));

        install.AssertFailed(run, 5, "ZIP_ENTRY_REJECTED");
        Assert.Equal("old launcher", File.ReadAllText(install.Launcher));
        // Nothing may remain in the updater temp folder, and nothing may be written above the
        // install folder.
        Assert.Empty(Directory.GetFileSystemEntries(install.UpdaterTemp));
        Assert.False(File.Exists(Path.Combine(install.Root, "evil.txt")));
    }

    [Fact]
    public async Task APackageWithoutTheLauncherRestoresTheBackup()
    {
        var install = new Install();
        // With only a readme there is no launcher after extraction, so the updater restores the
        // backup and exits with 1.
        var zip = Install.Zip(("readme.txt", "no launcher here"));

        var run = await install.UpdateAsync(Install.Serve(zip, ".zip"), Install.Sha256(zip));

        install.AssertFailed(run, 1, "UPDATE_INTERNAL_ERROR");
        Assert.Contains("Restoring backup after failed apply.", install.Log);
        Assert.Equal("old launcher", File.ReadAllText(install.Launcher));
        Assert.False(File.Exists(install.Launcher + ".bak"));
    }
}
