namespace WebPilot;

/// <summary>
/// Informations de version accessibles statiquement depuis .xaml (ex: x:Bind="vi:VersionInfo.Version")
/// ou depuis le code via VersionInfo.Version.
/// </summary>
public static class VersionInfo
{
    /// <summary>
    /// Compile-time constants are copied into any assembly that references them, so a change here
    /// needs those assemblies rebuilt.
    /// </summary>
    public const string Version = "1.0.0.297";
    public const string ProductName = "WebPilot";
}
