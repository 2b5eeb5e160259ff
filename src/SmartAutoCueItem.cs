/*
 * Holds one track's display row as bindable strings alongside the TrackItem it describes. Every
 * string property's setter stores the new value and then raises PropertyChanged with that
 * property's name, so a bound view can refresh just that field.
 */
using System.ComponentModel;

using alreTia.Models;

namespace alreTia
{
    public class SmartAutoCueItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Track raises no change notification, so replacing it does not refresh bindings; the
        /// null! initializer only silences the nullability warning, leaving it null until assigned.
        /// </summary>
        public TrackItem Track { get; set; } = null!;
        
        /// <summary>
        /// The initial values are placeholders shown until the row is filled in: "-" for unset cue
        /// and intro markers, "00:00" for duration.
        /// </summary>
        private string _statusBadge = "⏳ Pendiente";
        /// <summary>
        /// The setter raises the event even when the new value equals the old one.
        /// </summary>
        public string StatusBadge { get => _statusBadge; set { _statusBadge = value; OnPropertyChanged(nameof(StatusBadge)); } }
        
        private string _title = string.Empty;
        public string Title { get => _title; set { _title = value; OnPropertyChanged(nameof(Title)); } }
        
        private string _artist = string.Empty;
        public string Artist { get => _artist; set { _artist = value; OnPropertyChanged(nameof(Artist)); } }
        
        private string _formattedDuration = "00:00";
        public string FormattedDuration { get => _formattedDuration; set { _formattedDuration = value; OnPropertyChanged(nameof(FormattedDuration)); } }
        
        private string _formattedCueIn = "-";
        public string FormattedCueIn { get => _formattedCueIn; set { _formattedCueIn = value; OnPropertyChanged(nameof(FormattedCueIn)); } }
        
        private string _formattedIntro = "-";
        public string FormattedIntro { get => _formattedIntro; set { _formattedIntro = value; OnPropertyChanged(nameof(FormattedIntro)); } }
        
        private string _formattedNext = "-";
        public string FormattedNext { get => _formattedNext; set { _formattedNext = value; OnPropertyChanged(nameof(FormattedNext)); } }
        
        private string _formattedCueOut = "-";
        public string FormattedCueOut { get => _formattedCueOut; set { _formattedCueOut = value; OnPropertyChanged(nameof(FormattedCueOut)); } }
        
        private string _detailMessage = string.Empty;
        public string DetailMessage { get => _detailMessage; set { _detailMessage = value; OnPropertyChanged(nameof(DetailMessage)); } }

        private string _fullPath = string.Empty;
        public string FullPath { get => _fullPath; set { _fullPath = value; OnPropertyChanged(nameof(FullPath)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string prop)
        {
            // The null-conditional call makes raising with no subscribers a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
