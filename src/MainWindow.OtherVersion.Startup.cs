/*
 * Wires the main window's startup and shutdown. The constructor only subscribes window events, and
 * OnWindowLoaded runs the setup steps in a fixed order. SetupCollections binds the grids and
 * restores the play queue according to the startup mode, and then theme, language, clock, audio
 * and other services are hooked up. Theme and language menus follow their services through change
 * events, which are passed to the UI thread with BeginInvoke. On closing, the queue is saved to
 * last_session.ebosslist in the settings directory, the same file SetupCollections reads back
 * under ContinueLastSession, and timers and services are stopped and disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using alreTia.Models;
using alreTia.Services;

namespace alreTia;

public partial class MainWindow : Window
{
    private readonly DatabaseService _db = DatabaseService.Instance;
    private readonly LicenseService _licenseService = LicenseService.Instance;
    private readonly StationBrandingService _brandingService = StationBrandingService.Instance;
    /// <summary>
    /// The folder watcher is the only service here created per window rather than taken from a
    /// shared Instance.
    /// </summary>
    private readonly FolderWatcherService _folderWatcher = new();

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

    private TrackItem? _currentOnAirTrack;
    /// <summary>
    /// These collections are bound as ItemsSource in SetupCollections, _history to ListHistory and
    /// _libraryTracks to DgLibrary, so adding or removing items updates those lists.
    /// </summary>
    private readonly ObservableCollection<HistoryDisplayItem> _history = new();
    private readonly ObservableCollection<TrackItem> _libraryTracks = new();

    private DispatcherTimer? _clockTimer;
    private DispatcherTimer? _bannerTimer;
    private bool? _isCompactMode = null;
    private CancellationTokenSource? _folderScanCts;
    private DispatcherTimer? _remoteCommandAlertTimer;
    /// <summary>
    /// Set to true in the constructor right after InitializeComponent, so it marks that the XAML
    /// controls exist.
    /// </summary>
    private bool _isWindowInitialized = false;
    private int _airTimeRecalcThrottle = 0;
    private bool _updatesWarningShown = false;

    // Categoría actual del cartwall de efectos visibles en memoria
    private string _currentCartwallCategory = "Jingles Rápidos";

    // Métricas activas de la pista sonando para compartir en WebRTC
    private string _currentArtist = string.Empty;
    private string _currentTitle = string.Empty;
    private string _currentBannerUrl = "https://promo.example";

    // Motor Programático de Pausas Comerciales y Eventos Nativos en Memoria
    private int _lastCommercialCheckMinute = -1;
    private List<CommercialBlock> _cachedDailyBlocks = new();
    private DateTime _lastDailyBlocksFetch = DateTime.MinValue;
    private DateTime _lastEventTriggeredTime = DateTime.MinValue;
    private string _lastTriggeredEventName = string.Empty;

    // Rastreo de la Sub-pestaña (radiobutton) de Audio activa actualmente para aplicar eliminación automática (nunca Programación)
    private RadioAudioCategory _activeAudioCategory = RadioAudioCategory.Trending;
    private CommercialTrafficWindow? _activeTrafficWindow;
    private DspRackWindow? _dspRackWindow;
    private string _currentMusicRootFolder = string.Empty;

    /// <summary>
    /// Only subscribes window events here. The heavier setup waits for Loaded, when the window has
    /// been laid out and ActualWidth has a value for ApplyResponsiveLayout.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _isWindowInitialized = true;
        Loaded += OnWindowLoaded;
        Closing += OnWindowClosing;
        KeyDown += OnWindowKeyDown;
        StateChanged += OnWindowStateChanged;
        UpdateWindowStateUI();
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // SetupCollections runs first because it binds the grids and may enable Auto DJ for the
        // AutoDj startup mode, which the toggle sync below reads back from the rotation rules.
        SetupCollections();
        SetupThemeInitial();
        SetupLanguageInitial();
        SetupClock();
        SetupBrandingAndLicense();
        SetupPromoBanner();
        SetupAudioEngineEvents();
        SetupTitanBridgeEvents();
        InitFolderTree();
        LoadCartwallSlots(_currentCartwallCategory);
        LoadLibraryInitial();

        ApplyResponsiveLayout(ActualWidth);
        UpdateLocalizedPlayoutHeaderTexts();
        UpdateAllMarquees();
        UpdateOnAirBadgeState();
        UpdateTrackLoopUi();

        // Sincronizar toggles de RotationEngine
        if (ToggleAutoDj != null)
            ToggleAutoDj.IsChecked = _rotationEngine.Rules.AutoDjEnabled;
        if (ToggleAutoMix != null)
            ToggleAutoMix.IsChecked = _rotationEngine.Rules.AutoMixEnabled;

        // Setup VoIP Studio-Link Interconnect (WebRTC)
        SetupWebRtcInterconnect();
        SetupMultiStreamingStatusIndicator();
        SetupDspMasterStatusIndicator();

        // Discarding the task starts the next-track refresh without blocking Loaded; an exception
        // from RefreshNextTrackAsync is not observed here.
        _ = _playout.RefreshNextTrackAsync();
        CheckSilentAutoUpdateOnStartup();
    }

    private void CheckSilentAutoUpdateOnStartup()
    {
        _ = Task.Run(async () =>
        {
            // The check waits 4.5 seconds on a pool thread so it runs after startup. The dialog is
            // built through Dispatcher.Invoke because WPF windows must be created on the UI
            // thread.
            await Task.Delay(4500);
            try
            {
                var result = await UpdateService.Instance.CheckForUpdatesAsync();
                // The dialog opens only when an update is reported and a manifest came with it.
                // Any exception, from the check or the dialog, is swallowed so startup goes on.
                if (result.Status == UpdateCheckStatus.UpdateAvailable && result.Manifest != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        var win = new UpdateWindow(result.Manifest, result.CurrentVersion) { Owner = this };
                        win.ShowDialog();
                    });
                }
            }
            catch { }
        });
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Saving is wrapped so a failed write still lets the cleanup below run. e.Cancel is never
        // set, so closing always proceeds.
        try
        {
            var dir = AppStationSettings.GetSettingsDirectory();
            var lastSessionPath = Path.Combine(dir, "last_session.ebosslist");
            _playlistManager.SavePlaylist(lastSessionPath);
        }
        catch { }

        // Cancel comes before Dispose so a running folder scan sees the request before the token
        // source is released.
        _folderScanCts?.Cancel();
        _folderScanCts?.Dispose();
        _clockTimer?.Stop();
        _bannerTimer?.Stop();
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
            DgAlliedStations.ItemsSource = _interconnect.AlliedStations;
        if (DgDuplexStations != null)
            DgDuplexStations.ItemsSource = _interconnect.AlliedStations;

        TxtLastHistoryTitle.Text = "—";
        TxtLastHistoryArtist.Text = "—";
        TxtLastHistoryTime.Text = "--:--";
        LoadInitialCovers();

        var startupMode = AppStationSettings.GetStartupPlayoutMode();
        var lastSessionPath = Path.Combine(AppStationSettings.GetSettingsDirectory(), "last_session.ebosslist");
        var specificPath = AppStationSettings.GetStartupSpecificPlaylist();

        // At most one branch changes the queue. ContinueLastSession and SpecificPlaylist need
        // their file to exist, or the queue is left as it is, and Blank empties it. Loads use
        // deduplicate and are not awaited, so the queue can still be filling when the code below
        // runs.
        if (startupMode == StartupPlayoutMode.ContinueLastSession && File.Exists(lastSessionPath))
        {
            _ = _playlistManager.LoadPlaylistFromFileAsync(lastSessionPath, deduplicate: true);
        }
        else if (startupMode == StartupPlayoutMode.SpecificPlaylist && !string.IsNullOrEmpty(specificPath) && File.Exists(specificPath))
        {
            _ = _playlistManager.LoadPlaylistFromFileAsync(specificPath, deduplicate: true);
        }
        else if (startupMode == StartupPlayoutMode.Blank)
        {
            _playlistManager.Queue.Clear();
        }

        // AutoDj mode turns on the rotation rule and its toggle. When the queue holds no folders
        // and the playlist does not loop, it also fetches up to 1500 Trending tracks on a pool
        // thread.
        if (startupMode == StartupPlayoutMode.AutoDj)
        {
            _rotationEngine.Rules.AutoDjEnabled = true;
            if (ToggleAutoDj != null) ToggleAutoDj.IsChecked = true;

            if (!_playlistManager.HasFoldersInQueue() && !_rotationEngine.Rules.LoopPlaylist)
                _ = Task.Run(async () => await _playlistManager.LoadFromCategoryAsync(RadioAudioCategory.Trending, limit: 1500));
        }

        int delaySec = AppStationSettings.GetStartupDelaySeconds();
        if (delaySec > 0)
        {
            // With a delay of N seconds, playout starts on the UI thread after N*1000 ms unless it
            // is already playing; 0 or less skips this.
            _ = Task.Run(async () => 
            {
                await Task.Delay(delaySec * 1000);
                // The dispatcher runs the call on the UI thread. With an async lambda, the awaited
                // operation ends once the lambda returns its task, not when playout has finished
                // starting.
                await Dispatcher.InvokeAsync(async () => await _playout.StartPlayoutAsync());
            });
        }

        // BeginInvoke queues the refresh on the UI thread, whichever thread raises
        // OnQueueModified. The direct call after it sets the state for the queue as it stands now.
        _playlistManager.OnQueueModified += () => Dispatcher.BeginInvoke(() => UpdateDeleteOnPlayAvailability());
        UpdateDeleteOnPlayAvailability();

        TxtActivePlaylistName.Text = _playlistManager.CurrentPlaylistName;
        // The name is set once from the current value, and the handler keeps it in step later on
        // the UI thread.
        _playlistManager.PlaylistNameChanged += name => Dispatcher.BeginInvoke(() => TxtActivePlaylistName.Text = name);

        UpdateSearchLibraryPlaceholder();
    }

    // ==================== GESTIÓN DE TEMAS (DARK/LIGHT) ====================
    private void SetupThemeInitial()
    {
        // The stored theme is applied once at startup, and the OnThemeChanged handler keeps the
        // menu checks in line however the theme is later changed.
        _theme.ApplyThemeToApplication(_theme.CurrentTheme);
        UpdateThemeMenuCheck(_theme.CurrentTheme);

        _theme.OnThemeChanged += mode =>
        {
            Dispatcher.BeginInvoke(() => UpdateThemeMenuCheck(mode));
        };
    }

    private void OnSelectThemeDark(object sender, RoutedEventArgs e)
    {
        _theme.SetTheme(AppThemeMode.Dark);
        // The menu check is updated at once. If SetTheme also raises OnThemeChanged, the queued
        // update repeats the same state.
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

    private void UpdateThemeMenuCheck(AppThemeMode mode)
    {
        // Each item is checked only when it matches mode, so at most one of the five shows a
        // check. The null checks skip menu items that are null.
        if (MenuThemeDark != null) MenuThemeDark.IsChecked = (mode == AppThemeMode.Dark);
        if (MenuThemeSlate != null) MenuThemeSlate.IsChecked = (mode == AppThemeMode.Slate);
        if (MenuThemeCharcoal != null) MenuThemeCharcoal.IsChecked = (mode == AppThemeMode.Charcoal);
        if (MenuThemeLight != null) MenuThemeLight.IsChecked = (mode == AppThemeMode.Light);
        if (MenuThemeClassic != null) MenuThemeClassic.IsChecked = (mode == AppThemeMode.Classic);
    }

    // ==================== GESTIÓN DE IDIOMAS (ES/EN) ====================
    private void SetupLanguageInitial()
    {
        RebuildLanguageMenu();
        UpdateLocalizedPlayoutHeaderTexts();
        UpdateCategoryFolderDisplay();

        // A language switch rebuilds the language menu and refreshes the texts set in code,
        // including the cartwall slots for the current category and the DSP footer, all queued on
        // the UI thread.
        LocalizationService.Instance.LanguageChanged += () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                RebuildLanguageMenu();
                UpdateLocalizedPlayoutHeaderTexts();
                UpdateCategoryFolderDisplay();
                LoadCartwallSlots(_currentCartwallCategory);
                UpdateDspFooterStatus();
            });
        };
    }

    private void RebuildLanguageMenu()
    {
        // The menu is cleared and rebuilt on each call, so check marks and the two trailing items
        // follow the current language. Old items and their click handlers go with the cleared
        // list.
        if (MenuLanguageRoot == null) return;
        MenuLanguageRoot.Items.Clear();

        var currentLang = LocalizationService.Instance.CurrentLanguage;
        foreach (var lang in LocalizationService.Instance.AvailableLanguages)
        {
            // The code match ignores case, so a current language "ES" checks the item whose code
            // is "es". The code is kept in Tag for the click handler to read back.
            var item = new MenuItem
            {
                Header = lang.NativeName,
                IsCheckable = true,
                IsChecked = string.Equals(lang.Code, currentLang, StringComparison.OrdinalIgnoreCase),
                Tag = lang.Code,
                FontSize = 12
            };

            var flagIcon = GetFlagIcon(lang.Code, lang.FlagEmoji, lang.FlagImagePath);
            // The icon is set only when GetFlagIcon returns one; otherwise the item has no icon.
            if (flagIcon != null) item.Icon = flagIcon;

            item.Click += (s, e) =>
            {
                if (s is MenuItem mi && mi.Tag is string code)
                {
                    // Passing saveToSettings as true persists the choice. If SetLanguage raises
                    // LanguageChanged, the handler above rebuilds this menu.
                    LocalizationService.Instance.SetLanguage(code, saveToSettings: true);
                }
            };
            MenuLanguageRoot.Items.Add(item);
        }

        MenuLanguageRoot.Items.Add(new Separator());

        var openFolderItem = new MenuItem
        {
            Header = LocalizationService.Instance.IsSpanish ? "📂 Abrir Carpeta de Idiomas..." : "📂 Open Languages Folder...",
            FontSize = 12
        };
        openFolderItem.Click += OnOpenLanguagesFolderClick;
        MenuLanguageRoot.Items.Add(openFolderItem);

        var reloadLangsItem = new MenuItem
        {
            Header = LocalizationService.Instance.IsSpanish ? "🔄 Recargar Idiomas de Disco" : "🔄 Reload Languages from Disk",
            FontSize = 12
        };
        reloadLangsItem.Click += OnReloadLanguagesClick;
        MenuLanguageRoot.Items.Add(reloadLangsItem);
    }
}
