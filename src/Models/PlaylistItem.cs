/*
 * A playlist entry that notifies bindings of changes and computes its on-screen text from item
 * type, play state and the tracks attached to it. The computed properties (DisplayText,
 * FolderPrefix, MainDisplayTitle, badges, FormattedDuration) hold no state and are rebuilt on
 * every read. The notifying setters (DurationMs, CurrentTrack, PreparedNextTrack, PlayState,
 * EstimatedAirTime, CustomBadge) therefore raise change events for each dependent name. Assigning
 * a track also copies its non-blank artist and title and its positive duration into the item's own
 * fields. The IsOnAir, IsNext, IsUpcoming and HasPlayed flags are views over the single PlayState
 * value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace alreTia.Models
{
    public class PlaylistItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Each instance gets a new GUID in "N" format (32 hex digits, no hyphens). Clone issues a
        /// fresh one, so a copy never shares the original's Uid.
        /// </summary>
        public string Uid { get; set; } = Guid.NewGuid().ToString("N");
        public PlaylistItemType ItemType { get; set; }
        /// <summary>
        /// Title, Artist, TargetPath and ItemType raise no change events themselves. The UI picks
        /// up new values only when one of the notifying setters fires.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;

        private double _durationMs;

        public FolderPlaybackMode FolderMode { get; set; } = FolderPlaybackMode.SingleTrack;
        public int BatchCount { get; set; } = 1;
        /// <summary>
        /// BatchPlayed counts progress through a batch. FolderPrefix clamps it into the range 1 to
        /// BatchCount for display.
        /// </summary>
        public int BatchPlayed { get; set; } = 0;

        public double DurationMs
        {
            get => _durationMs;
            set
            {
                // Differences under 0.01 ms count as unchanged. Re-applying the same duration
                // therefore raises no notifications for the text that depends on it.
                if (Math.Abs(_durationMs - value) > 0.01)
                {
                    _durationMs = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(FormattedDuration));
                    OnPropertyChanged(nameof(MainDisplayTitle));
                    OnPropertyChanged(nameof(DisplayText));
                }
            }
        }
        public double CueInMs { get; set; }
        public double IntroMs { get; set; }
        public double NextMs { get; set; }
        public double CueOutMs { get; set; }
        public long CommercialBlockId { get; set; }
        public long CommercialSpotId { get; set; }
        public string CommercialRubro { get; set; } = string.Empty;

        public bool ReadStreamMetadata { get; set; } = true;
        public string CustomStreamName { get; set; } = string.Empty;

        public bool IsAutoDjGenerated { get; set; }

        private TrackItem _currentTrack;
        public TrackItem CurrentTrack
        {
            get => _currentTrack;
            set
            {
                // The track is stored even when it is null. A null track leaves Artist, Title and
                // DurationMs as they were, but the notifications are still raised.
                _currentTrack = value;
                if (_currentTrack != null)
                {
                    if (!string.IsNullOrWhiteSpace(_currentTrack.Artist)) Artist = _currentTrack.Artist;
                    if (!string.IsNullOrWhiteSpace(_currentTrack.Title)) Title = _currentTrack.Title;
                    // Duration is only overwritten when positive, so a track with an unknown
                    // length of 0 does not erase a duration already known. The assignment raises
                    // DurationMs's own notifications.
                    if (_currentTrack.DurationMs > 0) DurationMs = _currentTrack.DurationMs;
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(FolderPrefix));
                OnPropertyChanged(nameof(MainDisplayTitle));
                OnPropertyChanged(nameof(HasFolderPrefix));
                OnPropertyChanged(nameof(FormattedDuration));
            }
        }

        private TrackItem _preparedNextTrack;
        public TrackItem PreparedNextTrack
        {
            get => _preparedNextTrack;
            set
            {
                _preparedNextTrack = value;
                // Skipped while on air, so preparing the next track does not overwrite the artist,
                // title and duration of the track currently playing.
                if (_preparedNextTrack != null && PlayState != ItemPlayState.OnAir)
                {
                    if (!string.IsNullOrWhiteSpace(_preparedNextTrack.Artist)) Artist = _preparedNextTrack.Artist;
                    if (!string.IsNullOrWhiteSpace(_preparedNextTrack.Title)) Title = _preparedNextTrack.Title;
                    if (_preparedNextTrack.DurationMs > 0) DurationMs = _preparedNextTrack.DurationMs;
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(FolderPrefix));
                OnPropertyChanged(nameof(MainDisplayTitle));
                OnPropertyChanged(nameof(HasFolderPrefix));
                OnPropertyChanged(nameof(FormattedDuration));
            }
        }

        private ItemPlayState _playState = ItemPlayState.Scheduled;
        public ItemPlayState PlayState
        {
            get => _playState;
            set
            {
                // Notifications fire only on an actual state change. They cover every flag, badge
                // and text property that reads the state.
                if (_playState != value)
                {
                    _playState = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsOnAir));
                    OnPropertyChanged(nameof(IsNext));
                    OnPropertyChanged(nameof(IsUpcoming));
                    OnPropertyChanged(nameof(HasPlayed));
                    OnPropertyChanged(nameof(StatusBadge));
                    OnPropertyChanged(nameof(QueueBadgeText));
                    OnPropertyChanged(nameof(HasQueueBadge));
                    OnPropertyChanged(nameof(DisplayText));
                    OnPropertyChanged(nameof(FolderPrefix));
                    OnPropertyChanged(nameof(MainDisplayTitle));
                    OnPropertyChanged(nameof(HasFolderPrefix));
                }
            }
        }

        public bool IsOnAir
        {
            get => _playState == ItemPlayState.OnAir;
            // True forces OnAir. False only resets to Scheduled when the item is currently OnAir,
            // so clearing a flag that is not set keeps other states; for example, Played with
            // IsOnAir set to false stays Played. The other three flags follow the same rule.
            set
            {
                if (value)
                    PlayState = ItemPlayState.OnAir;
                else if (_playState == ItemPlayState.OnAir)
                    PlayState = ItemPlayState.Scheduled;
            }
        }

        public bool IsNext
        {
            get => _playState == ItemPlayState.Next;
            set
            {
                if (value)
                    PlayState = ItemPlayState.Next;
                else if (_playState == ItemPlayState.Next)
                    PlayState = ItemPlayState.Scheduled;
            }
        }

        public bool IsUpcoming
        {
            get => _playState == ItemPlayState.Upcoming;
            set
            {
                if (value)
                    PlayState = ItemPlayState.Upcoming;
                else if (_playState == ItemPlayState.Upcoming)
                    PlayState = ItemPlayState.Scheduled;
            }
        }

        public bool HasPlayed
        {
            get => _playState == ItemPlayState.Played;
            set
            {
                if (value)
                    PlayState = ItemPlayState.Played;
                else if (_playState == ItemPlayState.Played)
                    PlayState = ItemPlayState.Scheduled;
            }
        }

        public string QueueBadgeText
        {
            get
            {
                if (_playState == ItemPlayState.Next)
                {
                    // Looks up a localized string from the application resources. It falls back to
                    // the Spanish literal when there is no running Application, no such resource,
                    // a non-string value or an empty string.
                    string t = System.Windows.Application.Current?.TryFindResource("Playlist_Badge_Next") as string;
                    return (t != null && !string.IsNullOrEmpty(t)) ? t : "A CONTINUACIÓN";
                }
                if (_playState == ItemPlayState.Upcoming)
                {
                    string t = System.Windows.Application.Current?.TryFindResource("Playlist_Badge_Upcoming") as string;
                    return (t != null && !string.IsNullOrEmpty(t)) ? t : "PRÓXIMA";
                }
                return string.Empty;
            }
        }

        public bool HasQueueBadge
        {
            get => !string.IsNullOrEmpty(QueueBadgeText);
        }

        private string _estimatedAirTime = string.Empty;
        public string EstimatedAirTime
        {
            get => _estimatedAirTime;
            set
            {
                if (_estimatedAirTime != value)
                {
                    _estimatedAirTime = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(StatusBadge));
                }
            }
        }

        /// <summary>
        /// On-air and played items get fixed labels. Any other state shows EstimatedAirTime, which
        /// may be empty.
        /// </summary>
        public string StatusBadge
        {
            get
            {
                if (PlayState == ItemPlayState.OnAir)
                    return "▶ AL AIRE";
                if (PlayState == ItemPlayState.Played)
                    return "⏮ YA SONÓ";
                return EstimatedAirTime; // Muestra la hora inicial estimada
            }
        }

        public DateTime? ScheduledTime { get; set; } = null;

        /// <summary>
        /// Checks run in a fixed order. Marker types return their tags regardless of duration;
        /// streams show a length only when one is known; a pause defaults to 5 s. After that, any
        /// positive duration wins, and folder and jingle labels appear only when the duration is
        /// still 0.
        /// </summary>
        public string FormattedDuration
        {
            get
            {
                if (ItemType == PlaylistItemType.TimeAnnouncement) return "[HORA]";
                if (ItemType == PlaylistItemType.CommercialBlock) return "[TANDA]";
                if (ItemType == PlaylistItemType.CommercialSpot) return "[COMERCIAL]";
                if (ItemType == PlaylistItemType.StopMarker) return "[STOP]";
                if (ItemType == PlaylistItemType.InternetStream)
                {
                    if (DurationMs > 0)
                    {
                        TimeSpan tsStream = TimeSpan.FromMilliseconds(DurationMs);
                        // Uses TotalHours, so a long stream keeps counting hours. For example,
                        // 3,725,000 ms yields "01:02:05" and 125,000 ms yields "02:05".
                        return tsStream.TotalHours >= 1 ? $"{(int)tsStream.TotalHours:D2}:{tsStream.Minutes:D2}:{tsStream.Seconds:D2}" : $"{tsStream.Minutes:D2}:{tsStream.Seconds:D2}";
                    }
                    return "[EN VIVO]";
                }
                if (ItemType == PlaylistItemType.PauseSilence)
                {
                    // A duration of 0 or less yields "5 s". A duration of 12,000 ms yields "12 s",
                    // with no decimals in this column.
                    double segundos = DurationMs > 0 ? DurationMs / 1000.0 : 5.0;
                    return $"{segundos:0} s";
                }

                if (DurationMs > 0)
                {
                    TimeSpan ts = TimeSpan.FromMilliseconds(DurationMs);
                    // For example, 185,000 ms yields "03:05" and 3,725,000 ms yields "01:02:05".
                    return ts.Hours > 0 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
                }

                if (ItemType == PlaylistItemType.FolderRandom || ItemType == PlaylistItemType.FolderSequential)
                    return "Carpeta";
                if (ItemType == PlaylistItemType.FolderSingleTrack)
                    return "1 Tema";
                if (ItemType == PlaylistItemType.FolderBatch)
                    return $"{BatchCount} temas";

                if (ItemType == PlaylistItemType.JingleSweeper) return "[JINGLE]";
                return "--:--";
            }
        }

        private string _customBadge;
        public string CustomBadge
        {
            get => _customBadge;
            set
            {
                _customBadge = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BadgeText));
                OnPropertyChanged(nameof(HasBadge));
                OnPropertyChanged(nameof(BadgeKind));
            }
        }

        public string BadgeText
        {
            get
            {
                // A non-blank CustomBadge overrides every automatic rule below it, including the
                // fixed type labels.
                if (!string.IsNullOrWhiteSpace(_customBadge)) return _customBadge;

                if (ItemType == PlaylistItemType.TimeAnnouncement) return "HORA";
                if (ItemType == PlaylistItemType.CommercialSpot || ItemType == PlaylistItemType.CommercialBlock) return "SP";
                if (ItemType == PlaylistItemType.StopMarker) return "STOP";
                if (ItemType == PlaylistItemType.InternetStream) return "STREAM";
                if (ItemType == PlaylistItemType.PauseSilence) return "PAUSA";

                // The search text is the lowercased Artist, Title and TargetPath joined by spaces.
                // StartsWith therefore tests the start of the artist, or a space when the artist
                // is empty.
                string searchStr = ($"{Artist} {Title} {TargetPath}").ToLowerInvariant();
                if (ItemType == PlaylistItemType.JingleSweeper)
                {
                    // Checks run in order, so a text matching both "sweeper" and "id" yields SW.
                    // The " sw", " sp" and " id" forms catch a word beginning with those letters
                    // anywhere; for example, an empty artist with title "SW Mañana" gives " sw
                    // mañana ..." and so SW.
                    if (searchStr.Contains("sweeper") || searchStr.Contains(" sw") || searchStr.StartsWith("sw")) return "SW";
                    if (searchStr.Contains("separador") || searchStr.Contains(" sp") || searchStr.StartsWith("sp")) return "SP";
                    if (searchStr.Contains("identif") || searchStr.Contains(" id") || searchStr.StartsWith("id")) return "ID";
                    return "JINGLE";
                }

                // Other types only get a badge when the text contains a keyword or begins with its
                // short form. For example, an empty artist with title "Jingle Verano" contains
                // "jingle" and yields JINGLE; with no match the badge is empty and HasBadge is
                // false.
                if (searchStr.Contains("sweeper") || searchStr.StartsWith("sw")) return "SW";
                if (searchStr.Contains("jingle") || searchStr.StartsWith("jg")) return "JINGLE";
                if (searchStr.Contains("separador") || searchStr.StartsWith("sp")) return "SP";
                if (searchStr.Contains("identificaci") || searchStr.StartsWith("id")) return "ID";

                return string.Empty;
            }
        }

        public bool HasBadge
        {
            get => !string.IsNullOrEmpty(BadgeText);
        }

        public string BadgeKind
        {
            get
            {
                // Maps BadgeText, including custom text, to a fixed category key after
                // upper-casing it. For example, CustomBadge "sweeper" becomes "SWEEPER" and then
                // "SW". Unmatched text yields "DEFAULT".
                string t = BadgeText.ToUpperInvariant();
                if (t == "HORA") return "HORA";
                if (t == "JINGLE" || t == "JG") return "JINGLE";
                if (t == "SW" || t == "SWEEPER") return "SW";
                if (t == "SP" || t == "SPOT" || t == "SEPARADOR") return "SP";
                if (t == "ID" || t == "IDENTIFICACIÓN" || t == "IDENTIFICACION") return "ID";
                if (t == "EN VIVO" || t == "STREAM") return "STREAM";
                if (t == "STOP") return "STOP";
                if (t == "PAUSA") return "PAUSA";
                return "DEFAULT";
            }
        }

        public string FolderPrefix
        {
            get
            {
                // Only the four folder types get a prefix. Every other type returns empty, so
                // DisplayText is just MainDisplayTitle for them.
                if (ItemType != PlaylistItemType.FolderRandom &&
                    ItemType != PlaylistItemType.FolderSequential &&
                    ItemType != PlaylistItemType.FolderBatch &&
                    ItemType != PlaylistItemType.FolderSingleTrack)
                {
                    return string.Empty;
                }

                // Takes the last path segment after trimming trailing separators, so
                // "C:\Music\Rock\" yields "Rock". The whole TargetPath is used when no segment is
                // found.
                string folderName = System.IO.Path.GetFileName(TargetPath?.TrimEnd('\\', '/') ?? string.Empty);
                if (string.IsNullOrEmpty(folderName)) folderName = TargetPath ?? string.Empty;

                if (PlayState == ItemPlayState.Played)
                {
                    if (ItemType == PlaylistItemType.FolderBatch)
                        return $"📁 {folderName} - { BatchCount} temas | ";
                    else
                        return $"📁 {folderName} - 1 tema | ";
                }

                // Shows batch progress only when a track is attached. For example, BatchCount 3
                // with BatchPlayed 0 shows "(1/3)" and with BatchPlayed 5 shows "(3/3)". On air
                // without a CurrentTrack falls through to the upcoming form with the arrow.
                if (PlayState == ItemPlayState.OnAir && CurrentTrack != null)
                {
                    if (ItemType == PlaylistItemType.FolderBatch)
                        return $"📁 {folderName} - ({System.Math.Min(System.Math.Max(1, BatchPlayed), BatchCount)}/{BatchCount}) | ▶ ";
                    else
                        return $"📁 {folderName} - 1 tema | ▶ ";
                }

                if (ItemType == PlaylistItemType.FolderBatch)
                    return $"📁 {folderName} - {BatchCount} temas | ➔ ";
                else
                    return $"📁 {folderName} - 1 tema | ➔ ";
            }
        }

        public bool HasFolderPrefix
        {
            get => !string.IsNullOrEmpty(FolderPrefix);
        }

        public string MainDisplayTitle
        {
            get
            {
                if (ItemType == PlaylistItemType.FolderRandom ||
                    ItemType == PlaylistItemType.FolderSequential ||
                    ItemType == PlaylistItemType.FolderBatch ||
                    ItemType == PlaylistItemType.FolderSingleTrack)
                {
                    // For folder types, CurrentTrack is shown while on air or played. Otherwise,
                    // including those states without a CurrentTrack, PreparedNextTrack is shown,
                    // and the placeholder appears when neither track is set.
                    if (PlayState == ItemPlayState.OnAir && CurrentTrack != null)
                    {
                        return string.IsNullOrWhiteSpace(CurrentTrack.Artist)
                            ? CurrentTrack.Title
                            : CurrentTrack.Artist + " - " + CurrentTrack.Title;
                    }
                    else if (PlayState == ItemPlayState.Played && CurrentTrack != null)
                    {
                        return string.IsNullOrWhiteSpace(CurrentTrack.Artist)
                            ? CurrentTrack.Title
                            : CurrentTrack.Artist + " - " + CurrentTrack.Title;
                    }
                    else if (PreparedNextTrack != null)
                    {
                        return string.IsNullOrWhiteSpace(PreparedNextTrack.Artist)
                            ? PreparedNextTrack.Title
                            : PreparedNextTrack.Artist + " - " + PreparedNextTrack.Title;
                    }
                    return "(Seleccionando tema...)";
                }

                switch (ItemType)
                {
                    case PlaylistItemType.TimeAnnouncement:
                        return "Locución de Hora Oficial";
                    case PlaylistItemType.CommercialBlock:
                        return Title;
                    case PlaylistItemType.CommercialSpot:
                        return string.IsNullOrWhiteSpace(Artist) ? Title : Artist + " - " + Title;
                    case PlaylistItemType.JingleSweeper:
                        return Title;
                    case PlaylistItemType.StopMarker:
                        return "Parar la Playlist al finalizar tema";
                    case PlaylistItemType.InternetStream:
                        return string.IsNullOrWhiteSpace(Title) ? TargetPath : Title;
                    case PlaylistItemType.PauseSilence:
                        // The "0.#" format keeps one decimal place, so 2,500 ms reads as 2.5 using
                        // the current culture's separator. The FormattedDuration column shows no
                        // decimals, and 0 falls back to 5.
                        double segundos = DurationMs > 0 ? DurationMs / 1000.0 : 5.0;
                        return $"Silencio de {segundos:0.#}s";
                    default:
                        return string.IsNullOrWhiteSpace(Artist) ? Title : Artist + " - " + Title;
                }
            }
        }

        public string DisplayText
        {
            get => FolderPrefix + MainDisplayTitle;
        }

        public PlaylistItem Clone()
        {
            // The object initializer runs setters in order. CurrentTrack overwrites the artist,
            // title and duration just copied. PreparedNextTrack then overwrites them again,
            // because the copy is Scheduled rather than on air. CustomBadge, EstimatedAirTime and
            // ScheduledTime are not carried over.
            return new PlaylistItem
            {
                Uid = Guid.NewGuid().ToString("N"),
                ItemType = ItemType,
                Title = Title,
                Artist = Artist,
                TargetPath = TargetPath,
                DurationMs = DurationMs,
                CueInMs = CueInMs,
                IntroMs = IntroMs,
                NextMs = NextMs,
                CueOutMs = CueOutMs,
                FolderMode = FolderMode,
                BatchCount = BatchCount,
                BatchPlayed = BatchPlayed,
                CommercialBlockId = CommercialBlockId,
                CommercialSpotId = CommercialSpotId,
                CommercialRubro = CommercialRubro,
                ReadStreamMetadata = ReadStreamMetadata,
                CustomStreamName = CustomStreamName,
                IsAutoDjGenerated = IsAutoDjGenerated,
                PlayState = ItemPlayState.Scheduled,
                CurrentTrack = CurrentTrack,
                PreparedNextTrack = PreparedNextTrack
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so calls without an argument
        /// inside a setter report that property.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
