using System.Globalization;

namespace WebPilot.Services;

/// <summary>
/// Convertit la couleur de fond d'un masque ("#RRGGBB" ou "#AARRGGBB") en couleur GDI+.
/// </summary>
public static class MaskColorService
{
    /// <summary>
    /// Null pour une valeur vide, "Transparent" ou illisible : aucun fond n'est alors peint.
    /// </summary>
    public static System.Drawing.Color? ToDrawingColor(string? hex)
    {
        var value = hex?.Trim().TrimStart('#') ?? string.Empty;
        if (value.Length is not (6 or 8) || !uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            return null;
        // Sans canal alpha, la couleur est opaque.
        return System.Drawing.Color.FromArgb(value.Length == 6 ? (int)(argb | 0xFF000000) : (int)argb);
    }
}
