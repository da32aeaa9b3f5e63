/*
 * Name, display name and file path of one icon mask entry.
 */
namespace WebPilot.Models
{
    public class IconMask
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }
}
