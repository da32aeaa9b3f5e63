using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using WebPilot.Models;
using WebPilot.Services;

namespace WebPilot;

/// <summary>
/// Onglets « Créer » et « Modifier » des raccourcis de bureau. En création, le formulaire remplit
/// Request (site du catalogue ou saisi, navigateur, profil, icône, masque, fond) ; en modification,
/// la page liste les raccourcis de sites et de navigateurs du Bureau.
/// </summary>
public sealed partial class ShortcutsPage : UserControl
{
    private readonly AppSettings _settings;
    private readonly ProfileService _profileService;
    private DesktopShortcutInfo? _selectedShortcut;

    public WebShortcutRequest Request { get; } = new();

    public ShortcutsPage(AppSettings settings, ProfileService profileService, IntPtr hwnd)
    {
        _settings = settings;
        _profileService = profileService;

        InitializeComponent();

        BackgroundCombo.ItemsSource = ColorOption.All;
        BackgroundCombo.SelectedIndex = 0;
        ReloadCatalog();
        ShowWallpaper();
    }

    /// <summary>
    /// Bascule entre création et modification ; appelé à chaque visite, il relit les navigateurs
    /// et profils, ou les raccourcis du Bureau.
    /// </summary>
    public void SetMode(bool createMode)
    {
        CreatePanel.Visibility = createMode ? Visibility.Visible : Visibility.Collapsed;
        ModifyPanel.Visibility = createMode ? Visibility.Collapsed : Visibility.Visible;
        ResultInfoBar.IsOpen = false;

        if (createMode)
            PopulateBrowserCombo();
        else
            LoadDesktopShortcuts();
    }

    /// <summary>Relit les groupes, les images et les masques du catalogue local.</summary>
    public void ReloadCatalog()
    {
        var groups = ShortcutCatalogService.LoadCatalog();
        CatalogGroupCombo.ItemsSource = groups;
        CatalogItemCombo.ItemsSource = null;
        CatalogEmptyText.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        IconGridView.ItemsSource = BundledIconService.GetIconPaths();

        // Le nom d'un masque est celui de son fichier, par exemple « carré arrondi ».
        var masks = Directory.Exists(ShortcutCatalogService.MasksFolder)
            ? Directory.EnumerateFiles(ShortcutCatalogService.MasksFolder, "*.png")
                .Select(path => new IconMask { Name = Path.GetFileNameWithoutExtension(path), DisplayName = Path.GetFileNameWithoutExtension(path), FilePath = path })
                .OrderBy(m => m.DisplayName)
                .ToList()
            : [];
        MaskCombo.ItemsSource = masks;
        MaskCombo.SelectedItem = masks.FirstOrDefault(m => m.Name.Equals(Request.MaskName, StringComparison.OrdinalIgnoreCase)) ?? masks.FirstOrDefault();
    }

    // ---------- Création ----------

