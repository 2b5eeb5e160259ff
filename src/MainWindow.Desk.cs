/*
 * Handles the main window's operator commands. These cover the custom title bar and playlist files
 * (open, append, save, clear). They also cover adding files, streams, folders, time announcements,
 * commercial breaks, stop markers and silences to the queue, plus reordering and editing rows. The
 * rest are transport, live ducking, automation and clock controls. After a queue change, the
 * playlist manager recalculates air times from the time left on the current track, and then the
 * playout refreshes its next track, so that track is chosen from the final queue. Rotation rule
 * toggles change the shared rules object and save it without awaiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shared by the open and save dialogs, so lists load and save with the same extension.
        /// </summary>
        private const string PlaylistFileFilter = "Playlists almeRen (*.ebosslist)|*.ebosslist|Todos los archivos (*.*)|*.*";

        #region Window chrome
        private void OnTitleBarMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // PointToScreen gives device pixels; the system menu takes logical screen coordinates.
            var point = PointToScreen(e.GetPosition(this));
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            // For example, at 150% scaling a device point of 300,150 becomes 200,100.
            SystemCommands.ShowSystemMenu(this, new Point(point.X / dpi.DpiScaleX, point.Y / dpi.DpiScaleY));
        }

        private void OnTitleMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnTitleMaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            // Any state other than maximized, including minimized, becomes maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnTitleCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #region Playlist file
        private async void OnLoadPlaylistClick(object sender, RoutedEventArgs e)
        {
            await LoadPlaylistFromDialogAsync(replace: true);
        }

        private async void OnAppendPlaylistClick(object sender, RoutedEventArgs e)
        {
            await LoadPlaylistFromDialogAsync(replace: false);
        }

        /// <summary>
        /// Shared by the open and append commands; replace only changes the dialog title and is
        /// passed on to the playlist manager.
        /// </summary>
        private async Task LoadPlaylistFromDialogAsync(bool replace)
        {
            var dlg = new OpenFileDialog
            {
                Title = replace ? "Abrir lista de emisión" : "Anexar lista de emisión",
                Filter = PlaylistFileFilter,
                DefaultExt = ".ebosslist"
            };
            // Cancelling the dialog leaves the queue alone.
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                await _playlistManager.LoadPlaylistFromFileAsync(dlg.FileName, replace);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"No se pudo abrir la lista: {ex.Message}", "Lista de emisión", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs whether or not the load threw, so the option reflects the queue as it now
            // stands.
            UpdateDeleteOnPlayAvailability();
        }

        private void OnSavePlaylistClick(object sender, RoutedEventArgs e)
        {
            // The file name starts as the current list name.
            var dlg = new SaveFileDialog
            {
                Title = "Guardar lista de emisión",
                Filter = PlaylistFileFilter,
                DefaultExt = ".ebosslist",
                FileName = _playlistManager.CurrentPlaylistName
            };
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // The list name follows the file only if saving did not throw, so Mañana.ebosslist
                // names the list Mañana.
                _playlistManager.SavePlaylist(dlg.FileName);
                _playlistManager.SetPlaylistName(Path.GetFileNameWithoutExtension(dlg.FileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"No se pudo guardar la lista: {ex.Message}", "Lista de emisión", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void OnClearPlaylistClick(object sender, RoutedEventArgs e)
        {
            // An empty queue is left alone without asking.
            if (_playlistManager.Queue.Count == 0) return;
            var res = MessageBox.Show(this, "¿Deseas vaciar la lista de emisión?", "Vaciar lista", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res != MessageBoxResult.Yes) return;

            _playlistManager.Queue.Clear();
            // The name is reset too, so a later save does not offer the old list's name.
            _playlistManager.SetPlaylistName("Nueva Lista");
            UpdateDeleteOnPlayAvailability();
            await _playout.RefreshNextTrackAsync();
        }
        #endregion

        #region Items into the queue
        /// <summary>
        /// Adds an item at the end of the queue with its estimated air time, and refreshes the
        /// next track.
        /// </summary>
        private void QueueItem(PlaylistItem item)
        {
            _playlistManager.Queue.Add(item);
            // Air times are recomputed from what remains of the current track, because each row's
            // start depends on every row before it.
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            // Not awaited, so QueueItem stays synchronous for every handler that calls it.
            _ = _playout.RefreshNextTrackAsync();
            UpdateDeleteOnPlayAvailability();
        }

        private void OnAddAudioFilesClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Añadir archivos de audio a la lista",
                Filter = "Archivos de Audio (*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg)|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg|Todos los archivos (*.*)|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog(this) != true) return;

            foreach (var file in dlg.FileNames)
            {
                // Each chosen file is added one at a time, in the order the dialog returns them.
                AddSingleTrackToPlaylist(file);
            }
        }

        private async void OnAddInternetStreamClick(object sender, RoutedEventArgs e)
        {
            // Each Add call returns the control it creates, and its value is read after the dialog
            // closes.
            var prompt = new QueueItemPromptDialog("Añadir stream de Internet") { Owner = this };
            var txtUrl = prompt.AddText("URL del stream (http:// o https://):", "http://");
            var txtName = prompt.AddText("Nombre de la emisora:");
            var chkMeta = prompt.AddCheck("Leer títulos del stream (metadatos)", true);
            if (prompt.ShowDialog() != true) return;

            string url = txtUrl.Text.Trim();
            if (url.Length == 0 || url == "http://") return;

            // A blank name falls back to the URL itself.
            var station = new SavedStreamItem
            {
                Name = string.IsNullOrWhiteSpace(txtName.Text) ? url : txtName.Text.Trim(),
                StreamUrl = url,
                ReadMetadata = chkMeta.IsChecked == true
            };
            // The station is saved before the duration prompt, so it stays saved even if that
            // prompt is cancelled.
            await _db.SaveStreamStationAsync(station);
            // The stream library is reloaded only when it is the category on screen.
            if (_activeAudioCategory == RadioAudioCategory.Stream)
            {
                LoadStreamStationsLibraryAsync();
            }

            // The station is queued as the library queues a stream: for as long as the operator picks.
            var stream = station.ToTrackItem();
            // The duration picked in this dialog fills DurationMs, and so sets the air times of
            // the rows after it.
            var durationDlg = new StreamDurationPromptDialog(stream) { Owner = this };
            // Cancelling here queues nothing.
            if (durationDlg.ShowDialog() != true) return;

            QueueItem(new PlaylistItem
            {
                Title = stream.Title,
                Artist = stream.Artist,
                DurationMs = durationDlg.SelectedDurationMs,
                TargetPath = stream.FilePath,
                ItemType = PlaylistItemType.InternetStream,
                ReadStreamMetadata = stream.ReadStreamMetadata,
                CustomStreamName = stream.CustomStreamName,
                CustomBadge = "STREAM"
            });
        }

        private void OnAddRandomFileFromFolderClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Seleccionar carpeta para un tema aleatorio" };
            if (dlg.ShowDialog(this) != true) return;

            // The folder's own name becomes the label, so a folder ending in \Rock gives Rock.
            InsertFolderToQueue(dlg.FolderName, Path.GetFileName(dlg.FolderName));
        }

        private void OnAddTimeClick(object sender, RoutedEventArgs e)
        {
            QueueItem(new PlaylistItem { ItemType = PlaylistItemType.TimeAnnouncement, Title = "Locución de Hora Exacta", Artist = "Cabina", TargetPath = "[HORA]" });
        }

        private async void OnAddCommercialBlockToPlaylistClick(object sender, RoutedEventArgs e)
        {
            // Only commercial-type blocks are offered as breaks.
            var blocks = (await _db.GetAllCommercialBlocksAsync()).Where(b => b.BlockType == ScheduleBlockType.CommercialSpots).ToList();
            if (blocks.Count == 0)
            {
                MessageBox.Show(this, "No hay tandas comerciales creadas. Créalas en el tráfico comercial.", "Tanda comercial", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var prompt = new QueueItemPromptDialog("Añadir tanda comercial") { Owner = this };
            var list = prompt.AddList("Tanda a insertar en la lista:", blocks, nameof(CommercialBlock.Name));
            // A cancelled dialog or an empty selection queues nothing.
            if (prompt.ShowDialog() != true || list.SelectedItem is not CommercialBlock block) return;

            // The row stores only the block's Id and name; none of its spots are copied into the
            // queue.
            QueueItem(new PlaylistItem { ItemType = PlaylistItemType.CommercialBlock, CommercialBlockId = block.Id, Title = block.Name, Artist = "Tanda comercial" });
        }

        /// <summary>
        /// A stop marker row carries no title, path or duration.
        /// </summary>
        private void OnAddStopCommandClick(object sender, RoutedEventArgs e)
        {
            QueueItem(new PlaylistItem { ItemType = PlaylistItemType.StopMarker });
        }

        private void OnAddSilencePauseClick(object sender, RoutedEventArgs e)
        {
            var prompt = new QueueItemPromptDialog("Pausa de silencio") { Owner = this };
            var txtSeconds = prompt.AddText("Duración del silencio (segundos):", "5");
            if (prompt.ShowDialog() != true) return;

            // A comma is turned into a point before parsing in the invariant culture, so 2,5 and
            // 2.5 both give 2.5 seconds; zero, negative or non-numeric text is refused.
            if (!double.TryParse(txtSeconds.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds) || seconds <= 0)
            {
                MessageBox.Show(this, "Indica una duración en segundos mayor que cero.", "Pausa de silencio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Seconds become milliseconds, so 2.5 gives 2500.
            QueueItem(new PlaylistItem { ItemType = PlaylistItemType.PauseSilence, DurationMs = seconds * 1000 });
        }
        #endregion

        #region Queue editing
        private async void OnShufflePlaylistClick(object sender, RoutedEventArgs e)
        {
            // After the shuffle, air times and the next track are refreshed to follow the new
            // order.
            _playlistManager.ShuffleUpcoming();
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            await _playout.RefreshNextTrackAsync();
        }

        private async void OnMoveUpClick(object sender, RoutedEventArgs e)
        {
            await MoveSelectedAsync(-1);
        }

        private async void OnMoveDownClick(object sender, RoutedEventArgs e)
        {
            await MoveSelectedAsync(1);
        }

        private async Task MoveSelectedAsync(int offset)
        {
            if (DgPlaylist.SelectedItem is not PlaylistItem item || !_playlistManager.MoveItem(item, offset)) return;

            // The row is selected again and scrolled to, so the moved item stays selected and
            // visible.
            DgPlaylist.SelectedItem = item;
            DgPlaylist.ScrollIntoView(item);
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            await _playout.RefreshNextTrackAsync();
        }

        private async void OnRemoveTrackClick(object sender, RoutedEventArgs e)
        {
            var selected = DgPlaylist.SelectedItems.OfType<PlaylistItem>().ToList();
            // All selected rows are removed together; when none were removed, nothing is
            // recalculated.
            if (_playlistManager.RemoveItems(selected) == 0) return;

            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            UpdateDeleteOnPlayAvailability();
            await _playout.RefreshNextTrackAsync();
        }

        private async void OnPlaylistPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Handled stops the grid from also acting on the key, such as moving down a row on
                // Enter.
                e.Handled = true;
                // Delete reuses the remove command, so several selected rows go at once.
                OnRemoveTrackClick(sender, e);
            }
            else if (e.Key == Key.Enter && DgPlaylist.SelectedItem is PlaylistItem item)
            {
                e.Handled = true;
                await PlayPlaylistItemDirectAsync(item);
            }
        }

        private async void OnPlaylistPropertiesClick(object sender, RoutedEventArgs e)
        {
            if (DgPlaylist.SelectedItem is not PlaylistItem item) return;

            var prompt = new QueueItemPromptDialog("Propiedades del elemento") { Owner = this };
            prompt.AddText("Ruta / URL:", item.TargetPath, readOnly: true);
            var txtTitle = prompt.AddText("Título:", item.Title);
            var txtArtist = prompt.AddText("Artista:", item.Artist);
            // The duration is shown in seconds with at most one decimal, so 215400 ms shows 215.4.
            var txtDuration = prompt.AddText("Duración (segundos):", (item.DurationMs / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            var txtBadge = prompt.AddText("Etiqueta:", item.CustomBadge ?? string.Empty);
            if (prompt.ShowDialog() != true) return;

            item.Title = txtTitle.Text.Trim();
            item.Artist = txtArtist.Text.Trim();
            // An invalid or negative duration keeps the old one, while zero is accepted. Title and
            // artist are taken even when empty.
            if (double.TryParse(txtDuration.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds) && seconds >= 0)
            {
                item.DurationMs = seconds * 1000;
            }
            item.CustomBadge = txtBadge.Text.Trim();

            // Title and artist raise no change notification: the rows are read again.
            DgPlaylist.Items.Refresh();
            _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            await _playout.RefreshNextTrackAsync();
        }

        /// <summary>
        /// The audio file behind a queue row: a folder item's track on air or played, else the one
        /// prepared for it; other items their own path.
        /// </summary>
        private static string PlaylistItemFilePath(PlaylistItem item)
        {
            // When the chosen track is null, the row's TargetPath is used, so a folder row with
            // nothing prepared gives the folder path.
            var track = item.PlayState is ItemPlayState.OnAir or ItemPlayState.Played ? item.CurrentTrack : item.PreparedNextTrack;
            return track?.FilePath ?? item.TargetPath;
        }

        private void OnEditCuePlaylistClick(object sender, RoutedEventArgs e)
        {
            if (DgPlaylist.SelectedItem is PlaylistItem item)
            {
                OpenCueEditorForPath(PlaylistItemFilePath(item));
            }
        }

        private void OnPlaylistMiniShazamClick(object sender, RoutedEventArgs e)
        {
            if (DgPlaylist.SelectedItem is PlaylistItem item)
            {
                RunTrackMatchForFilePath(PlaylistItemFilePath(item));
            }
        }
        #endregion

        #region Playlist options
        private void OnLoopPlaylistChanged(object sender, RoutedEventArgs e)
        {
            // Ignored until _isWindowInitialized is set or while the box does not exist yet, so
            // events raised during XAML loading do not overwrite the saved rules.
            if (!_isWindowInitialized || ChkLoopPlaylist == null) return;

            _rotationEngine.Rules.LoopPlaylist = ChkLoopPlaylist.IsChecked == true;
            // Saved without awaiting, so the handler returns before the write finishes.
            _ = _db.SaveRotationRulesAsync(_rotationEngine.Rules);
        }

        private void OnDeleteOnPlayChanged(object sender, RoutedEventArgs e)
        {
            if (!_isWindowInitialized || ChkDeleteOnPlay == null) return;

            _rotationEngine.Rules.DeleteOnPlay = ChkDeleteOnPlay.IsChecked == true;
            _ = _db.SaveRotationRulesAsync(_rotationEngine.Rules);
            // The delete-on-play availability is then checked again against the new rule.
            UpdateDeleteOnPlayAvailability();
        }
        #endregion

        #region Transport
        private async void OnPlayClick(object sender, RoutedEventArgs e)
        {
            // A paused deck resumes (the engine's Pause toggles); otherwise the playout starts.
            if (_playout.IsPlaying && !_audioEngine.IsPlaying)
            {
                _audioEngine.Pause();
            }
            else
            {
                await _playout.StartPlayoutAsync();
            }
            // The badge is refreshed after either branch.
            UpdateOnAirBadgeState();
        }

        private void OnPauseClick(object sender, RoutedEventArgs e)
        {
            // Pausing with nothing playing does nothing; pressing again while paused resumes.
            if (!_playout.IsPlaying) return;

            _audioEngine.Pause();
            UpdateOnAirBadgeState();
        }

        private async void OnStopClick(object sender, RoutedEventArgs e)
        {
            await _playout.StopAsync();
            UpdateOnAirBadgeState();
        }

        private async void OnNextClick(object sender, RoutedEventArgs e)
        {
            // After skipping, the grid scrolls to the new on-air row.
            await _playout.TryPlayNextAsync();
            UpdateOnAirBadgeState();
            ScrollOnAirIntoView();
        }

        private void OnPlayoutAutoStopClick(object sender, RoutedEventArgs e)
        {
            _playout.AutoStopAfterCurrent = !_playout.AutoStopAfterCurrent;
            UpdateAutoStopUi();
        }

        private void OnTrackLoopClick(object sender, RoutedEventArgs e)
        {
            _playout.LoopCurrentTrack = !_playout.LoopCurrentTrack;
            UpdateTrackLoopUi();
        }
        #endregion

        #region Live ducking
        private void OnManualFadeToggleClick(object sender, RoutedEventArgs e)
        {
            // The slider's 0–100 value becomes a 0–1 level, so 40 gives 0.4.
            _audioEngine.ToggleManualDucking((float)(SldLiveDucking.Value / 100.0));
            if (_audioEngine.IsManualDuckingActive)
            {
                // Red while ducking is active; ClearValue returns the button to its styled
                // background.
                BtnManualFade.SetResourceReference(BackgroundProperty, "AccentRed");
            }
            else
            {
                BtnManualFade.ClearValue(BackgroundProperty);
            }
        }

        private void OnLiveDuckingSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Also raised while the XAML sets the slider's value, before the text exists.
            if (!_isWindowInitialized || TxtLiveDuckingValue == null) return;

            // The label rounds to a whole percent, so 37.6 shows 38%.
            TxtLiveDuckingValue.Text = $"{e.NewValue:0}%";
            // The level is sent whether or not ducking is active at the moment.
            _audioEngine.SetManualDuckingLevel((float)(e.NewValue / 100.0));
        }
        #endregion

        #region Automation
        private async void OnMenuToggleAutoDjClick(object sender, RoutedEventArgs e)
        {
            var rules = _rotationEngine.Rules;
            // Toggled in memory, mirrored in the menu and saved without awaiting. Only switching
            // on starts anything; switching off does not stop playback here.
            rules.AutoDjEnabled = !rules.AutoDjEnabled;
            ToggleAutoDj.IsChecked = rules.AutoDjEnabled;
            UpdateMenuExtrasUI();
            _ = _db.SaveRotationRulesAsync(rules);

            if (rules.AutoDjEnabled)
            {
                await EnsureAutoDjBufferAndStartAsync();
            }
        }

        private void OnMenuToggleAutoMixClick(object sender, RoutedEventArgs e)
        {
            var rules = _rotationEngine.Rules;
            rules.AutoMixEnabled = !rules.AutoMixEnabled;
            ToggleAutoMix.IsChecked = rules.AutoMixEnabled;
            UpdateMenuExtrasUI();
            _ = _db.SaveRotationRulesAsync(rules);
        }

        private void OnOpenAutoDjConfigClick(object sender, RoutedEventArgs e)
        {
            // Modal; the toggles are read back afterwards so the menu matches whatever the dialog
            // left in the rules.
            new AutoDjConfigWindow { Owner = this }.ShowDialog();

            ToggleAutoDj.IsChecked = _rotationEngine.Rules.AutoDjEnabled;
            ToggleAutoMix.IsChecked = _rotationEngine.Rules.AutoMixEnabled;
            UpdateMenuExtrasUI();
        }
        #endregion

        #region Display and clock
        private void OnMarqueeContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Marquees are measured again whenever their container changes size.
            UpdateAllMarquees();
        }

        private void OnTabChanged(object sender, RoutedEventArgs e)
        {
            // Raised while the XAML checks the first tab, before the tab contents exist.
            if (TabContentMain == null || TabContentEffects == null || TabContentInterconnect == null) return;

            // Each content panel is visible only while its tab button is checked; the others
            // collapse.
            TabContentMain.Visibility = TabBtnMain.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            TabContentEffects.Visibility = TabBtnEffects.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            TabContentInterconnect.Visibility = TabBtnInterconnect.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnOpenInterconnectTabClick(object sender, RoutedEventArgs e)
        {
            TabBtnInterconnect.IsChecked = true;
        }

        private void OnClockMouseDown(object sender, MouseButtonEventArgs e)
        {
            OnToggleClockFormatClick(sender, e);
        }

        private void OnToggleClockFormatClick(object sender, RoutedEventArgs e)
        {
            // The clock reads the format on its next tick.
            var branding = _brandingService.CurrentBranding;
            // Station name, slogan and frequency are passed back unchanged, and only the 24-hour
            // flag is flipped.
            _brandingService.UpdateBranding(branding.StationName, branding.StationSlogan, branding.Frequency, string.Empty, !branding.TimeFormat24H);
        }

        private async void OnSpeakTimeClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled while speaking so announcements cannot overlap. Speech runs
            // on a worker thread so the window stays responsive.
            BtnSpeakTime.IsEnabled = false;
            bool spoken = await Task.Run(() => _timeVoice.PlayTimeAnnouncement(DateTime.Now));
            BtnSpeakTime.IsEnabled = true;
            if (!spoken)
            {
                MessageBox.Show(this, "No se pudo locutar la hora: la síntesis de voz del sistema no está disponible.", "Locución de hora", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnDailyScheduleClockClick(object sender, RoutedEventArgs e)
        {
            // Opened modeless, so the main window stays usable while it is open.
            new DailyScheduleWindow { Owner = this }.Show();
        }
        #endregion
    }
}
