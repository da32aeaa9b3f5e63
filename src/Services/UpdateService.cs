/*
 * Finds, downloads and installs application updates from a base URL, and records an installed
 * version that is not yet running in a marker file. CheckForUpdateAsync tries update.json, then
 * update.xml, and returns the manifest only when its version is newer than the running one.
 * DownloadUpdateAsync installs an MSIX through PowerShell or copies a ZIP through a batch script
 * that restarts the app, and both routes also refresh the browser catalogue. LastError carries the
 * latest failure message for the window to show, and the static members manage the pending marker
 * and process restarts.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;
using WebPilot.Models;

namespace WebPilot.Services;

public sealed class UpdateService : IDisposable
{
    private readonly HttpClient _httpClient;
    private bool _disposed;

    public string UpdateUrlBase { get; set; } = string.Empty;

    /// <summary>Dernière erreur lors de CheckForUpdateAsync ou DownloadUpdateAsync, pour afficher un message à l'utilisateur.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// One HttpClient serves all requests of this instance until Dispose, and the User-Agent is set
    /// once on its default headers.
    /// </summary>
    public UpdateService()
    {
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("WebPilot/1.0");
    }

    public void Dispose()
    {
        // Repeated calls are ignored.
        if (_disposed) return;
        _disposed = true;
        _httpClient.Dispose();
    }

    /// <summary>
    /// A trailing slash on the base is removed first, so a base ending in / and one without it give
    /// the same address.
    /// </summary>
    private string UpdateJsonUrl => $"{UpdateUrlBase.TrimEnd('/')}/update.json";
    private string UpdateXmlUrl => $"{UpdateUrlBase.TrimEnd('/')}/update.xml";
    private string UpdateCatalogUrl => $"{UpdateUrlBase.TrimEnd('/')}/WebPilot_BrowserCatalog.json";

    /// <summary>
    /// update.json is used whenever it parses with a version; otherwise update.xml is tried. A
    /// manifest that is not newer gives null with LastError cleared, which the caller reads as up
    /// to date. Network exceptions land in the catch and become LastError.
    /// </summary>
    public async Task<AppUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        LastError = null;
        try
        {
            var info = await TryGetJsonUpdateAsync(cancellationToken);
            if (info != null)
            {
                LastError = null;
                return IsNewerThanRunning(info.Version) ? info : null;
            }

            // If update.json failed to parse, its error stays in LastError unless the XML route
            // sets its own error or yields a manifest.
            info = await TryGetXmlUpdateAsync(cancellationToken);
            if (info != null)
                LastError = null;
            return info != null && IsNewerThanRunning(info.Version) ? info : null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LogService.Exception(ex, "UpdateService.CheckForUpdateAsync");
            return null;
        }
    }

    private async Task<AppUpdateInfo?> TryGetJsonUpdateAsync(CancellationToken cancellationToken)
    {
        Debug.WriteLine($"[UpdateService] Fetching update.json from {UpdateJsonUrl}");
        using var response = await _httpClient.GetAsync(UpdateJsonUrl, cancellationToken);
        // A non-success status is logged as information and leads to the XML route without setting
        // LastError.
        if (!response.IsSuccessStatusCode)
        {
            LogService.Info($"update.json returned {(int)response.StatusCode}.");
            return null;
        }

        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await JsonSerializer.DeserializeAsync<UpdateJsonPayload>(stream, cancellationToken: cancellationToken);
            // A payload without a version is treated like a missing file, so the XML route is
            // tried next.
            if (payload == null || string.IsNullOrWhiteSpace(payload.Version))
                return null;

            return new AppUpdateInfo
            {
                Version = payload.Version,
                Url = payload.Url,
                InstallerUrl = payload.InstallerUrl,
                MsixUrl = payload.MsixUrl,
                ZipUrl = payload.ZipUrl,
                Hash = payload.Hash,
                Mandatory = payload.Mandatory ?? false,
                Changelog = payload.Changelog
            };
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "UpdateService.TryGetJsonUpdateAsync");
            LastError = ex.Message;
            return null;
        }
    }

    private async Task<AppUpdateInfo?> TryGetXmlUpdateAsync(CancellationToken cancellationToken)
    {
        Debug.WriteLine($"[UpdateService] Fetching update.xml from {UpdateXmlUrl}");
        using var response = await _httpClient.GetAsync(UpdateXmlUrl, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            LogService.Info($"update.xml returned {(int)response.StatusCode}.");
            return null;
        }

        var document = await response.Content.ReadAsStringAsync(cancellationToken);
        // The boolean result is not needed here. fields stays null only for an empty or unparsable
        // document or one without an update root. BuildMissingFieldsMessage covers a blank version
        // as well as a missing download link.
        TryParseSimpleXml(document, out var fields);
        var missingFields = BuildMissingFieldsMessage(fields);
        if (fields == null || missingFields != null)
        {
            LastError = missingFields;
            return null;
        }

        // Turns blank fields into null, so optional links and texts are absent rather than empty.
        string? Field(string name) => string.IsNullOrWhiteSpace(fields[name]) ? null : fields[name];
        // Mandatory is true only for text that bool.TryParse accepts as true, in any letter case;
        // anything else, including blank, gives false.
        return new AppUpdateInfo
        {
            Version = fields["version"],
            Url = Field("url"),
            InstallerUrl = Field("installerUrl"),
            MsixUrl = Field("msixUrl"),
            ZipUrl = Field("zipUrl"),
            Hash = Field("hash"),
            Mandatory = bool.TryParse(fields["mandatory"], out var mandatory) && mandatory,
            Changelog = Field("changelog")
        };
    }

    /// <summary>
    /// Null quand update.xml a une version et un lien de téléchargement (MSIX ou ZIP) ; sinon le
    /// message qui nomme ce qui manque.
    /// </summary>
    private static string? BuildMissingFieldsMessage(Dictionary<string, string>? fields)
    {
        // For example, a version with only zipUrl gives null, while a blank version and no links
        // give a message naming both.
        if (fields == null)
            return "Le fichier update.xml est illisible (élément racine <update> attendu).";

        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(fields["version"]))
            missing.Add("version");
        if (string.IsNullOrWhiteSpace(fields["msixUrl"]) && string.IsNullOrWhiteSpace(fields["zipUrl"]))
            missing.Add("msixUrl ou zipUrl");
        return missing.Count == 0 ? null : $"Le fichier update.xml est incomplet : {string.Join(", ", missing)} manquant(s).";
    }

    /// <summary>
    /// Uses msixUrl when present and otherwise zipUrl. Cancellation is logged, stored in LastError
    /// and rethrown, while other failures return false. The MSIX route marks the version pending
    /// and refreshes the catalogue before returning true. The ZIP route exits the process once its
    /// copy script has started.
    /// </summary>
    public async Task<bool> DownloadUpdateAsync(AppUpdateInfo info, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        LastError = null;
        // The temporary MSIX name includes the version, so a second download of the same version
        // overwrites the same file.
        var tempFile = Path.Combine(Path.GetTempPath(), $"{AppConstants.AppName}_{info.Version}.msix");
        if (!string.IsNullOrWhiteSpace(info.MsixUrl))
        {
            try
            {
                await DownloadAndInstallMsixAsync(info.MsixUrl, tempFile, info.Hash, progress, cancellationToken);
                MarkUpdatePending(info.Version);
                await TryInstallCatalogFromUpdateAsync(cancellationToken);
                LastError = null;
                return true;
            }
            catch (OperationCanceledException ex)
            {
                LogService.Exception(ex, "UpdateService.DownloadUpdateAsync");
                LastError = ex.Message;
                throw;
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "UpdateService.DownloadUpdateAsync");
                LastError = ex.Message;
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(info.ZipUrl))
        {
            try
            {
                await DownloadAndInstallZipAsync(info.ZipUrl, info.Hash, info.Version, progress, cancellationToken);
                LastError = null;
                return true;
            }
            catch (OperationCanceledException ex)
            {
                LogService.Exception(ex, "UpdateService.DownloadUpdateAsync");
                LastError = ex.Message;
                throw;
            }
            catch (Exception ex)
            {
                LogService.Exception(ex, "UpdateService.DownloadUpdateAsync");
                LastError = ex.Message;
                return false;
            }
        }

        // Reached when the manifest has neither link. The XML route already rejects such a
        // manifest, but update.json does not.
        LastError = "Aucun lien de téléchargement (MSIX ou ZIP) pour cette version.";
        return false;
    }

    /// <summary>
    /// Après une mise à jour d'application, télécharge le catalogue depuis l'URL de mise à jour
    /// et l'installe dans le dossier du catalogue (AppData) si possible.
    /// </summary>
    private async Task TryInstallCatalogFromUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Every failure, including a non-success status, a network error, cancellation or an
        // unreadable catalogue, is swallowed, so the app update itself still counts as successful.
        var catalogUrl = UpdateCatalogUrl;
        Debug.WriteLine($"[UpdateService] Downloading catalog from {catalogUrl}");

        string jsonContent;
        try
        {
            using var catalogResponse = await _httpClient.GetAsync(catalogUrl, cancellationToken);

            if (!catalogResponse.IsSuccessStatusCode)
            {
                LogService.Info($"Catalog download skipped: HTTP {(int)catalogResponse.StatusCode} for {catalogUrl}");
                return;
            }

            jsonContent = await catalogResponse.Content.ReadAsStringAsync(cancellationToken);
        }
        catch
        {
            return;
        }

        try
        {
            var catalog = ShortcutCatalogService.LoadFromJson(jsonContent);

            if (catalog != null)
                ShortcutCatalogService.SaveToLocal(catalog);
        }
        catch
        {
            return;
        }

        LogService.Info("Catalogue de raccourcis mis à jour après la mise à jour de l'application.");
    }

    /// <summary>
    /// Streams the package to disk with headers-only completion, so the body is not buffered in
    /// memory. Progress goes from 0 to 100 and is reported only when Content-Length is known; for
    /// example, 20 MB read of 80 MB reports 25.
    /// </summary>
    private async Task DownloadAndInstallMsixAsync(string msixUrl, string tempFile, string? hash, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using (var response = await _httpClient.GetAsync(msixUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var file = File.Create(tempFile);

            var buffer = new byte[81920];
            long read = 0;
            int count;
            while ((count = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await file.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                read += count;
                if (total > 0)
                    progress?.Report((double)read / total * 100);
            }
        }

        // The response and file are closed by now, so the file can be reopened for hashing. The
        // hash must be a SHA-256 in hex. Convert.ToHexString yields upper case, hence the
        // case-insensitive comparison. A mismatch deletes the file and throws before anything is
        // installed.
        if (!string.IsNullOrWhiteSpace(hash))
        {
            byte[] computed;
            using (var hashFile = File.OpenRead(tempFile))
            {
                computed = await System.Security.Cryptography.SHA256.HashDataAsync(hashFile, cancellationToken);
            }
            var computedHex = Convert.ToHexString(computed);
            if (!string.Equals(computedHex, hash.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempFile);
                throw new InvalidOperationException("La somme de contrôle du paquet ne correspond pas.");
            }
        }

        // The temporary package is deleted only after a successful install, because an install
        // failure throws first.
        await InstallMsixAndWaitAsync(tempFile);
        File.Delete(tempFile);
    }

    /// <summary>
    /// Downloads, verifies and extracts the ZIP, marks the version pending and refreshes the
    /// catalogue, then hands over to the batch script and exits. Progress moves to 5, then from 5
    /// to 45 during the download (half the bytes gives 25), 50 after verification and 70 after
    /// extraction.
    /// </summary>
    private async Task DownloadAndInstallZipAsync(string zipUrl, string? hash, string version, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Both names are stamped to the second. An existing extraction folder with that name is
        // removed before extracting, since ExtractToDirectory does not overwrite existing files.
        var tempZip = Path.Combine(Path.GetTempPath(), $"webpilot_app_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
        var tempExtractDir = Path.Combine(Path.GetTempPath(), $"webpilot_extract_{DateTime.Now:yyyyMMdd_HHmmss}");

        try
        {
            progress?.Report(5);
            Debug.WriteLine($"[UpdateService] Downloading ZIP from {zipUrl}");

            using (var response = await _httpClient.GetAsync(zipUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var file = File.Create(tempZip);

                var buffer = new byte[81920];
                long read = 0;
                int count;
                while ((count = await stream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await file.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    read += count;
                    if (total > 0)
                        progress?.Report(5 + ((double)read / total) * 40);
                }
            }

            if (!string.IsNullOrWhiteSpace(hash))
            {
                byte[] computed;
                using (var hashFile = File.OpenRead(tempZip))
                {
                    computed = await System.Security.Cryptography.SHA256.HashDataAsync(hashFile, cancellationToken);
                }
                var computedHex = Convert.ToHexString(computed);
                if (!string.Equals(computedHex, hash.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tempZip);
                    throw new InvalidOperationException("La somme de contrôle du paquet ne correspond pas.");
                }
            }

            progress?.Report(50);
            Debug.WriteLine($"[UpdateService] Extracting ZIP to {tempExtractDir}");

            if (Directory.Exists(tempExtractDir))
                Directory.Delete(tempExtractDir, recursive: true);

            System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtractDir);
            progress?.Report(70);

            var currentExePath = Environment.ProcessPath ?? string.Empty;
            var installDir = Path.GetDirectoryName(currentExePath) ?? AppContext.BaseDirectory;

            Debug.WriteLine($"[UpdateService] Current exe path: {currentExePath}");
            Debug.WriteLine($"[UpdateService] Install directory: {installDir}");

            MarkUpdatePending(version);
            // The catalogue comes first: InstallZipAndRestart ends the process.
            await TryInstallCatalogFromUpdateAsync(cancellationToken);
            InstallZipAndRestart(tempExtractDir, currentExePath);
            // Not reached once InstallZipAndRestart has run, because that call exits the process.
            progress?.Report(90);
        }
        finally
        {
            if (File.Exists(tempZip))
                File.Delete(tempZip);
        }
    }

    /// <summary>
    /// Runs Add-AppxPackage in a hidden PowerShell and waits for it, and a non-zero exit code
    /// throws. ForceApplicationShutdown lets the installer shut down running instances of the
    /// package.
    /// </summary>
    private async Task InstallMsixAndWaitAsync(string msixPath)
    {
        // Single quotes are doubled because the path sits inside a PowerShell single-quoted
        // string, so a'b becomes a''b.
        var escapedPath = msixPath.Replace("'", "''");
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -Command \"Add-AppxPackage -Path '{escapedPath}' -ForceApplicationShutdown\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi);
        if (process is not null)
        {
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Échec d'installation MSIX (PowerShell Add-AppxPackage).");
        }
    }

    /// <summary>
    /// Writes a batch file to the temp folder, starts it through the shell and exits at once, so
    /// the executable and its files are no longer locked. The script waits 3 seconds and mirrors
    /// the extracted tree onto the executable's folder with robocopy. It stops with exit code 1
    /// when robocopy returns 8 or more, its failure range. Otherwise it restarts the app and
    /// removes the extracted folder.
    /// </summary>
    public void InstallZipAndRestart(string extractPath, string exePath)
    {
        var batchPath = Path.Combine(Path.GetTempPath(), "webpilot_update.bat");
        var appDir = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;

        var batchLines = new[]
        {
            "@echo off",
            "echo Copie des fichiers de mise a jour...",
            "timeout /t 3 /nobreak >nul",
            "set SOURCE=" + extractPath,
            "set TARGET=" + appDir,

            "robocopy \"%SOURCE%\" \"%TARGET%\" /E /COPY:DAT",
            "if %ERRORLEVEL% GEQ 8 exit /b 1",

            "start \"\" \"" + exePath + "\"",
            "timeout /t 2 /nobreak >nul",

            "rd /s /q \"%SOURCE%\"",

            "endlocal",
            "exit /b 0"
        };

        File.WriteAllLines(batchPath, batchLines);

        var psi = new ProcessStartInfo
        {
            FileName = batchPath,
            UseShellExecute = true,
            CreateNoWindow = false
        };

        Process.Start(psi);
        Environment.Exit(0);
    }

    /// <summary>Dossier des données de l'application (profils, réglages, journaux).</summary>
    public static string AppDataFolder => ApplicationEnvironment.BaseDataFolder;

    /// <summary>
    /// Version installée sur le disque (MSIX installé ou fichiers ZIP copiés) mais pas encore
    /// celle du processus en cours.
    /// </summary>
    private static string PendingUpdateFile => Path.Combine(ApplicationEnvironment.UpdateFolder, "pending_update.txt");

    /// <summary>
    /// Creates the update folder if needed and overwrites the marker with the version text.
    /// </summary>
    private static void MarkUpdatePending(string version)
    {
        Directory.CreateDirectory(ApplicationEnvironment.UpdateFolder);
        File.WriteAllText(PendingUpdateFile, version);
    }

    /// <summary>
    /// La version notée par la dernière mise à jour installée, si elle est plus récente que la
    /// version en cours ; sinon null.
    /// </summary>
    public static string? GetPendingUpdateVersion()
    {
        if (!File.Exists(PendingUpdateFile))
            return null;
        var pending = File.ReadAllText(PendingUpdateFile).Trim();
        return IsNewerThanRunning(pending) ? pending : null;
    }

    /// <summary>
    /// Compares with System.Version, so parts are numeric and 1.2.10 is newer than 1.2.9. An
    /// unparsable candidate is never newer, and AppVersion itself must parse or Version.Parse
    /// throws.
    /// </summary>
    private static bool IsNewerThanRunning(string version) =>
        Version.TryParse(version, out var found) && found > Version.Parse(AppConstants.AppVersion);

    /// <summary>
    /// True whenever the marker exists, even if its version is not newer than the running one.
    /// </summary>
    public static bool IsUpdatePending() => File.Exists(PendingUpdateFile);

    /// <summary>
    /// Clôt la mise à jour notée : la marque est toujours effacée, pour qu'un démarrage ne
    /// redémarre jamais en boucle. Vrai (un redémarrage est utile) seulement si le processus en
    /// cours est plus ancien que la version installée.
    /// </summary>
    public static bool ApplyPendingUpdate()
    {
        // The version is read before the marker is deleted, because GetPendingUpdateVersion needs
        // the file.
        var pending = GetPendingUpdateVersion();
        if (IsUpdatePending())
            File.Delete(PendingUpdateFile);
        return pending != null;
    }

    /// <summary>
    /// Reads the children of an update root into a case-insensitive dictionary that always holds
    /// the same eight keys, with missing elements as empty strings. XML names are case-sensitive,
    /// so the root must be named update exactly. It returns false for an empty document, invalid
    /// XML, another root or a blank version. In the last case, result is still filled, which lets
    /// callers name the missing field.
    /// </summary>
    public static bool TryParseSimpleXml(string document, out Dictionary<string, string>? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(document)) return false;
        try
        {
            var doc = XDocument.Parse(document);
            var root = doc.Element("update");
            if (root == null) return false;
            result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["version"] = root.Element("version")?.Value?.Trim() ?? string.Empty,
                ["url"] = root.Element("url")?.Value?.Trim() ?? string.Empty,
                ["installerUrl"] = root.Element("installerUrl")?.Value?.Trim() ?? string.Empty,
                ["msixUrl"] = root.Element("msixUrl")?.Value?.Trim() ?? string.Empty,
                ["zipUrl"] = root.Element("zipUrl")?.Value?.Trim() ?? string.Empty,
                ["hash"] = root.Element("hash")?.Value?.Trim() ?? string.Empty,
                ["mandatory"] = root.Element("mandatory")?.Value?.Trim() ?? string.Empty,
                ["changelog"] = root.Element("changelog")?.Value?.Trim() ?? string.Empty
            };
            if (string.IsNullOrWhiteSpace(result["version"]))
                return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts a new instance of the current executable from its own folder. The finally block then
    /// exits this process, even when ProcessPath is empty or the start fails.
    /// </summary>
    public static void RestartApplication()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                var workingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "UpdateService.RestartApplication");
        }
        finally
        {
            Environment.Exit(0);
        }
    }
}
