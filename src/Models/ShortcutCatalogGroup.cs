/*
 * Describes a catalog of web links sorted into named groups, and a bindable request holding the
 * settings of one web shortcut: name, link, browser, profile path, icon, mask and private launch.
 * Only the request raises PropertyChanged; the catalog types are plain data holders.
 */
using System.ComponentModel;

namespace WebPilot.Models;

/// <summary>
/// A named group of catalog links; Items starts as an empty list, never null on a new instance.
/// </summary>
public class ShortcutCatalogGroup
{
    public string Name { get; set; } = string.Empty;
    public List<ShortcutCatalogItem> Items { get; set; } = new();
}

/// <summary>
/// One link of the catalog, with the name of the group it belongs to.
/// </summary>
public class ShortcutCatalogItem
{
    public string GroupName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// The mask defaults to "carré arrondi" on a "Transparent" background, while every other string
/// starts empty and LaunchPrivate starts false.
/// </summary>
public class WebShortcutRequest : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _url = string.Empty;
    private string _browserKey = string.Empty;
    private string _profilePath = string.Empty;
    private string _iconPath = string.Empty;
    private string _maskName = "carré arrondi";
    private string _maskBackgroundColor = "Transparent";
    private bool _launchPrivate;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Url
    {
        get => _url;
        set => SetProperty(ref _url, value);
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

    public string IconPath
    {
        get => _iconPath;
        set => SetProperty(ref _iconPath, value);
    }

    public string MaskName
    {
        get => _maskName;
        set => SetProperty(ref _maskName, value);
    }

    public string MaskBackgroundColor
    {
        get => _maskBackgroundColor;
        set => SetProperty(ref _maskBackgroundColor, value);
    }

    public bool LaunchPrivate
    {
        get => _launchPrivate;
        set => SetProperty(ref _launchPrivate, value);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only when the value differs; unlike Profile, no derived property is
    /// notified alongside.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        return true;
    }
}
