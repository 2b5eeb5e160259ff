/*
 * Holds display strings for one history entry; all default to empty except CoverPath, which starts
 * null.
 */
using alreTia.Services;

namespace alreTia
{
    public class HistoryDisplayItem
    {
        public string Time { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string CoverPath { get; set; }
        public string Artist { get; set; } = "";
        public string Title { get; set; } = "";
    }
}
