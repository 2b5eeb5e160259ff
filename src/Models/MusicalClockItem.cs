/*
 * Describes one slot of an hour clock, storing its kind as the string ItemType together with
 * folder settings. It exposes enum-typed and renamed aliases (ClockType, Mode, Position, IsRandom,
 * Priority, Detail) that read and write the same backing properties, so bindings of either style
 * share one state. The formatted properties rebuild Spanish display text from ItemType, folder
 * mode, shuffle flag and, for jingles, whether FolderPath names an existing file. Nothing is
 * cached: every getter recomputes, and the jingle branches query the file system with File.Exists
 * on each read.
 */
namespace alreTia.Models
{
    public class MusicalClockItem
    {
        public int OrderIndex { get; set; } = 1;

        // Alias for OrderIndex for compatibility with XAML bindings
        public int Position
        {
            get => OrderIndex;
            set => OrderIndex = value;
        }

        /// <summary>
        /// ItemType is the only stored discriminator. An unlisted or misspelled value is treated as
        /// a music folder by ClockType, TypeIconAndName and DisplayText. ModeFormatted,
        /// PriorityFormatted and OrderFormatted instead compare against "Folder" exactly, so they
        /// show "-" for such a value.
        /// </summary>
        public string ItemType { get; set; } = "Folder"; // "Folder", "TimeAnnouncement", "CommercialBlock", "Jingle"

        /// <summary>
        /// Translates between the stored string and the enum. The string "Jingle" pairs with
        /// JingleSweeper. In the setter, any enum value other than the three named ones is stored
        /// as "Folder", so reading it back yields FolderMusic.
        /// </summary>
        public ClockItemType ClockType
        {
            get
            {
                return ItemType switch
                {
                    "TimeAnnouncement" => ClockItemType.TimeAnnouncement,
                    "CommercialBlock" => ClockItemType.CommercialBlock,
                    "Jingle" => ClockItemType.JingleSweeper,
                    _ => ClockItemType.FolderMusic
                };
            }
            set
            {
                ItemType = value switch
                {
                    ClockItemType.TimeAnnouncement => "TimeAnnouncement",
                    ClockItemType.CommercialBlock => "CommercialBlock",
                    ClockItemType.JingleSweeper => "Jingle",
                    _ => "Folder"
                };
            }
        }

        public string FolderPath { get; set; } = string.Empty;
        public string FolderName { get; set; } = string.Empty;

        /// <summary>
        /// FolderMode picks how many tracks a folder slot plays. BatchCount only appears in the
        /// text when the mode is BatchCount.
        /// </summary>
        public FolderPlaybackMode FolderMode { get; set; } = FolderPlaybackMode.SingleTrack;
        public int BatchCount { get; set; } = 1;
        public bool IsShuffle { get; set; } = true;
        public int MinPriority { get; set; } = 1;

        // Alias for IsShuffle for compatibility
        public bool IsRandom
        {
            get => IsShuffle;
            set => IsShuffle = value;
        }

        /// <summary>
        /// Mirrors FolderMode through a second enum. Any value that is neither BatchCount nor
        /// FullFolder collapses to SingleTrack in both directions.
        /// </summary>
        public ClockItemMode Mode
        {
            get
            {
                return FolderMode switch
                {
                    FolderPlaybackMode.BatchCount => ClockItemMode.BatchCount,
                    FolderPlaybackMode.FullFolder => ClockItemMode.FullFolder,
                    _ => ClockItemMode.SingleTrack
                };
            }
            set
            {
                FolderMode = value switch
                {
                    ClockItemMode.BatchCount => FolderPlaybackMode.BatchCount,
                    ClockItemMode.FullFolder => FolderPlaybackMode.FullFolder,
                    _ => FolderPlaybackMode.SingleTrack
                };
            }
        }

        public int Priority
        {
            get => MinPriority;
            set => MinPriority = value;
        }

