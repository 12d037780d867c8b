/*
 * Checks that saved preferences load back unchanged and that a corrupted file loads as empty
 * defaults.
 */
using CytaBex.App;
using Xunit;

public class LauncherPreferencesTests
{
    [Fact]
    public void PreferencesAreSavedAndLoadedBackAndABrokenFileGivesTheDefaults()
    {
        var data = Directory.CreateTempSubdirectory("cytabex-prefs-").FullName;
        // On Unix, LocalApplicationData follows XDG_DATA_HOME, so this moves preferences.json into
        // the temp folder instead of the user's own profile.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

        LauncherPreferences.Save("vi", "eu-2");
        var loaded = LauncherPreferences.Load();
        Assert.Equal(("vi", "eu-2"), (loaded.PreferredLanguageTag, loaded.PreferredServerId));

        File.WriteAllText(Path.Combine(data, "CytaBex", "preferences.json"), "{ not json");
        var fallback = LauncherPreferences.Load();
        Assert.Equal((string.Empty, string.Empty), (fallback.PreferredLanguageTag, fallback.PreferredServerId));
    }
}
