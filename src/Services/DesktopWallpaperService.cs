using System.Drawing;
using System.IO;
using Windows.UI;
using Microsoft.Win32;

namespace WebPilot.Services;

/// <summary>Gestion du fond d'écran du bureau Windows.</summary>
public static class DesktopWallpaperService
{
    /// <summary>Chemin du dossier de cache local pour les aperçus.</summary>
    private static string CacheFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "milano", "WebPilot", "wallpaper");

    /// <summary>Chemin du fond d'écran actuel. Retourne null si aucun fichier valide.</summary>
    public static string? GetWallpaperPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            var path = key?.GetValue("Wallpaper") as string;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;
        }
        catch { }
        return null;
    }

    /// <summary>True si un fond d'écran personnalisé existe sur le bureau.</summary>
    public static bool IsWallpaperAvailable() => !string.IsNullOrEmpty(GetWallpaperPath());

    /// <summary>
    /// Crée un aperçu de width×height (192×192 par défaut) du fond d'écran, zoomé et recadré pour remplir
    /// le cadre. Retourne le chemin du fichier généré, null si impossible.
    /// </summary>
    public static string? GetWallpaperPreviewPath(int width = 192, int height = 192)
    {
        var wallpaperPath = GetWallpaperPath();
        if (string.IsNullOrWhiteSpace(wallpaperPath) || !File.Exists(wallpaperPath)) return null;

        try
        {
            Directory.CreateDirectory(CacheFolder);
            // There is one file per size, overwritten on each call, so previews of different sizes
            // can exist side by side.
            var outPath = Path.Combine(CacheFolder, $"wallpaper_preview_{width}x{height}.png");

            using var original = new Bitmap(wallpaperPath);
            using var preview = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(preview))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // The larger of the two ratios makes the image cover the whole frame, and the
                // excess is cropped on the right and bottom. For example, 1920×1080 into 192×192
                // gives a scale of 192/1080 ≈ 0.178, which draws at 341×192.
                var scale = Math.Max((double)width / original.Width, (double)height / original.Height);
                var drawW = (int)(original.Width * scale);
                var drawH = (int)(original.Height * scale);

                g.DrawImage(original, 0, 0, drawW, drawH);
            }

            preview.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
            return outPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Analyse la luminosité moyenne de l'image, réduite à width×height.
    /// Retourne true si l'image est claire (&gt; 186/255), sinon false (sombre / indéterminé).
    /// </summary>
    public static bool IsWallpaperRegionLight(string path, int width = 192, int height = 192)
    {
        try
        {
            using var original = new Bitmap(path);
            using var preview = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(preview))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                g.DrawImage(original, 0, 0, width, height);
            }

            long lumaSum = 0;
            var count = 0;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var c = preview.GetPixel(x, y);
                    // Fully transparent pixels are left out of the average.
                    if (c.A == 0) continue;
                    // These are Rec. 601 luma weights, and each pixel is truncated to a whole
                    // number before summing.
                    lumaSum += (int)(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);
                    count++;
                }
            }

            // An image with no opaque pixels is treated as dark.
            if (count == 0) return false;
            // Integer division truncates the average. An average of 186.9 becomes 186, which
            // counts as dark.
            return lumaSum / count > 186;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Retourne true si la couleur fournie est considérée claire.</summary>
    public static bool IsLightColor(System.Drawing.Color color)
        => color.R * 0.299 + color.G * 0.587 + color.B * 0.114 > 186;

    /// <summary>Convertit une couleur System.Drawing.Color en Windows.UI.Color.</summary>
    public static Windows.UI.Color ToWindowsColor(System.Drawing.Color color)
        => Windows.UI.Color.FromArgb(color.A, color.R, color.G, color.B);
}
