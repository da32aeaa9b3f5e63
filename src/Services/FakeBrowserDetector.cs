/*
 * Checks the local disk for a fixed list of Chromium-based browsers. Definitions holds one entry
 * per browser, with the folders and executable names to probe, and is built once when the class is
 * first used. DetectInstalled walks every folder-and-name pair of each entry in list order. It
 * yields the entry as soon as one file exists, so each browser appears at most once and the result
 * can be empty. Nothing is cached: each enumeration of the result checks the disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WebPilot.Services;

/// <summary>
/// Détecte les navigateurs Chromium trompeurs installés sur le système.
/// </summary>
public static class FakeBrowserDetector
{
    /// <summary>
    /// Describes one browser to look for. All properties are init-only, so none can be reassigned
    /// after the list is built, and unset ones default to empty strings or empty arrays.
    /// </summary>
    public sealed class FakeBrowserDefinition
    {
        /// <summary>
        /// Compact identifier with no spaces; the ten keys in Definitions are all different.
        /// </summary>
        public string Key { get; init; } = string.Empty;
        /// <summary>
        /// Human-readable name with spaces, unlike Key.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// File names tried in every install folder. Several entries list the same name in
        /// different casing, which only changes the outcome where the file system compares names
        /// case-sensitively.
        /// </summary>
        public IReadOnlyList<string> ExecutableNames { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Folders resolved from special folders when Definitions is built, so they point at the
        /// profile of the user running the process at that moment.
        /// </summary>
        public IReadOnlyList<string> InstallPaths { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Two-line text: every entry embeds a newline between its two sentences.
        /// </summary>
        public string Description { get; init; } = string.Empty;
        /// <summary>
        /// Identifiant du paquet winget, vide quand winget n'en connaît pas.
        /// </summary>
        public string WingetId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Created once at static initialisation and exposed read-only; DetectInstalled yields matches
    /// in the order of these entries. Only four entries set WingetId, and the other six keep the
    /// empty default.
    /// </summary>
    public static IReadOnlyList<FakeBrowserDefinition> Definitions { get; } = new[]
    {
        new FakeBrowserDefinition
        {
            // The first entry has the widest search: 9 folders times 3 executable names give up to
            // 27 File.Exists checks before it is passed over.
            Key = "AvastSecureBrowser",
            Name = "Avast Secure Browser",
            ExecutableNames = new[]
            {
                "AvastBrowser.exe",
                "avast-browser.exe",
                "avast_browser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Avast Secure Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Avast Secure Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Avast Secure Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Avast Software", "Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Avast Software", "Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Avast Software", "Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Avast Software", "Browser"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Avast Software", "Browser"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Avast Software", "Browser")
            },
            Description = "Navigateur marketing d'Avast basé sur Chromium.\nIl n'apporte pas de valeur réelle par rapport à un navigateur standard."
        },

        new FakeBrowserDefinition
        {
            Key = "AVGSecureBrowser",
            Name = "AVG Secure Browser",
            ExecutableNames = new[]
            {
                "AVGSecureBrowser.exe",
                "avg-browser.exe",
                "avg_browser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AVG Secure Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AVG Secure Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AVG Secure Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AVG Software", "Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AVG Software", "Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AVG Software", "Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AVG Software", "Browser"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AVG Software", "Browser"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AVG Software", "Browser")
            },
            Description = "Clone d'Avast Secure Browser, distribute par AVG.\nRedondant avec un navigateur classique."
        },

        new FakeBrowserDefinition
        {
            Key = "CCleanerBrowser",
            Name = "CCleaner Browser",
            ExecutableNames = new[]
            {
                "ccleaner-browser.exe",
                "CCleanerBrowser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CCleaner Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CCleaner Browser", "Application")
            },
            Description = "Navigateur fourni avec CCleaner.\nOffre peu d'avantages par rapport aux navigateurs principaux."
        },

        new FakeBrowserDefinition
        {
            Key = "CryptoTabBrowser",
            Name = "CryptoTab Browser",
            ExecutableNames = new[]
            {
                "cryptotab-browser.exe",
                "CryptoTabBrowser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CryptoTab Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CryptoTab Browser", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CryptoTab Browser", "Application")
            },
            Description = "Navigateur axé sur le minage de cryptomonnaies.\nPeu utile comme navigateur quotidien."
        },

        new FakeBrowserDefinition
        {
            Key = "TorchBrowser",
            Name = "Torch Browser",
            ExecutableNames = new[]
            {
                "torch.exe",
                "TorchBrowser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Torch"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Torch"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torch")
            },
            Description = "Ancien navigateur Chromium avec des fonctionnalités de téléchargement multimédia.\nAujourd'hui largement dépassé et peu recommandé."
        },

        new FakeBrowserDefinition
        {
            Key = "Maxthon",
            WingetId = "Maxthon.Maxthon",
            Name = "Maxthon",
            ExecutableNames = new[]
            {
                "maxthon.exe",
                "Maxthon.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Maxthon", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Maxthon"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Maxthon")
            },
            Description = "Navigateur alternatif au public restreint.\nMoins maintenu et moins compatible que les navigateurs modernes."
        },

        new FakeBrowserDefinition
        {
            Key = "UCBrowser",
            Name = "UC Browser",
            ExecutableNames = new[]
            {
                "UCBrowser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "UCBrowser"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "UCBrowser")
            },
            Description = "Navigateur historiquement orienté mobile.\nPeu adapté à une utilisation bureau moderne."
        },

        new FakeBrowserDefinition
        {
            Key = "ComodoDragon",
            WingetId = "Comodo.ComodoDragon",
            Name = "Comodo Dragon",
            ExecutableNames = new[]
            {
                "dragon.exe",
                "ComodoDragon.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Comodo", "Dragon"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Comodo", "Dragon")
            },
            Description = "Navigateur axé sécurité de Comodo.\nMoins maintenu et moins fiable que les grands navigateurs."
        },

        new FakeBrowserDefinition
        {
            Key = "CentBrowser",
            WingetId = "CentStudio.CentBrowser",
            Name = "Cent Browser",
            ExecutableNames = new[]
            {
                "centbrowser.exe",
                "CentBrowser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CentBrowser"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CentBrowser"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CentBrowser")
            },
            Description = "Navigateur Chromium avec des fonctions de souris et de démarrage multiples.\nPeu utile pour la plupart des utilisateurs."
        },

        new FakeBrowserDefinition
        {
            Key = "SlimjetBrowser",
            WingetId = "FlashPeak.Slimjet",
            Name = "Slimjet Browser",
            ExecutableNames = new[]
            {
                "slimjet.exe",
                "SlimjetBrowser.exe"
            },
            InstallPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Slimjet"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Slimjet"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Slimjet")
            },
            Description = "Navigateur léger basé sur Chromium.\nMoins mis à jour et moins sûr que les navigateurs principaux."
        }
    };

    /// <summary>
    /// Returns a lazy sequence built with yield, so no file is checked until the caller enumerates
    /// it, and each new enumeration checks again.
    /// </summary>
    public static IEnumerable<FakeBrowserDefinition> DetectInstalled()
    {
        // Entries are checked in list order, so results come out in that order.
        foreach (var definition in Definitions)
        {
            // Folders form the outer loop and names the inner one. For an entry with three folders
            // and two names, where only the second name exists in the third folder, the match
            // comes on the sixth and last check.
            foreach (var basePath in definition.InstallPaths)
            {
                foreach (var exeName in definition.ExecutableNames)
                {
                    // Every name in the table is a bare file name, so the result is always a file
                    // directly inside the folder.
                    var fullPath = Path.Combine(basePath, exeName);
                    // File.Exists returns false rather than throwing for a missing folder, an
                    // invalid path or denied access, so an unreadable folder counts as not
                    // installed.
                    if (File.Exists(fullPath))
                    {
                        // Yielding suspends the method here; it resumes at the goto when the
                        // caller asks for the next item.
                        yield return definition;
                        // C# has no labelled break, so goto leaves both inner loops at once and
                        // moves to the next entry. This keeps one result per browser even when
                        // several of its files exist.
                        goto NextDefinition;
                    }
                }
            }
        // A label must precede a statement; the empty statement lets it sit at the end of the loop
        // body.
        NextDefinition:;
        }
    }
}
