using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WebPilot.Services;

public enum MsgBoxStyle
{
    Ok,
    YesNo,
    YesNoCancel
}

public enum MsgBoxIcon
{
    None,
    Error
}

public enum MsgBoxResult
{
    Ok,
    Yes,
    No,
    Cancel
}

/// <summary>
/// Boîte de message sur la XamlRoot d'une fenêtre : un ContentDialog dont les boutons suivent le
/// style demandé. Fermer le dialogue sans choisir donne Cancel (Ok pour le style Ok, No pour YesNo) ;
/// null quand la fenêtre n'a pas encore de contenu où l'afficher.
/// </summary>
public sealed class MessageBoxService(Window owner)
{
    public async Task<MsgBoxResult?> ShowAsync(string message, string title, MsgBoxStyle style = MsgBoxStyle.Ok, MsgBoxIcon icon = MsgBoxIcon.None)
    {
        if (owner.Content?.XamlRoot is not { } xamlRoot)
            return null;

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        object content = text;
        if (icon == MsgBoxIcon.Error)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            panel.Children.Add(new FontIcon { Glyph = "\uEA39", FontSize = 24, VerticalAlignment = VerticalAlignment.Top });
            panel.Children.Add(text);
            content = panel;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = content
        };
        switch (style)
        {
            case MsgBoxStyle.YesNo:
                (dialog.PrimaryButtonText, dialog.CloseButtonText) = ("Oui", "Non");
                break;
            case MsgBoxStyle.YesNoCancel:
                (dialog.PrimaryButtonText, dialog.SecondaryButtonText, dialog.CloseButtonText) = ("Oui", "Non", "Annuler");
                break;
            default:
                dialog.CloseButtonText = "OK";
                break;
        }
        dialog.DefaultButton = style == MsgBoxStyle.Ok ? ContentDialogButton.Close : ContentDialogButton.Primary;

        var result = await dialog.ShowAsync();
        return (style, result) switch
        {
            (MsgBoxStyle.Ok, _) => MsgBoxResult.Ok,
            (_, ContentDialogResult.Primary) => MsgBoxResult.Yes,
            (MsgBoxStyle.YesNo, _) => MsgBoxResult.No,
            (_, ContentDialogResult.Secondary) => MsgBoxResult.No,
            _ => MsgBoxResult.Cancel
        };
    }
}
