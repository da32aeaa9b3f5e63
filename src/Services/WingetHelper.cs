using System.Diagnostics;

namespace WebPilot.Services;

/// <summary>
/// Lance winget (install, upgrade, uninstall) pour un identifiant de paquet et attend sa fin.
/// </summary>
public static class WingetHelper
{
    /// <summary>Vrai quand la dernière opération n'a pas pu démarrer ou a fini par une erreur.</summary>
    public static bool LastOperationHadError { get; private set; }

    /// <summary>
    /// <paramref name="silent"/> demande à winget de ne montrer aucune fenêtre d'installation.
    /// Vrai seulement si winget a fini avec le code 0.
    /// </summary>
    public static async Task<bool> Install(string wingetId, bool silent, string verb)
    {
        LastOperationHadError = false;
        var psi = new ProcessStartInfo
        {
            FileName = "winget",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { verb, "--id", wingetId, "-e", "--accept-source-agreements" })
            psi.ArgumentList.Add(argument);
        if (verb != "uninstall")
            psi.ArgumentList.Add("--accept-package-agreements");
        if (silent)
            psi.ArgumentList.Add("--silent");

        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("winget n'a pas démarré.");
            await process.WaitForExitAsync();
            LastOperationHadError = process.ExitCode != 0;
            if (LastOperationHadError)
                LogService.Error($"winget {verb} {wingetId} a fini avec le code {process.ExitCode}.", nameof(WingetHelper));
        }
        catch (Exception ex)
        {
            LastOperationHadError = true;
            LogService.Exception(ex, $"WingetHelper.Install({verb} {wingetId})");
        }
        return !LastOperationHadError;
    }
}
