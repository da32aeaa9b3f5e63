/*
 * A WinUI control that edits a Profile instance in place. The constructor fills the icon grid,
 * browser, accent colour and icon style pickers from the profile's current values, and event
 * handlers keep the icon filter, the previews and a path warning up to date. The icon style is
 * written to the Profile on every style change. Browser key, notes, icon, accent colour and, for a
 * new profile, a generated profile path are written only when GetProfile is called. The browser
 * list, the path check and the open-folder button all use the built-in and custom browsers from
 * AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot;

public sealed partial class ProfileEditDialog : UserControl
{
    /// <summary>
    /// The same instance the caller passed in; GetProfile and the icon style preview change it
    /// directly rather than a copy.
    /// </summary>
    public Profile Profile { get; }
    private readonly bool _isNew;
    private readonly List<string> _availableCategories;
    private readonly AppSettings _settings;
    private List<IconInfo> _allIcons = [];
    /// <summary>
    /// Set only by the grid's selection handler, so it stays null until the user picks an icon, and
    /// GetProfile then keeps the existing IconIndex.
    /// </summary>
    private IconInfo? _selectedIcon;

    public ProfileEditDialog(Profile profile, bool isNew, AppSettings settings, List<string>? availableCategories = null)
    {
        Profile = profile;
        _isNew = isNew;
        _settings = settings;
        _availableCategories = availableCategories ?? [];

        InitializeComponent();

        _allIcons = [.. IconOptions.All];
        PopulateIconCategoryCombo();
        RefreshIconFilter();

        // The initial selection is made before the handler is attached, so it does not set
        // _selectedIcon. If IconIndex matches no icon, nothing is selected.
        IconGridView.SelectedItem = _allIcons.FirstOrDefault(i => i.Index == profile.IconIndex);
        IconGridView.SelectionChanged += IconGridView_SelectionChanged;

        PopulateBrowserCombo();
        PopulateColorCombo(profile.AccentColor);
        PopulateIconStyleCombo(profile.IconStyle);
    }

    private void PopulateIconCategoryCombo()
    {
        // Distinct categories in sorted order, placed after a leading "all categories" entry that
        // RefreshIconFilter treats as no filter.
        var categories = _allIcons.Select(i => i.Category).Distinct().OrderBy(c => c).ToList();
        IconCategoryCombo.Items.Clear();
        IconCategoryCombo.Items.Add("Toutes les catégories");
        foreach (var cat in categories)
            IconCategoryCombo.Items.Add(cat);
        IconCategoryCombo.SelectedIndex = 0;
    }

    private void RefreshIconFilter()
    {
        var query = IconSearchBox?.Text?.Trim() ?? string.Empty;
        var category = IconCategoryCombo?.SelectedItem as string;
        // This literal must match the first entry added in PopulateIconCategoryCombo, or choosing
        // it would filter on that text as a category.
        if (category == "Toutes les catégories") category = null;

        IEnumerable<IconInfo> filtered = _allIcons;
        // The name search and the category filter combine as AND: both must match when both are
        // set.
        if (!string.IsNullOrEmpty(query))
            filtered = filtered.Where(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(category))
            filtered = filtered.Where(i => i.Category == category);

        IconGridView.ItemsSource = filtered.ToList();
    }

    private void IconSearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Text changes made by code are ignored; only typing refilters the grid.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        RefreshIconFilter();
    }

    private void IconCategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshIconFilter();
    }

    private void IconGridView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedIcon = IconGridView.SelectedItem as IconInfo;
    }

    private void PopulateBrowserCombo()
    {
        // Built-in and custom browsers are merged and sorted by name. Each item's Tag holds the
        // Key that GetProfile stores as BrowserKey.
        foreach (var b in _settings.Browsers.Concat(_settings.CustomBrowsers).OrderBy(b => b.Name).ToList())
        {
            BrowserCombo.Items.Add(new ComboBoxItem { Content = b.Name, Tag = b.Key });
        }
        var current = BrowserCombo.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(c => string.Equals(c.Tag as string, Profile.BrowserKey, StringComparison.OrdinalIgnoreCase));
        // Keys are compared ignoring case. An unknown key falls back to the first browser, or to
        // null when both lists are empty.
        BrowserCombo.SelectedItem = current ?? BrowserCombo.Items.FirstOrDefault();
    }

    private void PopulateColorCombo(string currentHex)
    {
        AccentColorCombo.ItemsSource = ColorOption.All;
        // A stored hex that matches no option falls back to the first colour, so the combo and the
        // preview always show a choice.
        var current = ColorOption.All.FirstOrDefault(c => string.Equals(c.Hex, currentHex, StringComparison.OrdinalIgnoreCase))
                      ?? ColorOption.All[0];
        AccentColorCombo.SelectedItem = current;
        UpdateColorPreview(current.Brush);
    }

    private void AccentColorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AccentColorCombo.SelectedItem is ColorOption option)
        {
            UpdateColorPreview(option.Brush);
        }
    }

    private void PopulateIconStyleCombo(string currentStyle)
    {
        var current = IconStyleCombo.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(c => string.Equals(c.Tag as string, currentStyle, StringComparison.OrdinalIgnoreCase));
        // The style items come from markup; an unmatched style selects the first of them.
        IconStyleCombo.SelectedItem = current ?? IconStyleCombo.Items[0];
        UpdateIconStylePreview();
    }

    private void IconStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateIconStylePreview();
    }

    private void UpdateIconStylePreview()
    {
        // Falls back to "Regular" when no item or tag is selected. Unlike the other fields, the
        // style is written to the Profile at once, even if GetProfile is never called.
        var tag = (IconStyleCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Regular";
        Profile.IconStyle = tag;

        // A tag of "Solid" looks up "FontAwesomeSolid". A missing resource, or one that is not a
        // FontFamily, leaves the preview font unchanged.
        var key = $"FontAwesome{tag}";
        if (Application.Current.Resources.TryGetValue(key, out var resourceObj) && resourceObj is Microsoft.UI.Xaml.Media.FontFamily fontFamily)
        {
            IconStylePreview.FontFamily = fontFamily;
        }
    }

    private void UpdateColorPreview(Microsoft.UI.Xaml.Media.SolidColorBrush brush) => ColorPreviewBorder.Background = brush;

    private ObservableCollection<string> _categorySuggestions = [];

    private void CategoryAutoSuggestBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        var text = sender.Text?.Trim() ?? string.Empty;
        // Rebuilt on each keystroke. Empty text matches every category, because Contains with an
        // empty string is true.
        var suggestions = _availableCategories
            .Where(c => c.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c)
            .ToList();
        _categorySuggestions = new ObservableCollection<string>(suggestions);
        sender.ItemsSource = _categorySuggestions;
    }

    private void CategoryAutoSuggestBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        // Copies the chosen suggestion into the box.
        if (args.SelectedItem is string s) sender.Text = s;
    }

    /// <summary>
    /// Copies the remaining control values into Profile and returns that same instance. The accent
    /// colour becomes an empty string when no colour is selected.
    /// </summary>
    public Profile GetProfile()
    {
        // BrowserKey may come from a predefined BrowserSettings.Key or a custom BrowserSettings.Key
        var tag = (BrowserCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Firefox";
        Profile.BrowserKey = tag;
        Profile.Notes = NotesTextBox.Text;
        if (_selectedIcon != null)
        {
            Profile.IconIndex = _selectedIcon.Index;
        }
        Profile.AccentColor = (AccentColorCombo.SelectedItem as ColorOption)?.Hex ?? string.Empty;

        // Only new profiles with a blank path get a generated one: a name of Work gives 32 hex
        // digits without hyphens, followed by ".Work".
        if (_isNew && string.IsNullOrWhiteSpace(Profile.ProfilePath))
        {
            var guid = Guid.NewGuid().ToString("N");
            Profile.ProfilePath = $"{guid}.{Profile.Name}";
        }

        return Profile;
    }

    private void BrowserCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ValidateProfilePath();
    }

    private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateProfilePath();
    }

    /// <summary>
    /// Rerun when the path text or the browser changes, because a relative path depends on the
    /// chosen browser's profiles folder.
    /// </summary>
    private void ValidateProfilePath()
    {
        var path = PathTextBox?.Text.Trim() ?? string.Empty;
        // A blank path hides the warning instead of reporting a missing folder.
        if (string.IsNullOrWhiteSpace(path))
        {
            PathValidationInfoBar.IsOpen = false;
            return;
        }

        string resolvedPath;
        if (System.IO.Path.IsPathRooted(path))
        {
            resolvedPath = path;
        }
        else
        {
            var browserTag = (BrowserCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Firefox";
            // Built-in browsers are searched first, so a custom browser sharing a key is never
            // used here. When neither list matches, Browser.GetByKey and then Firefox are used.
            var browserSettings = _settings.Browsers.FirstOrDefault(b => b.Key.Equals(browserTag, StringComparison.OrdinalIgnoreCase))
                               ?? _settings.CustomBrowsers.FirstOrDefault(b => b.Key.Equals(browserTag, StringComparison.OrdinalIgnoreCase));
            var browser = browserSettings is not null
                ? Browser.FromSettings(browserSettings)
                : Browser.GetByKey(browserTag) ?? Browser.Firefox;
            resolvedPath = System.IO.Path.Combine(browser.ProfilesFolder, path);
        }

        // Only the folder's existence is checked. The bar shows the fully resolved path so the
        // user can see where the lookup went.
        if (System.IO.Directory.Exists(resolvedPath))
        {
            PathValidationInfoBar.IsOpen = false;
        }
        else
        {
            PathValidationInfoBar.Severity = InfoBarSeverity.Warning;
            PathValidationInfoBar.Message = $"Dossier introuvable : {resolvedPath}";
            PathValidationInfoBar.IsOpen = true;
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The browser chosen in the combo, as GetProfile will store it.
        var browserTag = (BrowserCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Firefox";
        var browserSettings = _settings.Browsers.FirstOrDefault(b => b.Key.Equals(browserTag, StringComparison.OrdinalIgnoreCase))
                           ?? _settings.CustomBrowsers.FirstOrDefault(b => b.Key.Equals(browserTag, StringComparison.OrdinalIgnoreCase));
        // Unlike ValidateProfilePath, there is no fallback here: a key found in neither list does
        // nothing.
        if (browserSettings is null) return;

        var browser = Browser.FromSettings(browserSettings);
        // The folder is opened through the shell only when it exists; otherwise the click is
        // ignored silently.
        if (System.IO.Directory.Exists(browser.ProfilesFolder))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = browser.ProfilesFolder,
                UseShellExecute = true
            });
        }
    }
}
