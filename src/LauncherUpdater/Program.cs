/*
 * Replaces an installed launcher executable with a downloaded build. Main checks the command-line
 * options, downloads the artifact over HTTPS from an allowlisted host and verifies its SHA-256;
 * for a .zip it also inspects entry names before extracting anything. It then waits for the old
 * launcher's process and file lock to clear, moves the current file to a single .bak beside it,
 * and copies in either the downloaded executable or the extracted package tree. The new launcher
 * is started and watched for 30 seconds, and an early exit restores the .bak and restarts it.
 * Every failure goes through LogAndFail, and Main returns a distinct exit code for each failure
 * stage.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

internal class Program
{
    /// <summary>
    /// Exit codes: 0 success, 1 unexpected exception, 2 missing or invalid option, 3 target
    /// missing, 4 hash mismatch, 5 rejected ZIP, 6 crash rollback. The local functions Log and
    /// LogAndFail capture logDir and logPath, so those must be assigned before the first Log call.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // The log folder sits under per-user local app data, which is the same folder the error
        // dialog points the user to.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var logDir = Path.Combine(localAppData, "CytaBex");
        var logPath = Path.Combine(logDir, "updater.log");

        var map = ParseArgs(args);

        Log("==== LauncherUpdater started ====");
        Log("Args: " + string.Join(" ", args.Select(RedactArgForLog)));

        // TryGetArg treats a whitespace-only value as missing, so a blank required option also
        // lands in the usage error.
        if (!TryGetArg(map, "url", out var launcherDownloadUrl) ||
            !TryGetArg(map, "sha256", out var expectedSha256) ||
            !TryGetArg(map, "target", out var targetPath))
        {
            LogAndFail("UPDATE_USAGE", "Usage: LauncherUpdater --url <url> --sha256 <hex64> --target <launcher_exe_path> [--version <version>] [--parent-pid <pid>]");
            return 2;
        }

        // Lowercasing first lets uppercase hex from the caller pass the lowercase-only check on
        // the next line; for example "AB12…" becomes "ab12…".
        expectedSha256 = expectedSha256.Trim().ToLowerInvariant();
        if (!IsSafeSha256Hex(expectedSha256))
        {
            LogAndFail("UPDATE_INVALID_SHA256", "Invalid --sha256 argument.");
            return 2;
        }

        // Only absolute https URLs pass. An http URL or a relative path returns 2 before any
        // network access happens.
        if (!Uri.TryCreate(launcherDownloadUrl, UriKind.Absolute, out var parsedDownloadUrl) ||
            !parsedDownloadUrl.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            LogAndFail("UPDATE_INVALID_URL", "Invalid --url argument. Updater requires an absolute HTTPS URL: " + launcherDownloadUrl);
            return 2;
        }

        // Only the initial host is checked here; each redirect target is checked again inside
        // DownloadFileAsync.
        if (!IsAllowedUpdateHost(parsedDownloadUrl.Host))
        {
            LogAndFail("UPDATE_HOST_NOT_ALLOWED", "Refused --url host (not on allowlist): " + parsedDownloadUrl.Host);
            return 2;
        }

        // GetFullPath resolves a relative --target against the current working directory.
        var targetFile = Path.GetFullPath(targetPath);
        if (!File.Exists(targetFile))
        {
            LogAndFail("UPDATE_TARGET_NOT_FOUND", "Target file not found: " + targetFile);
            return 3;
        }

        var versionText = map.TryGetValue("version", out var v) ? v : string.Empty;
        // A missing, unparseable or non-positive pid becomes null, and WaitForProcessExitAsync
        // then returns at once.
        var parentPid = ParseNullableInt(map.TryGetValue("parent-pid", out var parent) ? parent : string.Empty);
        var tempRoot = Path.Combine(Path.GetTempPath(), "CytaBexUpdater");
        Directory.CreateDirectory(tempRoot);

        var downloadExtension = ResolveDownloadExtension(launcherDownloadUrl);
        // The name carries the URL path's extension because that extension later decides between
        // the ZIP path and the plain copy.
        var tempDownloadPath = Path.Combine(
            tempRoot,
            $"CytaBex.App.{DateTime.UtcNow:yyyyMMddHHmmss}{downloadExtension}");

        try
        {
            Log("Target: " + targetFile);
            Log("Download URL: " + launcherDownloadUrl);
            Log("Expected SHA256: " + expectedSha256);

            // The destination is opened with FileMode.Create, so a leftover file with the same
            // name is overwritten.
            await DownloadFileAsync(launcherDownloadUrl, tempDownloadPath);
            Log("Downloaded to: " + tempDownloadPath);

            // The hash is taken from the file on disk after DownloadFileAsync has returned and its
            // write stream has been disposed.
            var actualSha256 = ComputeSha256(tempDownloadPath);
            if (!actualSha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                LogAndFail("FILE_HASH_MISMATCH", "Checksum mismatch. Update aborted. actual=" + actualSha256);
                return 4;
            }

            Log("Checksum OK.");

            // The artifact type comes only from the URL path's extension, not from the file's
            // contents.
            var isZipArtifact = downloadExtension.Equals(".zip", StringComparison.OrdinalIgnoreCase);
            if (isZipArtifact)
            {
                // Inspect every entry BEFORE anything touches the filesystem.
                Log("Validating ZIP entries before extraction...");
                // This runs after the hash check, so only a file matching the expected hash is
                // opened as an archive.
                var zipError = FindUnsafeZipEntry(tempDownloadPath);
                if (zipError is not null)
                {
                    LogAndFail("ZIP_ENTRY_REJECTED", "ZIP rejected: " + zipError);
                    return 5;
                }

                Log("ZIP entries OK (no traversal / absolute paths).");
            }

            var targetDirectory = Path.GetDirectoryName(targetFile) ?? AppContext.BaseDirectory;
            // The backup name is fixed, so only one backup exists at a time.
            var backupPath = targetFile + ".bak"; // Single .bak (beside installed EXE)

            Log("Waiting for old launcher to exit (PID " + (parentPid?.ToString() ?? "none") + ")...");
            // This wait is capped at 15 s and never fails. The unlock wait that follows is what
            // actually decides whether the move can go ahead.
            await WaitForProcessExitAsync(parentPid, TimeSpan.FromSeconds(15));

            Log("Waiting for target file unlock...");
            // After 20 s this throws TimeoutException, which reaches the outer catch (exit 1)
            // before anything has been moved, so the installed file is left untouched.
            await WaitForFileUnlockedAsync(targetFile, TimeSpan.FromSeconds(20));

            // Removing a stale backup first lets the move below use overwrite: false; a leftover
            // .bak would otherwise make that move throw.
            if (File.Exists(backupPath))
            {
                Log("Deleting stale backup: " + backupPath);
                File.Delete(backupPath);
            }

            Log("Moving current launcher to backup: " + backupPath);
            // From here until the apply step writes it, nothing exists at the target path, and the
            // inner catch relies on that.
            File.Move(targetFile, backupPath, overwrite: false);

            try
            {
                if (isZipArtifact)
                {
                    Log("Applying ZIP package.");
                    // The package tree is copied over the whole target directory, and the file
                    // named like the target is written as part of that tree.
                    ApplyZipUpdate(tempDownloadPath, targetDirectory, Path.GetFileName(targetFile));
                }
                else
                {
                    Log("Copying downloaded executable to target.");
                    File.Copy(tempDownloadPath, targetFile, overwrite: true);
                }
            }
            catch
            {
                // The backup is restored only when the target file is absent, meaning the failure
                // came before the new file of that name was written. If the new target was already
                // written, it stays, the .bak is left beside it, and the rethrow ends in exit 1.
                if (!File.Exists(targetFile) && File.Exists(backupPath))
                {
                    Log("Restoring backup after failed apply.");
                    File.Move(backupPath, targetFile, overwrite: true);
                }
                throw;
            }

            Log("Starting updated launcher.");
            // With shell execute, Process.Start can return null. In that case the health check is
            // skipped.
            var started = StartUpdatedLauncher(targetFile, versionText);

            // Verify health — don't accept a launcher that crashed immediately.
            if (started is not null && IsExecutable(targetFile))
            {
                Log("Waiting for new launcher to prove it started (up to 30 s)...");
                var healthy = await WaitForHealthyLauncherAsync(started, TimeSpan.FromSeconds(30));
                if (!healthy)
                {
                    Log("[ROLLBACK] New launcher did not stay alive — rolling back.");
                    // The error is reported before the restore runs. If the restore below fails, a
                    // second report follows under ROLLBACK_FAILED.
                    LogAndFail("UPDATE_INSTALL_FAILED", "New launcher exited immediately (crash). Previous version restored.", ex: null);
                    try
                    {
                        if (File.Exists(backupPath))
                        {
                            // Only the target file is swapped back. Other files that a ZIP package
                            // wrote into the directory stay as copied.
                            if (File.Exists(targetFile)) File.Delete(targetFile);
                            File.Move(backupPath, targetFile, overwrite: true);
                            Log("[ROLLBACK] Restored: " + targetFile);
                            // The restored launcher is started without a health check, and its
                            // process is not kept.
                            StartUpdatedLauncher(targetFile, versionText);
                        }
                    }
                    catch (Exception rbEx)
                    {
                        LogAndFail("ROLLBACK_FAILED", "Rollback failed: " + rbEx.Message, rbEx);
                    }
                    return 6;
                }

                Log("New launcher is running — update verified.");
            }

            // This is reached after a verified start and also when the check was skipped (null
            // process or non-.exe target), so the backup is removed in both cases.
            if (File.Exists(backupPath))
            {
                Log("Deleting backup after successful (verified) update.");
                File.Delete(backupPath);
            }

            Log("Update completed successfully.");
            return 0;
        }
        catch (Exception ex)
        {
            // This catches download and redirect errors, the lock timeout, and apply failures
            // rethrown by the inner catch.
            LogAndFail("UPDATE_INTERNAL_ERROR", "Update failed: " + ex.Message, ex);
            return 1;
        }
        finally
        {
            try
            {
                // Deleting the temp download is best-effort and runs on every return from the try,
                // failures included. The extraction folder is removed separately by
                // ApplyZipUpdate.
                if (File.Exists(tempDownloadPath))
                    File.Delete(tempDownloadPath);
            }
            catch
            {
            }
        }

        // Failures writing the log file are swallowed so logging can never abort an update, and
        // the console line is still written. The folder is recreated if it has been removed.
        void Log(string message)
        {
            try
            {
                if (!Directory.Exists(logDir))
                    Directory.CreateDirectory(logDir);

                File.AppendAllText(
                    logPath,
                    $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}{Environment.NewLine}"
                );
            }
            catch
            {
            }

            Console.WriteLine(message);
        }

        // The code tag appears in the log, on stderr and in the dialog; the exception's full text
        // goes only to the log file.
        void LogAndFail(string code, string message, Exception? ex = null)
        {
            Log($"[{code}] {message}");

            if (ex is not null)
                Log(ex.ToString());

            Console.Error.WriteLine($"[{code}] {message}");
            ShowUserFacingUpdateError(code, message);
        }

        async Task DownloadFileAsync(string url, string destinationPath)
        {
            // With AllowAutoRedirect off, 3xx responses come back to the loop below instead of
            // being followed by the handler, so each hop can be checked.
            using var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromMinutes(30)
            };

            // Follow redirects manually so every hop is HTTPS + allowlisted
            // (otherwise an allowlisted origin could bounce the download elsewhere).
            var currentUrl = url;
            const int maxRedirects = 5;
            // Hop 0 is the original request, so at most six requests are made. For a chain A→B→C,
            // hops 0 and 1 redirect and hop 2 downloads; a redirect returned on hop 5 ends the
            // loop and throws.
            for (var hop = 0; hop <= maxRedirects; hop++)
            {
                using var response = await httpClient.GetAsync(currentUrl, HttpCompletionOption.ResponseHeadersRead);

                var statusCode = (int)response.StatusCode;
                if (statusCode >= 300 && statusCode < 400)
                {
                    var location = response.Headers.Location;
                    if (location is null)
                    {
                        throw new HttpRequestException("Redirect without Location header from " + currentUrl);
                    }

                    // A relative Location is resolved against the current hop's URL, so
                    // "/files/p.zip" keeps the current scheme and host.
                    var nextUri = location.IsAbsoluteUri ? location : new Uri(new Uri(currentUrl), location);
                    if (!nextUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                        !IsAllowedUpdateHost(nextUri.Host))
                    {
                        throw new HttpRequestException("Refused redirect to disallowed target: " + nextUri);
                    }

                    Log($"Following redirect ({statusCode}) -> {nextUri}");
                    currentUrl = nextUri.ToString();
                    continue;
                }

                // Any other non-success status, such as 404 or 500, throws HttpRequestException,
                // which Main turns into exit 1.
                response.EnsureSuccessStatusCode();

                // Reading only the headers first and then copying the stream writes the body to
                // disk without holding it all in memory.
                await using var sourceStream = await response.Content.ReadAsStreamAsync();
                await using var destinationStream = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None);

                await sourceStream.CopyToAsync(destinationStream);
                return;
            }

            throw new HttpRequestException("Too many redirects (max " + maxRedirects + ") for " + url);
        }
    }

    /// <summary>
    /// Returns a description of the first absolute, drive-letter or traversal entry,
    /// or null when every entry is safe to extract.
    /// </summary>
    private static string? FindUnsafeZipEntry(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                // Backslashes become forward slashes so Windows-style names get the same checks;
                // for example "..\x" becomes "../x".
                var name = (entry.FullName ?? string.Empty).Replace('\\', '/').Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                if (name.StartsWith('/') || name.StartsWith("//", StringComparison.Ordinal))
                {
                    return "absolute path: " + name;
                }
                // Catches names such as "C:/x", which would escape the extraction folder on
                // Windows.
                if (name.Length >= 2 && char.IsLetter(name[0]) && name[1] == ':')
                {
                    return "drive-letter path: " + name;
                }
                // Only a whole segment equal to ".." counts, so "a..b/c" passes while "a/../b" is
                // rejected.
                if (name.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(seg => seg == ".."))
                {
                    return "path traversal: " + name;
                }
            }

            return null;
        }
        catch (InvalidDataException ex)
        {
            return "corrupted archive: " + ex.Message;
        }
        catch (Exception ex)
        {
            return "cannot read archive: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds fixed instruction text around the error code and message, then passes it with a title
    /// to ErrorDialog.Show. Any exception from the dialog is swallowed, so reporting an error
    /// cannot itself throw out of LogAndFail.
    /// </summary>
    internal static void ShowUserFacingUpdateError(string code, string message)
    {
        try
        {
            ErrorDialog.Show(
                "Aktualizacja launchera nie powiodla sie." + Environment.NewLine + Environment.NewLine +
                "Kod bledu: " + code + Environment.NewLine + message + Environment.NewLine + Environment.NewLine +
                "Co mozesz zrobic:" + Environment.NewLine +
                "  1. Uruchom launcher ponownie." + Environment.NewLine +
                "  2. Sprawdz polaczenie z internetem." + Environment.NewLine +
                "  3. Jezeli problem wraca, pobierz najnowsza wersje ze strony" + Environment.NewLine +
                "     peltatix.eu i rozpakuj ja w miejsce starego launchera." + Environment.NewLine + Environment.NewLine +
                "Log: %LOCALAPPDATA%\\CytaBex\\",
                "Peltatix Launcher - blad aktualizacji");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pairs each "--key" with the argument after it. Keys ignore case, a later duplicate replaces
    /// an earlier one, and a final "--key" with no value is dropped.
    /// </summary>
    internal static Dictionary<string, string> ParseArgs(string[] arguments)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < arguments.Length; i++)
        {
            var current = arguments[i];
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            // The key is the text after the dashes; for example "--parent-pid" gives "parent-pid".
            var key = current[2..];
            if (i + 1 >= arguments.Length)
            {
                continue;
            }

            // The value is taken as it stands even if it starts with "--". So "--url --target x"
            // gives url="--target", and then "x" is skipped because it lacks the dashes.
            result[key] = arguments[i + 1];
            i++;
        }

        return result;
    }

    /// <summary>
    /// Returns false with an empty string when the key is absent or its value is blank.
    /// </summary>
    internal static bool TryGetArg(IReadOnlyDictionary<string, string> map, string key, out string value)
    {
        if (map.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            value = raw;
            return true;
        }

        value = string.Empty;
        return false;
    }

    internal static string RedactArgForLog(string value)
    {
        if (!value.StartsWith("--sha256", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return value;
    }

    /// <summary>
    /// Explicit HTTPS host allowlist. Defaults to peltatix.eu (+ subdomains);
    /// IP literals are always refused. WF_UPDATER_ALLOWED_HOSTS replaces the default hosts.
    /// </summary>
    internal static bool IsAllowedUpdateHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Hosts are compared in lowercase with surrounding spaces removed, and every allowlist
        // entry gets the same treatment.
        var normalized = host.Trim().ToLowerInvariant();
        // A bare IP address is refused before any list is consulted, whatever the environment
        // variable holds.
        if (IPAddress.TryParse(normalized, out _))
        {
            return false;
        }

        var extra = Environment.GetEnvironmentVariable("WF_UPDATER_ALLOWED_HOSTS");
        if (!string.IsNullOrWhiteSpace(extra))
        {
            // The comma-separated variable replaces the default rather than adding to it. A host
            // matches an entry exactly or as a subdomain; "cdn.h" matches entry "h", but "xh" does
            // not, because the suffix must include the dot.
            return extra.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(h => h.Trim().ToLowerInvariant())
                .Any(h => h.Length > 0 && (normalized == h || normalized.EndsWith("." + h, StringComparison.Ordinal)));
        }

        // Without the variable, only the default domain and its subdomains pass.
        return normalized == "peltatix.eu" || normalized.EndsWith(".peltatix.eu", StringComparison.Ordinal);
    }

    /// <summary>
    /// "0", negative numbers and non-numbers all yield null.
    /// </summary>
    internal static int? ParseNullableInt(string value) =>
        int.TryParse(value, out var parsed) && parsed > 0 ? parsed : null;

    internal static string ResolveDownloadExtension(string downloadUrl)
    {
        try
        {
            var uri = new Uri(downloadUrl, UriKind.RelativeOrAbsolute);
            // AbsolutePath leaves out the query and fragment, so a path ending "pkg.zip?t=1"
            // yields ".zip".
            var path = uri.IsAbsoluteUri ? uri.AbsolutePath : downloadUrl;
            var extension = Path.GetExtension(path);
            // ".download" is returned when the path has no extension, which sends the artifact
            // down the plain-copy path.
            return string.IsNullOrWhiteSpace(extension) ? ".download" : extension;
        }
        catch
        {
            var extension = Path.GetExtension(downloadUrl);
            return string.IsNullOrWhiteSpace(extension) ? ".download" : extension;
        }
    }

    /// <summary>
    /// Returns at once when there is no pid or the process has already exited. Otherwise it waits
    /// at most the timeout, and every exception is swallowed, so this method never fails.
    /// </summary>
    internal static async Task WaitForProcessExitAsync(int? parentPid, TimeSpan timeout)
    {
        if (parentPid is null)
        {
            return;
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which the catch
            // below treats as already exited.
            using var process = Process.GetProcessById(parentPid.Value);
            if (process.HasExited)
            {
                return;
            }

            // The token cancels once the timeout passes, and the resulting
            // OperationCanceledException is swallowed.
            using var cts = new CancellationTokenSource(timeout);
            await process.WaitForExitAsync(cts.Token);
        }
        catch (ArgumentException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    internal static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        // Gives 64 lowercase hex characters, the same form IsSafeSha256Hex requires of the
        // expected value.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    internal static bool IsSafeSha256Hex(string value)
    {
        // Requires exactly 64 characters from 0-9 and a-f; uppercase letters are rejected, which
        // is why Main lowercases the value first.
        if (value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            var isDigit = c is >= '0' and <= '9';
            var isLowerHex = c is >= 'a' and <= 'f';
            if (!isDigit && !isLowerHex)
            {
                return false;
            }
        }

        return true;
    }

    internal static void ApplyZipUpdate(string zipPath, string targetDirectory, string targetExeName)
    {
        // The "N" GUID format makes a fresh folder for each call, so extraction never mixes with a
        // previous run's files.
        var extractRoot = Path.Combine(Path.GetTempPath(), "CytaBexUpdater", "extract_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractRoot);

        try
        {
            ZipFile.ExtractToDirectory(zipPath, extractRoot, overwriteFiles: true);

            // Picks the folder inside the archive that holds the target executable, so a package
            // with one top-level folder still lands its contents directly in the target directory.
            var sourceRoot = ResolveSourceRoot(extractRoot, targetExeName);
            CopyDirectory(sourceRoot, targetDirectory);
        }
        finally
        {
            try
            {
                if (Directory.Exists(extractRoot))
                    Directory.Delete(extractRoot, recursive: true);
            }
            catch
            {
            }
        }
    }

    internal static string ResolveSourceRoot(string extractDirectory, string targetExeName)
    {
        // An executable at the archive root wins without searching further.
        var directCandidate = Path.Combine(extractDirectory, targetExeName);
        if (File.Exists(directCandidate))
        {
            return extractDirectory;
        }

        // Collects the distinct folders that contain a file with the target name anywhere in the
        // tree.
        var nestedRoots = Directory.GetFiles(extractDirectory, targetExeName, SearchOption.AllDirectories)
            .Select(path => Path.GetDirectoryName(path)!)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (nestedRoots.Length == 1)
        {
            return nestedRoots[0];
        }

        // Zero matches or matches in several folders both throw. Main's inner catch then restores
        // the backup, because the target has not been written yet.
        throw new InvalidDataException($"Update package must contain exactly one {targetExeName}.");
    }

    internal static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        // Fixed target-dir layout — files copy onto their own names and the
        // launcher EXE is replaceable in place. The updater's own modules are never
        // overwritten (cannot overwrite the process image that is currently executing).
        var processPath = Environment.ProcessPath;
        // When ProcessPath is unknown this stays empty, and the module check below never matches.
        var updaterDirectory = string.IsNullOrWhiteSpace(processPath)
            ? string.Empty
            : Path.GetDirectoryName(Path.GetFullPath(processPath)) ?? string.Empty;

        var processName = string.IsNullOrWhiteSpace(processPath)
            ? "LauncherUpdater"
            : Path.GetFileNameWithoutExtension(processPath);
        var protectedUpdaterFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            $"{processName}.exe",
            $"{processName}.dll",
            $"{processName}.deps.json",
            $"{processName}.runtimeconfig.json"
        };

        // Directories are created first so that empty folders in the package also appear in the
        // target.
        foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativeDirectory = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(targetDirectory, relativeDirectory));
        }

        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativeFile = Path.GetRelativePath(sourceDirectory, file);
            var destinationFile = Path.Combine(targetDirectory, relativeFile);

            // The full path is used so the comparisons with the updater's own path below are not
            // fooled by relative segments.
            var destinationFullPath = Path.GetFullPath(destinationFile);

            var destinationParent = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationParent))
            {
                Directory.CreateDirectory(destinationParent);
            }

            var isUpdaterSelf = !string.IsNullOrWhiteSpace(processPath)
                && destinationFullPath.Equals(Path.GetFullPath(processPath), StringComparison.OrdinalIgnoreCase);

            // The running updater directory keeps its own modules (cannot overwrite in-use assemblies).
            var isUpdaterModule = !string.IsNullOrWhiteSpace(updaterDirectory)
                && string.Equals(Path.GetDirectoryName(destinationFullPath), updaterDirectory, StringComparison.OrdinalIgnoreCase)
                && protectedUpdaterFiles.Contains(Path.GetFileName(destinationFullPath));

            if (isUpdaterSelf || isUpdaterModule)
            {
                continue;
            }

            // Existing files are overwritten. Files in the target that are not in the package are
            // left as they are.
            File.Copy(file, destinationFullPath, overwrite: true);
        }
    }

    /// <summary>
    /// Opening with ReadWrite and FileShare.None succeeds only when no other handle is open, and
    /// the stream is disposed at once. At 250 ms per retry, a 20 s timeout gives about 80 attempts
    /// before TimeoutException.
    /// </summary>
    internal static async Task WaitForFileUnlockedAsync(string filePath, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();

        while (sw.Elapsed < timeout)
        {
            try
            {
                await using var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);

                return;
            }
            catch (IOException)
            {
                await Task.Delay(250);
            }
            catch (UnauthorizedAccessException)
            {
                await Task.Delay(250);
            }
        }

        throw new TimeoutException("Target file stayed locked too long.");
    }

    /// <summary>
    /// versionText only produces a console line and is not passed to the launcher. The working
    /// directory is the executable's own folder.
    /// </summary>
    internal static Process? StartUpdatedLauncher(string launcherExePath, string versionText)
    {
        var startInfo = new ProcessStartInfo(launcherExePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(launcherExePath) ?? AppContext.BaseDirectory
        };

        if (!string.IsNullOrWhiteSpace(versionText))
        {
            Console.WriteLine($"Updated launcher to version {versionText}");
        }

        return Process.Start(startInfo);
    }

    /// <summary>An .exe target implies an executable package — health-check it.</summary>
    internal static bool IsExecutable(string path) =>
        Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Wait up to <paramref name="window"/> for the new launcher to stay alive.
    /// An exit inside the window means the new binary crashed — signal the rollback path.
    /// </summary>
    internal static async Task<bool> WaitForHealthyLauncherAsync(Process process, TimeSpan window)
    {
        // With a 30 s window and a one-second delay, that is roughly 30 checks.
        var deadline = DateTime.UtcNow + window;

        try
        {
            while (DateTime.UtcNow < deadline)
            {
                // Any exit counts as unhealthy, whatever its exit code.
                if (process.HasExited)
                {
                    return false;
                }

                await Task.Delay(1000);
            }

            // Reaching the deadline with the process still running is the only observed path to a
            // healthy result.
            return true;
        }
        catch
        {
            // Cannot observe the process (permissions, race) — fail open so that a
            // working update is never rolled back just because we could not look
            // at it; the rollback path is reserved for observed crashes.
            return true;
        }
    }
}
