/*
 * Holds one browser profile shown in the UI and serialized with System.Text.Json: its name,
 * category, browser, folder path, icon, accent color, size and last use. Every setter goes through
 * SetProperty, which raises PropertyChanged only on a real change and also notifies the formatted
 * size or date when FolderSize or LastUsed changes. Properties marked JsonIgnore carry runtime
 * status that is not stored. ProfileGroup gathers profiles under a key for grouped lists.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using WebPilot.Services;

namespace WebPilot.Models;

public class Profile : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _category = string.Empty;
    private string _browserKey = "Firefox";
    private string _profilePath = string.Empty;
    private string _notes = string.Empty;
    private int _iconIndex;
    private string _iconStyle = "Regular";
    private string _accentColor = string.Empty;
    private long _folderSize;
    private DateTime _lastUsed;
    private bool _isPinned;
    private bool _launchPrivate;
    private bool _browserMissing;
    private bool _isSizeCalculating;
    private bool _isProfilePathMissing;

    /// <summary>
    /// New profiles get a fresh GUID in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, value);
    }

    public string BrowserKey
    {
        get => _browserKey;
        set => SetProperty(ref _browserKey, value);
    }

    public string ProfilePath
    {
        get => _profilePath;
        set => SetProperty(ref _profilePath, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public int IconIndex
    {
        get => _iconIndex;
        set => SetProperty(ref _iconIndex, value);
    }

    public string IconStyle
    {
        get => _iconStyle;
        set => SetProperty(ref _iconStyle, value);
    }

    public string AccentColor
    {
        get => _accentColor;
        set => SetProperty(ref _accentColor, value);
    }

    public long FolderSize
    {
        get => _folderSize;
        set => SetProperty(ref _folderSize, value);
    }

    public DateTime LastUsed
    {
        get => _lastUsed;
        set => SetProperty(ref _lastUsed, value);
    }

    /// <summary>
    /// Computed on each read with no backing field, so SetProperty raises its change whenever
    /// FolderSize changes.
    /// </summary>
    public string FormattedSize => FormatBytes(FolderSize);

    public string FormattedLastUsed
    {
        get
        {
            // An unset date (DateTime.MinValue) logs a warning on every read and displays nothing.
            if (LastUsed == default)
            {
                LogService.Warning($"Date de dernier accès par défaut affichée pour le profil '{Name}' (catégorie '{Category}', ProfilePath = '{ProfilePath}', Id = {Id})", nameof(Profile));
                return string.Empty;
            }
            return LastUsed.ToString("dd/MM/yyyy HH:mm");
        }
    }

    public bool IsPinned
    {
        get => _isPinned;
        set => SetProperty(ref _isPinned, value);
    }

    public bool LaunchPrivate
    {
        get => _launchPrivate;
        set => SetProperty(ref _launchPrivate, value);
    }

    /// <summary>
    /// Runtime status flags are left out of JSON, so after deserialization they hold false until
    /// something sets them.
    /// </summary>
    [JsonIgnore]
    public bool BrowserMissing
    {
        get => _browserMissing;
        set => SetProperty(ref _browserMissing, value);
    }

    [JsonIgnore]
    public bool IsSizeCalculating
    {
        get => _isSizeCalculating;
        set => SetProperty(ref _isSizeCalculating, value);
    }

    [JsonIgnore]
    public bool IsProfilePathMissing
    {
        get => _isProfilePathMissing;
        set => SetProperty(ref _isProfilePathMissing, value);
    }

    /// <summary>
    /// The copy gets a new Id and a " (copie)" name suffix; FolderSize, LastUsed, IsPinned and the
    /// runtime flags are not copied and keep their defaults.
    /// </summary>
    public Profile Clone()
    {
        return new Profile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = $"{Name} (copie)",
            Category = Category,
            BrowserKey = BrowserKey,
            ProfilePath = ProfilePath,
            Notes = Notes,
            IconIndex = IconIndex,
            IconStyle = IconStyle,
            AccentColor = AccentColor,
            LaunchPrivate = LaunchPrivate,
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is equal; the property name comes from the
    /// calling setter through CallerMemberName.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // Derived properties have no setter of their own, so their change is raised here alongside
        // the source property.
        if (propertyName == nameof(FolderSize))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FormattedSize)));
        if (propertyName == nameof(LastUsed))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FormattedLastUsed)));
        return true;
    }

    private static string FormatBytes(long bytes)
    {
        // Zero or negative sizes display as an empty string.
        if (bytes <= 0) return string.Empty;
        string[] units = ["o", "Ko", "Mo", "Go", "To"];
        int unitIndex = 0;
        double size = bytes;
        // Divides by 1024 until below 1024 or at the last unit: 1536 bytes become 1.5 in "Ko",
        // shown as "1.5 Ko" with the current culture's decimal mark; sizes past the last unit stay
        // in "To".
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }
        // Sizes under 1024 show the exact integer, e.g. 500 gives "500 o".
        return unitIndex == 0 ? $"{bytes} {units[unitIndex]}" : $"{size:0.##} {units[unitIndex]}";
    }
}

/// <summary>
/// A profile list carrying a group key for grouped display; ProfileCount just reads the
/// collection's Count.
/// </summary>
public class ProfileGroup : System.Collections.ObjectModel.ObservableCollection<Profile>
{
    public string Key { get; }
    public int ProfileCount => Count;

    public ProfileGroup(string key, IEnumerable<Profile> profiles) : base(profiles)
    {
        Key = key;
    }
}
