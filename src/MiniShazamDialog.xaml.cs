/*
 * Identifies a single audio file. On load the dialog fingerprints the file, sends the fingerprint
 * to the identification service and fills the artist, title and album boxes, which the user may
 * then edit. Apply reads those boxes, changes the file (tags and, if chosen, the name), and then
 * updates the library using the path the file step returned. The cover URL and local cover path
 * found by identification are kept in fields between the two steps, and one cancellation source,
 * cancelled when the window closes, stops pending work.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    /// <summary>
    /// TITAN TrackMatch for one file: identifies it by its acoustic fingerprint and, on Apply,
    /// writes the tags, renames the file "Artist - Title" and updates the library. The TrackItem
    /// passed in is updated, so the caller reads the new FilePath from it.
    /// </summary>
    public partial class MiniShazamDialog : Window
    {
        private readonly TrackItem _track;
        /// <summary>
        /// One cancellation source serves every operation for the dialog's lifetime; OnClosed
        /// cancels it, so a fingerprint extraction or query still running stops.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Starts as the track's own cover URL and is replaced when identification succeeds; Apply
        /// passes it on in both steps.
        /// </summary>
        private string _coverUrl = string.Empty;
        private string _localCoverPath = string.Empty;

        public MiniShazamDialog(TrackItem track)
        {
            InitializeComponent();
            _track = track;
            TxtFileName.Text = Path.GetFileName(track.FilePath);
            TxtArtist.Text = track.Artist;
            TxtTitle.Text = track.Title;
            TxtAlbum.Text = track.Album;
            _coverUrl = track.CoverArtUrl;
            // The check boxes start from the last saved choices, which Apply saves again.
            ChkWriteTags.IsChecked = AppStationSettings.GetMiniShazamWriteTags();
            ChkRename.IsChecked = AppStationSettings.GetMiniShazamAutoRenameDisk();
            // Identification starts as soon as the window loads, through the same handler as the
            // Identify button.
            Loaded += (s, e) => OnIdentifyClick(s, e);
        }

        /// <summary>The file-name rule the batch window shares (MiniShazamApiService).</summary>
        public static string SanitizeWindowsFileName(string name) => MiniShazamApiService.SanitizeWindowsFileName(name);

        private async void OnIdentifyClick(object sender, RoutedEventArgs e)
        {
            // The licence and demo-quota gate runs before any work, so a blocked user never
            // reaches fingerprinting.
            if (!LicenseService.Instance.IsPro && !AppStationSettings.CanUseTrackMatch())
            {
                new MiniShazamProModal { Owner = this }.ShowDialog();
                return;
            }

            // Disabled so that runs cannot overlap; the finally block re-enables it on every path,
            // including the early returns.
            BtnIdentify.IsEnabled = false;
            try
            {
                TxtStatus.Text = "Extrayendo huella acústica...";
                var fp = await TrackFingerprintService.Instance.ExtractFingerprintAsync(_track.FilePath, _cts.Token);
                if (!fp.Success)
                {
                    TxtStatus.Text = fp.ErrorMessage ?? "No se pudo leer el audio.";
                    return;
                }

                TxtStatus.Text = "Consultando TITAN TrackMatch...";
                // The hint is "Artist - Title" when the track has an artist; otherwise it is the
                // file name without its extension, so ".../01 Song.mp3" gives "01 Song".
                string hint = TagCleanerService.PurgeAsianCharacters(
                    !string.IsNullOrWhiteSpace(_track.Artist) ? _track.Artist + " - " + _track.Title : Path.GetFileNameWithoutExtension(_track.FilePath));
                var resp = await MiniShazamApiService.Instance.IdentifyTrackAsync(fp.Fingerprint, fp.DurationSeconds, hint, _track.Artist, _track.Title, _cts.Token);
                // Every early return here and above leaves the demo counter alone, so only
                // successful identifications use quota.
                if (resp == null || !resp.Success)
                {
                    TxtStatus.Text = resp?.ErrorMessage ?? "Sin coincidencia acústica.";
                    return;
                }

                // Blank artist or title results keep what the boxes already hold, but the album is
                // always replaced, even with an empty value.
                if (!string.IsNullOrWhiteSpace(resp.Artist)) TxtArtist.Text = TagCleanerService.PurgeAsianCharacters(resp.Artist);
                if (!string.IsNullOrWhiteSpace(resp.Title)) TxtTitle.Text = TagCleanerService.PurgeAsianCharacters(resp.Title);
                TxtAlbum.Text = TagCleanerService.PurgeAsianCharacters(resp.Album);
                _coverUrl = resp.CoverUrl;
                _localCoverPath = resp.LocalCoverPath;
                TxtStatus.Text = resp.IsSimulatedOrFallback ? "✅ Verificada por catálogo oficial." : "💎 Identificada mediante huella acústica.";

                // Registro consumo demo
                if (!LicenseService.Instance.IsPro)
                    AppStationSettings.IncrementTrackMatchDemoProcessedCount(1);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                BtnIdentify.IsEnabled = true;
            }
        }

        private async void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Values come from the text boxes, so manual edits apply, and so do values entered
            // without running identification.
            string artist = TxtArtist.Text.Trim(), title = TxtTitle.Text.Trim(), album = TxtAlbum.Text.Trim();
            if (artist.Length == 0 || title.Length == 0)
            {
                TxtStatus.Text = "Indique artista y título.";
                return;
            }

            bool writeTags = ChkWriteTags.IsChecked == true, rename = ChkRename.IsChecked == true;
            // The choices are saved before the file work, so they are kept even if that work
            // fails.
            AppStationSettings.SetMiniShazamWriteTags(writeTags);
            AppStationSettings.SetMiniShazamAutoRenameDisk(rename);
            BtnApply.IsEnabled = false;

            string newPath;
            try
            {
                // The file step runs first because it returns the file's path after any rename,
                // which the library update needs.
                newPath = await MiniShazamApiService.Instance.ApplyIdentificationToFileAsync(_track.FilePath, artist, title, album, _coverUrl, _localCoverPath, writeTags, rename);
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "No se pudo modificar el archivo: " + ex.Message;
                // Re-enabled so the user can retry after a failure.
                BtnApply.IsEnabled = true;
                return;
            }

            try
            {
                await MiniShazamApiService.Instance.ApplyIdentificationToLibraryAsync(_track, newPath, artist, title, album, _coverUrl);
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "No se pudo actualizar la fonoteca: " + ex.Message;
                BtnApply.IsEnabled = true;
                return;
            }

            // Reached only when both steps succeed. Setting DialogResult closes the dialog and
            // reports success, and the caller then reads the updated track.
            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancels any pending identification before the window is torn down.
            _cts.Cancel();
            base.OnClosed(e);
        }
    }
}
