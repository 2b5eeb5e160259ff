/*
 * Data for commercial scheduling: contracted spots, scheduled blocks, the items placed in each
 * block, and as-run records. A block holds its assignments, and each assignment links to a spot by
 * SpotId, with an optional Spot object. Spots and blocks share the same seven-bit day mask, which
 * GetDayBit builds from a DayOfWeek. A proof-of-play record copies the client, campaign and file
 * details, so it can stand on its own even when SpotId is null.
 */
using System;
using System.Collections.Generic;

namespace alreTia.Models
{
    /// <summary>
    /// An advertising spot under contract. DaysMask: Monday = 1 ... Sunday = 64, 127 = every day.
    /// </summary>
    public class CommercialSpot
    {
        public long Id { get; set; }
        public string ClientName { get; set; } = string.Empty;
        public string CampaignTitle { get; set; } = string.Empty;
        public string CategoryRubro { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public double DurationMs { get; set; }
        /// <summary>
        /// Defaults are computed when the object is created: today's UTC date through the same day
        /// one month later.
        /// </summary>
        public DateTime StartDateUtc { get; set; } = DateTime.UtcNow.Date;
        public DateTime EndDateUtc { get; set; } = DateTime.UtcNow.Date.AddMonths(1);
        /// <summary>
        /// 127 sets all seven day bits (1 + 2 + ... + 64).
        /// </summary>
        public int DaysMask { get; set; } = 127;
        public int Priority { get; set; }
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Formats minutes, seconds and milliseconds, so 83,500 ms shows as "01:23.500"; the
        /// minutes field covers 0 to 59 only, and hours are not shown.
        /// </summary>
        public string FormattedDuration => TimeSpan.FromMilliseconds(DurationMs).ToString(@"mm\:ss\.fff");

        public static int GetDayBit(DayOfWeek day)
        {
            // DayOfWeek counts Sunday as 0; the mask counts Monday as its first bit.
            int index = ((int)day + 6) % 7;
            // Monday (1) gives (1 + 6) % 7 = 0, which is bit value 1; Sunday (0) gives 6, which is
            // bit value 64.
            return 1 << index;
        }

        public static string FormatDaysMask(int mask) => Services.CommercialAuditReportService.FormatDaysMask(mask);
    }

    /// <summary>
    /// A scheduled event: a commercial break, a musical clock or a playlist file.
    /// </summary>
    public class CommercialBlock
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// -1 means no recurring minute, so the description falls through to TriggerTime or
        /// "Manual".
        /// </summary>
        public int MinuteOffset { get; set; } = -1;
        public string TriggerTime { get; set; } = string.Empty;
        public int DaysMask { get; set; } = 127;
        public bool IsActive { get; set; } = true;
        public ScheduleBlockType BlockType { get; set; } = ScheduleBlockType.CommercialSpots;
        public CommercialBlockBehavior Behavior { get; set; } = CommercialBlockBehavior.WaitForSongEnd;
        public int FadeOutMs { get; set; }
        public int MaxDurationSeconds { get; set; }
        public string TargetPlaylistPath { get; set; } = string.Empty;
        public bool ReplaceCurrentPlaylist { get; set; } = true;
        public string MusicalClockDefinitionJson { get; set; } = string.Empty;
        /// <summary>
        /// Get-only, but the list itself can change; a block always has a list, never null.
        /// </summary>
        public List<CommercialBlockAssignment> Assignments { get; } = new List<CommercialBlockAssignment>();

        /// <summary>
        /// MinuteOffset 5 gives ":05 recurrente"; a negative offset with an empty TriggerTime gives
        /// "Manual".
        /// </summary>
        public string ScheduleDescription =>
            MinuteOffset >= 0 ? $":{MinuteOffset:D2} recurrente"
            : !string.IsNullOrWhiteSpace(TriggerTime) ? TriggerTime
            : "Manual";
    }

    /// <summary>
    /// A spot, time announcement or jingle placed in a block.
    /// </summary>
    public class CommercialBlockAssignment
    {
        public long Id { get; set; }
        public long BlockId { get; set; }
        public long SpotId { get; set; }
        /// <summary>
        /// Optional object for the linked spot; SpotId carries the link either way.
        /// </summary>
        public CommercialSpot? Spot { get; set; }
        public int OrderIndex { get; set; }
        public FixedPositionType FixedPosition { get; set; } = FixedPositionType.Rotative;
        /// <summary>
        /// Free-form type tag that defaults to "Spot"; the model itself places no limit on its
        /// values.
        /// </summary>
        public string ItemType { get; set; } = "Spot";
        public string CustomTitle { get; set; } = string.Empty;
    }

    /// <summary>
    /// As-run record of one spot. PlayedDate is "yyyy-MM-dd" and PlayedTime "HH:mm:ss.fff".
    /// </summary>
    public class CommercialProofOfPlay
    {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a record can exist without a linked spot.
        /// </summary>
        public long? SpotId { get; set; }
        public string ClientName { get; set; } = string.Empty;
        public string CampaignTitle { get; set; } = string.Empty;
        public string CategoryRubro { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string PlayedDate { get; set; } = string.Empty;
        public string PlayedTime { get; set; } = string.Empty;
        public double DurationMsExpected { get; set; }
        public double DurationMsPlayed { get; set; }
        public string Status { get; set; } = string.Empty;
        public string BlockName { get; set; } = string.Empty;
        public string OperatorUser { get; set; } = string.Empty;

        /// <summary>
        /// Expected 30,000 ms and played 27,000 ms gives 90; playing longer than expected is capped
        /// at 100, and an expected value of 0 or less gives 0.
        /// </summary>
        public double CompliancePercentage => DurationMsExpected > 0 ? Math.Min(100.0, DurationMsPlayed / DurationMsExpected * 100.0) : 0;
    }
}