        /// <summary>
        /// The getter returns FolderName when it is not blank, otherwise the full DisplayText. The
        /// setter only writes while FolderName is blank, so once a name exists later assignments
        /// are ignored. For example, with FolderName "Rock", setting Detail to "Pop" leaves "Rock".
        /// </summary>
        public string Detail
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FolderName)) return FolderName;
                return DisplayText; // Fallback to full DisplayText
            }
            set
            {
                if (string.IsNullOrWhiteSpace(FolderName)) FolderName = value;
            }
        }

        /// <summary>
        /// Only shown for CommercialBlock items. When it is blank, DisplayText substitutes a
        /// generic label.
        /// </summary>
        public string CommercialBlockName { get; set; } = string.Empty; // Nombre/ID de la pauta horaria (ej. "Pauta Horaria 14hs")

        /// <summary>
        /// For a Jingle, an existing file at FolderPath gives the fixed-audio label. A blank path,
        /// a directory or a missing file gives the rotating label, since File.Exists is false for
        /// all three.
        /// </summary>
        public string TypeIconAndName
        {
            get
            {
                return ItemType switch
                {
                    "TimeAnnouncement" => "⏰ Locución Hora",
                    "CommercialBlock" => "📢 Tanda Comercial",
                    "Jingle" => !string.IsNullOrWhiteSpace(FolderPath) && System.IO.File.Exists(FolderPath) ? "🎵 Audio Fijo" : "⚡ Jingle / SW / ID",
                    _ => "📁 Carpeta Musical"
                };
            }
        }

        /// <summary>
        /// For example, a Folder slot in BatchCount mode with BatchCount 3 yields "Lote (3 temas)".
        /// A jingle that points at an existing file reports a fixed file, otherwise one rotating
        /// item.
        /// </summary>
        public string ModeFormatted
        {
            get
            {
                return ItemType switch
                {
                    "Folder" => FolderMode == FolderPlaybackMode.FullFolder ? "Carpeta Completa" : FolderMode == FolderPlaybackMode.BatchCount ? $"Lote ({BatchCount} temas)" : "1 Canción (Rotativa)",
                    "Jingle" => (!string.IsNullOrWhiteSpace(FolderPath) && System.IO.File.Exists(FolderPath)) ? "Archivo Fijo" : "1 Rotativo",
                    _ => "-"
                };
            }
        }

        /// <summary>
        /// Only exact "Folder" items show a priority. MinPriority 2 yields "P2".
        /// </summary>
        public string PriorityFormatted
        {
            get
            {
                return ItemType == "Folder" ? $"P{MinPriority}" : "-";
            }
        }

        /// <summary>
        /// A jingle bound to one existing file has no play order, so it shows "-". A jingle
        /// rotation reports shuffle or sequence like a folder does.
        /// </summary>
        public string OrderFormatted
        {
            get
            {
                return ItemType switch
                {
                    "Folder" => IsShuffle ? "🎲 Aleatorio Inteligente" : "📄 Orden Secuencial",
                    "Jingle" => (!string.IsNullOrWhiteSpace(FolderPath) && System.IO.File.Exists(FolderPath)) ? "-" : (IsShuffle ? "🎲 Aleatorio" : "📄 Secuencial"),
                    _ => "-"
                };
            }
        }

        /// <summary>
        /// Builds the one-line summary of the slot from the same fields the column properties use,
        /// recomputed on each read.
        /// </summary>
        public string DisplayText
        {
            get
            {
                switch (ItemType)
                {
                    case "TimeAnnouncement":
                        return "⏰ Locución de Hora Exacta de Cabina";
                    case "CommercialBlock":
                        string pautaName = string.IsNullOrWhiteSpace(CommercialBlockName) ? "Pauta Horaria" : CommercialBlockName;
                        return "📢 Tanda Comercial: " + pautaName;
                    case "Jingle":
                        // This is the same existence test used by TypeIconAndName, ModeFormatted
                        // and OrderFormatted, so all four agree on whether a jingle is a fixed
                        // file.
                        if (!string.IsNullOrWhiteSpace(FolderPath) && System.IO.File.Exists(FolderPath))
                        {
                            return "🎵 [" + FolderName + "] • Archivo Fijo";
                        }
                        return "⚡ [" + FolderName + "] • Rotación de Jingle / SW / ID";

                    default:
                        // Example: FolderName "Rock", BatchCount mode, BatchCount 4 and IsShuffle
                        // false give "📁 [Rock] • Lote de 4 canciones seguidas (Secuencial)".
                        return "📁 [" + FolderName + "] • " + 
                               (FolderMode == FolderPlaybackMode.FullFolder
                                   ? "Carpeta Completa (" + (IsShuffle ? "Aleatorio" : "Secuencial") + ")"
                                   : FolderMode == FolderPlaybackMode.BatchCount
                                       ? $"Lote de {BatchCount} canciones seguidas (" + (IsShuffle ? "Aleatorio" : "Secuencial") + ")"
                                       : "1 Canción (" + (IsShuffle ? "Aleatorio" : "Secuencial") + ")");
                }
            }
        }
    }
}
