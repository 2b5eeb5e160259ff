using System;
using System.IO;
using System.Linq;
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
        private readonly CancellationTokenSource _cts = new();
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
            ChkWriteTags.IsChecked = AppStationSettings.GetMiniShazamWriteTags();
            ChkRename.IsChecked = AppStationSettings.GetMiniShazamAutoRenameDisk();
            Loaded += (s, e) => OnIdentifyClick(s, e);
        }

        /// <summary>
        /// Replaces the characters Windows forbids in file names with '_' and trims the spaces and
        /// dots Windows drops from the end of a name.
        /// </summary>
        public static string SanitizeWindowsFileName(string name)
        {
            const string invalid = "<>:\"/\\|?*";
            string clean = new string((name ?? "").Select(c => c < 32 || invalid.IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
            return clean.Length > 0 ? clean : "_";
        }

        private async void OnIdentifyClick(object sender, RoutedEventArgs e)
        {
            if (!LicenseService.Instance.IsPro && !AppStationSettings.CanUseTrackMatch())
            {
                new MiniShazamProModal { Owner = this }.ShowDialog();
                return;
            }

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
                string hint = TagCleanerService.PurgeAsianCharacters(
                    !string.IsNullOrWhiteSpace(_track.Artist) ? _track.Artist + " - " + _track.Title : Path.GetFileNameWithoutExtension(_track.FilePath));
                var resp = await MiniShazamApiService.Instance.IdentifyTrackAsync(fp.Fingerprint, fp.DurationSeconds, hint, _track.Artist, _track.Title, _cts.Token);
                if (resp == null || !resp.Success)
                {
                    TxtStatus.Text = resp?.ErrorMessage ?? "Sin coincidencia acústica.";
                    return;
                }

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
            string artist = TxtArtist.Text.Trim(), title = TxtTitle.Text.Trim(), album = TxtAlbum.Text.Trim();
            if (artist.Length == 0 || title.Length == 0)
            {
                TxtStatus.Text = "Indique artista y título.";
                return;
            }

            bool writeTags = ChkWriteTags.IsChecked == true, rename = ChkRename.IsChecked == true;
            AppStationSettings.SetMiniShazamWriteTags(writeTags);
            AppStationSettings.SetMiniShazamAutoRenameDisk(rename);
            BtnApply.IsEnabled = false;

            string oldPath = _track.FilePath, newPath = oldPath;
            try
            {
                if (writeTags)
                {
                    string? cover = File.Exists(_localCoverPath) ? _localCoverPath
                        : await CoverArtService.Instance.GetCoverArtPathForTrackAsync(artist, title, oldPath, _coverUrl);
                    new FileInfo(oldPath).IsReadOnly = false;
                    TagLib.Id3v2.Tag.DefaultVersion = 3;
                    TagLib.Id3v2.Tag.ForceDefaultVersion = true;
                    using var tagFile = TagLib.File.Create(oldPath);
                    tagFile.Tag.Title = title;
                    tagFile.Tag.Performers = new[] { artist };
                    tagFile.Tag.AlbumArtists = new[] { artist };
                    tagFile.Tag.Album = album;
                    if ((tagFile.Tag.Pictures == null || tagFile.Tag.Pictures.Length == 0) && File.Exists(cover))
                        tagFile.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(cover) { Type = TagLib.PictureType.FrontCover, Description = "Cover" } };
                    tagFile.Save();
                }

                if (rename)
                {
                    string dir = Path.GetDirectoryName(oldPath) ?? "", ext = Path.GetExtension(oldPath);
                    string baseName = $"{SanitizeWindowsFileName(artist)} - {SanitizeWindowsFileName(title)}";
                    newPath = Path.Combine(dir, baseName + ext);
                    for (int n = 1; File.Exists(newPath) && !newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase); n++)
                        newPath = Path.Combine(dir, $"{baseName} ({n}){ext}");
                    if (!newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase))
                        File.Move(oldPath, newPath);
                    else
                        newPath = oldPath;
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "No se pudo modificar el archivo: " + ex.Message;
                BtnApply.IsEnabled = true;
                return;
            }

            try
            {
                var db = DatabaseService.Instance;
                var inDb = await db.GetTrackByPathAsync(oldPath);
                if (inDb != null)
                    await db.UpdateTrackIdentificationAsync(inDb.Id, oldPath, newPath, artist, title, album, _coverUrl);

                _track.FilePath = newPath;
                _track.FileName = Path.GetFileName(newPath);
                _track.Artist = artist;
                _track.Title = title;
                _track.Album = album;
                _track.CoverArtUrl = _coverUrl;
                if (inDb == null)
                    await db.UpsertTrackAsync(_track);
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "No se pudo actualizar la fonoteca: " + ex.Message;
                BtnApply.IsEnabled = true;
                return;
            }

            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            _cts.Cancel();
            base.OnClosed(e);
        }
    }
}
