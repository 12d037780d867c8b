/*
 * Plain JSON shapes for the launcher API's answers, read by LauncherApiClient with camelCase
 * names. Every result type extends the shared Code/Message pair, so a caller can check Code before
 * reading any other field.
 */
using System.Collections.Generic;

namespace CytaBex.App;

/// <summary>Every launcher API answer carries a code (0 is success) and, on failure, a message.</summary>
public class LauncherApiResultDto
{
    public int Code { get; set; }
    public string? Message { get; set; }
}

public sealed class LauncherUpdateManifestResultDto : LauncherApiResultDto
{
    /// <summary>
    /// Non-nullable strings start out empty, so a manifest without this key reads as an empty
    /// string rather than null.
    /// </summary>
    public string LatestVersion { get; set; } = string.Empty;
    public string? MinimumSupportedVersion { get; set; }
    public bool Mandatory { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// Kept as the raw number sent by the server; nothing here converts it to a time.
    /// </summary>
    public long PublishedAt { get; set; }
    public string ManifestSignature { get; set; } = string.Empty;
    public string? UpdaterVersion { get; set; }
    /// <summary>
    /// The list and the single file come from separate keys and are read independently, so an
    /// answer may carry either one or both.
    /// </summary>
    public List<LauncherPreLauncherFileDto>? PreLauncherFiles { get; set; }
    public LauncherPreLauncherFileDto? PreLauncherFile { get; set; }
}

/// <summary>A file (such as LauncherUpdater.exe) refreshed beside the launcher before it updates.</summary>
public sealed class LauncherPreLauncherFileDto
{
    public string? Target { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
}

public sealed class LauncherSocialProvidersResultDto : LauncherApiResultDto
{
    public List<LauncherSocialProviderDto>? Providers { get; set; }
}

public sealed class LauncherSocialProviderDto
{
    public string Id { get; set; } = string.Empty;
    public bool Enabled { get; set; }
}

public sealed class LauncherDiscordStartResultDto : LauncherApiResultDto
{
    public string? AuthUrl { get; set; }
    public string? FlowId { get; set; }
}

/// <summary>The answer of login, session refresh and Discord poll.</summary>
public sealed class LauncherAuthResultDto : LauncherApiResultDto
{
    public string? Username { get; set; }
    public LauncherAuthSessionDto? Session { get; set; }
    public LauncherAuthGameDto? Game { get; set; }
    public string? RequiredDiscordInviteUrl { get; set; }
}

public sealed class LauncherAuthSessionDto
{
    public string? Token { get; set; }
    /// <summary>
    /// A raw number passed through unchanged; no conversion to a time happens here.
    /// </summary>
    public long ExpiresAt { get; set; }
}

public sealed class LauncherAuthGameDto
{
    public string? Login { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// The Ms suffix is the only unit marker; the value is copied as sent.
    /// </summary>
    public long TokenTtlMs { get; set; }
}
