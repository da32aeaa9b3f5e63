namespace WebPilot.Services;

/// <summary>
/// Installe la copie portable en cours dans ApplicationEnvironment.TargetInstallDirectory.
/// </summary>
public static class PortableInstaller
{
    /// <summary>
    /// Copie les fichiers de l'application, sans son dossier de données portable ("user"), en
    /// remplaçant ceux déjà installés. Faux (et journalisé) en cas d'échec.
    /// </summary>
    public static Task<bool> InstallAsync() => Task.Run(() =>
    {
        var source = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var target = ApplicationEnvironment.TargetInstallDirectory;
        var portableData = Path.Combine(source, "user");
        try
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                if (file.StartsWith(portableData + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, overwrite: true);
            }
            LogService.Info($"Application installée dans {target}", nameof(PortableInstaller));
            return true;
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "PortableInstaller.InstallAsync");
            return false;
        }
    });
}
