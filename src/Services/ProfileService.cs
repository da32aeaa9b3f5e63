using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.UI.Dispatching;
using WebPilot.Models;

namespace WebPilot.Services;

public sealed class ProfileService
{
    private readonly JsonFileStorage _storage = new(AppConstants.ProfilesFile);

    public ObservableCollection<Profile> Profiles { get; } = [];

    public void Load(AppSettings settings)
    {
        var loaded = _storage.Load<List<Profile>>() ?? [];
        foreach (var profile in loaded)
        {
            NormalizeProfile(profile, settings);
        }

        Profiles.Clear();
        foreach (var profile in loaded)
        {
            Profiles.Add(profile);
        }
    }

    public async Task SaveAsync()
    {
        await _storage.SaveAsync([.. Profiles]);
    }

    public void Remove(Profile profile)
    {
        Profiles.Remove(profile);
    }

    public void NormalizeProfile(Profile profile, AppSettings? settings = null)
    {
        if (string.IsNullOrWhiteSpace(profile.BrowserKey))
        {
            profile.BrowserKey = "Firefox";
        }

        if (string.IsNullOrWhiteSpace(profile.Category))
        {
            profile.Category = "Vide";
        }

        if (profile.BrowserKey.Equals("Chrome", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(profile.Extensions))
        {
            profile.Extensions = GetExtensionNamesFromString(profile.Extensions);
        }

        if (profile.BrowserKey.Equals("Firefox", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(profile.Addons))
        {
            profile.Addons = GetExtensionNamesFromString(profile.Addons);
        }

        if (profile.Created == DateTime.MinValue)
        {
            profile.Created = DateTime.Now;
        }

        profile.RefreshSharedDataState();
    }

    private static string GetExtensionNamesFromString(string extensionIdentifiers)
    {
        string[] extensionArray = extensionIdentifiers.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);
        string[] extensionNames = [];
        foreach (string extensionIdentifier in extensionArray)
        {
            extensionNames = [.. extensionNames, GetExtensionNameFromId(extensionIdentifier)];
        }
        return string.Join(", ", extensionNames);
    }

    private static string GetExtensionNameFromId(string extensionIdentifier)
    {
        string extensionName = extensionIdentifier;
        if (extensionName.Length > 0)
        {
            char firstChar = char.ToUpperInvariant(extensionName[0]);
            extensionName = firstChar + extensionName[1..];
        }
        return extensionName;
    }

    public async Task CalculateFolderSizesAsync(AppSettings settings, CancellationToken cancellationToken, DispatcherQueue? dispatcher = null)
    {
        if (!settings.CalculateFolderSizes)
        {
            return;
        }

        var profiles = Profiles.ToArray();
        var processed = 0;
        using var semaphore = new SemaphoreSlim(Math.Max(1, Environment.ProcessorCount));
        var tasks = profiles.Select(async profile =>
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                var size = await Task.Run(() => GetDirectorySize(ResolveDataPath(profile, settings), cancellationToken), cancellationToken);
                if (dispatcher is null)
                {
                    Apply();
                }
                else
                {
                    dispatcher.TryEnqueue(Apply);
                }

                void Apply()
                {
                    profile.FolderSize = size;
                    if (Interlocked.Increment(ref processed) % 25 == 0)
                    {
                        profile.RefreshSharedDataState();
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }).ToArray();

        await Task.WhenAll(tasks);
        if (dispatcher is null)
        {
            foreach (var profile in profiles)
            {
                profile.RefreshSharedDataState();
            }
        }
        else
        {
            dispatcher.TryEnqueue(() =>
            {
                foreach (var profile in profiles)
                {
                    profile.RefreshSharedDataState();
                }
            });
        }
    }

    public static string ResolveDataPath(Profile profile, AppSettings settings)
    {
        var legacyFolder = string.IsNullOrWhiteSpace(profile.LegacyCategory)
            ? profile.Category
            : profile.LegacyCategory;

        var relativeFolder = string.IsNullOrWhiteSpace(profile.RelativeImportFolder)
            ? legacyFolder
            : profile.RelativeImportFolder;

        return Path.Combine(settings.ProfilesPath, relativeFolder, profile.Name);
    }

    public static long GetDirectorySize(string path)
    {
        return GetDirectorySize(path, CancellationToken.None);
    }

    public static long GetDirectorySize(string path, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(path) || Path.GetPathRoot(path) is { } root && root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return 0;
        }

        long size = 0;
        var pending = new Stack<string>();
        pending.Push(path);

        while (pending.Count > 0 && !cancellationToken.IsCancellationRequested)
        {
            var directory = pending.Pop();

            try
            {
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    size += new FileInfo(file).Length;
                }

                foreach (var subdirectory in Directory.EnumerateDirectories(directory))
                {
                    pending.Push(subdirectory);
                }
            }
            catch
            {
                // Les dossiers protégés ne bloquent pas le calcul global.
            }
        }

        return size;
    }

    public (string json, int count) ExportProfiles(IEnumerable<Profile> source)
    {
        var selected = source.ToList();
        var json = JsonSerializer.Serialize(selected, JsonDefaults.Options);
        return (json, selected.Count);
    }
}
