/*
 * Lets the operator type or mark cue times for one track while auditioning it, then saves them.
 * The constructor fills the four boxes from the TrackItem in mm:ss.fff, and a 100 ms timer shows
 * the audition position. The Mark and Play From buttons share handlers and find their box through
 * the button's Tag. Save validates all four values, writes them, and only then copies them into
 * the TrackItem.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    /// <summary>
    /// Manual editor of the four cue points of one track, with audition from any point. Saving
    /// stores them in the library (adding a track that is not there yet), updates the TrackItem
    /// and closes with true.
    /// </summary>
    public partial class CueEditorWindow : Window
    {
        private readonly TrackItem _track;
        private readonly BassAudioEngine _audioEngine = BassAudioEngine.Instance;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so its handler can write TxtPosition directly;
        /// it is stopped in OnClosed.
        /// </summary>
        private readonly DispatcherTimer _positionTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

        public CueEditorWindow(TrackItem track)
        {
            InitializeComponent();
            _track = track;
            TxtTrack.Text = string.IsNullOrWhiteSpace(track.Title) ? track.DisplayName : $"{track.Artist} - {track.Title}";
            TxtDuration.Text = "Duración: " + FormatMs(track.DurationMs);
            TxtCueIn.Text = FormatMs(track.CueInMs);
            TxtIntro.Text = FormatMs(track.IntroMs);
            TxtNext.Text = FormatMs(track.NextMs);
            TxtCueOut.Text = FormatMs(track.CueOutMs);

            _positionTimer.Tick += (s, e) => TxtPosition.Text = _audioEngine.IsAuditioning
                ? "🎧 Preescucha: " + FormatMs(_audioEngine.GetAuditionPositionMs())
                : "Preescucha detenida.";
            _positionTimer.Start();
        }

        /// <summary>
        /// Any Tag other than CueIn, Intro or Next maps to the CUE OUT box.
        /// </summary>
        private TextBox BoxFor(object sender) => ((FrameworkElement)sender).Tag switch
        {
            "CueIn" => TxtCueIn,
            "Intro" => TxtIntro,
            "Next" => TxtNext,
            _ => TxtCueOut
        };

        private void OnMarkClick(object sender, RoutedEventArgs e)
        {
            // Marking does nothing unless an audition is playing.
            if (_audioEngine.IsAuditioning)
                BoxFor(sender).Text = FormatMs(_audioEngine.GetAuditionPositionMs());
        }

        private void OnPlayFromClick(object sender, RoutedEventArgs e)
        {
            // An unreadable box starts nothing.
            if (TryParseMs(BoxFor(sender).Text, out double ms))
                _audioEngine.PlayAudition(_track.FilePath, ms, 0);
        }

        private void OnStopClick(object sender, RoutedEventArgs e)
        {
            _audioEngine.StopAudition();
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (!TryParseMs(TxtCueIn.Text, out double cueIn) || !TryParseMs(TxtIntro.Text, out double intro) ||
                !TryParseMs(TxtNext.Text, out double next) || !TryParseMs(TxtCueOut.Text, out double cueOut))
            {
                MessageBox.Show(this, "Formato de tiempo no válido. Use mm:ss.fff (por ejemplo 00:03.250).", "Editor CUE", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A zero CUE OUT skips this check; otherwise it must be later than CUE IN, so
            // 00:05.000 in with 00:03.000 out is refused.
            if (cueOut > 0 && cueOut <= cueIn)
            {
                MessageBox.Show(this, "El CUE OUT debe quedar después del CUE IN.", "Editor CUE", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var db = DatabaseService.Instance;
                // A track with Id 0 is stored first, so the cue update below has a stored track to
                // address.
                if (_track.Id == 0)
                    await db.UpsertTrackAsync(_track);
                var cues = new CuePoints { CueInMs = cueIn, IntroMs = intro, NextMs = next, CueOutMs = cueOut };
                // The stored waveform peaks are written back unchanged.
                await db.UpdateTrackCuePointsAsync(_track.Id, _track.FilePath, cues, await db.GetWaveformPeaksAsync(_track.Id, _track.FilePath));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudieron guardar los puntos CUE: " + ex.Message, "Editor CUE", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returns before touching the TrackItem, which keeps its old cues.
                return;
            }

            _track.CueInMs = cueIn;
            _track.IntroMs = intro;
            _track.NextMs = next;
            _track.CueOutMs = cueOut;
            // Setting DialogResult closes the modal window and returns true to the caller.
            DialogResult = true;
        }

        private static string FormatMs(double ms)
        {
            // Zero or negative shows as 00:00.000. Minutes come from TotalMinutes, so they can
            // pass 59: 63250 ms gives 01:03.250 and 3723000 ms gives 62:03.000.
            if (ms <= 0) return "00:00.000";
            var span = TimeSpan.FromMilliseconds(ms);
            return $"{(int)span.TotalMinutes:D2}:{span.Seconds:D2}.{span.Milliseconds:D3}";
        }

        private static bool TryParseMs(string text, out double ms)
        {
            ms = 0;
            // Exactly one colon is required, and seconds are read in the invariant culture, so the
            // decimal separator is a point. 01:03.250 becomes (60 + 3.25) × 1000 = 63250 ms; a
            // negative total returns false.
            var parts = text.Trim().Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int minutes) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                return false;
            ms = Math.Round((minutes * 60 + seconds) * 1000);
            return ms >= 0;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer and the audition so that neither outlives the window.
            _positionTimer.Stop();
            _audioEngine.StopAudition();
            base.OnClosed(e);
        }
    }
}
