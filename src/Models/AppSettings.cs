using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WebPilot.Models;

public sealed class AppSettings
{
    public ObservableCollection<BrowserSettings> Browsers { get; set; } = [];
    public ObservableCollection<ShortcutSettings> Shortcuts { get; set; } = [];
    public ObservableCollection<string> CategoryOrder { get; set; } = [];
    public ObservableCollection<BrowserSettings> CustomBrowsers { get; set; } = [];
    public bool ShowDebugLogs { get; set; } = false;

    public string ViewMode { get; set; } = "Detailed";
    public string SelectedSoftware { get; set; } = "All";
    public string SettingsBrowser { get; set; } = "Firefox";
    public string SettingsViewMode { get; set; } = "Detailed";
    public string SelectedBrowserFilter { get; set; } = "All";
    public string SelectedCategory { get; set; } = "All";
    public string LastOpenedTab { get; set; } = "Profiles";
    public string StartupTab { get; set; } = "LastTab";
    public bool CalculateFolderSizes { get; set; } = false;
    public string ProfileSortBy { get; set; } = "Name";
    public string UpdateUrl { get; set; } = "https://updates.example/WebPilotApp/update";
    public string LastOpenedShortcutTab { get; set; } = "CreateInternetShortcut";
    public string DefaultShortcutStart { get; set; } = "FocusButton";
    public DateTime? LastUpdateCheck { get; set; }

    [JsonIgnore]
    public int SettingsTabIndex { get; set; }
    [JsonIgnore]
    public string? SettingsSoftwares { get; set; }
    // -------------------- FENÊTRE --------------------
    public double? WindowX { get; set; } = 554;
    public double? WindowY { get; set; } = 256;
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 780;
    public bool IsMaximized { get; set; } = false;

    // -------------------- CHEMINS --------------------
    public string ProfilesPath { get; set; } = @"D:\Apps";

    // -------------------- COMPORTEMENT --------------------
    public bool ConfirmLaunch { get; set; } = true;
    public bool CloseOnLaunch { get; set; } = false;
    public int DefaultRdpPort { get; set; } = 3389;
}
