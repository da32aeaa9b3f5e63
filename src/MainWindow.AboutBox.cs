/*
 * Builds the main window's About dialog entirely in code and shows it modally. The dialog stacks
 * four sections: a header card with the logo, name and version, then a centered description, then
 * a read-only box showing the data folder, then a footer caption. Image files are checked on disk
 * first, and missing ones get a fallback or are left out. The two filter handlers write the chosen
 * tag into the shared _settings, await the save through _settingsService, and only then call
 * RefreshGroupedProfiles.
 */
using System;
using System.IO;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WebPilot.Services;

namespace WebPilot;

public sealed partial class MainWindow : Window
{
    #region Events + Publics : Methods

    private async void OpenAboutBox(object sender, RoutedEventArgs e)
    {
        var content = new StackPanel { Spacing = 0, MinWidth = 360, Padding = new Thickness(12) };

        var logoPng  = Path.Combine(AppContext.BaseDirectory, "Assets", "app_logo.png");
        var logoIco  = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        // Prefers the PNG, falls back to the ICO, and leaves null when neither exists, so the
        // header shows a font icon instead of loading a missing file.
        var logoFile = File.Exists(logoPng) ? logoPng : File.Exists(logoIco) ? logoIco : null;

        var header = new Border
        {
            Background      = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(12),
            Padding         = new Thickness(20),
            Margin          = new Thickness(0, 0, 0, 16)
        };
        var headerStack = new StackPanel { Spacing = 10 };
        if (logoFile != null)
        {
            // The border and the image share the same 72 by 72 size, so UniformToFill fills the
            // rounded square exactly.
            var logoBorder = new Border
            {
                Width               = 72,
                Height              = 72,
                CornerRadius        = new CornerRadius(16),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            logoBorder.Child = new Image
            {
                Source  = new BitmapImage(new Uri(logoFile)),
                Width   = 72,
                Height  = 72,
                Stretch = Stretch.UniformToFill
            };
            headerStack.Children.Add(logoBorder);
        }
        else
        {
            // Used only when neither logo file exists, so the header always has an image or an
            // icon above the name.
            headerStack.Children.Add(new FontIcon
            {
                Glyph               = "\uE774",
                FontSize            = 56,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity             = 0.85
            });
        }
        headerStack.Children.Add(new TextBlock
        {
            Text                = "WebPilot",
            FontSize            = 24,
            FontWeight          = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        headerStack.Children.Add(new TextBlock
        {
            Text                = $"Version {VersionInfo.Version}",
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity             = 0.7
        });
        header.Child = headerStack;
        content.Children.Add(header);

        var description = new TextBlock
        {
            Text                = "Gestionnaire de profils de navigateurs pour Windows.",
            TextWrapping        = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment       = TextAlignment.Center,
            Opacity             = 0.8,
            Margin              = new Thickness(0, 0, 0, 8)
        };
        content.Children.Add(description);

        var dataPanel = new StackPanel
        {
            Spacing             = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin              = new Thickness(0, 0, 0, 16)
        };
        dataPanel.Children.Add(new TextBlock
        {
            Text                = "Emplacement des données",
            Style               = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity             = 0.6,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        // A read-only TextBox, unlike a TextBlock, still lets the user select and copy the folder
        // path; wrapping within the 360 maximum keeps long paths from widening the dialog.
        dataPanel.Children.Add(new TextBox
        {
            Text                = UpdateService.AppDataFolder,
            IsReadOnly          = true,
            MinWidth            = 280,
            MaxWidth            = 360,
            TextWrapping        = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        content.Children.Add(dataPanel);

        var footer = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            Spacing             = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin              = new Thickness(0, 8, 0, 0)
        };
        var makerLogo = Path.Combine(AppContext.BaseDirectory, "Assets", "milano.png");
        // The maker image is optional; without the file, the footer shows only the caption text.
        if (File.Exists(makerLogo))
        {
            footer.Children.Add(new Image
            {
                Source            = new BitmapImage(new Uri(makerLogo)),
                Height            = 40,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        footer.Children.Add(new TextBlock
        {
            Text              = "Une application milano",
            VerticalAlignment = VerticalAlignment.Center,
            Opacity           = 0.7,
            Style             = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
        });
        content.Children.Add(footer);

        // A WinUI 3 ContentDialog needs a XamlRoot before ShowAsync, so it borrows the window
        // content's root. The method returns once the user presses OK.
        await new ContentDialog {
            XamlRoot        = Content.XamlRoot,
            Title           = "À propos",
            Content         = content,
            CloseButtonText = "OK",
        }.ShowAsync();
    }

    private async void OnBrowserFilterChanged()
    {
        // Falls back to "All" when nothing is selected, the item is not a ComboBoxItem, or its Tag
        // is not a string. For example, a null SelectedItem gives "All".
        var selectedTag = (BrowserFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
        _settings.SelectedBrowserFilter = selectedTag;
        // The refresh runs only after the save completes; if SaveAsync throws, this async void
        // method raises the exception on the UI context and the list is not refreshed.
        await _settingsService.SaveAsync(_settings);
        RefreshGroupedProfiles();
    }

    private async void OnCategoryComboChanged()
    {
        // Same steps as the browser filter, applied to the category selection and its own setting.
        var selectedTag = (CategoryFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
        _settings.SelectedCategoryFilter = selectedTag;
        await _settingsService.SaveAsync(_settings);
        RefreshGroupedProfiles();
    }

    #endregion
}
