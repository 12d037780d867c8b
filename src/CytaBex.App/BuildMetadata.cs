using System;

namespace CytaBex.App;

public static class BuildMetadata
{
    /// <summary>The running launcher's version: the assembly version set by the project's Version.</summary>
    public static Version GetLauncherVersion()
    {
        return typeof(BuildMetadata).Assembly.GetName().Version ?? new Version(0, 0, 0);
    }

    /// <summary>
    /// The build stamp under the login window: the running version, then the manifest's latest
    /// version and its publish date (Unix milliseconds) when they are known.
    /// </summary>
    public static string GetDisplayStamp(string? latestVersion, long publishedAt)
    {
        var current = GetLauncherVersion();
        var stamp = $"v{current.Major}.{current.Minor}.{current.Build}";
        if (!string.IsNullOrWhiteSpace(latestVersion))
        {
            stamp += " | latest " + latestVersion.Trim();
        }

        if (publishedAt > 0)
        {
            stamp += " | " + DateTimeOffset.FromUnixTimeMilliseconds(publishedAt).UtcDateTime.ToString("yyyy-MM-dd");
        }

        return stamp;
    }
}
