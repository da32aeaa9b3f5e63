/*
 * Tests the app update flow and the shortcut catalog update against a local HTTP server. The
 * update check reads update.json, falls back to update.xml, and treats the running version and
 * incomplete XML as no update. A download is compared with a SHA-256 hex hash before the MSIX is
 * installed through a fake powershell.exe. That install leaves a pending version that is cleared
 * once at the next start. For the catalog, CatalogServer serves files and a signed manifest, and
 * the tests check that only a manifest signed by the published key, with matching checksums, gets
 * installed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot.Tests;

/// <summary>
/// The shared xUnit collection keeps these tests from running in parallel with others in it,
/// because they write to the app data folders and to a key file in the base directory.
/// </summary>
[Collection(AppDataCollection.Name)]
public class UpdateTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from reset app data folders
    /// with no pending update or catalog.
    /// </summary>
    public UpdateTests() => AppDataFolders.Reset();

    /// <summary>
    /// Gives uppercase hex, and the MSIX test lowercases it, so that test passes only if the hash
    /// comparison ignores case.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    [Fact]
    public async Task App_update_is_found_in_update_json()
    {
        using var server = new LocalServer();
        // The Hash value "AB" is only echoed back here, because nothing is downloaded during a
        // check.
        server.Add("update.json", """{ "Version": "2.0.0.1", "ZipUrl": "https://x/app.zip", "Hash": "AB", "Mandatory": true, "Changelog": "Corrections" }""");
        using var service = new UpdateService { UpdateUrlBase = server.BaseUrl };

        var info = await service.CheckForUpdateAsync();

        Assert.NotNull(info);
        Assert.Equal(("2.0.0.1", "https://x/app.zip", "AB", true, "Corrections"), (info.Version, info.ZipUrl, info.Hash, info.Mandatory, info.Changelog));
        Assert.Null(service.LastError);

        // The version already running is no update.
        server.Add("update.json", $$"""{ "Version": "{{AppConstants.AppVersion}}", "ZipUrl": "https://x/app.zip" }""");
        // The second Add replaces the served update.json. A version equal to
        // AppConstants.AppVersion yields null with LastError still null, so "no update" stays
        // distinct from a failure.
        Assert.Null(await service.CheckForUpdateAsync());
        Assert.Null(service.LastError);
    }

    [Fact]
    public async Task App_update_falls_back_to_update_xml()
    {
        using var server = new LocalServer();
        // Only update.xml is served, so the check must fall back to it. Its package URL is
        // msixUrl, which leaves ZipUrl null in the result.
        server.Add("update.xml", "<update><version>2.1.0.0</version><msixUrl>https://x/app.msix</msixUrl><mandatory>false</mandatory><changelog>Nouveautés</changelog></update>");
        using var service = new UpdateService { UpdateUrlBase = server.BaseUrl };

        var info = await service.CheckForUpdateAsync();

        Assert.NotNull(info);
        Assert.Equal(("2.1.0.0", "https://x/app.msix", null, false, "Nouveautés"), (info.Version, info.MsixUrl, info.ZipUrl, info.Mandatory, info.Changelog));
    }

    [Fact]
    public async Task Incomplete_update_xml_is_refused_naming_the_missing_fields()
    {
        using var server = new LocalServer();
        // An update element holding only a changelog lacks every required field, and the error
        // names them together.
        server.Add("update.xml", "<update><changelog>?</changelog></update>");
        using var service = new UpdateService { UpdateUrlBase = server.BaseUrl };

        Assert.Null(await service.CheckForUpdateAsync());
        Assert.Contains("version, msixUrl ou zipUrl", service.LastError);

        // Text that is not XML gives a separate "illisible" error instead of the missing-fields
        // one.
        server.Add("update.xml", "pas du xml");
        Assert.Null(await service.CheckForUpdateAsync());
        Assert.Contains("illisible", service.LastError);
    }

    [Fact]
    public async Task Downloaded_package_with_the_wrong_hash_is_refused()
    {
        using var server = new LocalServer();
        server.Add("app.zip", "pas le bon paquet");
        using var service = new UpdateService { UpdateUrlBase = server.BaseUrl };

        // The hash is of the bytes 1, 2, 3 rather than of the served text, so the check must fail,
        // and the refusal must record no pending version.
        var ok = await service.DownloadUpdateAsync(new AppUpdateInfo { Version = "2.0.0.0", ZipUrl = server.BaseUrl + "app.zip", Hash = Sha256([1, 2, 3]) });

        Assert.False(ok);
        Assert.Equal("La somme de contrôle du paquet ne correspond pas.", service.LastError);
        Assert.Null(UpdateService.GetPendingUpdateVersion());
    }

    [Fact]
    public async Task Installed_msix_update_is_pending_until_the_next_start_and_brings_the_catalog()
    {
        var package = Encoding.UTF8.GetBytes("msix");
        using var server = new LocalServer();
        // Files takes raw bytes, so the hash below is computed over exactly what is served, while
        // Add is used for text.
        server.Files["app.msix"] = package;
        server.Add("WebPilot_BrowserCatalog.json", """[ { "Name": "Outils", "Items": [ { "Name": "Traducteur", "Url": "https://traduction.example" } ] } ]""");
        var installLog = Path.Combine(Scratch.NewFolder(), "installed.txt");
        // The script stands in for powershell.exe on the program path and writes its arguments to
        // installLog, so the test can see the Add-AppxPackage command without installing anything.
        Scratch.WriteScript(Scratch.ProgramsOnPath, "powershell.exe", $"echo \"$@\" > '{installLog}'");
        using var service = new UpdateService { UpdateUrlBase = server.BaseUrl };

        var ok = await service.DownloadUpdateAsync(new AppUpdateInfo { Version = "9.0.0.0", MsixUrl = server.BaseUrl + "app.msix", Hash = Sha256(package).ToLowerInvariant() });

        Assert.True(ok, service.LastError);
        Assert.Contains("Add-AppxPackage", File.ReadAllText(installLog));
        Assert.Equal("9.0.0.0", UpdateService.GetPendingUpdateVersion());
        var group = Assert.Single(ShortcutCatalogService.LoadCatalog());
        Assert.Equal(("Outils", "Traducteur", "https://traduction.example"), (group.Name, group.Items[0].Name, group.Items[0].Url));

        // At the next start the pending update is closed once: no restart loop.
        Assert.True(UpdateService.IsUpdatePending());
        // ApplyPendingUpdate returns true only the first time and clears the pending state, so the
        // second call returns false.
        Assert.True(UpdateService.ApplyPendingUpdate());
        Assert.False(UpdateService.IsUpdatePending());
        Assert.False(UpdateService.ApplyPendingUpdate());
    }

    /// <summary>
    /// Serves liste.xml, icones.zip and masques.zip with a manifest holding their SHA-256 sums. It
    /// writes the public half of Key to the public key file in AppContext.BaseDirectory, and
    /// Dispose deletes that file.
    /// </summary>
    private sealed class CatalogServer : IDisposable
    {
        public LocalServer Server { get; } = new();
        public CatalogManifest Manifest { get; }
        public Key Key { get; } = Key.Create(SignatureAlgorithm.Ed25519);
        private readonly string _keyFile = Path.Combine(AppContext.BaseDirectory, UpdateSignatureValidator.PublicKeyFileName);

        public CatalogServer(int version)
        {
            var liste = Encoding.UTF8.GetBytes($"""<Annuaire Version="{version}"><Groupe Nom="Presse"><Lien><Nom>Le Journal</Nom><Url>https://journal.example</Url></Lien></Groupe></Annuaire>""");
            // The nested entry and the text file check unpacking: the first test expects only
            // presse_icone.png in IconsFolder.
            var icons = Zip(("sub/presse_icone.png", "png"), ("lisez-moi.txt", "txt"));
            var masks = Zip(("carré arrondi.png", "png"));
            Server.Files["liste.xml"] = liste;
            Server.Files["icones.zip"] = icons;
            Server.Files["masques.zip"] = masks;
            Manifest = new CatalogManifest { Version = version, ListeChecksum = Sha256(liste), IconesChecksum = Sha256(icons), MasquesChecksum = Sha256(masks) };
            // The key file holds the raw 32-byte Ed25519 public key in Base64.
            File.WriteAllText(_keyFile, Convert.ToBase64String(Key.PublicKey.Export(KeyBlobFormat.RawPublicKey)));
        }

        public void Publish(Key signer)
        {
            // The signature covers the manifest's canonical string, so fields must be changed
            // before Publish. Signing with any key other than Key makes validation fail.
            Manifest.Signature = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(signer, Encoding.UTF8.GetBytes(Manifest.ToCanonicalString())));
            Server.Add("catalog.json", JsonSerializer.Serialize(Manifest));
        }

        private static byte[] Zip(params (string name, string content)[] entries)
        {
            using var stream = new MemoryStream();
            // The inner using closes the ZipArchive before ToArray, which writes the archive's
            // central directory into the stream.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                foreach (var (name, content) in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(content);
            return stream.ToArray();
        }

        public void Dispose()
        {
            Server.Dispose();
            Key.Dispose();
            // Deleting the key file keeps a later test from finding a stale publisher key.
            File.Delete(_keyFile);
        }
    }

    [Fact]
    public async Task Catalog_signed_by_the_publisher_key_is_installed_once()
    {
        using var catalog = new CatalogServer(3);
        catalog.Publish(catalog.Key);

        var first = await ShortcutCatalogService.UpdateCatalogAsync(catalog.Server.BaseUrl + "liste.xml");
        var second = await ShortcutCatalogService.UpdateCatalogAsync(catalog.Server.BaseUrl + "liste.xml");

        // Both calls succeed, but only the first installs; the second element is false when
        // version 3 is already local.
        Assert.Equal((true, true), first);
        Assert.Equal((true, false), second);
        Assert.Equal(3, ShortcutCatalogService.GetLocalVersion());
        Assert.Equal("Le Journal", Assert.Single(Assert.Single(ShortcutCatalogService.LoadCatalog()).Items).Name);
        Assert.Equal(["presse_icone.png"], Directory.GetFiles(ShortcutCatalogService.IconsFolder).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(ShortcutCatalogService.MasksFolder, "carré arrondi.png")));
    }

    [Fact]
    public async Task Catalog_with_a_foreign_signature_or_no_publisher_key_is_refused()
    {
        using var catalog = new CatalogServer(1);
        using var otherKey = Key.Create(SignatureAlgorithm.Ed25519);
        catalog.Publish(otherKey);

        Assert.Equal((false, false), await ShortcutCatalogService.UpdateCatalogAsync(catalog.Server.BaseUrl + "liste.xml"));
        Assert.Contains("signature", ShortcutCatalogService.LastError);

        catalog.Publish(catalog.Key);
        // The manifest now has a valid signature, but without the key file it is still refused and
        // no catalog file is written.
        File.Delete(Path.Combine(AppContext.BaseDirectory, UpdateSignatureValidator.PublicKeyFileName));
        Assert.Equal((false, false), await ShortcutCatalogService.UpdateCatalogAsync(catalog.Server.BaseUrl + "liste.xml"));
        Assert.False(File.Exists(ShortcutCatalogService.CatalogFilePath));
    }

    [Fact]
    public async Task Catalog_file_that_does_not_match_its_checksum_is_refused()
    {
        using var catalog = new CatalogServer(2);
        // The checksum is changed before Publish, so the signature stays valid and only the icon
        // checksum check fails.
        catalog.Manifest.IconesChecksum = Sha256([0]);
        catalog.Publish(catalog.Key);

        Assert.Equal((false, false), await ShortcutCatalogService.UpdateCatalogAsync(catalog.Server.BaseUrl + "liste.xml"));
        Assert.Contains("checksum des icônes", ShortcutCatalogService.LastError);
        Assert.False(File.Exists(ShortcutCatalogService.CatalogFilePath));
    }
}
