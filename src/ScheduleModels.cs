/*
 * Two display models for a schedule view: AssignmentDisplayModel maps an assignment's ItemType
 * string and FixedPosition to Spanish labels through switch expressions, and ResolvedDisplayModel
 * holds preformatted text columns for one resolved entry.
 */
using System.Windows;
using alreTia.Models;

namespace alreTia
{
    public class AssignmentDisplayModel
    {
        public long Id { get; set; }
        public long BlockId { get; set; }
        public long SpotId { get; set; }
        public int OrderIndex { get; set; }
        public FixedPositionType FixedPosition { get; set; }
        
        /// <summary>
        /// Defaults to "Spot", and any value other than "TimeAnnouncement" or "Jingle", including
        /// "Spot", displays as "📢 Cuña".
        /// </summary>
        public string ItemType { get; set; } = "Spot";
        public string CustomTitle { get; set; } = string.Empty;
        public string CustomFilePath { get; set; } = string.Empty;

        public CommercialSpot? Spot { get; set; }

        public string ItemTypeDisplay => ItemType switch
        {
            "TimeAnnouncement" => "⏰ Hora",
            "Jingle" => "⚡ Jingle",
            _ => "📢 Cuña"
        };

        /// <summary>
        /// Only First and Last get their own labels; every other FixedPositionType value shows
        /// "Rotativa".
        /// </summary>
        public string PositionFormatted => FixedPosition switch
        {
            FixedPositionType.First => "Primera (Apertura)",
            FixedPositionType.Last => "Última (Cierre)",
            _ => "Rotativa"
        };
    }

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