    private void PopulateBrowserCombo()
    {
        var selectedKey = ((BrowserCombo.SelectedItem as ComboBoxItem)?.Tag as BrowserSettings)?.Key;
        BrowserCombo.Items.Clear();
        BrowserCombo.Items.Add(new ComboBoxItem { Content = "Navigateur par défaut (raccourci Internet)" });
        foreach (var browser in _settings.Browsers.Concat(_settings.CustomBrowsers).Where(b => b.IsEnabled).OrderBy(b => b.Name))
            BrowserCombo.Items.Add(new ComboBoxItem { Content = browser.Name, Tag = browser });

        BrowserCombo.SelectedItem = BrowserCombo.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (i.Tag as BrowserSettings)?.Key == selectedKey) ?? BrowserCombo.Items[0];
    }

    private void BrowserCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var browser = (BrowserCombo.SelectedItem as ComboBoxItem)?.Tag as BrowserSettings;
        Request.BrowserKey = browser?.Key ?? string.Empty;

        ProfileCombo.Items.Clear();
        ProfileCombo.Items.Add(new ComboBoxItem { Content = "Aucun profil" });
        if (browser is not null)
        {
            foreach (var profile in _profileService.Profiles.Where(p =>
                p.BrowserKey.Equals(browser.Key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.ProfilePath)))
                ProfileCombo.Items.Add(new ComboBoxItem { Content = profile.Name, Tag = profile });
        }
        ProfileCombo.SelectedIndex = 0;
        // Sans navigateur, le raccourci .url s'ouvre dans le navigateur par défaut : ni profil ni
        // navigation privée.
        ProfileCombo.IsEnabled = browser is not null;
        PrivateCheckBox.IsEnabled = browser is not null;
    }

    private void CatalogGroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CatalogItemCombo.ItemsSource = (CatalogGroupCombo.SelectedItem as ShortcutCatalogGroup)?.Items;
    }

    private void CatalogItemCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CatalogItemCombo.SelectedItem is not ShortcutCatalogItem item) return;

        Request.Name = item.Name;
        Request.Url = item.Url;
        var icon = BundledIconService.GetCatalogIconPath(item);
        if (icon is not null)
            IconGridView.SelectedItem = icon;
        UpdatePreview();
    }

    private void IconGridView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Request.IconPath = IconGridView.SelectedItem as string ?? string.Empty;
        UpdatePreview();
    }

    private void PreviewInput_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    private void PreviewInput_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    /// <summary>
    /// Recopie masque et fond dans Request puis régénère l'aperçu (GDI+) ; sans image ou sans
    /// masque, l'aperçu reste vide.
    /// </summary>
    private void UpdatePreview()
    {
        var mask = MaskCombo.SelectedItem as IconMask;
        Request.MaskName = mask?.Name ?? Request.MaskName;
        Request.MaskBackgroundColor = BackgroundCombo.SelectedItem is ColorOption { Hex.Length: > 0 } color ? color.Hex : "Transparent";
        PreviewNameText.Text = NameTextBox.Text;

        if (mask is null || !File.Exists(Request.IconPath))
        {
            PreviewImage.Source = null;
            return;
        }

        try
        {
            var png = ShortcutIconService.GeneratePreviewPng(Request.IconPath, mask.FilePath, "apercu", Request.MaskBackgroundColor);
            // Le fichier d'aperçu garde le même nom : le cache d'images ne doit pas resservir l'ancien.
            PreviewImage.Source = new BitmapImage(new Uri(png)) { CreateOptions = BitmapCreateOptions.IgnoreImageCache };
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "ShortcutsPage.UpdatePreview");
            PreviewImage.Source = null;
        }
    }

    private void ShowWallpaper()
    {
        try
        {
            var preview = DesktopWallpaperService.IsWallpaperAvailable() ? DesktopWallpaperService.GetWallpaperPreviewPath(128, 128) : null;
            if (preview is not null)
                WallpaperImage.Source = new BitmapImage(new Uri(preview));
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "ShortcutsPage.ShowWallpaper");
        }
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        var url = UrlTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
        {
            ShowResult("Indiquez le nom et l'adresse du site.", InfoBarSeverity.Warning);
            return;
        }

        var browser = (BrowserCombo.SelectedItem as ComboBoxItem)?.Tag as BrowserSettings;
        var profile = (ProfileCombo.SelectedItem as ComboBoxItem)?.Tag as Profile;
        try
        {
            // Un navigateur introuvable donne un raccourci .url, ouvert par le navigateur par défaut.
            var browserExe = browser is null ? null : ShortcutService.ResolveBrowserExecutable(browser);
            var profilePath = browser is null || profile is null ? null : ShortcutService.ResolveProfilePath(profile.ProfilePath, browser.ProfilesFolder);
            Request.ProfilePath = profilePath ?? string.Empty;

            var iconPath = string.Empty;
            if (MaskCombo.SelectedItem is IconMask mask && File.Exists(Request.IconPath))
            {
                var iconName = ShortcutService.ComputeUniqueFileName(name, url, browser?.Key, profilePath, Request.MaskName, Request.MaskBackgroundColor);
                iconPath = ShortcutIconService.GenerateIcon(Request.IconPath, mask.FilePath, iconName, Request.MaskBackgroundColor);
            }

            var path = ShortcutService.CreateDesktopShortcut(
                name, url, iconPath,
                browserExe, browser?.Arguments, profilePath,
                launchPrivate: browser is not null && Request.LaunchPrivate,
                browserKey: browser?.Key);

            ShowResult(browser is not null && browserExe is null
                    ? $"{browser.Name} est introuvable : raccourci Internet créé ({path})."
                    : $"Raccourci créé : {path}",
                browser is not null && browserExe is null ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "ShortcutsPage.CreateButton_Click");
            ShowResult($"Impossible de créer le raccourci : {ex.Message}", InfoBarSeverity.Error);
        }
    }

    // ---------- Modification ----------

    private void LoadDesktopShortcuts()
    {
        var shortcuts = ShortcutService.GetDesktopShortcuts()
            .Where(s => ShortcutService.IsWebPilotOrBrowserShortcut(s, _settings))
            .OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (var group in shortcuts.GroupBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            foreach (var shortcut in group)
                shortcut.HasDuplicateDisplayName = group.Count() > 1;

        _selectedShortcut = null;
        ShortcutsListView.ItemsSource = shortcuts;
        ShortcutsEmptyText.Visibility = shortcuts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EditBorder.Visibility = Visibility.Collapsed;
    }

    private void ShortcutsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedShortcut = ShortcutsListView.SelectedItem as DesktopShortcutInfo;
        EditBorder.Visibility = _selectedShortcut is null ? Visibility.Collapsed : Visibility.Visible;
        if (_selectedShortcut is null) return;

        EditNameTextBox.Text = _selectedShortcut.DisplayName;
        EditUrlTextBox.Text = ShortcutService.ExtractUrlFromShortcut(_selectedShortcut) ?? string.Empty;
    }

    private void SaveShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedShortcut is null) return;
        var name = EditNameTextBox.Text.Trim();
        var url = EditUrlTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
        {
            ShowResult("Le nom et l'adresse ne peuvent pas être vides.", InfoBarSeverity.Warning);
            return;
        }

        try
        {
            ShortcutService.UpdateDesktopShortcut(_selectedShortcut, name, url);
            LoadDesktopShortcuts();
            ShowResult($"Raccourci « {name} » modifié.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "ShortcutsPage.SaveShortcutButton_Click");
            ShowResult($"Impossible de modifier le raccourci : {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private async void DeleteShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedShortcut is not { } shortcut || XamlRoot is null) return;

        var confirmed = await DialogService.ShowConfirmationAsync(
            XamlRoot,
            "Supprimer le raccourci",
            $"Voulez-vous vraiment supprimer « {shortcut.DisplayName} » du Bureau ?",
            "Supprimer");
        if (!confirmed) return;

        try
        {
            ShortcutService.DeleteShortcut(shortcut.FullPath);
            LoadDesktopShortcuts();
            ShowResult($"Raccourci « {shortcut.DisplayName} » supprimé.", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            LogService.Exception(ex, "ShortcutsPage.DeleteShortcutButton_Click");
            ShowResult($"Impossible de supprimer le raccourci : {ex.Message}", InfoBarSeverity.Error);
        }
    }

    private void ShowResult(string message, InfoBarSeverity severity)
    {
        ResultInfoBar.Message = message;
        ResultInfoBar.Severity = severity;
        ResultInfoBar.IsOpen = true;
    }
}
