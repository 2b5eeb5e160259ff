/*
 * Holds one track of a duplicate group as a bindable row. Raw metadata comes in through plain
 * setters, and read-only properties format it for display. The selection, best-quality and playing
 * flags raise PropertyChanged for themselves and for the badge or icon text derived from them.
 * DuplicateScanProgress is a plain data holder for scan counts and status text.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace alreTia.Services
{
    /// <summary>
    /// Representa una pista individual dentro de un grupo de duplicados.
    /// </summary>
    public class DuplicateTrackItem : INotifyPropertyChanged
    {
        public long Id { get; set; }
        public string GroupKey { get; set; } = string.Empty;
        public string GroupTitle { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FileName => System.IO.Path.GetFileName(FilePath);
        /// <summary>
        /// A path with no parent directory, such as a root, yields null, which becomes an empty
        /// string.
        /// </summary>
        public string DirectoryPath => System.IO.Path.GetDirectoryName(FilePath) ?? string.Empty;

        public string Artist { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public double DurationMs { get; set; }
        /// <summary>
        /// Negative durations are clamped to zero; 215000 ms shows as 03:35.
        /// </summary>
        public string FormattedDuration => TimeSpan.FromMilliseconds(Math.Max(0, DurationMs)).ToString(@"mm\:ss");

        public int Bitrate { get; set; }
        /// <summary>
        /// Zero or negative bitrates show "--".
        /// </summary>
        public string FormattedBitrate => Bitrate > 0 ? $"{Bitrate} kbps" : "--";

        public long FileSizeBytes { get; set; }
        /// <summary>
        /// Divides by 1,048,576, so 5,242,880 bytes shows "5.00 MB"; F2 uses the current culture's
        /// decimal separator.
        /// </summary>
        public string FormattedFileSize => $"{(FileSizeBytes / (1024.0 * 1024.0)):F2} MB";

        public DateTime? DateAddedUtc { get; set; }

        private bool _isSelectedForDeletion;
        public bool IsSelectedForDeletion
        {
            get => _isSelectedForDeletion;
            set
            {
                // Notifications fire only on a real change, so assigning the same value raises
                // nothing.
                if (_isSelectedForDeletion != value)
                {
                    _isSelectedForDeletion = value;
                    OnPropertyChanged();
                    // StatusBadge depends on this flag and on IsBestQuality, so both setters
                    // notify it.
                    OnPropertyChanged(nameof(StatusBadge));
                }
            }
        }

        private bool _isBestQuality;
        public bool IsBestQuality
        {
            get => _isBestQuality;
            set
            {
                if (_isBestQuality != value)
                {
                    _isBestQuality = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(StatusBadge));
                }
            }
        }

        public string StatusBadge
        {
            get
            {
                // Deletion takes priority, so a best-quality track marked for deletion shows the
                // deletion badge.
                if (IsSelectedForDeletion) return "🗑\uFE0F Para Borrar";
                if (IsBestQuality) return "⭐ Conservar (Recomendado)";
                return "📁 Conservar";
            }
        }

        private bool _isPlaying;
        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                if (_isPlaying != value)
                {
                    _isPlaying = value;
                    OnPropertyChanged();
                    // Keeps the play/stop icon in step with the playing state.
                    OnPropertyChanged(nameof(PlayButtonIcon));
                }
            }
        }

        public string PlayButtonIcon => IsPlaying ? "⏹\uFE0F" : "▶\uFE0F";

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name when none is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// Argumentos de progreso de análisis de duplicados.
    /// </summary>
    public class DuplicateScanProgress
    {
        /// <summary>
        /// Processed and total counts let listeners compute a percentage; TotalFiles may be zero.
        /// </summary>
        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
        public int DuplicatesFound { get; set; }
        public string CurrentFile { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
    }
}
