using System;
using System.IO;
using System.Windows;

namespace CytaBex.App;

public partial class App : Application
{
    /// <summary>
    /// Appends a timestamped line to &lt;LocalApplicationData&gt;/CytaBex/launcher.log. Never throws, so
    /// logging can never break the caller.
    /// </summary>
    public static void Log(string message)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CytaBex");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(
                Path.Combine(logDir, "launcher.log"),
                $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
