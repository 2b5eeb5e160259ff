/*
 * Supplies grid row models for commercial spots and schedule blocks, turning stored fields into
 * display text and status colours. Spot state depends on IsActive and on comparing the current UTC
 * time with the campaign window. Block descriptions choose between a recurring minute, a fixed
 * trigger time or manual mode.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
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
        public DateTime StartDateUtc { get; set; }
        public DateTime EndDateUtc { get; set; }
        public int DaysMask { get; set; }
        public int Priority { get; set; }
        public int MaxPlaysPerDay { get; set; }
        public bool IsActive { get; set; }

        public string FormattedDuration
        {
            get
            {
                var ts = TimeSpan.FromMilliseconds(DurationMs);
                // Shows milliseconds but drops hours, so durations of an hour or more wrap.
                return ts.ToString(@"mm\:ss\.fff");
            }
        }

        public string StateText
        {
            get
            {
                // Inactive takes precedence over the dates. The start and end instants themselves
                // count as current, because both comparisons are strict.
                if (!IsActive) return "Inactiva";
                var now = DateTime.UtcNow;
                if (now < StartDateUtc) return "Programada";
                if (now > EndDateUtc) return "Vencida";
                return "Al Aire / Vigente";
            }
        }

        public System.Windows.Media.Brush StateBrush
        {
            get
            {
                // The checks run in the same order as StateText, so each state text always pairs
                // with one colour. A new brush is created on each read.
                if (!IsActive) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                var now = DateTime.UtcNow;
                if (now < StartDateUtc) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233));
                if (now > EndDateUtc) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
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
        public CommercialBlockBehavior Behavior { get; set; }
        public int FadeOutMs { get; set; }
        public int MaxDurationSeconds { get; set; }
        public int DaysMask { get; set; }
        public bool IsActive { get; set; }
        public ScheduleBlockType BlockType { get; set; }
        public string TargetPlaylistPath { get; set; } = string.Empty;
        public bool ReplaceCurrentPlaylist { get; set; } = true;
        public string MusicalClockDefinitionJson { get; set; } = string.Empty;
        public string PostBlockPlaylistPath { get; set; } = string.Empty;
        public string PostBlockAction { get; set; } = "None";

        public string ScheduleDescription
        {
            get
            {
                // Zero or greater means a recurring minute within each hour. For example, 5 gives
                // ":05 recurrente". A negative offset falls through to the trigger time, and then
                // to manual.
                if (MinuteOffset >= 0) return $":{MinuteOffset:D2} recurrente";
                if (!string.IsNullOrWhiteSpace(TriggerTime)) return TriggerTime;
                return "Manual";
            }
        }

        public string DaysMaskFormatted => CommercialSpot.FormatDaysMask(DaysMask);

        public string BehaviorFormatted
        {
            get
            {
                // Every behaviour other than WaitForCurrentSong is shown as a fade with its
                // FadeOutMs value.
                return Behavior == CommercialBlockBehavior.WaitForCurrentSong 
                    ? "Espera Canción" 
                    : $"Fade Out ({FadeOutMs}ms)";
            }
        }

        public string MaxDurationFormatted
        {
            get
            {
                // Zero or a negative value is shown as "no limit".
                return MaxDurationSeconds <= 0 ? "Sin límite" : $"{MaxDurationSeconds}s";
            }
        }

        public string PostActionFormatted
        {
            get
            {
                // A playlist is named only when the action is "LoadPlaylist" and a path is set.
                // Every other combination is shown as resuming the list.
                if (PostBlockAction == "LoadPlaylist" && !string.IsNullOrWhiteSpace(PostBlockPlaylistPath))
                    return $"📂 {Path.GetFileName(PostBlockPlaylistPath)}";
                return "📻 Reanudar lista";
            }
        }
    }
}
