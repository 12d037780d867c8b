/*
 * Gates the launcher before sign-in and then hands the user off to MainWindow. On load it fetches
 * an update manifest and checks its RSA signature, refreshes helper files next to the executable,
 * and may start an external updater and shut the application down. If the launcher may keep
 * running, it tries to restore a saved session token; otherwise it enables Discord sign-in, which
 * creates a PKCE verifier, opens the browser and polls the API until the flow finishes. Every
 * successful path (restored session, Discord, or register-then-login) ends in HandleAuthResult,
 * which writes an encrypted remember-me file and preferences, opens MainWindow and closes this
 * window after a short stabilization delay. Update state lives in small stamp files in the
 * per-user local app-data folder. All user-facing text goes through T, which picks English or
 * Vietnamese from the language combo box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CytaBex.App;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Single API client, built in the constructor and later passed to MainWindow, so both windows
    /// use the same instance.
    /// </summary>
    private readonly LauncherApiClient _api;
    /// <summary>
    /// Redirect URI sent with the Discord start request; an environment variable overrides the
    /// built-in fallback.
    /// </summary>
    private readonly string _discordRedirectUri;
    /// <summary>
    /// Path of the DPAPI-protected remember-me file; the static ClearRememberMe builds the same
    /// path on its own, so the two must stay in sync.
    /// </summary>
    private readonly string _rememberMePath;

    /// <summary>
    /// JSON shape stored, encrypted, in the remember-me file. PersistRememberMe writes all fields,
    /// but LoadRememberedLogin applies only LanguageTag, SessionToken and SessionExpiresAt.
    /// </summary>
    private sealed class RememberMeState
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string LanguageTag { get; set; } = "en";
        public string SessionToken { get; set; } = string.Empty;
        /// <summary>
        /// Unix time in milliseconds as given by the API session; zero makes auto-login skip the
        /// expiry check.
        /// </summary>
        public long SessionExpiresAt { get; set; }
    }
    /// <summary>
    /// Set while code changes combo selections itself, so both SelectionChanged handlers return at
    /// once and do not mark the language as user-chosen.
    /// </summary>
    private bool _syncingLanguageSelection;
    /// <summary>
    /// Becomes true only when the user picks a language in either combo box; HandleAuthResult then
    /// stores the current language instead of the saved preference.
    /// </summary>
    private bool _languageChangedByUser;
    /// <summary>
    /// Re-entrancy guards, one per password pair: copying a PasswordBox into its visible TextBox
    /// raises the other box's change event, which would otherwise copy the value back again.
    /// </summary>
    private bool _syncingLoginPassword;
    private bool _syncingRegisterPassword;
    private bool _syncingRegisterConfirmPassword;
    /// <summary>
    /// Set once HandleAuthResult has opened MainWindow; stops OnLoadedAsync from continuing and
    /// stops the Discord finally block from re-enabling the button.
    /// </summary>
    private bool _authFinalized;
    /// <summary>
    /// Blocks a second Discord flow from starting while the first is still in its setup steps.
    /// </summary>
    private bool _discordAuthInProgress;
    /// <summary>
    /// True while polling can be canceled; the Discord button then acts as a cancel button.
    /// </summary>
    private bool _discordPollCancelable;
    /// <summary>
    /// Result of the provider query; restored onto the Discord button when a flow ends without
    /// signing in.
    /// </summary>
    private bool _discordProviderEnabled = true;
    /// <summary>
    /// Token source for the current poll phase. It is replaced per phase, canceled when the window
    /// closes, and disposed and cleared in the Discord finally block.
    /// </summary>
    private CancellationTokenSource? _discordPollCts;
    /// <summary>
    /// Manifest values kept for the build stamp and passed to MainWindow through the session
    /// context.
    /// </summary>
    private string _manifestLatestVersion = string.Empty;
    private long _manifestPublishedAt;
    /// <summary>
    /// Saved session read from the remember-me file; TryAutoLoginWithSavedSessionAsync uses it once
    /// on load.
    /// </summary>
    private string _rememberedSessionToken = string.Empty;
    private long _rememberedSessionExpiresAt;

    /// <summary>
    /// Base64 DER SubjectPublicKeyInfo of the RSA key that signs update manifests; the static
    /// constructor parses it once.
    /// </summary>
    private const string UpdateManifestPublicKeyPem = @"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAqeeb7s6Lyj6NY168EZmQuPZqsankuV67+/2Y9jWtjO+8YvVIpDbl/2NqpZ5u2LCH4IqNxFQaYSmudGye8HKtRutbpnfGahymNQIO8W/zMKMS+vYF0pRPgmQbf+On8/sLhaJ0Wf9zygqjy8NCmreWuYm8nm4TtU8Ka5kP0k4Xk3sjSWhzXbyKaj4XnMyjEr+FP088pOwtqkwCDoRRXYDMiVLdzfBl5thUZtGVsDwrSvmREv6oHqdnbGFhhhICxfrUlX8B4dV9CiHYB7W6LzxjX/jYTrcSQK2oPW2qW0uJwpyzwL4mo9RllDYv9r7Cnv7BWZDZ1K+vs0mJ0ER6YVx4zwIDAQAB";
    /// <summary>
    /// Null on non-Windows platforms or when import fails; read by EnsureLauncherUpToDateAsync and
    /// VerifyManifestSignature.
    /// </summary>
    private static readonly RSA? UpdateManifestRsa;

    /// <summary>
    /// Outcome of TryStartUpdaterOrDownloadAsync. None and OpenedDownloadLink both leave the UI
    /// blocked; only StartedUpdater leads to shutting the launcher down.
    /// </summary>
    private enum UpdateLaunchResult
    {
        None,
        StartedUpdater,
        OpenedDownloadLink
    }

    /// <summary>
    /// Runs once per process before the type is first used. Import or Base64 errors are logged
    /// instead of thrown, because an exception escaping a static constructor makes the whole type
    /// unusable through TypeInitializationException.
    /// </summary>
    static LoginWindow()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var pem = UpdateManifestPublicKeyPem.Trim();
            if (pem.Length > 0)
            {
                var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pem), out _);
                UpdateManifestRsa = rsa;
            }
        }
        catch (Exception ex)
        {
            App.Log("Failed to load update manifest RSA public key: " + ex);
        }
    }

    /// <summary>
    /// Builds paths and the client, then restores state in a fixed order. The remembered login,
    /// which may set the language, is read first. Stored preferences come next and override that
    /// language when they have one. The two update stamps follow, and ApplyUiLanguage runs last so
    /// every text uses the final language. Registration and the username/password controls start
    /// hidden, which leaves Discord as the visible sign-in path. The update check and sign-in start
    /// from Loaded.
    /// </summary>
    public LoginWindow()
    {
        InitializeComponent();
        // Shows a stamp without manifest data until EnsureLauncherUpToDateAsync replaces it with
        // the manifest version and publish time.
        BuildStampText.Text = BuildMetadata.GetDisplayStamp(null, 0L);

        // When the variable is unset, the built-in default base is used.
        var baseUrl = Environment.GetEnvironmentVariable("WF_LAUNCHER_API_BASE")
                      ?? "https://peltatix.example/api";
        _api = new LauncherApiClient(baseUrl);
        _discordRedirectUri = Environment.GetEnvironmentVariable("WF_LAUNCHER_DISCORD_REDIRECT_URI")
                              ?? "https://peltatix.example/api/launcher/auth/discord/web-callback";
        // All three state files share one folder under the per-user local application data
        // directory; the writers create that folder when needed.
        _rememberMePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CytaBex",
            "remember-me.json");
        _updaterStampPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CytaBex",
            "updater-stamp.json");
        _updateAttemptPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CytaBex",
            "update-attempt.txt");
        // Selects the first language entry so CurrentLanguageTag has a selected item even when no
        // saved language exists.
        LoginLanguageComboBox.SelectedIndex = 0;
        RegisterLanguageComboBox.SelectedIndex = 0;
        LoadRememberedLogin();
        var prefs = LauncherPreferences.Load();
        if (!string.IsNullOrWhiteSpace(prefs.PreferredLanguageTag))
        {
            SetLanguageByTag(prefs.PreferredLanguageTag);
        }
        LoadUpdaterStamp();
        LoadUpdateAttemptStamp();
        ApplyUiLanguage();
        OpenRegisterButton.Visibility = Visibility.Collapsed;
        OpenRegisterButton.IsEnabled = false;
        RegisterPanel.Visibility = Visibility.Collapsed;
        SetLinkControlsVisible(false);
        OrSeparatorContainer.Visibility = Visibility.Collapsed;
        // Closing the window cancels any Discord polling, so WaitForDiscordAuthAsync stops instead
        // of running on.
        Closed += (_, _) => _discordPollCts?.Cancel();
        Loaded += OnLoadedAsync;
    }

    /// <summary>
    /// Deletes the remember-me file so the next LoginWindow finds no saved session. It is static,
    /// so it rebuilds the path instead of reading _rememberMePath. Errors are logged and swallowed.
    /// </summary>
    public static void ClearRememberMe()
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var path = Path.Combine(appData, "CytaBex", "remember-me.json");
            if (File.Exists(path))
            {
                File.Delete(path);
                App.Log("ClearRememberMe: remember-me.json deleted.");
            }
        }
        catch (Exception ex)
        {
            App.Log("ClearRememberMe failed: " + ex);
        }
    }

    /// <summary>
    /// The update gate runs first, and sign-in is attempted only if the launcher may keep running.
    /// The early return also covers the case where auth already finished or the window unloaded
    /// during the await. A restored session ends here. Otherwise the API's social-provider list
    /// decides whether the Discord button is enabled; a network error only shows the message and
    /// leaves the button untouched.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        var versionOk = await EnsureLauncherUpToDateAsync();
        if (!versionOk || _authFinalized || !IsLoaded) return;

        try
        {
            if (await TryAutoLoginWithSavedSessionAsync()) return;
        }
        catch (Exception ex)
        {
            App.Log("Auto-login attempt error: " + ex);
        }

        try
        {
            var providersResult = await _api.GetSocialProvidersAsync();
            // Enabled only when the list has an entry with id discord that is marked enabled; a
            // null result or null list gives false.
            var discordEnabled = providersResult?.Providers?.Any(p => p.Id == "discord" && p.Enabled) == true;
            _discordProviderEnabled = discordEnabled;
            DiscordButton.IsEnabled = discordEnabled;
            if (!discordEnabled)
            {
                StatusBlock.Text = T("Discord OAuth is disabled on API side.", "Discord OAuth bị tắt phía API.");
            }
        }
        catch (Exception ex)
        {
            StatusBlock.Text = $"{T("API connection error", "Lỗi kết nối API")}: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns true only when the token refresh succeeds and HandleAuthResult was called. A
    /// rejected refresh deletes the remember-me file. A network error keeps the file, so the next
    /// start can retry.
    /// </summary>
    private async Task<bool> TryAutoLoginWithSavedSessionAsync()
    {
        if (string.IsNullOrWhiteSpace(_rememberedSessionToken)) return false;

        // Expiry is in Unix milliseconds, with a five-minute grace. Example: a token that expired
        // at 12:00 UTC is still tried at 12:04 and skipped at 12:06. A skipped token leaves the
        // file in place.
        if (_rememberedSessionExpiresAt > 0)
        {
            var expiryTime = DateTimeOffset.FromUnixTimeMilliseconds(_rememberedSessionExpiresAt).UtcDateTime;
            if (DateTime.UtcNow > expiryTime.AddMinutes(5))
            {
                App.Log("Saved session expired at " + expiryTime.ToString("O") + ". Skipping auto-login.");
                return false;
            }
        }

        App.Log("Attempting auto-login with saved session token.");
        StatusBlock.Text = T("Restoring session...", "Đang khôi phục phiên...");

        try
        {
            var refresh = await _api.RefreshSessionAsync(_rememberedSessionToken);
            // Requires code 0 with both session and game data, the same conditions
            // HandleAuthResult checks before it opens MainWindow.
            if (refresh?.Code == 0 && refresh.Session != null && refresh.Game != null)
            {
                App.Log("Auto-login succeeded. User=" + (refresh.Username ?? "?"));
                // Null password: a restored session carries no launcher password.
                HandleAuthResult(refresh, refresh.Username ?? string.Empty, null);
                return true;
            }

            App.Log("Auto-login refresh rejected. Code=" + (refresh?.Code ?? -1));
            StatusBlock.Text = T("Session expired. Please sign in again.", "Phiên đã hết hạn. Vui lòng đăng nhập lại.");
        }
        catch (Exception ex)
        {
            App.Log("Auto-login refresh network error: " + ex);
            return false;
        }

        // Reached only when the API rejected the token, so the stale saved session is removed.
        try
        {
            if (File.Exists(_rememberMePath)) File.Delete(_rememberMePath);
        }
        catch (Exception ex)
        {
            App.Log("Auto-login cleanup failed: " + ex);
        }

        return false;
    }
    /// <summary>
    /// Returns true when the launcher may continue to sign-in. A missing, failing, badly signed or
    /// unparseable manifest blocks the UI and returns false. When an update is needed, there are
    /// two outcomes. Either the local updater starts, the attempt is stamped and the application
    /// shuts down, still returning false. Or the download link opens and the UI is blocked.
    /// </summary>
    private async Task<bool> EnsureLauncherUpToDateAsync()
    {
        var manifest = await _api.GetUpdateManifestAsync();
        if (manifest is null)
        {
            BlockForMandatoryUpdate(T("Could not verify launcher version. Update is required.", "Không thể xác minh phiên bản launcher. Cần cập nhật."));
            return false;
        }

        if (manifest.Code != 0)
        {
            BlockForMandatoryUpdate(manifest.Message ?? T("Could not load update manifest. Update is required.", "Không thể tải manifest cập nhật. Cần cập nhật."));
            return false;
        }

        // Stored before the signature check so the build stamp and the session context use the
        // manifest version.
        _manifestLatestVersion = string.IsNullOrWhiteSpace(manifest.LatestVersion) ? string.Empty : manifest.LatestVersion.Trim();
        _manifestPublishedAt = manifest.PublishedAt;

        // The signature is checked only when a key was loaded; an empty signature counts as
        // invalid.
        if (UpdateManifestRsa is not null)
        {
            if (string.IsNullOrWhiteSpace(manifest.ManifestSignature) || !VerifyManifestSignature(manifest))
            {
                BlockForMandatoryUpdate(T(
                    "Update manifest signature is invalid. Update blocked for security.",
                    "Chữ ký manifest cập nhật không hợp lệ. Cập nhật bị chặn vì bảo mật."));
                return false;
            }
            App.Log("Manifest signature verified successfully.");
        }

        BuildStampText.Text = BuildMetadata.GetDisplayStamp(_manifestLatestVersion, _manifestPublishedAt);

        // A suffix after '+' is dropped by TryParseLauncherVersion, so 1.4.2+abc parses as 1.4.2.
        if (!TryParseLauncherVersion(manifest.LatestVersion, out var latestVersion))
        {
            BlockForMandatoryUpdate(T("Update manifest has invalid latest version.", "Manifest cập nhật có phiên bản mới nhất không hợp lệ."));
            return false;
        }

        // Without a parsable minimum, the latest version serves as the minimum. This matters only
        // for mandatory manifests, because the optional branch below also requires hasMinimum.
        var hasMinimum = TryParseLauncherVersion(manifest.MinimumSupportedVersion, out var minVersion);
        if (!hasMinimum)
        {
            minVersion = latestVersion;
        }

        var currentVersion = BuildMetadata.GetLauncherVersion();
        var isBelowMinimum = currentVersion.CompareTo(minVersion) < 0;
        var isBehindLatest = currentVersion.CompareTo(latestVersion) < 0;
        // True when the updater was already started for this exact latest version, as recorded in
        // the update-attempt stamp.
        var alreadyAttempted = string.Equals(_updateAttemptVersion, manifest.LatestVersion, StringComparison.OrdinalIgnoreCase);

        // Helper files are refreshed on every accepted manifest, whether or not the launcher
        // itself needs an update; failures there are logged and the check continues.
        await RefreshPreLauncherFilesIfNeededAsync(manifest);

        // Mandatory manifest: update when below the minimum or behind the latest. Optional
        // manifest: update only when a minimum was given and the current version is below it. In
        // both cases, a version already attempted is not retried. Example: mandatory, current
        // 1.2.0, latest 1.4.0, no minimum; the minimum becomes 1.4.0, so the launcher updates
        // unless the attempt stamp says 1.4.0.
        var mustUpdate = (manifest.Mandatory ? isBelowMinimum || isBehindLatest : hasMinimum && isBelowMinimum) && !alreadyAttempted;
        if (mustUpdate)
        {
            // If the running executable's SHA-256 equals the manifest hash, the launcher continues
            // even though the version comparison asked for an update.
            if (IsCurrentExecutableHashMatching(manifest.Sha256))
            {
                return true;
            }
        }
        if (!mustUpdate)
        {
            return true;
        }

        var message = T(
            $"Launcher update is required. Current: {ToVersionText(currentVersion)} Latest: {manifest.LatestVersion}.",
            $"Cần cập nhật launcher. Hiện tại: {ToVersionText(currentVersion)} Mới nhất: {manifest.LatestVersion}.");
        StatusBlock.Text = message;

        // Runs only when mustUpdate is true and the hash did not match.
        var updateLaunch = await TryStartUpdaterOrDownloadAsync(manifest);
        if (updateLaunch == UpdateLaunchResult.None)
        {
            BlockForMandatoryUpdate(T(
                "Could not start updater or download link. Close launcher and update manually.",
                "Không thể khởi động trình cập nhật. Đóng launcher và cập nhật thủ công."));
            return false;
        }

        if (updateLaunch == UpdateLaunchResult.OpenedDownloadLink)
        {
            BlockForMandatoryUpdate(T(
                "Local updater is missing. Browser opened the download link. Replace launcher files manually, then run again.",
                "Thiếu trình cập nhật cục bộ. Trình duyệt đã mở liên kết tải xuống. Thay thế tệp launcher thủ công và chạy lại."));
            return false;
        }

        // Updater was started successfully — shut down the launcher so the updater can
        // replace the main executable.
        PersistUpdateAttemptStamp(manifest.LatestVersion);
        // The attempt stamp written just above makes the next start skip the update for this same
        // latest version. Shutdown ends the application; the false result only stops OnLoadedAsync
        // from going on to sign-in.
        App.Log("Update started — shutting down launcher to let updater replace files.");
        Application.Current.Shutdown();
        return false;
    }

    /// <summary>
    /// Keeps the window open with the message, but disables all three sign-in buttons. On these
    /// false paths OnLoadedAsync stops before the provider check, so nothing in the load sequence
    /// enables them again.
    /// </summary>
    private void BlockForMandatoryUpdate(string message)
    {
        StatusBlock.Text = message;
        LoginButton.IsEnabled = false;
        RegisterButton.IsEnabled = false;
        DiscordButton.IsEnabled = false;
    }

    /// <summary>
    /// Returns false, leaving version at 0.0.0, for null, blank or invalid input. Everything from
    /// the first '+' on is cut off before Version.TryParse, so build metadata does not break
    /// parsing.
    /// </summary>
    private static bool TryParseLauncherVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var plusIndex = normalized.IndexOf('+');
        if (plusIndex >= 0)
        {
            normalized = normalized[..plusIndex];
        }

        return Version.TryParse(normalized, out version!);
    }

    /// <summary>
    /// Version.Build is -1 when only two parts were given: new Version(1, 4) prints 1.4, while
    /// 1.4.2 prints 1.4.2. The revision is never shown.
    /// </summary>
    private static string ToVersionText(Version version)
    {
        if (version.Build < 0)
        {
            return $"{version.Major}.{version.Minor}";
        }

        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Hashes the file at Environment.ProcessPath and compares it with the manifest hash. An
    /// expected value that is not exactly 64 hex digits after trimming and lowercasing gives false,
    /// as do a missing path and a read error.
    /// </summary>
    private static bool IsCurrentExecutableHashMatching(string? expectedSha256)
    {
        var expected = (expectedSha256 ?? string.Empty).Trim().ToLowerInvariant();
        if (!Regex.IsMatch(expected, "^[0-9a-f]{64}$"))
        {
            return false;
        }

        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(exe);
            var hashBytes = SHA256.HashData(stream);
            var actual = Convert.ToHexString(hashBytes).ToLowerInvariant();
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            App.Log("IsCurrentExecutableHashMatching failed: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Updates the helper files listed in the manifest when the installed updater stamp differs
    /// from the declared updaterVersion. On success the stamp is rewritten so the next start skips
    /// the download. A failure or any exception is only logged and the launcher continues.
    /// </summary>
    private async Task RefreshPreLauncherFilesIfNeededAsync(LauncherUpdateManifestResultDto manifest)
    {
        try
        {
            var preFiles = CollectPreLauncherFiles(manifest);
            if (preFiles.Count == 0)
            {
                return;
            }

            var declared = (manifest.UpdaterVersion ?? string.Empty).Trim();
            if (!UpdaterNeedsUpdate(declared))
            {
                return; // LauncherUpdater already at matching version
            }

            App.Log("Refreshing pre-launcher files (declared updaterVersion=" + declared + ").");
            var baseDir = AppContext.BaseDirectory;
            var applied = await TryApplyPreLauncherFilesAsync(preFiles, baseDir);
            if (applied)
            {
                // PersistUpdaterStamp ignores a blank version. With no declared updaterVersion the
                // stamp stays as it was, and UpdaterNeedsUpdate asks for the download again on the
                // next start.
                PersistUpdaterStamp(declared);
                return;
            }

            App.Log("Pre-launcher refresh failed — launcher continues (not fatal).");
        }
        catch (Exception ex)
        {
            App.Log("RefreshPreLauncherFilesIfNeededAsync failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Prefers the local updater next to the executable. If the helper files are out of date they
    /// are applied first, and a failure there returns None without launching anything. Without the
    /// updater, the resolved download URL opens in the default browser. Every URL goes through
    /// ResolveUpdateDownloadUrl, so a rejected URL also gives None.
    /// </summary>
    private async Task<UpdateLaunchResult> TryStartUpdaterOrDownloadAsync(LauncherUpdateManifestResultDto manifest)
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var updaterExe = Path.Combine(baseDir, "LauncherUpdater.exe");
            var preLauncherFiles = CollectPreLauncherFiles(manifest);
            if (preLauncherFiles.Count > 0 && UpdaterNeedsUpdate(manifest.UpdaterVersion))
            {
                // Refresh LauncherUpdater.exe before launcher exits/restarts.
                var applied = await TryApplyPreLauncherFilesAsync(preLauncherFiles, baseDir);
                if (!applied)
                {
                    return UpdateLaunchResult.None;
                }
                PersistUpdaterStamp(manifest.UpdaterVersion);
            }

            if (File.Exists(updaterExe))
            {
                // The target is the running executable, with a fixed file name in the base
                // directory as fallback when ProcessPath is unavailable.
                var target = Environment.ProcessPath ?? Path.Combine(baseDir, "CytaBex.App.exe");
                var url = ResolveUpdateDownloadUrl(manifest.Url);
                if (string.IsNullOrWhiteSpace(url))
                {
                    return UpdateLaunchResult.None;
                }

                // Each value is wrapped in quotes. --parent-pid passes this process id to the
                // updater, and --sha256 passes the manifest hash of the new launcher.
                var args = $"--url \"{SanitizeUpdaterArgument(url)}\" --sha256 \"{SanitizeUpdaterArgument(manifest.Sha256)}\" --target \"{target}\" --version \"{SanitizeUpdaterArgument(manifest.LatestVersion)}\" --parent-pid \"{Environment.ProcessId}\"";
                Process.Start(new ProcessStartInfo(updaterExe, args)
                {
                    UseShellExecute = true,
                    WorkingDirectory = baseDir
                });
                return UpdateLaunchResult.StartedUpdater;
            }

            if (!string.IsNullOrWhiteSpace(manifest.Url))
            {
                var url = ResolveUpdateDownloadUrl(manifest.Url);
                if (string.IsNullOrWhiteSpace(url))
                {
                    return UpdateLaunchResult.None;
                }

                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
                return UpdateLaunchResult.OpenedDownloadLink;
            }
        }
        catch (Exception ex)
        {
            App.Log("TryStartUpdaterOrDownloadAsync failed: " + ex);
            return UpdateLaunchResult.None;
        }

        return UpdateLaunchResult.None;
    }

    /// <summary>
    /// Removes double quotes and trailing backslashes before a value is wrapped in quotes. Under
    /// Windows command-line parsing, a backslash right before the closing quote turns it into a
    /// literal quote, and the value would run into the next argument.
    /// </summary>
    private static string SanitizeUpdaterArgument(string? value)
    {
        return (value ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');
    }

    /// <summary>
    /// Merges the manifest's list and its single-file field into one list with unique targets,
    /// compared case-insensitively after trimming. The list is read first, so its entry wins on a
    /// clash. Example: list [LauncherUpdater.exe, a.dll] plus the single launcherupdater.exe yields
    /// just the two list entries.
    /// </summary>
    private static List<LauncherPreLauncherFileDto> CollectPreLauncherFiles(LauncherUpdateManifestResultDto manifest)
    {
        var merged = new List<LauncherPreLauncherFileDto>();
        var seenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (manifest.PreLauncherFiles is not null)
        {
            foreach (var file in manifest.PreLauncherFiles)
            {
                AddPreLauncherFileCandidate(file, merged, seenTargets);
            }
        }

        AddPreLauncherFileCandidate(manifest.PreLauncherFile, merged, seenTargets);
        return merged;
    }

    /// <summary>
    /// Skips null entries, blank targets and targets already seen. HashSet.Add both tests for a
    /// duplicate and records the target in one step.
    /// </summary>
    private static void AddPreLauncherFileCandidate(
        LauncherPreLauncherFileDto? file,
        List<LauncherPreLauncherFileDto> merged,
        HashSet<string> seenTargets)
    {
        if (file is null)
        {
            return;
        }

        var target = (file.Target ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        if (!seenTargets.Add(target))
        {
            return;
        }

        merged.Add(file);
    }

    /// <summary>
    /// Applies the files one by one and stops at the first failure; files applied before it stay in
    /// place. Non-.exe files sort first, then by name, so [b.dll, a.exe, a.dll] runs as a.dll,
    /// b.dll, a.exe.
    /// </summary>
    private async Task<bool> TryApplyPreLauncherFilesAsync(
        IReadOnlyList<LauncherPreLauncherFileDto> preLauncherFiles,
        string baseDir)
    {
        var ordered = preLauncherFiles
            .OrderBy(file => string.Equals(Path.GetExtension(file.Target ?? string.Empty), ".exe", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(file => file.Target ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var preFile in ordered)
        {
            var applied = await TryApplyPreLauncherFileAsync(preFile, baseDir);
            if (!applied)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Downloads one helper file, checks its SHA-256 and swaps it into place under baseDir, keeping
    /// a backup. Returns true when the file was applied or already matches. Returns false on
    /// invalid input, a path outside baseDir, a target that is the running executable, or a
    /// download or hash failure.
    /// </summary>
    private async Task<bool> TryApplyPreLauncherFileAsync(LauncherPreLauncherFileDto preLauncherFile, string baseDir)
    {
        // A null entry counts as nothing to do.
        if (preLauncherFile is null)
        {
            return true;
        }

        var downloadUrl = ResolveUpdateDownloadUrl(preLauncherFile.Url);
        var expectedSha256 = (preLauncherFile.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
        // The URL must resolve through the https host checks, and the hash must be exactly 64 hex
        // digits after lowercasing; otherwise the method fails before any download.
        if (string.IsNullOrWhiteSpace(downloadUrl) || !Regex.IsMatch(expectedSha256, "^[0-9a-f]{64}$"))
        {
            return false;
        }

        // If Target is unusable, the URL's last path segment is used instead (a URL ending in
        // /files/Helper.dll gives Helper.dll), and it must pass the same normalization.
        if (!TryNormalizeRelativeUpdatePath(preLauncherFile.Target, out var relativeTarget))
        {
            if (!TryGetFileNameFromUrl(downloadUrl, out var fallbackFileName) ||
                !TryNormalizeRelativeUpdatePath(fallbackFileName, out relativeTarget))
            {
                return false;
            }
        }

        // Second check after normalization: the full path must still lie under baseDir.
        var targetPath = Path.GetFullPath(Path.Combine(baseDir, relativeTarget));
        if (!IsPathInsideDirectory(targetPath, baseDir))
        {
            return false;
        }

        // A target that resolves to the running executable makes the apply fail instead of
        // overwriting it.
        var currentExecutable = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(currentExecutable) &&
            string.Equals(Path.GetFullPath(currentExecutable), targetPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An existing file with the expected hash skips the download; a hash read error is logged
        // and the download goes ahead.
        if (File.Exists(targetPath))
        {
            try
            {
                var localHash = ComputeSha256Hex(targetPath);
                if (string.Equals(localHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    App.Log("Pre-update file already up to date, skipping download: " + relativeTarget);
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.Log("Pre-update local hash check failed for " + relativeTarget + ": " + ex.Message);
            }
        }

        // The temp file goes in the system temp folder with a unique name and the target's
        // extension. The backup sits beside the target as <name>.preupdate.bak.
        var tempPath = Path.Combine(Path.GetTempPath(), "CytaBexPreUpdate_" + Guid.NewGuid().ToString("N") + Path.GetExtension(targetPath));
        var backupPath = targetPath + ".preupdate.bak";
        var hadExistingTarget = File.Exists(targetPath);
        // URLs are tried in order until one succeeds. The list holds only the resolved URL, so one
        // failed request leaves payload null.
        var downloadCandidates = new List<string> { downloadUrl };

        try
        {
            byte[]? payload = null;
            foreach (var candidate in downloadCandidates)
            {
                try
                {
                    // The whole response is buffered in memory before anything is written to disk.
                    using var http = new HttpClient();
                    using var response = await http.GetAsync(candidate, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    await using var memoryStream = new MemoryStream();
                    await response.Content.CopyToAsync(memoryStream);
                    payload = memoryStream.ToArray();
                    App.Log("Pre-update file downloaded (" + payload.Length + " bytes) from " + candidate);
                    break;
                }
                catch (Exception downloadEx)
                {
                    App.Log("Pre-update download failed from " + candidate + ": " + downloadEx.Message);
                }
            }

            if (payload is null)
            {
                return false;
            }

            // The payload goes to the temp file and is hashed from disk, so the target is touched
            // only after the content matches the expected hash.
            await File.WriteAllBytesAsync(tempPath, payload);

            var actualSha256 = ComputeSha256Hex(tempPath);
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var targetDirectory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            // A leftover backup from an earlier run is removed, because the File.Move below with
            // overwrite: false would throw if it existed.
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }

            if (hadExistingTarget)
            {
                // The existing target becomes the backup before the new file moves in, so a failed
                // move can restore it.
                File.Move(targetPath, backupPath, overwrite: false);
            }

            try
            {
                File.Move(tempPath, targetPath, overwrite: true);
            }
            catch (Exception moveEx)
            {
                // Rollback deletes any partial target, moves the backup back, then rethrows so the
                // outer catch logs and returns false.
                App.Log("Pre-update file move failed, attempting rollback: " + moveEx);
                if (hadExistingTarget && File.Exists(backupPath))
                {
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }

                    File.Move(backupPath, targetPath, overwrite: true);
                }

                throw;
            }

            // The backup is removed only after the new file is in place.
            if (hadExistingTarget && File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }

            return true;
        }
        catch (Exception ex)
        {
            App.Log("TryApplyPreLauncherFileAsync failed: " + ex);
            // Restores the backup only when the target is missing, such as after a failure between
            // moving the old file away and moving the new one in.
            if (hadExistingTarget && File.Exists(backupPath) && !File.Exists(targetPath))
            {
                try
                {
                    File.Move(backupPath, targetPath, overwrite: true);
                }
                catch (Exception rollbackEx)
                {
                    App.Log("Pre-update rollback failed: " + rollbackEx);
                }
            }

            return false;
        }
        finally
        {
            // Runs on every path; after a successful move the temp file no longer exists, so only
            // failed runs leave something to delete.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception cleanupEx)
            {
                App.Log("Pre-update temp cleanup failed: " + cleanupEx);
            }
        }
    }

    /// <summary>
    /// Turns a manifest target into a relative path, or returns false. Backslashes become slashes.
    /// A leading slash, any "..", or any ':' (drive letters, stream names) rejects the value, and
    /// each segment must be a valid file name. Example: tools\Helper.dll becomes tools/Helper.dll,
    /// splits into [tools, Helper.dll] and is rebuilt with the platform separator; tools//x.dll
    /// collapses to two segments. The ".." test also rejects names such as x..dll.
    /// </summary>
    private static bool TryNormalizeRelativeUpdatePath(string? rawValue, out string normalizedRelativePath)
    {
        normalizedRelativePath = string.Empty;
        var normalized = (rawValue ?? string.Empty).Trim().Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.StartsWith('/') ||
            normalized.Contains("..", StringComparison.Ordinal) ||
            normalized.Contains(':'))
        {
            return false;
        }

        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 1)
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (part == "." ||
                part == ".." ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
        }

        normalizedRelativePath = Path.Combine(parts);
        return true;
    }

    /// <summary>
    /// Takes the last segment of an absolute URL's path; a path ending in '/' gives an empty name
    /// and false.
    /// </summary>
    private static bool TryGetFileNameFromUrl(string url, out string fileName)
    {
        fileName = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        fileName = Path.GetFileName(uri.LocalPath);
        return !string.IsNullOrWhiteSpace(fileName);
    }

    /// <summary>
    /// Case-insensitive prefix test after full-path normalization. The separator added to the base
    /// keeps sibling folders from matching: C:\App becomes C:\App\, so C:\AppData\x fails while
    /// C:\App\x passes.
    /// </summary>
    private static bool IsPathInsideDirectory(string candidatePath, string baseDirectory)
    {
        var normalizedCandidate = Path.GetFullPath(candidatePath);
        var normalizedBase = Path.GetFullPath(baseDirectory);
        if (!normalizedBase.EndsWith(Path.DirectorySeparatorChar))
        {
            normalizedBase += Path.DirectorySeparatorChar;
        }

        return normalizedCandidate.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercase hex, the same format the expected hashes are normalized to.
    /// </summary>
    private static string ComputeSha256Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
    /// <summary>
    /// Turns a manifest URL into an absolute https URL on an allowed host, or returns an empty
    /// string. Absolute values are checked directly. Relative values are resolved against the
    /// update base, from an environment override or the default. That base must itself be https on
    /// an allowed host, and the resolved result is checked again.
    /// </summary>
    private string ResolveUpdateDownloadUrl(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(normalized, UriKind.Absolute, out var absoluteUri))
        {
            if (absoluteUri.Scheme != Uri.UriSchemeHttps)
            {
                App.Log("[Security] Odrzucono nie-HTTPS URL aktualizacji: " + normalized);
                return string.Empty;
            }

            if (!IsAllowedUpdateHost(absoluteUri.Host))
            {
                App.Log("[Security] Odrzucono URL aktualizacji z niedozwolonego hosta: " + absoluteUri.Host);
                return string.Empty;
            }

            return absoluteUri.ToString();
        }

        var updateBaseUrl = Environment.GetEnvironmentVariable("WF_LAUNCHER_UPDATE_BASE_URL")
                            ?? "https://peltatix.example";

        // A trailing slash is forced so Uri resolution appends to the base path instead of
        // replacing its last segment. For example, base path /updates becomes /updates/, and
        // files/x.zip then resolves to /updates/files/x.zip.
        if (!Uri.TryCreate(updateBaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
        {
            return string.Empty;
        }

        if (baseUri.Scheme != Uri.UriSchemeHttps || !IsAllowedUpdateHost(baseUri.Host))
        {
            App.Log("[Security] Odrzucono baze aktualizacji (nie-HTTPS lub obcy host): " + updateBaseUrl);
            return string.Empty;
        }

        // The leading slash is removed because a rooted relative path would resolve from the host
        // root and drop the base path.
        var relativePath = normalized.StartsWith('/') ? normalized[1..] : normalized;
        var resolved = new Uri(baseUri, relativePath);
        if (resolved.Scheme != Uri.UriSchemeHttps || !IsAllowedUpdateHost(resolved.Host))
        {
            App.Log("[Security] Odrzucono rozwiazany URL aktualizacji: " + resolved);
            return string.Empty;
        }

        return resolved.ToString();
    }

    /// <summary>
    /// Host allowlist check. When the override variable is set, its comma-separated entries replace
    /// the built-in domain. An entry matches the host itself or any subdomain on a dot boundary:
    /// entry b.c matches b.c and a.b.c but not ab.c. Comparison is on lowercased, trimmed values.
    /// </summary>
    private static bool IsAllowedUpdateHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var normalizedHost = host.Trim().ToLowerInvariant();
        // IP-Literale sind grundsaetzlich nicht erlaubt, wenn eine Allowlist aktiv ist.
        if (System.Net.IPAddress.TryParse(normalizedHost, out _))
        {
            return false;
        }

        var overrideHosts = Environment.GetEnvironmentVariable("WF_LAUNCHER_UPDATE_ALLOWED_HOSTS");
        if (!string.IsNullOrWhiteSpace(overrideHosts))
        {
            return overrideHosts
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(h => h.Trim().ToLowerInvariant())
                .Any(h => h.Length > 0 &&
                          (normalizedHost == h || normalizedHost.EndsWith("." + h, StringComparison.Ordinal)));
        }

        return normalizedHost == "peltatix.example" ||
               normalizedHost.EndsWith(".peltatix.example", StringComparison.Ordinal);
    }

    /// <summary>
    /// A left-button press on the custom title bar drags the window; DragMove is called only while
    /// that button is down.
    /// </summary>
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Opens the fixed invite link in the default browser; failures are only logged.
    /// </summary>
    private void OpenDiscord_Click(object sender, RoutedEventArgs e)
    {
        const string discordUrl = "https://discord.gg/example-invite";

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = discordUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            App.Log("OpenDiscord_Click failed: " + ex.Message);
        }
    }

    private void ShowPasswordToggle_Checked(object sender, RoutedEventArgs e)
    {
        SetLoginPasswordReveal(true);
    }

    private void ShowPasswordToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        SetLoginPasswordReveal(false);
    }

    /// <summary>
    /// Mirrors the masked PasswordBox into the visible TextBox; the flag stops the TextChanged
    /// handler from copying the value back.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingLoginPassword)
        {
            return;
        }

        _syncingLoginPassword = true;
        PasswordVisibleBox.Text = PasswordBox.Password;
        _syncingLoginPassword = false;
    }

    /// <summary>
    /// Copies back only while the visible box is shown, so text set while it is hidden is ignored.
    /// </summary>
    private void PasswordVisibleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingLoginPassword || PasswordVisibleBox.Visibility != Visibility.Visible)
        {
            return;
        }

        _syncingLoginPassword = true;
        PasswordBox.Password = PasswordVisibleBox.Text;
        _syncingLoginPassword = false;
    }

    /// <summary>
    /// Switches between masked and plain views, copying the current text into the box about to be
    /// shown. The flag spans the whole switch so the copy does not trigger the mirror handlers. The
    /// caret moves to the end of the revealed text.
    /// </summary>
    private void SetLoginPasswordReveal(bool reveal)
    {
        _syncingLoginPassword = true;
        if (reveal)
        {
            PasswordVisibleBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordVisibleBox.Visibility = Visibility.Visible;
            PasswordVisibleBox.Focus();
            PasswordVisibleBox.CaretIndex = PasswordVisibleBox.Text.Length;
        }
        else
        {
            PasswordBox.Password = PasswordVisibleBox.Text;
            PasswordVisibleBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }

        _syncingLoginPassword = false;
    }

    private void ShowRegisterPasswordToggle_Checked(object sender, RoutedEventArgs e)
    {
        SetRegisterPasswordReveal(true);
    }

    private void ShowRegisterPasswordToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        SetRegisterPasswordReveal(false);
    }

    /// <summary>
    /// Same reveal and mirroring scheme as the login password, with its own guard flag.
    /// </summary>
    private void RegisterPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingRegisterPassword)
        {
            return;
        }

        _syncingRegisterPassword = true;
        RegisterPasswordVisibleBox.Text = RegisterPasswordBox.Password;
        _syncingRegisterPassword = false;
    }

    private void RegisterPasswordVisibleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingRegisterPassword || RegisterPasswordVisibleBox.Visibility != Visibility.Visible)
        {
            return;
        }

        _syncingRegisterPassword = true;
        RegisterPasswordBox.Password = RegisterPasswordVisibleBox.Text;
        _syncingRegisterPassword = false;
    }

    private void SetRegisterPasswordReveal(bool reveal)
    {
        _syncingRegisterPassword = true;
        if (reveal)
        {
            RegisterPasswordVisibleBox.Text = RegisterPasswordBox.Password;
            RegisterPasswordBox.Visibility = Visibility.Collapsed;
            RegisterPasswordVisibleBox.Visibility = Visibility.Visible;
            RegisterPasswordVisibleBox.Focus();
            RegisterPasswordVisibleBox.CaretIndex = RegisterPasswordVisibleBox.Text.Length;
        }
        else
        {
            RegisterPasswordBox.Password = RegisterPasswordVisibleBox.Text;
            RegisterPasswordVisibleBox.Visibility = Visibility.Collapsed;
            RegisterPasswordBox.Visibility = Visibility.Visible;
            RegisterPasswordBox.Focus();
        }

        _syncingRegisterPassword = false;
    }

    private void ShowRegisterConfirmPasswordToggle_Checked(object sender, RoutedEventArgs e)
    {
        SetRegisterConfirmPasswordReveal(true);
    }

    private void ShowRegisterConfirmPasswordToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        SetRegisterConfirmPasswordReveal(false);
    }

    private void RegisterConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingRegisterConfirmPassword)
        {
            return;
        }

        _syncingRegisterConfirmPassword = true;
        RegisterConfirmPasswordVisibleBox.Text = RegisterConfirmPasswordBox.Password;
        _syncingRegisterConfirmPassword = false;
    }

    /// <summary>
    /// Same scheme again for the confirmation field, guarded by _syncingRegisterConfirmPassword.
    /// </summary>
    private void RegisterConfirmPasswordVisibleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingRegisterConfirmPassword || RegisterConfirmPasswordVisibleBox.Visibility != Visibility.Visible)
        {
            return;
        }

        _syncingRegisterConfirmPassword = true;
        RegisterConfirmPasswordBox.Password = RegisterConfirmPasswordVisibleBox.Text;
        _syncingRegisterConfirmPassword = false;
    }

    private void SetRegisterConfirmPasswordReveal(bool reveal)
    {
        _syncingRegisterConfirmPassword = true;
        if (reveal)
        {
            RegisterConfirmPasswordVisibleBox.Text = RegisterConfirmPasswordBox.Password;
            RegisterConfirmPasswordBox.Visibility = Visibility.Collapsed;
            RegisterConfirmPasswordVisibleBox.Visibility = Visibility.Visible;
            RegisterConfirmPasswordVisibleBox.Focus();
            RegisterConfirmPasswordVisibleBox.CaretIndex = RegisterConfirmPasswordVisibleBox.Text.Length;
        }
        else
        {
            RegisterConfirmPasswordBox.Password = RegisterConfirmPasswordVisibleBox.Text;
            RegisterConfirmPasswordVisibleBox.Visibility = Visibility.Collapsed;
            RegisterConfirmPasswordBox.Visibility = Visibility.Visible;
            RegisterConfirmPasswordBox.Focus();
        }

        _syncingRegisterConfirmPassword = false;
    }
    /// <summary>
    /// Shows or hides the username/password sign-in controls together. For the password, at most
    /// one of the masked or plain boxes is visible, chosen by the reveal toggle; both are hidden
    /// when visible is false.
    /// </summary>
    private void SetLinkControlsVisible(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        LoginUsernameLabelText.Visibility = visibility;
        UsernameBox.Visibility = visibility;
        LoginPasswordLabelText.Visibility = visibility;
        ShowPasswordToggle.Visibility = visibility;
        RememberMeCheckBox.Visibility = visibility;
        LoginButton.Visibility = visibility;
        OrSeparatorContainer.Visibility = visibility;
        if (!visible || ShowPasswordToggle.IsChecked != true)
        {
            PasswordVisibleBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = visibility;
        }
        else
        {
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordVisibleBox.Visibility = visibility;
        }
    }
    private void OpenRegister_Click(object sender, RoutedEventArgs e)
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Visible;
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        RegisterPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Validates locally, registers, then signs in with the same credentials. HandleAuthResult
    /// receives the password, so it reaches the session context and the remember-me file. Empty
    /// fields, a bad email or a mismatched confirmation stop before any API call. The button is
    /// re-enabled in finally on every path.
    /// </summary>
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        var username = RegisterUsernameBox.Text.Trim();
        var email = RegisterEmailBox.Text.Trim();
        var password = RegisterPasswordBox.Password;
        var confirmPassword = RegisterConfirmPasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username) ||
            string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrWhiteSpace(password))
        {
            RegisterStatusBlock.Text = T("Fill in username, email and password.", "Điền tên đăng nhập, email và mật khẩu.");
            return;
        }

        if (!IsValidEmail(email))
        {
            RegisterStatusBlock.Text = T("Invalid email format.", "Định dạng email không hợp lệ.");
            return;
        }

        if (password != confirmPassword)
        {
            RegisterStatusBlock.Text = T("Passwords do not match.", "Mật khẩu không khớp.");
            return;
        }

        RegisterButton.IsEnabled = false;

        try
        {
            var registerResult = await _api.RegisterAsync(username, email, password);
            if (registerResult is null)
            {
                RegisterStatusBlock.Text = T("Registration failed: empty API response.", "Đăng ký thất bại: phản hồi API trống.");
                return;
            }

            if (registerResult.Code != 0)
            {
                RegisterStatusBlock.Text = registerResult.Message ?? T("Registration failed.", "Đăng ký thất bại.");
                return;
            }

            RegisterStatusBlock.Text = T("Account created. Signing in...", "Tài khoản đã tạo. Đang đăng nhập...");

            var loginResult = await _api.LoginAsync(username, password);
            if (loginResult is null)
            {
                RegisterStatusBlock.Text = T("Sign-in failed: empty API response.", "Đăng nhập thất bại: phản hồi API trống.");
                return;
            }

            HandleAuthResult(loginResult, username, password);
        }
        catch (Exception ex)
        {
            RegisterStatusBlock.Text = $"{T("Error", "Lỗi")}: {ex.Message}";
        }
        finally
        {
            RegisterButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only shows a hint pointing to Discord sign-in; no API call is made.
    /// </summary>
    private void Login_Click(object sender, RoutedEventArgs e)
    {
        StatusBlock.Text = T("Use Sign in with Discord.", "Sử dụng Đăng nhập bằng Discord.");
    }

    /// <summary>
    /// One button both starts the flow and, while polling can be canceled, cancels it. The flow
    /// creates a PKCE verifier and S256 challenge, asks the API to start, opens the returned URL in
    /// the browser, then polls with the flow id and verifier for up to four minutes. oauthStage
    /// records the last step reached so error messages show where the flow stopped.
    /// </summary>
    private async void DiscordLogin_Click(object sender, RoutedEventArgs e)
    {
        // Cancel path: the running invocation's poll sees the canceled token, and its catch and
        // finally blocks reset the state.
        if (_discordPollCancelable)
        {
            _discordPollCts?.Cancel();
            StatusBlock.Text = T("Discord sign-in canceled. You can try again.", "Đăng nhập Discord đã bị hủy. Bạn có thể thử lại.");
            return;
        }

        // Clicks during setup, before polling becomes cancelable, are ignored.
        if (_discordAuthInProgress)
        {
            return;
        }

        _discordAuthInProgress = true;
        DiscordButton.IsEnabled = false;
        SetLinkControlsVisible(false);
        string oauthStage = "init";
        try
        {
            oauthStage = "create-pkce";
            StatusBlock.Text = T("Preparing Discord sign-in...", "Đang chuẩn bị đăng nhập Discord...");
            var codeVerifier = GenerateCodeVerifier();
            var codeChallenge = Sha256Base64Url(codeVerifier);

            oauthStage = "discord-start";
            var start = await _api.DiscordStartAsync(_discordRedirectUri, codeChallenge, "S256");
            if (start is null)
            {
                StatusBlock.Text = T("Could not start Discord OAuth.", "Không thể bắt đầu OAuth Discord.");
                return;
            }

            if (start.Code != 0 || string.IsNullOrWhiteSpace(start.AuthUrl))
            {
                StatusBlock.Text = start.Message ?? T("Could not start Discord OAuth.", "Không thể bắt đầu OAuth Discord.");
                return;
            }

            if (string.IsNullOrWhiteSpace(start.FlowId))
            {
                StatusBlock.Text = T("OAuth start failed: missing flow id.", "OAuth thất bại: thiếu flow id.");
                return;
            }

            // Only absolute http or https URLs are handed to the shell; anything else ends the
            // flow.
            if (!IsSafeUrlForShellExecute(start.AuthUrl))
            {
                StatusBlock.Text = T("Cannot open browser for this URL.", "Không thể mở trình duyệt cho URL này.");
                return;
            }

            try
            {
                oauthStage = "open-browser";
                Process.Start(new ProcessStartInfo
                {
                    FileName = start.AuthUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusBlock.Text = $"{T("Could not open browser", "Không thể mở trình duyệt")}: {ex.Message}";
                return;
            }

            StatusBlock.Text = T("Discord authorization opened in browser. Complete it there...", "Ủy quyền Discord đã mở trong trình duyệt. Hoàn tất đăng nhập ở đó...");

            oauthStage = "discord-poll";
            // The old source is disposed before it is replaced. The new one cancels itself after
            // four minutes, which shows up as OperationCanceledException.
            _discordPollCts?.Dispose();
            _discordPollCts = new CancellationTokenSource(TimeSpan.FromMinutes(4));
            SetDiscordPollCancelableState(true);
            var auth = await WaitForDiscordAuthAsync(start.FlowId, codeVerifier, _discordPollCts.Token);

            if (auth is null)
            {
                StatusBlock.Text = T("OAuth login failed: empty API response.", "Đăng nhập OAuth thất bại: phản hồi API trống.");
                return;
            }

            // Server requires Discord membership — open invite and keep polling.
            if (auth.Code == 1010)
            {
                // Uses the built-in invite when the API gives none. The second poll phase lasts up
                // to twelve minutes and treats 1010 as pending, so polling goes on until
                // membership is confirmed or the time runs out.
                var invite = string.IsNullOrWhiteSpace(auth.RequiredDiscordInviteUrl)
                    ? "https://discord.gg/example-invite"
                    : auth.RequiredDiscordInviteUrl;
                if (!string.IsNullOrWhiteSpace(invite) && IsSafeUrlForShellExecute(invite))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = invite,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception openEx)
                    {
                        App.Log("Failed to open Discord invite URL: " + openEx);
                    }
                }

                StatusBlock.Text = T("Join our Discord server in browser. Launcher will continue automatically...", "Tham gia máy chủ Discord trong trình duyệt. Launcher sẽ tiếp tục tự động...");
                _discordPollCts?.Dispose();
                _discordPollCts = new CancellationTokenSource(TimeSpan.FromMinutes(12));
                SetDiscordPollCancelableState(true);
                auth = await WaitForDiscordAuthAsync(start.FlowId, codeVerifier, _discordPollCts.Token, allowGuildJoinPending: true);
                if (auth is null)
                {
                    StatusBlock.Text = T("OAuth login failed: empty API response.", "Đăng nhập OAuth thất bại: phản hồi API trống.");
                    return;
                }
            }

            // Membership codes end the flow with a specific message instead of the generic error
            // text.
            if (auth.Code == 1010 || auth.Code == 1011)
            {
                StatusBlock.Text = T(
                    auth.Code == 1010
                        ? "Discord server membership is still missing. Join and try again."
                        : "Could not verify Discord server membership now. Join our Discord and retry.",
                    auth.Code == 1010
                        ? "Thiếu tư cách thành viên Discord. Tham gia và thử lại."
                        : "Không thể xác minh tư cách thành viên Discord. Tham gia Discord và thử lại.");
                return;
            }

            if (auth.Code != 0)
            {
                StatusBlock.Text = ResolveDiscordAuthErrorMessage(auth);
                return;
            }

            oauthStage = "handle-auth-result";
            // Discord results carry no launcher password, so null is passed; the username falls
            // back to the text box when the API gives none.
            HandleAuthResult(auth, auth.Username ?? UsernameBox.Text.Trim(), null);
        }
        catch (OperationCanceledException)
        {
            // Covers both the cancel button and the four- and twelve-minute timeouts.
            StatusBlock.Text = T("Discord sign-in canceled. You can try again.", "Đăng nhập Discord đã bị hủy. Bạn có thể thử lại.");
        }
        catch (NullReferenceException)
        {
            StatusBlock.Text = T("OAuth failed due to an internal null value at stage: ", "OAuth thất bại do giá trị null nội bộ tại giai đoạn: ") + oauthStage;
        }
        catch (TimeoutException)
        {
            StatusBlock.Text = T("OAuth timeout. Try again.", "OAuth hết thời gian. Thử lại.");
        }
        catch (Exception ex)
        {
            StatusBlock.Text = $"{T("OAuth error", "Lỗi OAuth")}: {ex.Message} [{oauthStage}/{ex.GetType().Name}]";
        }
        finally
        {
            // Runs on every exit. It restores the button label, disposes the token source, clears
            // the in-progress flag and, unless MainWindow was opened, restores the button's
            // enabled state from the provider check.
            SetDiscordPollCancelableState(false);
            _discordPollCts?.Dispose();
            _discordPollCts = null;
            _discordAuthInProgress = false;
            if (!_authFinalized)
            {
                DiscordButton.IsEnabled = _discordProviderEnabled;
            }
        }
    }

    /// <summary>
    /// The flag is recorded before the null check so ApplyUiLanguage shows the right label. While
    /// cancelable, the button is forced enabled, since the flow disabled it at the start.
    /// </summary>
    private void SetDiscordPollCancelableState(bool cancelable)
    {
        _discordPollCancelable = cancelable;
        if (DiscordButton is null || DiscordButtonLabelText is null)
        {
            return;
        }

        if (cancelable)
        {
            DiscordButton.IsEnabled = true;
            DiscordButtonLabelText.Text = T("Cancel Discord sign-in", "Hủy đăng nhập Discord");
        }
        else
        {
            DiscordButtonLabelText.Text = T("Sign in with Discord", "Đăng nhập bằng Discord");
        }
    }

    /// <summary>
    /// Final step for every sign-in path. It rejects results without code 0, session and game data.
    /// Otherwise it builds the session context, saves remember-me and preferences, and opens
    /// MainWindow while this window is hidden. Exceptions bring this window back with an error
    /// instead of leaving nothing visible.
    /// </summary>
    private void HandleAuthResult(LauncherAuthResultDto result, string fallbackUsername, string? launcherPassword)
    {
        if (result is null)
        {
            StatusBlock.Text = T("Login failed: empty auth result.", "Đăng nhập thất bại: kết quả xác thực trống.");
            return;
        }

        if (result.Code != 0 || result.Session is null || result.Game is null)
        {
            StatusBlock.Text = result.Message ?? T($"Login failed (code={result.Code}).", $"Đăng nhập thất bại (code={result.Code}).");
            return;
        }

        try
        {
            var session = new LauncherSessionContext
            {
                Username = string.IsNullOrWhiteSpace(result.Username) ? fallbackUsername : result.Username,
                LauncherPassword = launcherPassword ?? string.Empty,
                ManifestLatestVersion = _manifestLatestVersion,
                ManifestPublishedAt = _manifestPublishedAt,
                SessionToken = result.Session.Token ?? string.Empty,
                SessionExpiresAt = result.Session.ExpiresAt,
                GameLogin = result.Game.Login ?? string.Empty,
                GamePassword = result.Game.Password ?? string.Empty,
                GameTokenTtlMs = result.Game.TokenTtlMs,
                // Only persist language when the user explicitly changed it during this session.
                // Otherwise keep the value already stored in preferences to prevent accidental overwrites.
                PreferredLanguageTag = _languageChangedByUser
                    ? CurrentLanguageTag()
                    : LauncherPreferences.Load().PreferredLanguageTag
            };

            // Remember-me is written only when the result has a session token; a password is
            // stored only on the register path, the only caller that passes one.
            PersistRememberMe(session.Username, launcherPassword, session.PreferredLanguageTag, result.Session.Token, result.Session.ExpiresAt);

            // Preferences are reloaded so the saved server id is kept while the language is
            // updated.
            var prefs = LauncherPreferences.Load();
            LauncherPreferences.Save(session.PreferredLanguageTag, prefs.PreferredServerId);

            // MainWindow receives the same API client.
            var mainWindow = new MainWindow(session, _api);
            var handoffStabilized = false;
            App.Log("Auth finalized, creating MainWindow for user: " + session.Username);
            _authFinalized = true;
            if (Application.Current != null)
            {
                Application.Current.MainWindow = mainWindow;
            }

            // If MainWindow closes before the timer marks the handoff stable, this hidden window
            // is shown again with an error. The dispatcher call runs that on this window's UI
            // thread.
            mainWindow.Closed += (_, _) =>
            {
                App.Log("MainWindow closed. handoffStabilized=" + handoffStabilized);
                if (!handoffStabilized)
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!IsVisible)
                        {
                            Show();
                        }

                        Activate();
                        StatusBlock.Text = T(
                            "Launcher window closed unexpectedly right after login.",
                            "Cửa sổ launcher đóng bất ngờ ngay sau khi đăng nhập.");
                    });
                }
            };

            Hide();
            mainWindow.Show();

            // After four seconds the timer closes this window only if it is still hidden; a window
            // shown again for recovery stays open. handoffStabilized is shared with the Closed
            // handler through the closure.
            var closeLoginTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            closeLoginTimer.Tick += (_, _) =>
            {
                closeLoginTimer.Stop();
                if (IsVisible) return; // MainWindow closed early and this window was shown again for recovery
                handoffStabilized = true;
                App.Log("MainWindow handoff stabilized, closing LoginWindow.");
                Close();
            };
            closeLoginTimer.Start();
        }
        catch (Exception ex)
        {
            // Recover the login window if MainWindow failed to come up — otherwise the
            // launcher would be a ghost (hidden but still running).
            if (!IsVisible)
            {
                Show();
            }
            App.Log("Login finalization exception: " + ex);
            // TargetSite names the method that threw; it is shown with the exception type in the
            // status text.
            var site = ex.TargetSite?.Name ?? "unknown";
            StatusBlock.Text = $"{T("Login finalization error", "Lỗi hoàn tất đăng nhập")}: {ex.Message} [{site}/{ex.GetType().Name}]";
        }
    }

    /// <summary>
    /// 48 random bytes encode to 64 Base64URL characters with no padding, because 48 is a multiple
    /// of 3.
    /// </summary>
    private static string GenerateCodeVerifier()
    {
        Span<byte> randomBytes = stackalloc byte[48];
        RandomNumberGenerator.Fill(randomBytes);
        return Base64Url(randomBytes.ToArray());
    }

    /// <summary>
    /// S256 challenge: SHA-256 of the ASCII verifier, Base64URL-encoded. The 32 hash bytes give 44
    /// Base64 characters, 43 after the '=' padding is trimmed.
    /// </summary>
    private static string Sha256Base64Url(string value)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.ASCII.GetBytes(value));
        return Base64Url(hash);
    }

    /// <summary>
    /// Standard Base64 converted to the URL-safe alphabet without padding: + becomes -, / becomes
    /// _, and trailing '=' is removed.
    /// </summary>
    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Accepts only absolute URLs with an http or https scheme after trimming; used before
    /// API-supplied URLs go to the shell.
    /// </summary>
    private static bool IsSafeUrlForShellExecute(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
               && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Polls until a final answer. Codes 102 and 103 mean keep waiting, and so does 1010 when
    /// allowGuildJoinPending is set; any other code is returned to the caller. A null response
    /// returns null. Polls are 1.2 s apart. Cancellation during the wait throws from Task.Delay,
    /// and cancellation noticed at the loop check throws explicitly.
    /// </summary>
    private async Task<LauncherAuthResultDto?> WaitForDiscordAuthAsync(
        string flowId,
        string codeVerifier,
        CancellationToken cancellationToken,
        bool allowGuildJoinPending = false)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var poll = await _api.DiscordPollAsync(flowId, codeVerifier, cancellationToken);
            if (poll is null)
            {
                return null;
            }

            if (poll.Code == 102 || poll.Code == 103 || (allowGuildJoinPending && poll.Code == 1010))
            {
                await Task.Delay(1200, cancellationToken);
                continue;
            }

            return poll;
        }

        throw new OperationCanceledException("Discord OAuth polling canceled.", cancellationToken);
    }

    /// <summary>
    /// Code 6 gets a fixed hint to sign in after joining the Discord server; other codes show the
    /// API message or a generic text.
    /// </summary>
    private string ResolveDiscordAuthErrorMessage(LauncherAuthResultDto auth)
    {
        if (auth.Code == 6)
        {
            return T(
                "Click Sign in with Discord after you join Peltatix Discord.",
                "Nhấn Đăng nhập bằng Discord sau khi tham gia Discord Peltatix.");
        }

        return auth.Message ?? T("OAuth login failed.", "Đăng nhập OAuth thất bại.");
    }

    /// <summary>
    /// User-driven change: marks the language as chosen and copies the index into the other combo
    /// under the guard, so that combo's handler returns at once. It then re-applies all texts.
    /// </summary>
    private void LoginLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLanguageSelection) return;
        _languageChangedByUser = true;
        _syncingLanguageSelection = true;
        RegisterLanguageComboBox.SelectedIndex = LoginLanguageComboBox.SelectedIndex;
        _syncingLanguageSelection = false;
        ApplyUiLanguage();
    }

    private void RegisterLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLanguageSelection) return;
        _languageChangedByUser = true;
        _syncingLanguageSelection = true;
        LoginLanguageComboBox.SelectedIndex = RegisterLanguageComboBox.SelectedIndex;
        _syncingLanguageSelection = false;
        ApplyUiLanguage();
    }

    /// <summary>
    /// Rewrites every label for the current language. Both status blocks are also reset to their
    /// default prompts, so any earlier status message is replaced on a language switch.
    /// </summary>
    private void ApplyUiLanguage()
    {
        LoginHeaderText.Text = T("Sign in", "Đăng nhập");
        LoginSubheaderText.Text = T("Use Discord to sign in. Membership on our Discord server is required.", "Sử dụng Discord để đăng nhập. Cần có tư cách thành viên trên máy chủ Discord của chúng tôi.");
        LoginLanguageLabelText.Text = T("Language", "Ngôn ngữ");
        LoginUsernameLabelText.Text = T("Launcher username", "Tên đăng nhập");
        LoginPasswordLabelText.Text = T("Launcher password", "Mật khẩu");
        RememberMeCheckBox.Content = T("Remember credentials", "Ghi nhớ thông tin");
        LoginButton.Content = T("Use Discord sign-in", "Sử dụng đăng nhập Discord");
        OrSeparatorText.Text = T(" or ", " hoặc ");
        DiscordButtonLabelText.Text = _discordPollCancelable
            ? T("Cancel Discord sign-in", "Hủy đăng nhập Discord")
            : T("Sign in with Discord", "Đăng nhập bằng Discord");
        OpenRegisterButton.Content = T("Registration via Discord only", "Chỉ đăng ký qua Discord");

        RegisterHeaderText.Text = T("Registration", "Đăng ký");
        RegisterSubheaderText.Text = T("Create launcher account and jump into game", "Tạo tài khoản launcher và vào game ngay");
        RegisterLanguageLabelText.Text = T("Language", "Ngôn ngữ");
        RegisterUsernameLabelText.Text = T("Username", "Tên đăng nhập");
        RegisterEmailLabelText.Text = T("Email", "Email");
        RegisterPasswordLabelText.Text = T("Password", "Mật khẩu");
        RegisterConfirmPasswordLabelText.Text = T("Repeat password", "Nhập lại mật khẩu");
        RegisterButton.Content = T("Create account", "Tạo tài khoản");
        BackToLoginButton.Content = T("Back to login", "Quay lại đăng nhập");

        StatusBlock.Text = T("Use Discord sign-in to continue. You must be in our Discord server.", "Sử dụng Discord để tiếp tục. Bạn phải ở trong máy chủ Discord của chúng tôi.");
        RegisterStatusBlock.Text = T("Fill out the form and create an account.", "Điền vào biểu mẫu và tạo tài khoản.");
        LoginDiscordTitleButton.ToolTip = T("Join Discord", "Tham gia Discord");
    }

    /// <summary>
    /// Reads the tag from the login combo's selected ComboBoxItem and falls back to en when nothing
    /// usable is selected. The register combo is kept on the same index, so reading one combo is
    /// enough.
    /// </summary>
    private string CurrentLanguageTag()
    {
        if (LoginLanguageComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            return tag;
        }

        return "en";
    }

    /// <summary>
    /// Vietnamese only for tag vi; every other tag gets English.
    /// </summary>
    private string T(string en, string vi)
    {
        return CurrentLanguageTag() == "vi" ? vi : en;
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        return Regex.IsMatch(email.Trim(), @"^[^\s@]+@[^\s@]+\.[^\s@]+$");
    }

    /// <summary>
    /// Reads the remember-me file: Base64 text, then DPAPI unprotect for the current Windows user,
    /// then UTF-8 JSON. Only the language and session fields are applied. A file from another user,
    /// corrupt Base64 or bad JSON throws and is logged, and the window then starts without a saved
    /// session.
    /// </summary>
    private void LoadRememberedLogin()
    {
        try
        {
            if (!File.Exists(_rememberMePath))
            {
                return;
            }

            var encrypted = File.ReadAllText(_rememberMePath).Trim();
            if (string.IsNullOrWhiteSpace(encrypted))
            {
                return;
            }

            var payload = Convert.FromBase64String(encrypted);
            var decrypted = ProtectedData.Unprotect(payload, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            var state = JsonSerializer.Deserialize<RememberMeState>(json);
            if (state is null)
            {
                return;
            }

            var languageTag = string.IsNullOrWhiteSpace(state.LanguageTag) ? "en" : state.LanguageTag;
            SetLanguageByTag(languageTag);

            _rememberedSessionToken = state.SessionToken;
            _rememberedSessionExpiresAt = state.SessionExpiresAt;
        }
        catch (Exception ex)
        {
            App.Log("LoadRememberedLogin failed: " + ex);
        }
    }

    /// <summary>
    /// Latest version for which the updater was last started; EnsureLauncherUpToDateAsync compares
    /// it case-insensitively with the manifest.
    /// </summary>
    private string _updateAttemptVersion = string.Empty;
    private readonly string _updateAttemptPath;

    /// <summary>
    /// Creates the state folder, then reads the stamp if it exists; a read error leaves the field
    /// empty.
    /// </summary>
    private void LoadUpdateAttemptStamp()
    {
        try
        {
            var dir = Path.GetDirectoryName(_updateAttemptPath);
            if (dir is not null) Directory.CreateDirectory(dir);

            if (!File.Exists(_updateAttemptPath)) return;

            _updateAttemptVersion = File.ReadAllText(_updateAttemptPath).Trim();
            App.Log("Loaded update attempt stamp: " + _updateAttemptVersion);
        }
        catch (Exception ex)
        {
            App.Log("LoadUpdateAttemptStamp failed: " + ex);
        }
    }

    /// <summary>
    /// Writes the trimmed version to disk and memory; blank input is ignored. The field is updated
    /// only after the file write succeeds.
    /// </summary>
    private void PersistUpdateAttemptStamp(string version)
    {
        var normalized = (version ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return;

        try
        {
            var dir = Path.GetDirectoryName(_updateAttemptPath);
            if (dir is not null) Directory.CreateDirectory(dir);

            File.WriteAllText(_updateAttemptPath, normalized);
            _updateAttemptVersion = normalized;
            App.Log("Persisted update attempt stamp: " + normalized);
        }
        catch (Exception ex)
        {
            App.Log("PersistUpdateAttemptStamp failed: " + ex);
        }
    }

    private readonly string _updaterStampPath;
    /// <summary>
    /// Updater version recorded after helper files were applied; empty until a stamp file exists.
    /// </summary>
    private string _installedUpdaterVersion = string.Empty;

    private void LoadUpdaterStamp()
    {
        try
        {
            if (!File.Exists(_updaterStampPath)) return;
            _installedUpdaterVersion = File.ReadAllText(_updaterStampPath).Trim();
            App.Log("Loaded updater stamp: " + _installedUpdaterVersion);
        }
        catch (Exception ex)
        {
            App.Log("LoadUpdaterStamp failed: " + ex);
        }
    }

    /// <summary>
    /// Decides whether helper files must be downloaded. The answer is yes when the manifest
    /// declares no version, when no local stamp exists, when the versions differ
    /// (case-insensitive), or when LauncherUpdater.exe is missing from the base directory.
    /// </summary>
    private bool UpdaterNeedsUpdate(string? manifestUpdaterVersion)
    {
        var declared = (manifestUpdaterVersion ?? string.Empty).Trim();

        // No updaterVersion in manifest (or empty) → always download fresh bundle.
        if (string.IsNullOrWhiteSpace(declared))
        {
            App.Log("UpdaterNeedsUpdate: no updaterVersion in manifest → force download.");
            return true;
        }

        // Versions must match exactly; missing local stamp counts as needing update
        // so that LauncherUpdater gets refreshed to a known state.
        if (string.IsNullOrWhiteSpace(_installedUpdaterVersion))
        {
            App.Log("UpdaterNeedsUpdate: no local stamp → first install.");
            return true;
        }

        if (!string.Equals(declared, _installedUpdaterVersion, StringComparison.OrdinalIgnoreCase))
        {
            App.Log($"UpdaterNeedsUpdate: version changed ({_installedUpdaterVersion} → {declared}).");
            return true;
        }

        // Extra safety: make sure LauncherUpdater.exe still exists on disk.
        var updaterExe = Path.Combine(AppContext.BaseDirectory, "LauncherUpdater.exe");
        if (!File.Exists(updaterExe))
        {
            App.Log("UpdaterNeedsUpdate: LauncherUpdater.exe missing → recovery download.");
            return true;
        }

        App.Log("UpdaterNeedsUpdate: version matches → skipping updater download.");
        return false;
    }

    /// <summary>
    /// Called only after a successful apply; blank versions are not written.
    /// </summary>
    private void PersistUpdaterStamp(string? version)
    {
        var normalized = (version ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_updaterStampPath)!);
            File.WriteAllText(_updaterStampPath, normalized);
            _installedUpdaterVersion = normalized;
            App.Log("PersistUpdaterStamp: " + normalized);
        }
        catch (Exception ex)
        {
            App.Log("PersistUpdaterStamp failed: " + ex);
        }
    }
    /// <summary>
    /// Writes nothing without a session token, so a login without a session leaves the existing
    /// file untouched. A blank username is replaced by a placeholder. The JSON is encrypted with
    /// DPAPI for the current user and saved as Base64, the format LoadRememberedLogin expects.
    /// </summary>
    private void PersistRememberMe(string username, string? launcherPassword, string languageTag, string? sessionToken = null, long sessionExpiresAt = 0)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            username = "_discord_user";
        }

        try
        {
            var folder = Path.GetDirectoryName(_rememberMePath)!;
            Directory.CreateDirectory(folder);

            var state = new RememberMeState
            {
                Username = username,
                Password = launcherPassword ?? string.Empty,
                LanguageTag = string.IsNullOrWhiteSpace(languageTag) ? "en" : languageTag,
                SessionToken = sessionToken,
                SessionExpiresAt = sessionExpiresAt
            };

            var json = JsonSerializer.Serialize(state);
            var plain = Encoding.UTF8.GetBytes(json);
            var protectedPayload = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllText(_rememberMePath, Convert.ToBase64String(protectedPayload));
        }
        catch (Exception ex)
        {
            App.Log("PersistRememberMe failed: " + ex);
        }
    }

    /// <summary>
    /// Selects the matching entry in both combos under the guard, so it does not count as a user
    /// change; an unknown tag leaves the selection as it is.
    /// </summary>
    private void SetLanguageByTag(string tag)
    {
        var index = FindLanguageIndex(tag);
        if (index < 0)
        {
            return;
        }

        _syncingLanguageSelection = true;
        LoginLanguageComboBox.SelectedIndex = index;
        RegisterLanguageComboBox.SelectedIndex = index;
        _syncingLanguageSelection = false;
    }

    /// <summary>
    /// Case-insensitive match against each ComboBoxItem's Tag; returns -1 when none matches.
    /// </summary>
    private int FindLanguageIndex(string tag)
    {
        for (var index = 0; index < LoginLanguageComboBox.Items.Count; index++)
        {
            if (LoginLanguageComboBox.Items[index] is ComboBoxItem item &&
                string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Rebuilds the signed text as HASH|LatestVersion|Size|PublishedAt, with the hash trimmed and
    /// upper-cased. It then checks an RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes,
    /// so any change to this format must match how manifests are signed. Bad Base64 or other errors
    /// return false.
    /// </summary>
    private static bool VerifyManifestSignature(LauncherUpdateManifestResultDto manifest)
    {
        if (UpdateManifestRsa is null) return true;
        try
        {
            var hash = (manifest.Sha256 ?? string.Empty).Trim().ToUpperInvariant();
            var payload = $"{hash}|{manifest.LatestVersion}|{manifest.Size}|{manifest.PublishedAt}";
            var dataBytes = Encoding.UTF8.GetBytes(payload);
            var sigBytes = Convert.FromBase64String(manifest.ManifestSignature);
            var valid = UpdateManifestRsa.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!valid)
            {
                App.Log("Manifest signature verification FAILED for version=" + manifest.LatestVersion);
                App.Log("  Payload: " + payload);
            }
            return valid;
        }
        catch (Exception ex)
        {
            App.Log("Manifest signature verification error: " + ex);
            return false;
        }
    }
}
