/*
 * Main window code that connects application-wide service singletons to the WPF controls. It
 * restores or seeds the playout queue according to the startup mode, and it relays service events
 * back onto the UI thread. Most setup runs in the Loaded handler in a fixed order: grids are bound
 * and the queue restored first, then theme, language, clock, audio and bridge hooks, then the
 * library and layout. Several background tasks are started and not awaited. On closing, the queue
 * is saved to a session file that the next startup can reload, and the services are disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using alreTia.Services;
using alreTia.Models;
using alreTia.Controls;
using System.Windows.Shell;
using System.Text.Json;

namespace alreTia
{
    public partial class MainWindow : Window
    {
        #region Services & Core Dependencies
        /// <summary>
        /// Every service except the folder watcher comes from a shared Instance, so the Dispose
        /// calls in OnWindowClosing act on objects that the whole process uses.
        /// </summary>
        private readonly DatabaseService _db = DatabaseService.Instance;
        private readonly LicenseService _licenseService = LicenseService.Instance;
        private readonly StationBrandingService _brandingService = StationBrandingService.Instance;
        private readonly FolderWatcherService _folderWatcher = new FolderWatcherService();
        private readonly BassAudioEngine _audioEngine = BassAudioEngine.Instance;
        private readonly PlaylistManagerService _playlistManager = PlaylistManagerService.Instance;
        private readonly PlayoutController _playout = PlayoutController.Instance;
        private readonly RotationEngineService _rotationEngine = RotationEngineService.Instance;
        private readonly TimeVoiceService _timeVoice = TimeVoiceService.Instance;
        private readonly SweeperTriggerService _sweepers = SweeperTriggerService.Instance;
        private readonly CoverArtService _coverArt = CoverArtService.Instance;
        private readonly TitanBridgeService _titanBridge = TitanBridgeService.Instance;
        private readonly ThemeService _theme = ThemeService.Instance;
        private readonly WebRtcInterconnectService _interconnect = WebRtcInterconnectService.Instance;

        #endregion

        #region Runtime Variables
        /// <summary>
        /// Bound to ListHistory in SetupCollections, so changes to it must happen on the UI thread.
        /// </summary>
        private readonly ObservableCollection<HistoryDisplayItem> _history = new ObservableCollection<HistoryDisplayItem>();
        private readonly ObservableCollection<TrackItem> _libraryTracks = new ObservableCollection<TrackItem>();

        private TrackItem? _currentOnAirTrack;
        /// <summary>
        /// This category is loaded into the cartwall on Loaded and reloaded whenever the language
        /// changes.
        /// </summary>
        private string _currentCartwallCategory = "Jingles Rápidos";
        
        private DispatcherTimer? _clockTimer;
        private string _currentArtist = string.Empty;
        private string _currentTitle = string.Empty;
        private bool? _isCompactMode = null;

        private Point _treeDragStartPoint;
        
        private CancellationTokenSource? _folderScanCts;
        private DispatcherTimer? _remoteCommandAlertTimer;
        private AlliedStationItem? _pendingLinkRequestStation;
        private AuxiliaryPlayerWindow? _auxiliaryPlayerWindow;
        /// <summary>
        /// Becomes true only after InitializeComponent returns, so it is still false while the XAML
        /// tree is being built.
        /// </summary>
        private bool _isWindowInitialized = false;
        private int _airTimeRecalcThrottle = 0;

        /// <summary>
        /// -1 cannot equal any DateTime.Minute value (0 to 59), so the first comparison always
        /// counts as a new minute.
        /// </summary>
        private int _lastCommercialCheckMinute = -1;
        private List<CommercialBlock> _cachedDailyBlocks = new List<CommercialBlock>();
        /// <summary>
        /// MinValue marks that the daily blocks have never been fetched.
        /// </summary>
        private DateTime _lastDailyBlocksFetch = DateTime.MinValue;
        private DateTime _lastEventTriggeredTime = DateTime.MinValue;
        private string _lastTriggeredEventName = string.Empty;
        private bool _updatesWarningShown = false;
        private string _currentMusicRootFolder = string.Empty;
        private RadioAudioCategory _activeAudioCategory = RadioAudioCategory.Music;
        private CommercialTrafficWindow? _activeTrafficWindow;
        private DspRackWindow? _dspRackWindow;
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            _isWindowInitialized = true;

            Loaded += OnWindowLoaded;
            Closing += OnWindowClosing;
            KeyDown += OnWindowKeyDown;
            StateChanged += OnWindowStateChanged;
            SizeChanged += OnWindowSizeChanged;

            // Runs in the constructor, before Loaded, so the window-state visuals are right from
            // the first render.
            UpdateWindowStateUI();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            SetupCollections();
            SetupThemeInitial();
            SetupLanguageInitial();
            SetupClock();
            SetupBrandingAndLicense();
            SetupAudioEngineEvents();
            HookAutoDjUiEvents();
            SetupTitanBridgeEvents();
            InitFolderTree();
            LoadCartwallSlots(_currentCartwallCategory);
            LoadLibraryInitial();
            
            // force: true applies the layout for the initial size even though no size change has
            // been seen yet.
            ApplyResponsiveLayout(ActualWidth, ActualHeight, force: true);
            UpdateLocalizedPlayoutHeaderTexts();
            UpdateAllMarquees();
            UpdateOnAirBadgeState();
            UpdateTrackLoopUi();
            UpdateAutoStopUi(); // Actualizar estado visual al arrancar

            // Only some named controls are null-checked here. ChkLoopPlaylist and ChkDeleteOnPlay
            // are used directly below.
            if (ToggleAutoDj != null)
            {
                ToggleAutoDj.IsChecked = _rotationEngine.Rules.AutoDjEnabled;
            }

            if (ToggleAutoMix != null)
            {
                ToggleAutoMix.IsChecked = _rotationEngine.Rules.AutoMixEnabled;
            }

            ChkLoopPlaylist.IsChecked = _rotationEngine.Rules.LoopPlaylist;
            ChkDeleteOnPlay.IsChecked = _rotationEngine.Rules.DeleteOnPlay;

            UpdateMenuExtrasUI(); // Actualizar estado visual al arrancar
            
            SetupWebRtcInterconnect();
            SetupMultiStreamingStatusIndicator();
            SetupDspMasterStatusIndicator(); 

            // The returned task is not awaited, so Loaded finishes while the next track is still
            // being resolved.
            _playout.RefreshNextTrackAsync();

            CheckSilentAutoUpdateOnStartup();
        }

        /// <summary>
        /// Waits 4.5 seconds on a thread-pool thread, then checks for updates. Any exception is
        /// swallowed, so a failed check shows nothing to the user. The dialog is only shown when an
        /// update is available and a manifest is present.
        /// </summary>
        private void CheckSilentAutoUpdateOnStartup()
        {
            Task.Run(async () =>
            {
                await Task.Delay(4500);
                try
                {
                    var result = await UpdateService.Instance.CheckForUpdatesAsync();
                    if (result.Status == UpdateCheckStatus.UpdateAvailable && result.Manifest != null)
                    {
                        // Invoke blocks the background thread until the modal dialog closes. The
                        // dialog is owned by this window, so it stays above it.
                        Dispatcher.Invoke(() =>
                        {
                            var win = new UpdateWindow(result.Manifest, result.CurrentVersion)
                            {
                                Owner = this
                            };
                            win.ShowDialog();
                        });
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Saves the queue to last_session.ebosslist, the same path SetupCollections loads when the
        /// startup mode is LastSession. A failed save is ignored so that cleanup below still runs.
        /// The close is never cancelled.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            try
            {
                var sessionPath = Path.Combine(AppStationSettings.GetSettingsDirectory(), "last_session.ebosslist");
                _playlistManager.SavePlaylist(sessionPath);
            }
            catch { }

            // Cancel is called before Dispose so any running folder scan sees the cancellation
            // first.
            _folderScanCts?.Cancel();
            _folderScanCts?.Dispose();
            _clockTimer?.Stop();
            _remoteCommandAlertTimer?.Stop();

            _folderWatcher.Dispose();
            _audioEngine.Dispose();
            _titanBridge.Dispose();
            _interconnect.Dispose();
            MultiStreamingService.Instance.Dispose();
        }

        private void SetupCollections()
        {
            DgPlaylist.ItemsSource = _playlistManager.Queue;
            ListHistory.ItemsSource = _history;
            DgLibrary.ItemsSource = _libraryTracks;
            
            if (DgAlliedStations != null)
            {
                // Both grids show the same AlliedStations collection, so one change appears in
                // both.
                DgAlliedStations.ItemsSource = _interconnect.AlliedStations;
            }

            if (DgDuplexStations != null)
            {
                DgDuplexStations.ItemsSource = _interconnect.AlliedStations;
            }

            TxtLastHistoryTitle.Text = "—";
            TxtLastHistoryArtist.Text = "—";
            TxtLastHistoryTime.Text = "--:--";

            LoadInitialCovers();

            var startupMode = AppStationSettings.GetStartupPlayoutMode();
            var sessionPath = Path.Combine(AppStationSettings.GetSettingsDirectory(), "last_session.ebosslist");
            var specificPath = AppStationSettings.GetStartupSpecificPlaylist();

            // If LastSession is chosen but the session file is missing, or SpecificPlaylist has an
            // empty or missing path, nothing is loaded and the queue is left as it is. Only Blank
            // clears it.
            if (startupMode == StartupPlayoutMode.LastSession && File.Exists(sessionPath))
            {
                // Loading is fire-and-forget with autoplay, so playback can start after this
                // method has returned.
                _ = _playlistManager.LoadPlaylistFromFileAsync(sessionPath, autoplay: true);
            }
            else if (startupMode == StartupPlayoutMode.SpecificPlaylist && !string.IsNullOrEmpty(specificPath) && File.Exists(specificPath))
            {
                _ = _playlistManager.LoadPlaylistFromFileAsync(specificPath, autoplay: true);
            }
            else if (startupMode == StartupPlayoutMode.Blank)
            {
                _playlistManager.Queue.Clear();
            }

            // This check sits outside the else-if chain above. It turns on AutoDJ, and it
            // generates a track on the thread pool only when the queue has no folders and playlist
            // looping is off.
            if (startupMode == StartupPlayoutMode.AutoDj)
            {
                _rotationEngine.Rules.AutoDjEnabled = true;
                if (ToggleAutoDj != null) ToggleAutoDj.IsChecked = true;
                
                if (!_playlistManager.HasFoldersInQueue() && !_rotationEngine.Rules.LoopPlaylist)
                {
                    Task.Run(async () => await _rotationEngine.GenerateAndInjectAutoDjTrackAsync());
                }
            }

            // For example, 5 seconds gives Task.Delay(5000), then TryPlayNextAsync runs on the UI
            // thread. A value of zero or less skips the delayed start.
            var startupDelaySec = AppStationSettings.GetStartupDelaySeconds();
            if (startupDelaySec > 0)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(startupDelaySec * 1000);
                    await Dispatcher.InvokeAsync(async () => 
                    {
                        await _playout.TryPlayNextAsync();
                    });
                });
            }

            // The queue event may be raised off the UI thread, so the UI updates are posted
            // through BeginInvoke. The subscription is never removed.
            _playlistManager.OnQueueModified += () => {
                Dispatcher.BeginInvoke(() => {
                    UpdateDeleteOnPlayAvailability();
                    UpdateNextTrackUi(_playout.NextTrack);
                });
            };
            
            UpdateDeleteOnPlayAvailability();
            TxtActivePlaylistName.Text = _playlistManager.CurrentPlaylistName;
            // Same marshaling: the name change is posted to the dispatcher before it touches the
            // text block.
            _playlistManager.PlaylistNameChanged += n => Dispatcher.BeginInvoke(() => TxtActivePlaylistName.Text = n);
            UpdateSearchLibraryPlaceholder();
        }

        private void SetupThemeInitial()
        {
            // Applies the stored theme first and then syncs the menu checks, so they match from
            // the start.
            _theme.ApplyThemeToApplication(_theme.CurrentTheme);
            UpdateThemeMenuCheck(_theme.CurrentTheme);

            _theme.OnThemeChanged += (mode) => {
                Dispatcher.BeginInvoke(() => {
                    UpdateThemeMenuCheck(mode);
                });
            };
        }

        /// <summary>
        /// The menu checks are set directly here, whether or not SetTheme raises OnThemeChanged.
        /// </summary>
        private void OnSelectThemeDark(object sender, RoutedEventArgs e)
        {
            _theme.SetTheme(AppThemeMode.Dark);
            UpdateThemeMenuCheck(AppThemeMode.Dark);
        }

        private void OnSelectThemeSlate(object sender, RoutedEventArgs e)
        {
            _theme.SetTheme(AppThemeMode.Slate);
            UpdateThemeMenuCheck(AppThemeMode.Slate);
        }

        private void OnSelectThemeCharcoal(object sender, RoutedEventArgs e)
        {
            _theme.SetTheme(AppThemeMode.Charcoal);
            UpdateThemeMenuCheck(AppThemeMode.Charcoal);
        }

        private void OnSelectThemeLight(object sender, RoutedEventArgs e)
        {
            _theme.SetTheme(AppThemeMode.Light);
            UpdateThemeMenuCheck(AppThemeMode.Light);
        }

        private void OnSelectThemeClassic(object sender, RoutedEventArgs e)
        {
            _theme.SetTheme(AppThemeMode.Classic);
            UpdateThemeMenuCheck(AppThemeMode.Classic);
        }

        /// <summary>
        /// An item is checked only when its mode matches. For any of the five modes, exactly one
        /// existing item ends up checked. Null checks skip items that are missing from the menu.
        /// </summary>
        private void UpdateThemeMenuCheck(AppThemeMode mode)
        {
            if (MenuThemeDark != null) MenuThemeDark.IsChecked = (mode == AppThemeMode.Dark);
            if (MenuThemeSlate != null) MenuThemeSlate.IsChecked = (mode == AppThemeMode.Slate);
            if (MenuThemeCharcoal != null) MenuThemeCharcoal.IsChecked = (mode == AppThemeMode.Charcoal);
            if (MenuThemeLight != null) MenuThemeLight.IsChecked = (mode == AppThemeMode.Light);
            if (MenuThemeClassic != null) MenuThemeClassic.IsChecked = (mode == AppThemeMode.Classic);
        }

        private void SetupLanguageInitial()
        {
            RebuildLanguageMenu();
            UpdateLocalizedPlayoutHeaderTexts();
            UpdateCategoryFolderDisplay();

            // On a language change, the menu, headers, category display, cartwall slots for the
            // current category and DSP footer are all refreshed together on the UI thread.
            LocalizationService.Instance.LanguageChanged += () => {
                Dispatcher.BeginInvoke(() => {
                    RebuildLanguageMenu();
                    UpdateLocalizedPlayoutHeaderTexts();
                    UpdateCategoryFolderDisplay();
                    LoadCartwallSlots(_currentCartwallCategory);
                    UpdateDspFooterStatus();
                });
            };
        }
    }
}
