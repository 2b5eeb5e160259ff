/*
 * A plain data holder for one history entry, whose five text properties start as empty strings
 * rather than null.
 */
namespace alreTia
{
    public class HistoryDisplayItem
    {
        public string Time { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string CoverPath { get; set; } = string.Empty;
    }
}
