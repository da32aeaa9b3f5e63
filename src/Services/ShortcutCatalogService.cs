/*
 * Keeps a machine-wide shortcut catalog on disk. The catalog is liste.xml, holding Groupe and Lien
 * entries, plus icones and masques folders of PNG files. UpdateCatalogAsync fetches a signed
 * catalog.json manifest from the folder of the given liste.xml URL and checks its signature. It
 * then compares the manifest's version with the Version attribute read by GetLocalVersion. If an
 * update is needed, it downloads liste.xml and both zips and checks each against a manifest
 * checksum before writing anything. LoadCatalog turns the cached XML into groups, and SaveToLocal
 * writes JSON-sourced groups from LoadFromJson to that same file without a version.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using WebPilot.Models;

namespace WebPilot.Services
{
    /// <summary>
    /// Gère la mise à jour de l'annuaire PARTAGÉ des raccourcis dans C:\ProgramData\milano\webpilot\catalog\.
    /// </summary>
    public static class ShortcutCatalogService
    {
        /// <summary>
        /// CommonApplicationData is shared by every user of the machine, and every path below is
        /// built from this folder.
        /// </summary>
        public static string CacheFolder
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "milano", "webpilot", "catalog");
            }
        }

        public static string CatalogFilePath => System.IO.Path.Combine(CacheFolder, "liste.xml");

        /// <summary>
        /// Holds icon PNGs flattened to a single level. An update treats this folder as present
        /// only if its top level contains at least one .png file.
        /// </summary>
        public static string IconsFolder => System.IO.Path.Combine(CacheFolder, "icones");

        /// <summary>
        /// Keeps the folder layout of masques.zip. The same at-least-one-PNG test applies, but it
        /// only looks at the top level.
        /// </summary>
        public static string MasksFolder => System.IO.Path.Combine(CacheFolder, "masques");

        /// <summary>
        /// Message d'erreur lisible du dernier échec de mise à jour du catalogue,
        /// null si la dernière opération a réussi.
        /// </summary>
        public static string? LastError { get; private set; }

        /// <summary>
        /// Renvoie la version locale de l'annuaire des raccourcis (depuis le fichier XML), ou null.
        /// </summary>
        public static int? GetLocalVersion()
        {
            // Any failure, such as malformed XML or an unreadable file, yields null, just like a
            // missing file or a missing or non-integer Version attribute. UpdateCatalogAsync reads
            // null as version 0, so a file written by SaveToLocal is outdated against any positive
            // remote version.
            try
            {
                if (!System.IO.File.Exists(CatalogFilePath))
                    return null;

                var doc = XDocument.Load(CatalogFilePath);
                string? versionStr = doc.Root?.Attribute("Version")?.Value;
                if (int.TryParse(versionStr, out int version))
                    return version;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Charge en mémoire les groupes et liens de l'annuaire des raccourcis.
        /// </summary>
        public static List<ShortcutCatalogGroup> LoadCatalog()
        {
            // Returns an empty list, never null, when the file is missing or when loading fails
            // for any reason.
            string path = CatalogFilePath;
            if (!System.IO.File.Exists(path))
                return new List<ShortcutCatalogGroup>();

            try
            {
                var doc = XDocument.Load(path);
                // Descendants matches Groupe and Lien at any depth, so a Lien inside a nested
                // Groupe is also collected by the outer one. Links whose Nom or Url is missing or
                // whitespace are dropped, and groups left empty are dropped too.
                return doc.Descendants("Groupe")
                    .Select(g =>
                    {
                        string groupName = g.Attribute("Nom")?.Value ?? string.Empty;
                        var items = g.Descendants("Lien")
                            .Select(l => new ShortcutCatalogItem
                            {
                                GroupName = groupName,
                                Name = l.Element("Nom")?.Value ?? string.Empty,
                                Url = l.Element("Url")?.Value ?? string.Empty
                            })
                            .Where(i => !string.IsNullOrWhiteSpace(i.Name) && !string.IsNullOrWhiteSpace(i.Url))
                            .ToList();
                        return new ShortcutCatalogGroup { Name = groupName, Items = items };
                    })
                    .Where(g => g.Items.Count > 0)
                    .ToList();
            }
            catch
            {
                return new List<ShortcutCatalogGroup>();
            }
        }

        /// <summary>
        /// Lit un catalogue au format JSON : un tableau de groupes
        /// [{"Name": "...", "Items": [{"Name": "...", "Url": "..."}]}]. Null si le JSON ne contient aucun groupe.
        /// </summary>
        public static List<ShortcutCatalogGroup>? LoadFromJson(string json)
        {
            // Default System.Text.Json options are case-sensitive, so properties must be named
            // Name, Items and Url exactly. Malformed JSON throws rather than returning null. Items
            // read this way get GroupName only if the JSON carries it. A JSON null and an empty
            // array both give null.
            var groups = JsonSerializer.Deserialize<List<ShortcutCatalogGroup>>(json);
            return groups is { Count: > 0 } ? groups : null;
        }

        /// <summary>
        /// Écrit les groupes dans liste.xml, là où LoadCatalog les lit. Le fichier n'a pas d'attribut
        /// Version : la prochaine mise à jour signée du catalogue le remplacera.
        /// </summary>
        public static void SaveToLocal(List<ShortcutCatalogGroup> catalog)
        {
            // Mirrors the layout LoadCatalog reads: an Annuaire root, Groupe elements with a Nom
            // attribute, and Lien elements with Nom and Url children. Item GroupName is not
            // stored, because LoadCatalog rebuilds it from the group attribute.
            var doc = new XDocument(new XElement("Annuaire",
                catalog.Select(g => new XElement("Groupe", new XAttribute("Nom", g.Name),
                    g.Items.Select(i => new XElement("Lien", new XElement("Nom", i.Name), new XElement("Url", i.Url)))))));
            System.IO.Directory.CreateDirectory(CacheFolder);
            doc.Save(CatalogFilePath);
        }

        /// <summary>
        /// Met à jour le catalogue en téléchargeant le manifeste signé, puis en vérifiant le
        /// checksum de chaque fichier (liste.xml, icones.zip, masques.zip) avant toute
        /// écriture dans le cache. Un seul checksum invalide suffit à annuler la mise à jour.
        /// </summary>
        /// <param name="url">URL du liste.xml distant (le manifeste et les zips sont déduits du même dossier).</param>
        /// <returns>Tuple (Success : opération réussie, Updated : mise à jour effectuée)</returns>
        public static async Task<(bool Success, bool Updated)> UpdateCatalogAsync(string url)
        {
            // Cleared up front so an error from an earlier run never survives a successful one.
            // Every (false, false) return below sets it first, while the up-to-date and success
            // returns leave it null.
            LastError = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                LastError = "L'URL de mise à jour du catalogue est vide.";
                LogService.Error("URL de mise à jour vide.", nameof(ShortcutCatalogService));
                return (false, false);
            }

            try
            {
                using var client = new HttpClient();
                // The timeout applies to each request made through this client, and an expiry
                // surfaces as the TaskCanceledException handled below.
                client.Timeout = TimeSpan.FromMinutes(5);

                // Derives the folder from the liste.xml URL. For example, ".../dir/liste.xml/"
                // loses its trailing slash and is cut at the last '/', giving ".../dir". With no
                // '/' at all, the whole trimmed string is used as the folder.
                string folderUrl = url.Trim().TrimEnd('/');
                int lastSep = folderUrl.LastIndexOf('/');
                if (lastSep >= 0)
                    folderUrl = folderUrl[..lastSep];
                string manifestUrl = folderUrl + "/catalog.json";
                string iconsUrl = folderUrl + "/icones.zip";
                string masksUrl = folderUrl + "/masques.zip";

                LogService.Info($"Téléchargement du manifeste de catalogue depuis {manifestUrl}", nameof(ShortcutCatalogService));
                string manifestJson = await client.GetStringAsync(manifestUrl);
                var manifest = JsonSerializer.Deserialize<CatalogManifest>(manifestJson);
                if (manifest == null)
                {
                    LastError = "Le manifeste du catalogue (catalog.json) est illisible.";
                    LogService.Error("Manifeste de catalogue illisible.", nameof(ShortcutCatalogService));
                    return (false, false);
                }

                // The manifest's Version and checksums are read only after this check passes. A
                // failed or missing signature stops the update before any catalog file is
                // downloaded.
                using var publicKey = UpdateSignatureValidator.LoadPublicKey();
                var payload = System.Text.Encoding.UTF8.GetBytes(manifest.ToCanonicalString());
                if (!UpdateSignatureValidator.VerifyDataSignature(payload, manifest.Signature, publicKey))
                {
                    LastError = "La signature du manifeste du catalogue est absente ou invalide (mise à jour non fiable).";
                    LogService.Error("Signature du manifeste de catalogue invalide — mise à jour refusée.", nameof(ShortcutCatalogService));
                    return (false, false);
                }

                // The download is skipped only when the local version is at least the remote one
                // and liste.xml and both PNG folders are present. For example, local 4 against
                // remote 4 with an empty icones folder still downloads everything again.
                int remoteVersion = manifest.Version;
                int localVersion = GetLocalVersion() ?? 0;
                bool cacheIconsExists = System.IO.Directory.Exists(IconsFolder) && System.IO.Directory.EnumerateFiles(IconsFolder, "*.png").Any();
                bool cacheMasksExists = System.IO.Directory.Exists(MasksFolder) && System.IO.Directory.EnumerateFiles(MasksFolder, "*.png").Any();
                if (localVersion >= remoteVersion && System.IO.File.Exists(CatalogFilePath) && cacheIconsExists && cacheMasksExists)
                {
                    LogService.Info($"Catalogue déjà à jour (version {localVersion}).", nameof(ShortcutCatalogService));
                    return (true, false);
                }

                LogService.Info($"Téléchargement du catalogue depuis {url}", nameof(ShortcutCatalogService));
                // liste.xml is fetched from the given url itself, not from the derived folder, and
                // is checked against its checksum before it is parsed.
                byte[] xmlBytes = await client.GetByteArrayAsync(url);
                if (!UpdateChecksumValidator.Validate(xmlBytes, manifest.ListeChecksum, nameof(ShortcutCatalogService)))
                {
                    LastError = "Le checksum de liste.xml ne correspond pas à celui attendu (fichier corrompu ou altéré).";
                    LogService.Error("Checksum de liste.xml invalide — mise à jour refusée.", nameof(ShortcutCatalogService));
                    return (false, false);
                }

                // Encoding.UTF8.GetString keeps a leading byte-order mark as U+FEFF, so it is
                // stripped before parsing. Parsing only validates the root element; the raw
                // checksummed bytes are what get saved.
                string xmlContent = System.Text.Encoding.UTF8.GetString(xmlBytes).TrimStart('\uFEFF');
                var parsedDoc = XDocument.Parse(xmlContent);
                if (parsedDoc.Root?.Name.LocalName != "Annuaire")
                {
                    LastError = "Le fichier liste.xml téléchargé est invalide (racine <Annuaire> manquante).";
                    LogService.Error("Le fichier téléchargé n'a pas de racine <Annuaire>.", nameof(ShortcutCatalogService));
                    return (false, false);
                }

                LogService.Info($"Téléchargement des zips : {iconsUrl}, {masksUrl}", nameof(ShortcutCatalogService));
                // Both zips are downloaded and verified before either is extracted, so a bad
                // masques.zip checksum leaves the cache untouched.
                byte[]? iconsZip = await DownloadAndVerifyAsync(client, iconsUrl, manifest.IconesChecksum);
                byte[]? masksZip = await DownloadAndVerifyAsync(client, masksUrl, manifest.MasquesChecksum);
                if (iconsZip == null || masksZip == null)
                {
                    LastError = "Le checksum des icônes ou des masques téléchargés ne correspond pas à celui attendu.";
                    LogService.Error("Checksum des zips d'icônes/masques invalide — mise à jour refusée.", nameof(ShortcutCatalogService));
                    return (false, false);
                }

                System.IO.Directory.CreateDirectory(CacheFolder);
                System.IO.Directory.CreateDirectory(IconsFolder);
                System.IO.Directory.CreateDirectory(MasksFolder);

                // Icons are extracted first, then masks, and liste.xml is written last. If
                // extraction throws, the old file and its Version stay in place, so a partly
                // applied update never records the new version.
                ExtractZip(iconsZip, IconsFolder, flattenPngFiles: true);
                ExtractZip(masksZip, MasksFolder, flattenPngFiles: false);
                await System.IO.File.WriteAllBytesAsync(CatalogFilePath, xmlBytes);

                LogService.Info($"Catalogue mis à jour en version {remoteVersion}.", nameof(ShortcutCatalogService));
                return (true, true);
            }
            catch (HttpRequestException ex)
            {
                LastError = $"Impossible de contacter le serveur du catalogue ({ex.Message}).";
                LogService.Exception(ex, $"{nameof(ShortcutCatalogService)}.UpdateCatalogAsync (HTTP)");
                return (false, false);
            }
            catch (TaskCanceledException ex)
            {
                LastError = "La mise à jour du catalogue a expiré (délai dépassé).";
                LogService.Exception(ex, $"{nameof(ShortcutCatalogService)}.UpdateCatalogAsync (Timeout)");
                return (false, false);
            }
            catch (InvalidOperationException ex)
            {
                LastError = $"Le fichier de catalogue téléchargé est invalide : {ex.Message}";
                LogService.Exception(ex, $"{nameof(ShortcutCatalogService)}.UpdateCatalogAsync (XML)");
                return (false, false);
            }
            catch (Exception ex)
            {
                LastError = $"Erreur inattendue lors de la mise à jour du catalogue : {ex.Message}";
                LogService.Exception(ex, $"{nameof(ShortcutCatalogService)}.UpdateCatalogAsync (General)");
                return (false, false);
            }
        }

        /// <summary>
        /// Télécharge un fichier et vérifie son checksum SHA-256 par rapport à la valeur attendue.
        /// Retourne null (et journalise l'incident) si le fichier est vide ou si le checksum ne correspond pas.
        /// </summary>
        private static async Task<byte[]?> DownloadAndVerifyAsync(HttpClient client, string url, string expectedChecksum)
        {
            // Network errors are not caught here and reach the handlers in UpdateCatalogAsync.
            // Null only signals empty data or a checksum mismatch.
            LogService.Info($"Téléchargement de {url}", nameof(ShortcutCatalogService));
            byte[] data = await client.GetByteArrayAsync(url);
            if (data.Length == 0)
            {
                LogService.Warning($"Le fichier {url} est vide.", nameof(ShortcutCatalogService));
                return null;
            }

            return UpdateChecksumValidator.Validate(data, expectedChecksum, nameof(ShortcutCatalogService)) ? data : null;
        }

        private static void ExtractZip(byte[] zipData, string destinationFolder, bool flattenPngFiles = false)
        {
            // The archive is staged in a uniquely named temporary file, which the finally block
            // removes whether extraction succeeds or throws.
            string tempZipPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{Guid.NewGuid()}.zip");
            try
            {
                System.IO.File.WriteAllBytes(tempZipPath, zipData);

                if (flattenPngFiles)
                {
                    // Flatten mode replaces the folder wholesale, so icons dropped from the
                    // archive disappear. Only .png entries are kept, each written under its file
                    // name alone, so "a/x.png" and "b/x.png" both land on x.png and the later
                    // entry wins.
                    if (System.IO.Directory.Exists(destinationFolder))
                        System.IO.Directory.Delete(destinationFolder, true);
                    System.IO.Directory.CreateDirectory(destinationFolder);

                    using ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(tempZipPath);
                    foreach (var entry in archive.Entries.Where(entry => System.IO.Path.GetExtension(entry.FullName).Equals(".png", StringComparison.OrdinalIgnoreCase)))
                    {
                        string destinationPath = System.IO.Path.Combine(destinationFolder, System.IO.Path.GetFileName(entry.FullName));
                        using var entryStream = entry.Open();
                        using var fileStream = new System.IO.FileStream(destinationPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 81920);
                        entryStream.CopyTo(fileStream);
                    }
                }
                else
                {
                    // Keeps the archive's subfolders and overwrites same-named files. Files
                    // already in the folder but absent from the archive stay.
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, destinationFolder, overwriteFiles: true);
                }

                LogService.Info($"Extraction réussie vers {destinationFolder}", nameof(ShortcutCatalogService));
            }
            catch (Exception ex)
            {
                // Logged with the target folder, then rethrown so UpdateCatalogAsync aborts before
                // liste.xml is replaced.
                LogService.Exception(ex, $"{nameof(ShortcutCatalogService)}.ExtractZip ({destinationFolder})");
                throw;
            }
            finally
            {
                if (System.IO.File.Exists(tempZipPath))
                    System.IO.File.Delete(tempZipPath);
            }
        }
    }
}
