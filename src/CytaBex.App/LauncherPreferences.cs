/*
 * Persists the two launcher choices as a small JSON file and reads them back. Load falls back to
 * empty defaults whenever the file is missing or cannot be read.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CytaBex.App;

/// <summary>The launcher's saved choices, as JSON in &lt;LocalApplicationData&gt;/CytaBex/preferences.json.</summary>
public sealed class LauncherPreferences
{
    public string PreferredLanguageTag { get; set; } = string.Empty;
    public string PreferredServerId { get; set; } = string.Empty;

    /// <summary>
    /// The path is recomputed on each access; on Unix, .NET resolves LocalApplicationData from
    /// XDG_DATA_HOME, which the tests use to move the file.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CytaBex",
        "preferences.json");

    /// <summary>Never throws: a missing or broken file gives the defaults.</summary>
    public static LauncherPreferences Load()
    {
        try
        {
            // A file that holds a literal JSON null deserializes to null, which also gives the
            // defaults.
            return JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(FilePath)) ?? new LauncherPreferences();
        }
        catch
        {
            return new LauncherPreferences();
        }
    }

    public static void Save(string languageTag, string serverId)
    {
        // Creates the folder first so the very first save succeeds; unlike Load, write failures
        // are not caught here.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new LauncherPreferences
        {
            PreferredLanguageTag = languageTag,
            PreferredServerId = serverId
        }));
    }
}
