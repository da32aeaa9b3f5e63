using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WebPilot.Models;

namespace WebPilot.Services;

/// <summary>
/// Compare la version installée d'un navigateur (lue dans son exécutable) à la dernière version
/// publiée, lue dans la réponse JSON de VersionCheckUrl au chemin VersionJsonPath.
/// </summary>
public class VersionChecker
{
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Une version inconnue d'un côté ou de l'autre donne isUpToDate = false. Une erreur réseau ou
    /// JSON remonte à l'appelant.
    /// </summary>
    public async Task<(string? installed, string? online, bool isUpToDate)> CheckAsync(BrowserSettings browser)
    {
        var installed = GetInstalledVersion(browser);
        var online = await GetOnlineVersionAsync(browser);

        var installedVersion = ParseVersion(installed);
        var onlineVersion = ParseVersion(online);
        var isUpToDate = installedVersion is not null && onlineVersion is not null && installedVersion >= onlineVersion;
        return (installed, online, isUpToDate);
    }

    private static string? GetInstalledVersion(BrowserSettings browser)
    {
        var exe = ShortcutService.ResolveBrowserExecutable(browser);
        if (exe is null)
            return null;

        var info = FileVersionInfo.GetVersionInfo(exe);
        var version = string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion;
        // "2.9.3+abc" ou "133.0 (x64)" : seule la partie numérique compte.
        return ExtractVersion(version);
    }

    private static async Task<string?> GetOnlineVersionAsync(BrowserSettings browser)
    {
        if (string.IsNullOrWhiteSpace(browser.VersionCheckUrl) || string.IsNullOrWhiteSpace(browser.VersionJsonPath))
            return null;

        var json = await _httpClient.GetStringAsync(browser.VersionCheckUrl);
        var token = JToken.Parse(json).SelectToken(browser.VersionJsonPath);
        return ExtractVersion(token?.ToString());
    }

    private static string? ExtractVersion(string? text)
    {
        var match = Regex.Match(text ?? string.Empty, @"\d+(\.\d+){0,3}");
        return match.Success ? match.Value : null;
    }

    private static Version? ParseVersion(string? text)
    {
        if (text is null)
            return null;
        // Version exige au moins deux parties : "133" devient "133.0".
        return Version.TryParse(text.Contains('.') ? text : text + ".0", out var version) ? version : null;
    }
}
