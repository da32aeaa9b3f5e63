/*
 * Checks whether the running executable is the installed copy by comparing its path with a fixed
 * location under the local application data folder, and derives every data path from that answer.
 * An installed run keeps its data under local application data. Any other location counts as
 * portable and keeps its data in a "user" folder beside the executable. Every property is
 * recomputed on each access, so nothing is cached.
 */
using System.Diagnostics;

namespace WebPilot.Services;

public static class ApplicationEnvironment
{
    private static readonly string _installedExePath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "MilaNo",
            "WebPilot",
            "WebPilot.exe");

    /// <summary>
    /// Letter case is ignored, so only the exact installed location counts as installed. A copy
    /// anywhere else is portable.
    /// </summary>
    public static bool IsInstalled => string.Equals(CurrentExePath, _installedExePath, StringComparison.OrdinalIgnoreCase);

    public static bool IsPortable => !IsInstalled;

    /// <summary>
    /// When the process's main module is unavailable, this falls back to a WebPilot.exe in the app
    /// base directory.
    /// </summary>
    public static string CurrentExePath =>
        Process.GetCurrentProcess().MainModule?.FileName
        ?? Path.Combine(AppContext.BaseDirectory, "WebPilot.exe");

    public static string LaunchDirectory => Path.GetDirectoryName(CurrentExePath) ?? AppContext.BaseDirectory;

    public static string BaseDataFolder =>
        IsInstalled
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "milano", "webpilot")
            : Path.Combine(LaunchDirectory, "user");

    public static string LogsFolder => Path.Combine(BaseDataFolder, "Logs");

    public static string ProfilesFile => Path.Combine(BaseDataFolder, "profiles.json");

    public static string SettingsFile => Path.Combine(BaseDataFolder, "settings.json");

    public static string MetadataFile => Path.Combine(BaseDataFolder, "profile_metadata.json");

    public static string UpdateFolder => Path.Combine(BaseDataFolder, "update");

    public static string TargetInstallDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "MilaNo",
            "WebPilot");

    public static void EnsureDataFolderExists()
    {
        Directory.CreateDirectory(BaseDataFolder);
    }

    /// <summary>
    /// Probes by writing and then deleting a uniquely named temp file. Any exception, including one
    /// raised by the delete, gives false.
    /// </summary>
    public static bool IsDataFolderWritable()
    {
        try
        {
            Directory.CreateDirectory(BaseDataFolder);
            var testFile = Path.Combine(BaseDataFolder, $".write_test_{Guid.NewGuid()}.tmp");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
