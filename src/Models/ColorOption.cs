/*
 * Pairs a named colour choice with a ready-made WinUI brush. The constructor reads a "#RRGGBB"
 * string by fixed character positions. It falls back to a transparent brush when the string is
 * empty or cannot be parsed. All holds the fixed palette, led by an empty-hex entry.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace WebPilot.Models
{
    public class ColorOption
    {
        public string Name { get; }
        public string Hex { get; }
        public SolidColorBrush Brush { get; }

        public ColorOption(string name, string hex)
        {
            Name = name;
            Hex = hex;
            if (!string.IsNullOrEmpty(hex))
            {
                try
                {
                    // Alpha is fixed at 255, and characters 1–2, 3–4 and 5–6 give red, green and
                    // blue. So "#FF6B6B" becomes 255, 107, 107. The first character is skipped
                    // unchecked, and anything past the seventh is ignored.
                    Color color = ColorHelper.FromArgb(255,
                        byte.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber),
                        byte.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber),
                        byte.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber));
                    Brush = new SolidColorBrush(color);
                }
                catch
                {
                    // Reached when the string is shorter than seven characters or holds non-hex
                    // digits, since Substring or byte.Parse then throws.
                    Brush = new SolidColorBrush(Colors.Transparent);
                }
            }
            else
            {
                Brush = new SolidColorBrush(Colors.Transparent);
            }
        }

        /// <summary>
        /// A single shared static list, whose first entry takes the transparent else branch.
        /// </summary>
        public static readonly List<ColorOption> All = new()
        {
            new ColorOption("Aucune", ""),
            new ColorOption("Rouge", "#FF6B6B"),
            new ColorOption("Bleu", "#4D96FF"),
            new ColorOption("Vert", "#6BCB77"),
            new ColorOption("Jaune", "#FFD93D"),
            new ColorOption("Violet", "#9B59B6"),
            new ColorOption("Orange", "#FF9F45"),
            new ColorOption("Rose", "#FF6F91"),
            new ColorOption("Turquoise", "#4ECDC4"),
            new ColorOption("Gris", "#95A5A6")
        };
    }
}
