/*
 * Defines read-only presentation wrappers for the commercial traffic screens: spots, schedule
 * blocks, block item assignments and resolved playout rows. Each holds copied model values as
 * settable properties and derives the Spanish display strings and colours from them when they are
 * read. Day masks are formatted through CommercialSpot.FormatDaysMask, so spots and blocks show
 * days the same way.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public class SpotDisplayModel
    {
        public long Id { get; set; }
        public string ClientName { get; set; } = string.Empty;
        public string CampaignTitle { get; set; } = string.Empty;
        public string CategoryRubro { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public double DurationMs { get; set; }
        public System.DateTime StartDateUtc { get; set; }
        public System.DateTime EndDateUtc { get; set; }
        public int DaysMask { get; set; }
        public int Priority { get; set; }
        public int MaxPlaysPerDay { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Keeps milliseconds, e.g. 15,250 ms shows "00:15.250"; any hours part is not shown.
        /// </summary>
        public string FormattedDuration => System.TimeSpan.FromMilliseconds(DurationMs).ToString(@"mm\:ss\.fff");
        /// <summary>
        /// Checks inactive first, then compares the current UTC time with the campaign window; a
        /// time exactly at the start or end still counts as on air.
        /// </summary>
        public string StateText
        {
            get
            {
                if (!IsActive) return "Inactiva";
                var now = System.DateTime.UtcNow;
                if (now < StartDateUtc) return "Programada";
                if (now > EndDateUtc) return "Vencida";
                return "Al Aire / Vigente";
            }
        }

        /// <summary>
        /// Follows the same order of checks as StateText, so the colour always matches the label.
        /// </summary>
        public Brush StateBrush
        {
            get
            {
                if (!IsActive) return new SolidColorBrush(Color.FromRgb(100, 116, 139)); // Gray
                var now = System.DateTime.UtcNow;
                if (now < StartDateUtc) return new SolidColorBrush(Color.FromRgb(14, 165, 233)); // Sky Blue
                if (now > EndDateUtc) return new SolidColorBrush(Color.FromRgb(239, 68, 68));   // Red
                return new SolidColorBrush(Color.FromRgb(16, 185, 129));                         // Emerald Green
            }
        }

        public string DaysMaskFormatted => CommercialSpot.FormatDaysMask(DaysMask);
    }

    public class BlockDisplayModel
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int MinuteOffset { get; set; }
        public string TriggerTime { get; set; } = string.Empty;
        public string TargetPlaylistPath { get; set; } = string.Empty;
        public bool ReplaceCurrentPlaylist { get; set; } = true;
        public CommercialBlockBehavior Behavior { get; set; }
        public int FadeOutMs { get; set; }
        public int MaxDurationSeconds { get; set; }
        public int DaysMask { get; set; }
        public bool IsActive { get; set; }
        public ScheduleBlockType BlockType { get; set; }
        public string MusicalClockDefinitionJson { get; set; } = string.Empty;
        public string PostBlockPlaylistPath { get; set; } = string.Empty;
        public string PostBlockAction { get; set; } = "None";

        /// <summary>
        /// A non-negative offset means a recurring slot each hour, e.g. 5 shows ":05 recurrente"; a
        /// negative offset shows TriggerTime, or "Manual" when that is blank.
        /// </summary>
        public string ScheduleDescription => MinuteOffset >= 0 ? $":{MinuteOffset:D2} recurrente" : (string.IsNullOrWhiteSpace(TriggerTime) ? "Manual" : TriggerTime);
        public string DaysMaskFormatted => CommercialSpot.FormatDaysMask(DaysMask);
        /// <summary>
        /// Any behaviour other than WaitForSongEnd is shown as a fade with its FadeOutMs value.
        /// </summary>
        public string BehaviorFormatted => Behavior == CommercialBlockBehavior.WaitForSongEnd ? "Espera Canción" : $"Fade Out ({FadeOutMs}ms)";
        /// <summary>
        /// Zero or a negative value is shown as no limit.
        /// </summary>
        public string MaxDurationFormatted => MaxDurationSeconds > 0 ? $"{MaxDurationSeconds}s" : "Sin límite";
        /// <summary>
        /// Shows only the file name of the post-block playlist, and only when the action is
        /// "LoadPlaylist" and a path is set; every other case reads as resuming the list.
        /// </summary>
        public string PostActionFormatted => PostBlockAction == "LoadPlaylist" && !string.IsNullOrWhiteSpace(PostBlockPlaylistPath) 
            ? $"📂 {System.IO.Path.GetFileName(PostBlockPlaylistPath)}" : "📻 Reanudar lista";
    }

    public class AssignmentDisplayModel
    {
        public long Id { get; set; }
        public long BlockId { get; set; }
        public long SpotId { get; set; }
        public string ItemType { get; set; } = "Spot";
        public string CustomTitle { get; set; } = string.Empty;
        public string CustomFilePath { get; set; } = string.Empty;
        public int OrderIndex { get; set; }
        public FixedPositionType FixedPosition { get; set; }
        
        /// <summary>
        /// Nullable because the linked spot may be absent, for example for rows whose ItemType is
        /// not "Spot".
        /// </summary>
        public CommercialSpot? Spot { get; set; }

        /// <summary>
        /// Any item type other than the two listed, including the default "Spot", is shown as a
        /// spot.
        /// </summary>
        public string ItemTypeDisplay => ItemType switch
        {
            "TimeAnnouncement" => "⏰ Hora",
            "Jingle" => "⚡ Jingle",
            _ => "📢 Cuña"
        };

        /// <summary>
        /// Positions other than First and Last are shown as rotating.
        /// </summary>
        public string PositionFormatted => FixedPosition switch
        {
            FixedPositionType.First => "Primera (Apertura)",
            FixedPositionType.Last => "Última (Cierre)",
            _ => "Rotativa"
        };
    }

    /// <summary>
    /// Row for a resolved block run order; every field except Order is already formatted text.
    /// </summary>
    public class ResolvedDisplayModel
    {
        public int Order { get; set; }
        public string Client { get; set; } = string.Empty;
        public string Campaign { get; set; } = string.Empty;
        public string Rubro { get; set; } = string.Empty;
        public string Duration { get; set; } = string.Empty;
        public string SeparationNote { get; set; } = string.Empty;
    }
}
