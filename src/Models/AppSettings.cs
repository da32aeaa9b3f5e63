/*
 * Holds part of the persisted application settings: shortcut, software and category choices,
 * window state, profiles path and launch behaviour, each with a default. The two JsonIgnore
 * properties are skipped by System.Text.Json, so they start from their defaults after a load.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using WebPilot.Services;

namespace WebPilot.Models;

public sealed partial class AppSettings
{
    public ObservableCollection<ShortcutSettings> Shortcuts { get; set; } = [];
    public bool ShowDebugLogs { get; set; } = false;

    public string SelectedSoftware { get; set; } = "All";
    public string SettingsBrowser { get; set; } = "Firefox";
    public string SettingsViewMode { get; set; } = "Detailed";
    public string SelectedCategory { get; set; } = "All";
    public string LastOpenedShortcutTab { get; set; } = "CreateInternetShortcut";
    public string DefaultShortcutStart { get; set; } = "FocusButton";

    [JsonIgnore]
    public int SettingsTabIndex { get; set; }
    [JsonIgnore]
    public string? SettingsSoftwares { get; set; }
    // -------------------- FENÊTRE --------------------
    public bool IsMaximized { get; set; } = false;

    // -------------------- CHEMINS --------------------
    public string ProfilesPath { get; set; } = @"D:\Apps";

    // -------------------- COMPORTEMENT --------------------
    public bool ConfirmLaunch { get; set; } = true;
    public bool CloseOnLaunch { get; set; } = false;
    public int DefaultRdpPort { get; set; } = 3389;

    /// <summary>
    /// Each call builds a new SettingsService and saves this instance through it.
    /// </summary>
    public Task SaveAsync() => new SettingsService().SaveAsync(this);
}
