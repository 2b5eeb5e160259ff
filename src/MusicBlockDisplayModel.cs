/*
 * Holds one schedule block's settings and derives schedule and block-type labels from them.
 */
using alreTia.Models;

namespace alreTia
{
    public class MusicBlockDisplayModel
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public ScheduleBlockType BlockType { get; set; }
        
        /// <summary>
        /// A non-negative MinuteOffset wins: 5 gives ":05 cada hora"; at -1 it falls back to
        /// TriggerTime, or "Manual" when that is blank.
        /// </summary>
        public string ScheduleDisplay => MinuteOffset >= 0 
            ? $":{MinuteOffset:D2} cada hora" 
            : (!string.IsNullOrWhiteSpace(TriggerTime) ? TriggerTime : "Manual");

        /// <summary>
        /// Any other block type shows as "Comercial".
        /// </summary>
        public string BlockTypeDisplay => BlockType switch
        {
            ScheduleBlockType.PlaylistFile => "📂 Playlist",
            ScheduleBlockType.MusicalClock => "🎵 Pauta",
            _ => "Comercial"
        };

        public string TriggerTime { get; set; } = "";
        /// <summary>
        /// The default of -1 selects the TriggerTime path in ScheduleDisplay.
        /// </summary>
        public int MinuteOffset { get; set; } = -1;
        public string TargetPlaylistPath { get; set; } = "";
        public bool ReplaceCurrentPlaylist { get; set; } = true;
        public string MusicalClockDefinitionJson { get; set; } = "";
        public int DaysMask { get; set; } = 127;
        public bool IsActive { get; set; } = true;
    }
}
