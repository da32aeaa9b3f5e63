/*
 * Builds masked web-app icons with GDI+. A source image and a mask are each stretched to a square,
 * the mask's alpha is multiplied into the source's alpha pixel by pixel, and the result is drawn
 * over an optional solid background. GeneratePreviewPng renders one 256-pixel PNG into a preview
 * subfolder that CleanupPreviewFolder deletes. GenerateIcon renders every size in IconSizes to PNG
 * bytes and packs them into a .ico file whose entries embed that PNG data. Both name their output
 * from a sanitized shortcut name and overwrite any earlier file with that name.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace WebPilot.Services
{
    /// <summary>
    /// Service central de génération d'icônes "Application Web" en GDI+.
    /// </summary>
    public static class ShortcutIconService
    {
        // Tailles requises pour les icônes
        private static readonly int[] IconSizes = new[] { 16, 32, 48, 64, 128, 256 };

        /// <summary>
        /// Répertoire de sauvegarde des fichiers générés
        /// </summary>
        public static string OutputFolder => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "milano", "webpilot");

        /// <summary>
        /// Génère un rendu PNG 256x256 pour l'aperçu temporaire.
        /// </summary>
        public static string GeneratePreviewPng(string sourceImagePath, string maskImagePath, string name, string? backgroundColorHex = null)
        {
            // Both inputs are checked up front, so a missing one is reported with its path before
            // any folder is created or image loaded.
            if (!System.IO.File.Exists(sourceImagePath)) throw new FileNotFoundException("Image source introuvable", sourceImagePath);
            if (!System.IO.File.Exists(maskImagePath)) throw new FileNotFoundException("Masque introuvable", maskImagePath);

            // Le répertoire d'aperçu doit être géré par le service
            string previewFolder = System.IO.Path.Combine(OutputFolder, "preview");
            System.IO.Directory.CreateDirectory(previewFolder);

            // A name made only of invalid characters sanitizes to an empty string, so a fixed
            // fallback is used. Previews that share a name overwrite each other.
            string safeName = GetSafeFileName(name);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "preview";

            string previewPath = System.IO.Path.Combine(previewFolder, $"{safeName}.png");

            using var source = new Bitmap(sourceImagePath);
            using var mask = new Bitmap(maskImagePath);
            using var framed = CreateMaskedFrame(source, mask, 256, backgroundColorHex);
            framed.Save(previewPath, ImageFormat.Png);

            return previewPath;
        }

        /// <summary>
        /// Génère l'icône finale (.ico).
        /// </summary>
        public static string GenerateIcon(string sourceImagePath, string maskImagePath, string name, string? backgroundColorHex = null)
        {
            if (!System.IO.File.Exists(sourceImagePath)) throw new FileNotFoundException("Image source introuvable", sourceImagePath);
            if (!System.IO.File.Exists(maskImagePath)) throw new FileNotFoundException("Masque introuvable", maskImagePath);

            System.IO.Directory.CreateDirectory(OutputFolder);

            string safeName = GetSafeFileName(name);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "raccourci";

            string icoPath = System.IO.Path.Combine(OutputFolder, $"{safeName}.ico");

            using var source = new Bitmap(sourceImagePath);
            using var mask = new Bitmap(maskImagePath);
            var frames = new List<(int Size, byte[] PngBytes)>();

            // Each frame is rendered from the full-size originals rather than from the previous
            // frame, then encoded as PNG in memory for WriteIcoFile.
            foreach (int size in IconSizes)
            {
                using var framed = CreateMaskedFrame(source, mask, size, backgroundColorHex);
                using var ms = new MemoryStream();
                framed.Save(ms, ImageFormat.Png);
                frames.Add((size, ms.ToArray()));
            }

            WriteIcoFile(icoPath, frames);

            return icoPath;
        }

        /// <summary>
        /// Only the mask's alpha channel matters; its colours are ignored. The background is filled
        /// with SourceCopy so the fill colour, including its alpha, replaces the transparent pixels
        /// exactly instead of blending with them.
        /// </summary>
        private static Bitmap CreateMaskedFrame(Bitmap source, Bitmap mask, int size, string? backgroundColorHex = null)
        {
            var result = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            var bgColor = MaskColorService.ToDrawingColor(backgroundColorHex);

            using var resizedSource = ResizeImage(source, size, size);
            using var resizedMask = ResizeImage(mask, size, size);

            if (bgColor.HasValue)
            {
                using var gBg = Graphics.FromImage(result);
                gBg.CompositingMode = CompositingMode.SourceCopy;
                using var bgBrush = new SolidBrush(bgColor.Value);
                gBg.FillRectangle(bgBrush, 0, 0, size, size);
            }

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Color pSource = resizedSource.GetPixel(x, y);
                    Color pMask = resizedMask.GetPixel(x, y);

                    // Préserver l'anti-aliasing en multipliant l'alpha du masque PAR l'alpha de la source.
                    int maskAlpha = pMask.A;
                    // For example, source alpha 255 with mask alpha 128 gives 255 * 128 / 255 =
                    // 128. A fully transparent mask pixel gives 0 whatever the source, and the RGB
                    // values are kept unchanged.
                    int outAlpha = (int)(pSource.A * maskAlpha / 255.0);
                    outAlpha = Math.Clamp(outAlpha, 0, 255);

                    // The resized copy is changed in place. It is owned by this method and
                    // disposed when the method returns.
                    resizedSource.SetPixel(x, y, Color.FromArgb(outAlpha, pSource.R, pSource.G, pSource.B));
                }
            }

            using (var g = Graphics.FromImage(result))
            {
                // SourceOver blends the masked pixels onto the fill, so semi-transparent edges mix
                // with the background colour; with no fill they stay transparent.
                g.CompositingMode = CompositingMode.SourceOver;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(resizedSource, 0, 0);
            }

            return result;
        }

        /// <summary>
        /// Stretches to exactly width by height, so a non-square image loses its aspect ratio. The
        /// 32-bit ARGB target keeps transparency.
        /// </summary>
        private static Bitmap ResizeImage(Bitmap source, int width, int height)
        {
            var dest = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            
            using (var g = Graphics.FromImage(dest))
            {
                g.CompositingMode = CompositingMode.SourceOver;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                
                g.DrawImage(source, 0, 0, width, height);
            }

            return dest;
        }

        private static void WriteIcoFile(string path, List<(int Size, byte[] PngBytes)> frames)
        {
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var writer = new BinaryWriter(fs);

            // ICONDIR Header
            writer.Write((ushort)0);
            writer.Write((ushort)1); // ICO
            writer.Write((ushort)frames.Count);

            // Image data begins after the 6-byte header and one 16-byte directory entry per frame.
            // For the six sizes that is 6 + 96 = 102, and each later offset grows by the previous
            // PNG's length.
            int offset = 6 + (16 * frames.Count);

            foreach (var frame in frames)
            {
                int size = frame.Size;
                byte[] pngData = frame.PngBytes;

                // A directory byte cannot hold 256, so the ICO format uses 0 to mean 256 pixels.
                byte w = size >= 256 ? (byte)0 : (byte)size;
                byte h = size >= 256 ? (byte)0 : (byte)size;

                writer.Write(w);
                writer.Write(h);
                // Colour count and reserved byte, both 0 for 32-bit images.
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((ushort)1);   // Planes
                writer.Write((ushort)32);  // BitCount

                // BinaryWriter writes these ints as 4-byte little-endian values: first the PNG
                // byte length, then its absolute offset in the file.
                writer.Write(pngData.Length);
                writer.Write(offset);

                offset += pngData.Length;
            }

            // Data is written in the same order as the directory entries, so each precomputed
            // offset points at its own PNG.
            foreach (var frame in frames)
            {
                writer.Write(frame.PngBytes);
            }
        }

        /// <summary>
        /// Nettoie le dossier d'aperçu temporaire en fin d'exécution.
        /// </summary>
        public static void CleanupPreviewFolder()
        {
            // Any failure, such as a file still in use, is ignored and leaves the folder for a
            // later cleanup.
            try
            {
                string previewFolder = System.IO.Path.Combine(OutputFolder, "preview");
                if (System.IO.Directory.Exists(previewFolder))
                    System.IO.Directory.Delete(previewFolder, true);
            }
            catch { }
        }

        private static string GetSafeFileName(string name)
        {
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            // Splits on invalid characters, drops empty pieces and joins the rest with "_". For
            // example, "Mail: Pro/Web" becomes "Mail_ Pro_Web"; only the outer spaces are trimmed
            // and the result is cut to 128 characters.
            string[] parts = name.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries);
            string joined = string.Join("_", parts).Trim();
            return joined.Length <= 128 ? joined : joined[..128];
        }
    }
}
