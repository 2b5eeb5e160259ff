/*
 * Sets up the main window's chrome, the library folder tree, the cartwall pads, the scheduler
 * driven by the clock, the branding, licence, streaming and DSP footer, and the on-air deck
 * display. The setup methods subscribe to service events and pass each one through
 * Dispatcher.BeginInvoke, so the display methods always run on the UI thread. The on-air track's
 * start time and cover path are kept in shared fields until AddToHistory moves the track into the
 * history, and the async cover lookups check those fields to drop results that arrive too late.
 * The clock ticks twice a second to redraw the time and the upcoming-event notice, and at most
 * once per minute it refreshes today's blocks and fires the blocks that are due.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// AddToHistory drops the oldest rows once the history grows past this count.
        /// </summary>
        private const int HistoryMaxRows = 100;
        /// <summary>
        /// The cartwall always shows at least this many pads, even when the folder holds fewer
        /// files or none.
        /// </summary>
        private const int CartwallMinSlots = 24;
        /// <summary>
        /// Sets the window for the upcoming notice: at 10:52 a block at 11:00 is eight minutes away
        /// and is shown, while a block at 11:05 stays hidden until 10:55.
        /// </summary>
        private const int UpcomingNoticeMinutes = 10;

        /// <summary>
        /// Built once and frozen, so one instance can serve every cover image, and every cover slot
        /// falls back to it.
        /// </summary>
        private static readonly ImageSource CoverPlaceholder = CreateCoverPlaceholder();

        /// <summary>
        /// Set in ShowOnAirState when a track goes on air; AddToHistory formats it as the row's
        /// time when that track leaves.
        /// </summary>
        private DateTime _currentOnAirSince;
        /// <summary>
        /// Reset to empty on each track change, so a track whose cover lookup has not finished goes
        /// into the history without a cover.
        /// </summary>
        private string _currentOnAirCoverPath = string.Empty;
        /// <summary>
        /// Holds the key of the last next-cover request; it starts as null, so the first call
        /// always runs, even with no next track (whose key is empty).
        /// </summary>
        private string? _nextCoverKey;

        #region Window

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Function keys drive the on-air transport from anywhere in the window; they type
            // nothing, so a focused text box is not disturbed.
            switch (e.Key)
            {
                case Key.F5: OnPlayClick(sender, e); break;
                case Key.F6: OnPauseClick(sender, e); break;
                case Key.F7: OnStopClick(sender, e); break;
                case Key.F8: OnNextClick(sender, e); break;
                // Any other key returns before Handled is set and keeps its normal routing.
                default: return;
            }
            // Marking the event handled stops further handlers from also acting on the function
            // key.
            e.Handled = true;
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            UpdateWindowStateUI();
        }

        private void UpdateWindowStateUI()
        {
            // Also called from OnWindowStateChanged, so the margin, glyph and tooltip follow every
            // change of state.
            bool maximized = WindowState == WindowState.Maximized;
            // With WindowChrome a maximized window reaches past the screen by its frame, so the
            // content is inset by that much.
            RootMainGrid.Margin = maximized ? new Thickness(7) : new Thickness(0);
            // The glyph and tooltip always offer the opposite of the current state: restore while
            // maximized, maximize otherwise.
            PathMaximizeRestore.Data = Geometry.Parse(maximized ? "M2,0 H10 V8 M0,2 H8 V10 H0 Z" : "M0,0 H10 V10 H0 Z");
            BtnTitleMaximizeRestore.ToolTip = maximized ? "Restaurar" : "Maximizar";
        }

        #endregion

        #region Library tree

        /// <summary>
        /// A folder node: Tag holds the path (or "STREAM_ROOT"), one "Cargando..." child is
        /// replaced by the real content when the node is expanded (OnFolderTreeItemExpanded).
        /// Every folder gets the context menu of AddTreeExplorerActionButtons; the root node also
        /// shows its action buttons right of the name.
        /// </summary>
        private TreeViewItem CreateFolderTreeItem(string header, string path, bool isRoot)
        {
            // One appearance object is shared by the action buttons and the name, so both use the
            // same font family.
            var appearance = new TreeHeaderAppearance();
            var item = new TreeViewItem { Tag = path, HorizontalContentAlignment = HorizontalAlignment.Stretch };

            AddTreeExplorerActionButtons(item, path, appearance);
            // The action buttons are read back from Header, where AddTreeExplorerActionButtons put
            // them. Header is then cleared, because a WPF element can have only one logical
            // parent, so they must be detached before the dock panel takes them. Non-root folders
            // drop these buttons and keep only the context menu.
            var actions = item.Header as UIElement;
            item.Header = null;

            var name = new TextBlock
            {
                Text = header,
                FontSize = isRoot ? 12.5 : 11.5,
                FontWeight = isRoot ? FontWeights.SemiBold : FontWeights.Normal,
                FontFamily = new FontFamily(appearance.FontFamily),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 4, 1)
            };
            // A resource reference, unlike a fixed brush, makes the name follow a theme change.
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

            var headerPanel = new DockPanel();
            if (isRoot && actions != null)
            {
                // The buttons are docked right before the name is added, because the last child of
                // a DockPanel fills the remaining width, so a long name gets trimmed rather than
                // pushing the buttons away.
                DockPanel.SetDock(actions, Dock.Right);
                headerPanel.Children.Add(actions);
            }
            headerPanel.Children.Add(name);
            item.Header = headerPanel;

            // The stream root gets no tooltip, no set-root menu and no placeholder child, so it
            // has nothing to expand.
            if (path == "STREAM_ROOT") return item;

            name.ToolTip = path;
            // "Right-click any folder to add it to the broadcast or set it as the root folder"
            // (OnExplorePcClick).
            if (item.ContextMenu != null && !isRoot)
            {
                var miSetRoot = new MenuItem { Header = "Fijar como carpeta raíz" };
                miSetRoot.Click += (s, ev) =>
                {
                    // The choice is stored for the active category and the tree is rebuilt with
                    // that folder as its single root.
                    AppStationSettings.SetCategoryFolder(_activeAudioCategory, path);
                    LoadFolderTree(path);
                };
                item.ContextMenu.Items.Add(miSetRoot);
            }
            // The placeholder child makes WPF show the expander arrow before any real content has
            // been read.
            item.Items.Add(new TreeViewItem { Header = "Cargando..." });
            return item;
        }

        /// <summary>
        /// Shows one root node for the folder; its content loads when it is opened, and its tracks
        /// are listed when it is selected.
        /// </summary>
        private void LoadFolderTree(string rootFolder)
        {
            // The tree is cleared and the root is recorded even when the folder is missing; in
            // that case the tree stays empty.
            TreeMusicFolders.Items.Clear();
            _currentMusicRootFolder = rootFolder;

            if (!string.IsNullOrWhiteSpace(rootFolder) && Directory.Exists(rootFolder))
            {
                // Trailing separators are trimmed so that "D:\Music\" gives "Music". A drive root
                // such as "D:\" gives an empty name, and the full path is shown instead.
                string name = Path.GetFileName(rootFolder.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(name)) name = rootFolder;
                TreeMusicFolders.Items.Add(CreateFolderTreeItem($"📁 {name}", rootFolder, isRoot: true));
            }
            UpdateCategoryFolderDisplay();
        }

        private void InitFolderTree()
        {
            // Unlike a category change, the start leaves the library grid alone when no folder is
            // set, so LoadLibraryInitial can fill it.
            string folder = AppStationSettings.GetCategoryFolder(_activeAudioCategory);
            // When the folder is missing, only the folder label is refreshed and the tree is not
            // touched.
            if (Directory.Exists(folder))
            {
                LoadFolderTree(folder);
            }
            else
            {
                UpdateCategoryFolderDisplay();
            }
        }

        private void UpdateCategoryFolderDisplay()
        {
            bool isEs = LocalizationService.Instance.IsSpanish;
            // The stream category has no folder, so the label says where stations are kept and
            // shows no tooltip.
            if (_activeAudioCategory == RadioAudioCategory.Stream)
            {
                TxtCategoryFolderLabel.Text = isEs ? "Emisoras:" : "Stations:";
                TxtCurrentCategoryFolderPath.Text = isEs ? "guardadas en la fonoteca" : "saved in the library";
                TxtCurrentCategoryFolderPath.ToolTip = null;
                return;
            }

            string folder = AppStationSettings.GetCategoryFolder(_activeAudioCategory);
            TxtCategoryFolderLabel.Text = isEs ? "Carpeta:" : "Folder:";
            // The folder is read again from the settings, so the label shows the stored setting
            // even if the tree was built from another path. A missing folder shows a notice with
            // no tooltip.
            TxtCurrentCategoryFolderPath.Text = Directory.Exists(folder) ? folder : (isEs ? "(sin carpeta asignada)" : "(no folder set)");
            TxtCurrentCategoryFolderPath.ToolTip = Directory.Exists(folder) ? folder : null;
        }

        private void UpdateDeleteOnPlayAvailability()
        {
            // Delete-on-play only applies while no folder is queued (PlayPlaylistItemDirectAsync).
            bool available = !_playlistManager.HasFoldersInQueue();
            // The checkbox is only disabled here, not unchecked, so its previous value stays.
            ChkDeleteOnPlay.IsEnabled = available;
            ChkDeleteOnPlay.ToolTip = available
                ? "Quita de la lista cada tema cuando sale al aire"
                : "No disponible mientras la lista contiene carpetas";
        }

        #endregion

        #region Cartwall

        /// <summary>
        /// One pad per audio file in the category's folder (LocalApplicationData/alreTia/cartwall/
        /// {category}), in name order; a click plays it over the programme. Empty pads fill the
        /// grid and say where the files go.
        /// </summary>
        private void LoadCartwallSlots(string category)
        {
            CartwallGrid.Children.Clear();
            bool isEs = LocalizationService.Instance.IsSpanish;
            // Each category has its own folder under the user's local application data.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "cartwall", category);

            var files = new List<string>();
            try
            {
                // The folder is created so the path in the empty pads' tooltip exists. Any IO
                // failure is swallowed and leaves the list empty, so the grid then shows only
                // empty pads.
                Directory.CreateDirectory(folder);
                files = Directory.GetFiles(folder)
                    .Where(f => _audioExtensions.Contains(Path.GetExtension(f)))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch { }

            // Rounds the pad count up to a whole row of six, with a floor of CartwallMinSlots. For
            // example, 25 files give (25+5)/6*6 = 30 pads, 40 files give 42, and 10 files give 24.
            int slots = Math.Max(CartwallMinSlots, (files.Count + 5) / 6 * 6);
            for (int i = 0; i < slots; i++)
            {
                // TryFindResource returns null when the style is missing, and the pad then keeps
                // the default button look.
                var pad = new Button { Margin = new Thickness(4), MinHeight = 56, Style = TryFindResource("NavButtonStyle") as Style };
                if (i < files.Count)
                {
                    // Copied into a local so each pad's click handler captures its own file, not
                    // the loop index.
                    string file = files[i];
                    pad.Content = new TextBlock { Text = Path.GetFileNameWithoutExtension(file), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold };
                    pad.ToolTip = file;
                    pad.Click += (s, e) => _audioEngine.PlayInstantSoundEffect(file);
                }
                else
                {
                    pad.Content = isEs ? "(vacío)" : "(empty)";
                    pad.Opacity = 0.5;
                    // Empty pads have no click handler; their tooltip names the folder to copy
                    // files into.
                    pad.ToolTip = (isEs ? "Copia los audios de esta categoría en:\n" : "Copy this category's audio files into:\n") + folder;
                }
                CartwallGrid.Children.Add(pad);
            }
        }

        #endregion

        #region Clock and schedule

        private void SetupClock()
        {
            // A half-second interval keeps the seconds display from lagging up to a full second
            // behind the real time.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _clockTimer.Tick += OnClockTick;
            _clockTimer.Start();
            // An immediate tick fills the clock and the notice before the first timer interval
            // ends.
            OnClockTick(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the time and, once a minute, fires the scheduled events due now: commercial breaks
        /// through the playout, musical clocks and playlist files through MusicalClockService.
        /// </summary>
        private async void OnClockTick(object? sender, EventArgs e)
        {
            var now = DateTime.Now;
            // The 12- or 24-hour format is read from the current branding on every tick, so a
            // branding change applies within half a second.
            TxtClock.Text = now.ToString(_brandingService.CurrentBranding.TimeFormat24H ? "HH:mm:ss" : "hh:mm:ss tt");
            UpdateUpcomingEventNotice(now);

            // The minute is taken before the awaits, so a slow check is not started twice.
            if (now.Minute == _lastCommercialCheckMinute) return;
            // Only the minute number is compared, so the schedule is checked once each time the
            // minute changes, however many ticks fall within it.
            _lastCommercialCheckMinute = now.Minute;

            try
            {
                // The daily list is refetched at most once a minute. It feeds only the upcoming
                // notice; whether a block fires is decided by CheckScheduledBlocksAsync.
                if (now - _lastDailyBlocksFetch >= TimeSpan.FromMinutes(1))
                {
                    _lastDailyBlocksFetch = now;
                    // Keeps the active blocks whose day mask includes today's bit.
                    int todayBit = CommercialSpot.GetDayBit(now.DayOfWeek);
                    _cachedDailyBlocks = (await _db.GetAllCommercialBlocksAsync())
                        .Where(b => b.IsActive && (b.DaysMask & todayBit) != 0)
                        .ToList();
                }

                foreach (var block in await CommercialTrafficService.Instance.CheckScheduledBlocksAsync(now))
                {
                    // An event already fired in this minute (the clock stepped back) is not fired
                    // again.
                    if (block.Name == _lastTriggeredEventName && StartOfMinute(_lastEventTriggeredTime) == StartOfMinute(now)) continue;
                    // The name and time are recorded before the await, so the notice shows the
                    // event as on air during the same minute.
                    _lastTriggeredEventName = block.Name;
                    _lastEventTriggeredTime = now;

                    // Commercial spot blocks go through the playout; every other block type goes
                    // to MusicalClockService.
                    if (block.BlockType == ScheduleBlockType.CommercialSpots)
                    {
                        await _playout.TriggerCommercialBlockAsync(block);
                    }
                    else
                    {
                        await MusicalClockService.Instance.ExecuteScheduledBlockAsync(block);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the fetch or in firing is only logged. The minute is already marked
                // as checked, so that minute's events are not retried.
                Debug.WriteLine($"[MainWindow] Programación no ejecutada: {ex.Message}");
            }
        }

        /// <summary>
        /// The event firing now, or the next one today within UpcomingNoticeMinutes, with its time
        /// left; hidden otherwise.
        /// </summary>
        private void UpdateUpcomingEventNotice(DateTime now)
        {
            // During the minute an event fired, the notice shows it as on air instead of the next
            // event.
            if (!string.IsNullOrEmpty(_lastTriggeredEventName) && StartOfMinute(_lastEventTriggeredTime) == StartOfMinute(now))
            {
                TxtUpcomingIcon.Text = "▶";
                TxtUpcomingEventNotice.Text = $"En emisión: {_lastTriggeredEventName}";
                BorderUpcomingEvent.Visibility = Visibility.Visible;
                return;
            }

            // For an empty list FirstOrDefault returns a default tuple with a null Block, which
            // the check below treats as nothing upcoming.
            var upcoming = _cachedDailyBlocks
                .Select(b => (Block: b, At: NextOccurrenceToday(b, now)))
                .Where(x => x.At > now && x.At - now <= TimeSpan.FromMinutes(UpcomingNoticeMinutes))
                .OrderBy(x => x.At)
                .FirstOrDefault();
            if (upcoming.Block == null || upcoming.At == null)
            {
                BorderUpcomingEvent.Visibility = Visibility.Collapsed;
                return;
            }

            TxtUpcomingIcon.Text = upcoming.Block.BlockType switch
            {
                ScheduleBlockType.CommercialSpots => "💰",
                ScheduleBlockType.MusicalClock => "🎵",
                _ => "📂"
            };
            // With now at 10:52:30 and a block at 11:00, this reads "… a las 11:00 (en 07:30)".
            TxtUpcomingEventNotice.Text = $"{upcoming.Block.Name} a las {upcoming.At.Value:HH:mm} (en {upcoming.At.Value - now:mm\\:ss})";
            BorderUpcomingEvent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// When the block fires next today, as CheckScheduledBlocksAsync matches it: at its minute
        /// of every hour, or at its trigger time's hour and minute.
        /// </summary>
        private static DateTime? NextOccurrenceToday(CommercialBlock block, DateTime now)
        {
            var thisMinute = StartOfMinute(now);
            DateTime at;
            // An offset from 0 to 59 means the block fires every hour at that minute. With offset
            // 15 at 10:20, 10:15 has passed, so the result is 11:15. At 23:20 the result rolls
            // over to 00:15 the next day, which the date check turns into null.
            if (block.MinuteOffset >= 0 && block.MinuteOffset < 60)
            {
                at = now.Date.AddHours(now.Hour).AddMinutes(block.MinuteOffset);
                if (at < thisMinute) at = at.AddHours(1);
            }
            else if (TimeSpan.TryParse(block.TriggerTime, CultureInfo.InvariantCulture, out var time))
            {
                // Seconds in the trigger time are dropped, so the block is matched by hour and
                // minute only.
                at = StartOfMinute(now.Date + time);
            }
            else
            {
                return null;
            }
            // A time already past or on another day gives null. The current minute still counts
            // here, and the notice's own later-than-now filter then drops it.
            return at >= thisMinute && at.Date == now.Date ? at : null;
        }

        /// <summary>
        /// Clearing the seconds and sub-second ticks lets two times be compared by minute. The Kind
        /// becomes Unspecified, but DateTime comparison ignores Kind.
        /// </summary>
        private static DateTime StartOfMinute(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);

        #endregion

        #region Branding, licence and footer

        private void SetupBrandingAndLicense()
        {
            ShowBranding(_brandingService.CurrentBranding);
            // Branding changes may come from any thread, so they are queued onto the dispatcher.
            _brandingService.OnBrandingChanged += b => Dispatcher.BeginInvoke(() => ShowBranding(b));

            ShowLicense(_licenseService.CurrentLicense);
            // A licence change also refreshes the DSP footer, because its "trial ended" state
            // depends on IsPro.
            _licenseService.OnLicenseChanged += l => Dispatcher.BeginInvoke(() =>
            {
                ShowLicense(l);
                UpdateDspFooterStatus();
            });

            // With no version the footer shows v1.0.0. An undefined Build is -1, which is clamped
            // to 0.
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            TxtFooterVersion.Text = $"v{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }

        private void ShowBranding(StationBranding branding)
        {
            TxtStationName.Text = branding.StationName;
            TxtFrequency.Text = branding.Frequency;
            // The frequency badge is hidden when the branding has no frequency.
            BadgeFrequency.Visibility = string.IsNullOrWhiteSpace(branding.Frequency) ? Visibility.Collapsed : Visibility.Visible;
            TxtStationSlogan.Text = branding.StationSlogan;
            // A missing or unreadable logo leaves the image with no source, so it shows nothing.
            ImgStationLogo.Source = LoadImageFile(branding.LogoPath);
        }

        private void ShowLicense(LicenseInfo license)
        {
            TxtLicenseBadge.Text = license.StatusBadge;
            // The dot is green for a Pro licence and amber otherwise.
            DotLicense.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, license.IsPro ? "AccentGreen" : "AccentAmber");
            BadgeLicense.ToolTip = license.FormattedStatusText;

            // A perpetual licence whose updates plan ended before this build is told so once.
            if (!_updatesWarningShown && !string.IsNullOrEmpty(license.UpdatesWarningMessage))
            {
                // The flag is set before the modal box opens, so a later licence change does not
                // show the warning again while this window lives.
                _updatesWarningShown = true;
                MessageBox.Show(this, license.UpdatesWarningMessage, "Plan de actualizaciones", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SetupMultiStreamingStatusIndicator()
        {
            var streaming = MultiStreamingService.Instance;
            ShowStreamingStatus(streaming.ActiveEncodersCount);
            // The count change may come from a streaming thread and is marshalled before the dot
            // and text are redrawn.
            streaming.OnActiveEncodersCountChanged += count => Dispatcher.BeginInvoke(() => ShowStreamingStatus(count));
        }

        private void ShowStreamingStatus(int activeEncoders)
        {
            if (activeEncoders > 0)
            {
                DotNativeStreamingStatus.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentGreen");
                TxtNativeStreamingStatus.Text = activeEncoders == 1 ? "Streaming: 1 emisor activo" : $"Streaming: {activeEncoders} emisores activos";
            }
            else
            {
                // A fixed gray brush replaces the earlier resource reference, so the dot no longer
                // follows the theme while it is off.
                DotNativeStreamingStatus.Fill = Brushes.Gray;
                TxtNativeStreamingStatus.Text = "Streaming: apagado";
            }
        }

        private void SetupDspMasterStatusIndicator()
        {
            var dsp = DspMasterProcessor.Instance;
            // The processor raises these from its trial timer; the expiry notice is shown here
            // since the DSP rack may be closed.
            dsp.OnDspStateChanged += _ => Dispatcher.BeginInvoke(UpdateDspFooterStatus);
            dsp.OnTrialTick += _ => Dispatcher.BeginInvoke(UpdateDspFooterStatus);
            dsp.OnTrialExpired += () => Dispatcher.BeginInvoke(() =>
            {
                UpdateDspFooterStatus();
                // The dialog is modal and owned by this window, so it is centred on it and blocks
                // input until it is closed.
                new DspTrialExpiredDialog { Owner = this }.ShowDialog();
            });
            UpdateDspFooterStatus();
        }

        private void UpdateDspFooterStatus()
        {
            var dsp = DspMasterProcessor.Instance;
            bool isEs = LocalizationService.Instance.IsSpanish;
            string state;
            string? accent = null;

            // A running trial is checked first, so an enabled processor in trial shows the
            // countdown instead of "on".
            if (dsp.IsEnabled && dsp.IsTrialRunning)
            {
                var left = dsp.TrialRemaining;
                // The days are shown apart because the hh specifier covers only the hours part: 2
                // days 3 h 4 min 5 s reads "prueba 2d 03:04:05".
                state = $"{(isEs ? "prueba" : "trial")} {(int)left.TotalDays}d {left:hh\\:mm\\:ss}";
                accent = "AccentAmber";
            }
            else if (dsp.IsEnabled)
            {
                state = isEs ? "activo" : "on";
                accent = "AccentGreen";
            }
            else if (!_licenseService.IsPro && dsp.TrialRemaining <= TimeSpan.Zero)
            {
                state = isEs ? "prueba terminada" : "trial ended";
            }
            else
            {
                state = isEs ? "apagado" : "off";
            }

            TxtDspStatus.Text = $"DSP: {state}";
            TxtDspStatus.ToolTip = dsp.PresetName;
            // With no accent the dot gets a fixed gray brush instead of a theme resource.
            if (accent != null) DotDspStatus.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, accent);
            else DotDspStatus.Fill = Brushes.Gray;
        }

        #endregion

        #region On-air display

        private void SetupAudioEngineEvents()
        {
            // Engine and playout events arrive on timer and pool threads; the display follows on
            // the UI thread.
            _audioEngine.OnPlaybackProgress += (deck, posMs, lenMs) =>
            {
                // Progress from the other deck is filtered out on the sending thread, before
                // anything is queued to the UI.
                if (deck != _audioEngine.CurrentOnAirDeck) return;
                Dispatcher.BeginInvoke(() => ShowPlaybackProgress(posMs, lenMs));
            };
            _audioEngine.OnMasterVuLevels += (left, right) => Dispatcher.BeginInvoke(() =>
            {
                PbVuLeft.Value = left;
                PbVuRight.Value = right;
            });
            _audioEngine.OnStreamMetadataChanged += (track, artist, title) => Dispatcher.BeginInvoke(() => ShowStreamMetadata(track, artist, title));
            _playout.OnAirStateChanged += (current, next) => Dispatcher.BeginInvoke(() => ShowOnAirState(current, next));
            // A queue edit can change the next track; ShowNextCover's key check skips the lookup
            // when the next track has not changed.
            _playlistManager.OnQueueModified += () => Dispatcher.BeginInvoke(() => ShowNextCover(_playout.NextTrack));
        }

        private void ShowPlaybackProgress(double posMs, double lenMs)
        {
            TxtTimeElapsed.Text = FormatTime(posMs);
            TxtTimeTotal.Text = FormatTime(lenMs);
            // The remaining time is clamped to zero, so a position past the length never shows a
            // negative value.
            TxtTimeRemaining.Text = "-" + FormatTime(Math.Max(0, lenMs - posMs));
            OnAirWaveform.SetProgress(posMs, lenMs);

            // The queue's air times follow the on-air position about once a second (25 ticks of
            // the engine's 40 ms meter).
            if (++_airTimeRecalcThrottle >= 25)
            {
                _airTimeRecalcThrottle = 0;
                _playlistManager.RecalculateAirTimes(_playout.CurrentTrackRemainingMs);
            }
        }

        /// <summary>
        /// Under an hour the time shows as mm:ss; 3,725,000 ms shows as 1:02:05.
        /// </summary>
        private static string FormatTime(double ms) => TimeSpan.FromMilliseconds(ms).ToString(ms >= 3600000 ? @"h\:mm\:ss" : @"mm\:ss");

        /// <summary>
        /// A new track on air (or none): the one that left goes to the history, the on-air deck
        /// shows the new one with its waveform and cover, the next deck the next track.
        /// </summary>
        private void ShowOnAirState(TrackItem? current, TrackItem? next)
        {
            // The check is by reference, so a repeated notice for the same track object adds no
            // history row and only refreshes the headers and the next deck.
            if (current != _currentOnAirTrack)
            {
                // The track that is leaving goes into the history before the fields are
                // overwritten, because AddToHistory reads its start time and cover path from them.
                if (_currentOnAirTrack != null) AddToHistory(_currentOnAirTrack);
                _currentOnAirTrack = current;
                _currentOnAirSince = DateTime.Now;
                _currentOnAirCoverPath = string.Empty;
                // The placeholder stays until the cover lookup for the new track returns a result.
                ImgOnAirCover.Source = CoverPlaceholder;

                if (current == null)
                {
                    OnAirWaveform.Clear();
                    ShowPlaybackProgress(0, 0);
                    PbVuLeft.Value = 0;
                    PbVuRight.Value = 0;
                }
                else
                {
                    _currentArtist = current.Artist;
                    _currentTitle = current.Title;
                    TxtOnAirArtist.Text = _currentArtist;
                    TxtOnAirTitle.Text = _currentTitle;
                    ShowPlaybackProgress(0, current.DurationMs);
                    // The waveform loads in the background and its task is not awaited, so the
                    // deck updates at once.
                    _ = OnAirWaveform.LoadTrackAsync(current.FilePath, current.Id);
                    // For a file track, the track itself is both the on-air owner and the lookup
                    // subject.
                    ShowOnAirCover(current, current);
                }
            }

            // Idle texts when nothing is on air, the next-track deck, marquees and buttons.
            UpdateLocalizedPlayoutHeaderTexts();
            UpdateOnAirBadgeState();
            ShowNextCover(next);
        }

        private void ShowStreamMetadata(TrackItem track, string artist, string title)
        {
            // Metadata for a track that is no longer on air is ignored.
            if (track != _currentOnAirTrack) return;
            _currentArtist = artist;
            _currentTitle = title;
            TxtOnAirArtist.Text = artist;
            TxtOnAirTitle.Text = title;
            // New text can be longer or shorter than the old, so the marquees are measured again.
            UpdateAllMarquees();
            // The lookup uses a new item carrying the stream's current artist and title, so the
            // cover matches the song being played, while the on-air check still uses the stream
            // track.
            ShowOnAirCover(track, new TrackItem { Artist = artist, Title = title, FilePath = track.FilePath, IsInternetStream = true });
        }

        private async void ShowOnAirCover(TrackItem onAir, TrackItem lookup)
        {
            string? cover = await FindCoverPathAsync(lookup);
            // No cover leaves the placeholder. A result for a track that has since left the air is
            // dropped, so it cannot overwrite the new track's cover.
            if (cover == null || _currentOnAirTrack != onAir) return;
            _currentOnAirCoverPath = cover;
            // The path is stored even when the image fails to load; in that case the placeholder
            // is shown.
            ImgOnAirCover.Source = LoadImageFile(cover) ?? CoverPlaceholder;
        }

        private async void ShowNextCover(TrackItem? next)
        {
            // The key pairs the path with the title, so a stream whose title changes gets a new
            // lookup. No next track gives an empty key.
            string key = next == null ? string.Empty : next.FilePath + "|" + next.Title;
            if (key == _nextCoverKey) return;
            _nextCoverKey = key;
            // Both next-cover images show the placeholder while the lookup runs.
            ImgNextCover.Source = CoverPlaceholder;
            ImgNextCoverCompact.Source = CoverPlaceholder;

            string? cover = await FindCoverPathAsync(next);
            // A newer request replaces the key, so a late result for an older next track is
            // dropped.
            if (cover == null || _nextCoverKey != key) return;
            var image = LoadImageFile(cover) ?? CoverPlaceholder;
            ImgNextCover.Source = image;
            ImgNextCoverCompact.Source = image;
        }

        /// <summary>
        /// The cover of a song or stream title (tags, cache, online); jingles, spots, pauses and
        /// time announcements have none.
        /// </summary>
        private async Task<string?> FindCoverPathAsync(TrackItem? track)
        {
            // Jingles, commercials and items without a file return null without any lookup.
            if (track == null || track.IsJingle || track.IsCommercial || string.IsNullOrEmpty(track.FilePath)) return null;
            try
            {
                // The lookup runs on the thread pool, and any exception from it is turned into
                // null.
                return await Task.Run(() => _coverArt.GetCoverArtPathAsync(track));
            }
            catch
            {
                return null;
            }
        }

        private void AddToHistory(TrackItem track)
        {
            // Pauses and time announcements have no file and are not songs.
            if (string.IsNullOrEmpty(track.FilePath)) return;

            var row = new HistoryDisplayItem
            {
                Time = _currentOnAirSince.ToString("HH:mm"),
                Artist = track.Artist,
                Title = track.Title,
                DisplayName = string.IsNullOrWhiteSpace(track.Artist) ? track.Title : $"{track.Artist} - {track.Title}",
                CoverPath = _currentOnAirCoverPath
            };
            // Newest rows go first, and the oldest are trimmed from the end down to
            // HistoryMaxRows.
            _history.Insert(0, row);
            while (_history.Count > HistoryMaxRows) _history.RemoveAt(_history.Count - 1);

            TxtLastHistoryTime.Text = row.Time;
            TxtLastHistoryTitle.Text = row.Title;
            TxtLastHistoryArtist.Text = row.Artist;
            // The last-played card repeats the new row, using the placeholder when the row has no
            // usable cover.
            ImgLastHistoryCover.Source = LoadImageFile(row.CoverPath) ?? CoverPlaceholder;
        }

        private void LoadInitialCovers()
        {
            ImgLastHistoryCover.Source = CoverPlaceholder;
            ImgOnAirCover.Source = CoverPlaceholder;
            ImgNextCover.Source = CoverPlaceholder;
            ImgNextCoverCompact.Source = CoverPlaceholder;
        }

        private static ImageSource? LoadImageFile(string? path)
        {
            // An empty or missing path returns null, and every caller then falls back to the
            // placeholder or an empty image.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // OnLoad reads the file at once, so it is not kept open; frozen, it can be shared.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at 280 pixels wide limits memory for large covers; the height scales to
                // keep the aspect ratio.
                bitmap.DecodePixelWidth = 280;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A disc on the panel colour, for tracks without a cover.
        /// </summary>
        private static ImageSource CreateCoverPlaceholder()
        {
            // The drawing uses 100-unit coordinates, and the image control scales it to its own
            // size.
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(CreateFrozenBrush(27, 31, 38), null, new RectangleGeometry(new Rect(0, 0, 100, 100))));
            group.Children.Add(new GeometryDrawing(CreateFrozenBrush(46, 52, 64), null, new EllipseGeometry(new Point(50, 50), 36, 36)));
            group.Children.Add(new GeometryDrawing(CreateFrozenBrush(34, 211, 238), null, new EllipseGeometry(new Point(50, 50), 7, 7)));
            var image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// A frozen brush cannot change and can be used from the static initializer and from any
        /// thread.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private void UpdateAllMarquees()
        {
            UpdateMarquee(MarqueeArtistContainer, TxtOnAirArtist, TransOnAirArtist);
            UpdateMarquee(MarqueeTitleContainer, TxtOnAirTitle, TransOnAirTitle);
        }

        /// <summary>
        /// Text wider than its container scrolls to its end and back, over and over; text that
        /// fits stands still.
        /// </summary>
        private static void UpdateMarquee(FrameworkElement container, TextBlock text, TranslateTransform transform)
        {
            // Passing null removes the running animation, and X is reset so the text is measured
            // from its start.
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.X = 0;

            // Measuring with infinite space gives the full, unwrapped width of the text.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double overflow = text.DesiredSize.Width - container.ActualWidth;
            // A container that has not been laid out yet has width 0, and no animation starts.
            if (container.ActualWidth <= 0 || overflow <= 0) return;

            // The text scrolls at 30 px per second with at least 2 s per pass; an overflow of 150
            // px takes 5 s each way. The BeginTime gives a 2 s hold before the first pass only.
            var scroll = new DoubleAnimation(0, -overflow, TimeSpan.FromSeconds(Math.Max(2, overflow / 30)))
            {
                BeginTime = TimeSpan.FromSeconds(2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            transform.BeginAnimation(TranslateTransform.XProperty, scroll);
        }

        private void UpdateOnAirBadgeState()
        {
            bool onAir = _playout.IsPlaying;
            // Paused means the playout still counts as playing while the engine has stopped.
            bool paused = onAir && !_audioEngine.IsPlaying;
            // Amber for paused, red for on air, and the rack border colour when off air.
            BadgeOnAir.SetResourceReference(Border.BackgroundProperty, paused ? "AccentAmber" : onAir ? "AccentRed" : "RackBorder");
            TxtOnAirStatus.Text = paused ? "EN PAUSA" : onAir ? "AL AIRE" : "FUERA DEL AIRE";
        }

        private void UpdateTrackLoopUi()
        {
            // The loop button's border, icon and label all turn cyan together while the loop is
            // on.
            bool on = _playout.LoopCurrentTrack;
            BtnTrackLoop.SetResourceReference(Control.BorderBrushProperty, on ? "AccentCyan" : "RackBorder");
            IconLoop.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, on ? "AccentCyan" : "TextSecondary");
            TxtBtnLoop.SetResourceReference(TextBlock.ForegroundProperty, on ? "AccentCyan" : "TextPrimary");
            BtnTrackLoop.ToolTip = on ? "Repetir tema actual: activado" : "Repetir tema actual: desactivado";
        }

        private void UpdateAutoStopUi()
        {
            // The auto-stop button turns amber on its border, icon and label while it is on.
            bool on = _playout.AutoStopAfterCurrent;
            BtnAutoStop.SetResourceReference(Control.BorderBrushProperty, on ? "AccentAmber" : "RackBorder");
            IconAutoStop.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, on ? "AccentAmber" : "TextSecondary");
            TxtBtnAutoStop.SetResourceReference(TextBlock.ForegroundProperty, on ? "AccentAmber" : "TextPrimary");
            BtnAutoStop.ToolTip = on ? "Parar al terminar el tema: activado" : "Parar al terminar el tema: desactivado";
        }

        private void UpdateMenuExtrasUI()
        {
            // The AutoDJ and AutoMix badges read their state from the rotation engine's current
            // rules.
            var rules = _rotationEngine.Rules;
            ShowMenuStatus(BdMenuStatusAutoDj, TxtMenuStatusAutoDj, rules.AutoDjEnabled);
            ShowMenuStatus(BdMenuStatusAutoMix, TxtMenuStatusAutoMix, rules.AutoMixEnabled);
        }

        private static void ShowMenuStatus(Border badge, TextBlock text, bool on)
        {
            // On uses a theme resource, while off sets a fixed gray brush that replaces it.
            if (on) badge.SetResourceReference(Border.BackgroundProperty, "AccentGreen");
            else badge.Background = Brushes.Gray;
            text.Text = on ? "ON" : "OFF";
        }

        #endregion
    }
}
