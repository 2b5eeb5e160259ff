/*
 * Holds one row of an auxiliary playlist for a data-bound view, raising PropertyChanged on each
 * real change so bound controls refresh. The three state flags drive the derived StatusIcon,
 * StatusColorHex and RowBackgroundHex. Each flag setter also notifies those derived names, because
 * the derived properties have no setters of their own to do it. When several flags are set at
 * once, playing wins over paused, paused wins over next, and an idle row falls back to its order
 * number.
 */
using System;

namespace alreTia.Models
{
    public class AuxiliaryPlaylistItem : System.ComponentModel.INotifyPropertyChanged
    {
        private int _order;
        private string _title = string.Empty;
        private string _artist = string.Empty;
        private string _filePath = string.Empty;
        private double _durationMs;
        private bool _isPlaying;
        private bool _isPaused;
        private bool _isNext;

        public int Order
        {
            get => _order;
            // An idle row's icon shows the order, so StatusIcon is refreshed with it.
            set { if (_order != value) { _order = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusIcon)); } }
        }

        public string Title
        {
            get => _title;
            set { if (_title != value) { _title = value; OnPropertyChanged(); } }
        }

        public string Artist
        {
            get => _artist;
            set { if (_artist != value) { _artist = value; OnPropertyChanged(); } }
        }

        public string FilePath
        {
            get => _filePath;
            set { if (_filePath != value) { _filePath = value; OnPropertyChanged(); } }
        }

        public double DurationMs
        {
            get => _durationMs;
            // Changes under 0.001 ms are ignored, so rewriting the same measured value raises no
            // events. DurationFormatted is notified too because it is computed from this field.
            set { if (Math.Abs(_durationMs - value) > 0.001) { _durationMs = value; OnPropertyChanged(); OnPropertyChanged(nameof(DurationFormatted)); } }
        }
        
        public string DurationFormatted
        {
            get
            {
                // A zero or negative duration means unknown and shows a placeholder.
                if (_durationMs <= 0) return "--:--";
                var ts = TimeSpan.FromMilliseconds(_durationMs);
                // Hours appear only from one hour up and are not zero-padded: 3,725,000 ms gives
                // "1:02:05", while 125,000 ms gives "02:05".
                return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set { if (_isPlaying != value) { _isPlaying = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusIcon)); OnPropertyChanged(nameof(StatusColorHex)); OnPropertyChanged(nameof(RowBackgroundHex)); } }
        }

        public bool IsPaused
        {
            get => _isPaused;
            set { if (_isPaused != value) { _isPaused = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusIcon)); OnPropertyChanged(nameof(StatusColorHex)); OnPropertyChanged(nameof(RowBackgroundHex)); } }
        }

        public bool IsNext
        {
            get => _isNext;
            set { if (_isNext != value) { _isNext = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusIcon)); OnPropertyChanged(nameof(StatusColorHex)); OnPropertyChanged(nameof(RowBackgroundHex)); } }
        }

        public string StatusIcon
        {
            get
            {
                if (_isPlaying) return "▶";
                if (_isPaused) return "❚❚";
                if (_isNext) return "📌";
                // An idle row shows its order with at least two digits, so Order 3 shows "03".
                return $"{_order:D2}";
            }
        }

        public string StatusColorHex
        {
            get
            {
                if (_isPlaying) return "#10b981";
                if (_isPaused) return "#f59e0b";
                if (_isNext) return "#38bdf8";
                return "#64748b";
            }
        }

        public string RowBackgroundHex
        {
            get
            {
                if (_isPlaying) return "#0c2820";
                if (_isPaused) return "#2c1a05";
                if (_isNext) return "#082f49";
                // Idle rows return the name Transparent instead of a hex value.
                return "Transparent";
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter calls this bare for
        /// itself and passes nameof for derived properties.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
