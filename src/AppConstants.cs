namespace WebPilot;

/// <summary>
/// Nom et version de l'application, repris de VersionInfo qui reste la seule source.
/// </summary>
public static class AppConstants
{
    public const string AppName = VersionInfo.ProductName;
    public const string AppVersion = VersionInfo.Version;
}
