/*
 * Immutable data for one icon glyph: its index, name, and a category that defaults to an empty
 * string.
 */
namespace WebPilot.Models
{
    public class IconInfo
    {
        public int Index { get; }
        public string Glyph { get; }
        public string Name { get; }
        public string Category { get; }

        public IconInfo(int index, string glyph, string name, string category = "")
        {
            Index = index;
            Glyph = glyph;
            Name = name;
            Category = category;
        }
    }
}
