/*
 * Holds one row of a batch song result list, bound to a view through property-change
 * notifications. Each setter stores the value and then raises PropertyChanged under that
 * property's name, so bound cells refresh. A new row starts selected, with placeholder text for
 * the status badge, title, artist and cover status, and empty strings for the remaining fields.
 */
using System.ComponentModel;

namespace alreTia
{
    public class BatchSongResultItem : INotifyPropertyChanged
    {
        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            // Raises the event on every set, even when the new value equals the old one.
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        private string _statusBadge = "⏳ Listo";
        public string StatusBadge
        {
            get => _statusBadge;
            set { _statusBadge = value; OnPropertyChanged("StatusBadge"); }
        }

        private string _originalFileName = string.Empty;
        public string OriginalFileName
        {
            get => _originalFileName;
            set { _originalFileName = value; OnPropertyChanged("OriginalFileName"); }
        }

        private string _officialTitle = "-";
        public string OfficialTitle
        {
            get => _officialTitle;
            set { _officialTitle = value; OnPropertyChanged("OfficialTitle"); }
        }

        private string _officialArtist = "-";
        public string OfficialArtist
        {
            get => _officialArtist;
            set { _officialArtist = value; OnPropertyChanged("OfficialArtist"); }
        }

        private string _officialAlbum = string.Empty;
        public string OfficialAlbum
        {
            get => _officialAlbum;
            set { _officialAlbum = value; OnPropertyChanged("OfficialAlbum"); }
        }

        private string _coverStatus = "-";
        public string CoverStatus
        {
            get => _coverStatus;
            set { _coverStatus = value; OnPropertyChanged("CoverStatus"); }
        }

        private string _detailMessage = string.Empty;
        public string DetailMessage
        {
            get => _detailMessage;
            set { _detailMessage = value; OnPropertyChanged("DetailMessage"); }
        }

        private string _fullPath = string.Empty;
        public string FullPath
        {
            get => _fullPath;
            set { _fullPath = value; OnPropertyChanged("FullPath"); }
        }

        /// <summary>
        /// Nullable, so OnPropertyChanged does nothing when no handler is attached.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The name passed in must match the property name exactly for bindings to pick up the
        /// change; subclasses can call it for their own properties.
        /// </summary>
        protected void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
