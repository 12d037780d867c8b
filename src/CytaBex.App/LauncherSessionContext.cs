/*
 * Carries the signed-in user's name, session, game credentials, manifest version and language from
 * the login window to MainWindow as plain settable values, with no logic of its own. Strings
 * default to empty and numbers to zero, so an unset field never reads as null.
 */
namespace CytaBex.App;

/// <summary>What the login window hands to MainWindow once the user is signed in.</summary>
public sealed class LauncherSessionContext
{
    public string Username { get; set; } = string.Empty;
    public string LauncherPassword { get; set; } = string.Empty;
    public string ManifestLatestVersion { get; set; } = string.Empty;
    public long ManifestPublishedAt { get; set; }
    public string SessionToken { get; set; } = string.Empty;
    public long SessionExpiresAt { get; set; }
    public string GameLogin { get; set; } = string.Empty;
    public string GamePassword { get; set; } = string.Empty;
    public long GameTokenTtlMs { get; set; }
    public string PreferredLanguageTag { get; set; } = string.Empty;
}
