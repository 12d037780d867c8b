/*
 * Checks the updater's input rules without running a download. It covers bad command lines that
 * must fail with a given exit code and error code, and the host allowlist with and without
 * WF_UPDATER_ALLOWED_HOSTS. It also covers how the root folder of an extracted package is found.
 */
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Exit 2 covers bad arguments: a missing --target, a non-hex hash, an http or relative URL,
    /// and a host not on the allowlist, including a bare loopback IP. Exit 3 covers a target that
    /// does not exist.
    /// </summary>
    [Theory]
    [InlineData(2, "UPDATE_USAGE", "--url https://localhost/x.exe --sha256 {sha}")]
    [InlineData(2, "UPDATE_INVALID_SHA256", "--url https://localhost/x.exe --sha256 xyz --target {target}")]
    [InlineData(2, "UPDATE_INVALID_URL", "--url http://localhost/x.exe --sha256 {sha} --target {target}")]
    [InlineData(2, "UPDATE_INVALID_URL", "--url x.exe --sha256 {sha} --target {target}")]
    [InlineData(2, "UPDATE_HOST_NOT_ALLOWED", "--url https://updates.invalid/x.exe --sha256 {sha} --target {target}")]
    [InlineData(2, "UPDATE_HOST_NOT_ALLOWED", "--url https://127.0.0.1/x.exe --sha256 {sha} --target {target}")]
    [InlineData(3, "UPDATE_TARGET_NOT_FOUND", "--url https://localhost/x.exe --sha256 {sha} --target {target}.missing")]
    public async Task ABadCallIsRefused(int exitCode, string code, string args)
    {
        var install = new Install();
        // The placeholders are filled before splitting on spaces; sixty-four A's serve as
        // well-formed hex wherever a valid-looking hash is needed.
        var run = await install.RunAsync(args
            .Replace("{sha}", new string('A', 64))
            .Replace("{target}", install.Launcher)
            .Split(' '));

        install.AssertFailed(run, exitCode, code);
    }

    /// <summary>
    /// With no setting, the built-in domain and its subdomains pass, but a name that merely ends
    /// with the same text does not, and neither does an IP. A setting replaces the list entirely,
    /// and an IP is refused even when listed.
    /// </summary>
    [Theory]
    [InlineData(null, "peltatix.eu", true)]
    [InlineData(null, "cdn.peltatix.eu", true)]
    [InlineData(null, "evilpeltatix.eu", false)]
    [InlineData(null, "127.0.0.1", false)]
    [InlineData("localhost,example.com", "cdn.example.com", true)]
    [InlineData("localhost", "peltatix.eu", false)]
    [InlineData("localhost,127.0.0.1", "127.0.0.1", false)]
    public void TheHostAllowlistTakesItsDomainsAndSubdomainsOnly(string? setting, string host, bool allowed)
    {
        // Environment variables are process-wide, so finally clears it to keep other tests from
        // seeing it.
        Environment.SetEnvironmentVariable("WF_UPDATER_ALLOWED_HOSTS", setting);
        try
        {
            Assert.Equal(allowed, Program.IsAllowedUpdateHost(host));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WF_UPDATER_ALLOWED_HOSTS", null);
        }
    }

    /// <summary>
    /// A launcher at the root wins over a copy in a subfolder, giving an empty relative root;
    /// copies in two different subfolders leave no single root and throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("CytaBex.App.exe|pkg/CytaBex.App.exe", "")]
    [InlineData("a/CytaBex.App.exe|b/CytaBex.App.exe", null)]
    public void TheSourceRootIsTheRootOrTheOneFolderHoldingTheLauncher(string files, string? expectedRoot)
    {
        var extract = Directory.CreateTempSubdirectory("cytabex-extract-").FullName;
        foreach (var file in files.Split('|'))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(extract, file))!);
            File.WriteAllText(Path.Combine(extract, file), "launcher");
        }

        if (expectedRoot is null)
        {
            Assert.Throws<InvalidDataException>(() => Program.ResolveSourceRoot(extract, "CytaBex.App.exe"));
            return;
        }

        // Path.Combine with the empty expected root returns the extraction folder itself.
        Assert.Equal(Path.Combine(extract, expectedRoot), Program.ResolveSourceRoot(extract, "CytaBex.App.exe"));
    }
}
