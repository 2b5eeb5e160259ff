using System.ComponentModel;

namespace alreTia
{
    /// <summary>
    /// One row of the volume leveller: measured loudness and peak of a track and the gain that
    /// brings it to the chosen target.
    /// </summary>
    public class NormalizerTrackItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Library row id; 0 for a file that was analysed from a folder.
        /// </summary>
        public long DbId { get; set; }

        public string FilePath { get; set; } = string.Empty;

        private string _title = string.Empty;
        public string Title { get => _title; set { _title = value; OnPropertyChanged(nameof(Title)); } }

        private double _currentRmsDb;
        public double CurrentRmsDb { get => _currentRmsDb; set { _currentRmsDb = value; OnPropertyChanged(nameof(CurrentRmsDb)); } }

        private double _currentPeakDb;
        public double CurrentPeakDb { get => _currentPeakDb; set { _currentPeakDb = value; OnPropertyChanged(nameof(CurrentPeakDb)); } }

        private double _targetLoudnessDb;
        public double TargetLoudnessDb { get => _targetLoudnessDb; set { _targetLoudnessDb = value; OnPropertyChanged(nameof(TargetLoudnessDb)); } }

        private double _suggestedGainDb;
        public double SuggestedGainDb { get => _suggestedGainDb; set { _suggestedGainDb = value; OnPropertyChanged(nameof(SuggestedGainDb)); } }

        private string _status = "Analizada";
        public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }

        private string _playButtonIcon = "▶️";
        public string PlayButtonIcon { get => _playButtonIcon; set { _playButtonIcon = value; OnPropertyChanged(nameof(PlayButtonIcon)); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
