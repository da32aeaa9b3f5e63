/*
 * Stores one shortcut's chosen tab, start mode, icon mode and whether to open the folder after
 * creation.
 */
namespace WebPilot.Models;

public sealed class ShortcutSettings
{
    public string SelectedTab { get; set; } = "CreateInternetShortcut";
    public string DefaultStart { get; set; } = "FocusButton";
    public string IconMode { get; set; } = "None";
    public bool OpenFolderAfterCreate { get; set; } = true;
}
