/*
 * Connects the main window to the station interconnect service, the TITAN bridge, the audio engine
 * and the playout. Setup copies stored settings into the controls, wires the audio in both
 * directions and subscribes to service events. Each event is posted to the Dispatcher, and its
 * handler updates the UI or drives the chain sequence. To enter the chain the local deck pauses or
 * the playout stops, the entry jingle plays, and then the link goes on air; leaving runs the same
 * steps in reverse. The chain flags below carry state from entry to exit, and ApplyWebRtcRouting
 * decides whether the link is heard on air or on CUE.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Refreshes the interconnect VU meters; created and started once in
        /// SetupWebRtcInterconnect.
        /// </summary>
        private DispatcherTimer? _webRtcVuTimer;
        /// <summary>
        /// Duplex-only toggle: when true, ApplyWebRtcRouting sends the link to CUE even in duplex.
        /// </summary>
        private bool _allStationsOnCue = false;
        /// <summary>
        /// Set on chain entry when the local deck was playing and got paused; read and cleared
        /// after the exit jingle.
        /// </summary>
        private bool _chainPausedLocalPlayout = false;
        /// <summary>
        /// Set when a chain-after-track order stopped the playout; tells OnChainStateChanged not to
        /// pause the deck on entry and to restart the playout on exit.
        /// </summary>
        private bool _chainStoppedLocalPlayout = false;

        #region TITAN
        /// <summary>
        /// Shows the current state once, then follows later changes.
        /// </summary>
        private void SetupTitanBridgeEvents()
        {
            ShowTitanStatus(_titanBridge.IsConnected);
            // The handler posts to the Dispatcher so the status controls are only touched on the
            // UI thread.
            _titanBridge.ConnectionStatusChanged += connected => Dispatcher.BeginInvoke(() => ShowTitanStatus(connected));
        }

        /// <summary>
        /// Green dot plus last sync time in local HH:mm when connected, otherwise gray; a null
        /// LastSyncUtc leaves the parentheses empty.
        /// </summary>
        private void ShowTitanStatus(bool connected)
        {
            DotTitanStatus.Fill = connected ? (Brush)FindResource("AccentGreen") : Brushes.Gray;
            TxtTitanIntegrationStatus.Text = connected ? $"TITAN: conectado ({_titanBridge.LastSyncUtc?.ToLocalTime():HH:mm})" : "TITAN: desconectado";
        }

        /// <summary>
        /// Manual sync; the status text shows progress until SyncAsync completes.
        /// </summary>
        private async void OnForceTitanSyncClick(object sender, RoutedEventArgs e)
        {
            TxtTitanIntegrationStatus.Text = "TITAN: sincronizando...";
            bool ok = await _titanBridge.SyncAsync();
            // The indicator follows the sync result rather than IsConnected, so a failed sync
            // shows disconnected.
            ShowTitanStatus(ok);
            if (!ok)
            {
                MessageBox.Show(this, "No se pudo sincronizar con TITAN. Compruebe la conexión con el servidor.", "TITAN", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion

        #region Interconnect setup and service events
        /// <summary>
        /// Must run once at startup, before the interconnect connects, so that the audio callbacks
        /// and event handlers exist when the first state change arrives.
        /// </summary>
        private void SetupWebRtcInterconnect()
        {
            // Displays the shareable station link as the service builds it.
            TxtTopStationLink.Text = _interconnect.StationLink;
            (_interconnect.Role == WebRtcInterconnectRole.Broadcaster ? RbRoleBroadcaster : RbRoleSubscriber).IsChecked = true;
            // The controls take their values from the stored settings and current engine state;
            // their change handlers write back to the same places.
            ChkChainAutoConnectImmediate.IsChecked = AppStationSettings.GetChainAutoConnectImmediate();
            TxtChainEntryJinglePath.Text = AppStationSettings.GetChainEntryJinglePath();
            TxtChainExitJinglePath.Text = AppStationSettings.GetChainExitJinglePath();
            ChkAecEchoCancellation.IsChecked = _audioEngine.EchoCancellationEnabled;
            TxtWebRtcLicenseBadge.Text = _licenseService.CurrentLicense.StatusBadge;
            TxtWebRtcLicenseIcon.Text = _licenseService.IsPro ? "🔓" : "🔒";
            TxtRepeaterFailSafeInfo.Text = "Si se pierde el enlace con la matriz, la emisora vuelve sola a su programación local.";
            UpdateChainStatusTexts();
            UpdateAlliedStationsCount();
            // Keeps the count label in step with every add or remove on the allied stations
            // collection.
            _interconnect.AlliedStations.CollectionChanged += (s, e) => UpdateAlliedStationsCount();

            // Outgoing: microphone and program mix; incoming: mix-minus, then the interconnect lanes.
            _interconnect.AttachAudio(
                (buffer, count) => _audioEngine.ReadCircuitCapturedAudio(buffer, count),
                (pcm, count) =>
                {
                    // A fresh buffer per callback; ProcessMixMinusAudio returns how many bytes it
                    // wrote, and only that many are fed to the engine.
                    var processed = new byte[count];
                    int length = _audioEngine.ProcessMixMinusAudio(pcm, count, processed);
                    _audioEngine.FeedWebRtcAudioData(processed, length);
                });

            // Every service event is marshalled to the UI thread before its handler runs.
            _interconnect.StateChanged += (state, message) => Dispatcher.BeginInvoke(() => OnInterconnectStateChanged(state, message));
            _interconnect.LinkRequestReceived += (station, role) => Dispatcher.BeginInvoke(() => ShowLinkRequest(station, role));
            _interconnect.RemoteCommandReceived += (command, seconds) => Dispatcher.BeginInvoke(() => OnRemoteChainCommand(command, seconds));
            _interconnect.ChainStateChanged += chained => Dispatcher.BeginInvoke(() => OnChainStateChanged(chained));
            _interconnect.MetricsUpdated += rtt => Dispatcher.BeginInvoke(() => ShowWebRtcMetrics(rtt));

            // 100 ms gives ten meter refreshes per second.
            _webRtcVuTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _webRtcVuTimer.Tick += (s, e) =>
            {
                _audioEngine.GetWebRtcVuLevels(out float left, out float right);
                PbWebRtcVuL.Value = left;
                PbWebRtcVuR.Value = right;
            };
            _webRtcVuTimer.Start();
        }

        /// <summary>
        /// Updates the button, metrics text and status dot, and starts or stops the circuit audio
        /// to match the new state.
        /// </summary>
        private void OnInterconnectStateChanged(WebRtcConnectionStatus state, string message)
        {
            BtnWebRtcConnect.Content = state == WebRtcConnectionStatus.Disconnected ? "Conectar" : "Desconectar";
            TxtWebRtcMetrics.Text = message;
            // Green when connected, amber while connecting, gray otherwise; ShowWebRtcMetrics
            // later recolours it by RTT.
            DotWebRtcLatency.Fill = state == WebRtcConnectionStatus.Connected ? (Brush)FindResource("AccentGreen")
                : state == WebRtcConnectionStatus.Connecting ? (Brush)FindResource("AccentAmber") : Brushes.Gray;

            if (state == WebRtcConnectionStatus.Connected)
            {
                // On connect the circuit capture starts and the routing is applied, so the link is
                // placed on air or CUE at once.
                _audioEngine.StartCircuitInputRecording();
                ApplyWebRtcRouting();
            }
            else if (state == WebRtcConnectionStatus.Disconnected)
            {
                // On disconnect both the capture and the incoming stream stop; other states, such
                // as Connecting, leave the audio untouched.
                _audioEngine.StopCircuitInputRecording();
                _audioEngine.StopWebRtcStream();
            }
            UpdateChainStatusTexts();
        }

        /// <summary>
        /// Example: RTT 120 gives green, 250 gives amber, 500 gives red; the text counts only
        /// allied stations whose status is Connected.
        /// </summary>
        private void ShowWebRtcMetrics(double rttMs)
        {
            int linked = _interconnect.AlliedStations.Count(s => s.Status == StationConnectionStatus.Connected);
            DotWebRtcLatency.Fill = (Brush)FindResource(rttMs < 150 ? "AccentGreen" : rttMs < 400 ? "AccentAmber" : "AccentRed");
            TxtWebRtcMetrics.Text = $"RTT {rttMs:0} ms • {linked} emisora(s) enlazada(s)";
        }

        /// <summary>
        /// The link is heard on air by a repeater in chain, and in duplex unless sent to CUE; otherwise on CUE.
        /// </summary>
        private void ApplyWebRtcRouting()
        {
            // Nothing to route while disconnected; OnInterconnectStateChanged has already stopped
            // the stream.
            if (_interconnect.State == WebRtcConnectionStatus.Disconnected) return;
            // Traced: duplex tab with _allStationsOnCue false means OnAir; chain tab with a
            // Broadcaster role is always Cue; chain tab with a chained Subscriber means OnAir.
            bool onAir = SubTabBtnDuplex.IsChecked == true
                ? !_allStationsOnCue
                : _interconnect.Role == WebRtcInterconnectRole.Subscriber && _interconnect.IsChained;
            _audioEngine.RouteWebRtcAudio(onAir ? AudioRoutingMode.OnAir : AudioRoutingMode.Cue);
        }

        /// <summary>
        /// The status has three cases: no connection, connected and chained, or connected on local
        /// programming.
        /// </summary>
        private void UpdateChainStatusTexts()
        {
            TxtRepeaterChainStatus.Text = _interconnect.State != WebRtcConnectionStatus.Connected ? "⚪ Sin enlace con la matriz"
                : _interconnect.IsChained ? "🔴 En cadena: al aire con la señal de la matriz" : "🟢 Enlazada: programación local";
            TxtRepeaterModeInfo.Text = AppStationSettings.GetChainAutoConnectImmediate()
                ? "Modo: se encadena al instante cuando la matriz lo ordena."
                : "Modo: pregunta antes de encadenar (30 segundos para responder).";
            // Manual override is only possible while chained, since it calls ExitChain.
            BtnRepeaterOverride.IsEnabled = _interconnect.IsChained;
        }

        private void UpdateAlliedStationsCount()
        {
            TxtAlliedStationsCount.Text = $"({_interconnect.AlliedStations.Count})";
        }

        /// <summary>
        /// Shows a banner that hides itself after 15 seconds unless dismissed sooner.
        /// </summary>
        private void ShowRemoteCommandAlert(string message)
        {
            TxtRemoteCommandAlertMessage.Text = message;
            BannerRemoteCommandAlert.Visibility = Visibility.Visible;
            if (_remoteCommandAlertTimer == null)
            {
                // The timer is created lazily once and reused for every later alert.
                _remoteCommandAlertTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                // The tick reuses the dismiss handler, which stops the timer, so each alert fires
                // it only once.
                _remoteCommandAlertTimer.Tick += (s, e) => OnDismissRemoteCommandAlertClick(this, new RoutedEventArgs());
            }
            // Stop then Start restarts the countdown, so a new alert always gets the full 15
            // seconds.
            _remoteCommandAlertTimer.Stop();
            _remoteCommandAlertTimer.Start();
        }

        /// <summary>
        /// Every remote order shows a banner; only the two chain orders can lead to chaining on
        /// this station.
        /// </summary>
        private void OnRemoteChainCommand(string command, int seconds)
        {
            // The default arm covers CommercialBreak and any other command, showing the seconds
            // sent with it.
            ShowRemoteCommandAlert(command switch
            {
                WebRtcInterconnectService.ForceChainNow => "📡 La matriz ordenó encadenar ahora.",
                WebRtcInterconnectService.ChainAfterCurrentTrack => "📡 La matriz ordenó encadenar al terminar el tema en curso.",
                WebRtcInterconnectService.ReleaseChain => "📡 La matriz liberó la cadena: vuelve la programación local.",
                _ => $"📡 La matriz inició una tanda local de {seconds} segundos."
            });

            // Release and commercial break orders end here, after the banner.
            if (command != WebRtcInterconnectService.ForceChainNow && command != WebRtcInterconnectService.ChainAfterCurrentTrack) return;

            // Immediate mode chains without asking.
            if (AppStationSettings.GetChainAutoConnectImmediate())
            {
                StartChain(command);
                return;
            }

            // Modal prompt; chaining proceeds only if the user accepts.
            var prompt = new ChainConnectPromptWindow(command) { Owner = this };
            prompt.ShowDialog();
            // The checkbox is refreshed from the stored setting after the dialog closes, so it
            // reflects any change made meanwhile.
            ChkChainAutoConnectImmediate.IsChecked = AppStationSettings.GetChainAutoConnectImmediate();
            if (prompt.Accepted) StartChain(command);
        }

        /// <summary>
        /// Enters the chain at once, except for a chain-after-track order while the playout is
        /// playing, which waits for the current track to end.
        /// </summary>
        private void StartChain(string command)
        {
            if (command == WebRtcInterconnectService.ChainAfterCurrentTrack && _playout.IsPlaying)
            {
                // The playout stops after the current track; it resumes when the chain is released.
                bool autoStop = _playout.AutoStopAfterCurrent;
                // The previous AutoStopAfterCurrent value is captured so it can be restored once
                // the track ends.
                _playout.AutoStopAfterCurrent = true;
                UpdateAutoStopUi();
                // Declared null first so the lambda can refer to itself and unsubscribe.
                Action<TrackItem?, TrackItem?>? onAirChanged = null;
                onAirChanged = (track, next) =>
                {
                    // Only the notification with no track on air, meaning the playout stopped
                    // after its track, triggers the chain; track changes are ignored.
                    if (track != null) return;
                    // One-shot: the handler removes itself so later stops don't chain again.
                    _playout.OnAirStateChanged -= onAirChanged;
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Restores the user's auto-stop choice before chaining.
                        _playout.AutoStopAfterCurrent = autoStop;
                        UpdateAutoStopUi();
                        // If the link dropped while waiting, local playout restarts instead of
                        // chaining.
                        if (_interconnect.State != WebRtcConnectionStatus.Connected) { _ = _playout.StartPlayoutAsync(); return; }
                        // Marks that the chain stopped the playout, so OnChainStateChanged skips
                        // pausing the deck and restarts the playout on exit.
                        _chainStoppedLocalPlayout = true;
                        _interconnect.EnterChain();
                    });
                };
                _playout.OnAirStateChanged += onAirChanged;
                // Temporary status; the next UpdateChainStatusTexts call replaces it.
                TxtRepeaterChainStatus.Text = "⏳ Se encadenará al terminar el tema en curso";
                return;
            }
            // Also taken for chain-after-track when nothing is playing, so it chains immediately.
            _interconnect.EnterChain();
        }

        /// <summary>
        /// Entering: the local deck pauses (or the playout has stopped after its track), the entry
        /// jingle plays, then the matrix goes on air. Leaving: the matrix goes to CUE, the exit
        /// jingle plays, then the local playout resumes.
        /// </summary>
        private void OnChainStateChanged(bool chained)
        {
            if (chained)
            {
                // The deck is paused only if it was playing and the playout wasn't already stopped
                // by a chain-after-track order.
                _chainPausedLocalPlayout = !_chainStoppedLocalPlayout && _audioEngine.IsPlaying;
                if (_chainPausedLocalPlayout) _audioEngine.Pause();
                // Routing is applied in the jingle's completion callback, so the link goes on air
                // only after the entry jingle ends.
                _audioEngine.PlayChainJingle(AppStationSettings.GetChainEntryJinglePath(), () => Dispatcher.BeginInvoke(ApplyWebRtcRouting));
            }
            else
            {
                // IsChained is now false, so in the chain tab a repeater's link drops to CUE
                // before the exit jingle.
                ApplyWebRtcRouting();
                _audioEngine.PlayChainJingle(AppStationSettings.GetChainExitJinglePath(), () => Dispatcher.BeginInvoke(() =>
                {
                    // Pause is called again on the deck paused at entry, but only while it isn't
                    // playing.
                    if (_chainPausedLocalPlayout && !_audioEngine.IsPlaying) _audioEngine.Pause();
                    // Restarts the playout stopped by a chain-after-track order.
                    if (_chainStoppedLocalPlayout) _ = _playout.StartPlayoutAsync();
                    // Both flags reset so the next chain entry starts clean.
                    _chainPausedLocalPlayout = _chainStoppedLocalPlayout = false;
                }));
            }
            UpdateChainStatusTexts();
        }
        #endregion

        #region Banners
        /// <summary>
        /// Only one request is held at a time; a new request replaces an earlier, unanswered one.
        /// </summary>
        private void ShowLinkRequest(AlliedStationItem station, string senderRole)
        {
            _pendingLinkRequestStation = station;
            // The sender role string "Matriz" selects the matrix wording; any other value is shown
            // as a repeater.
            TxtLinkRequestMessage.Text = $"🔗 La emisora '{station.StationName}' ({station.CityFrequency}) solicita vincularse como {(senderRole == "Matriz" ? "radio matriz" : "repetidora")}.";
            BannerLinkRequestNotification.Visibility = Visibility.Visible;
        }

        private void OnBannerApproveLinkClick(object sender, RoutedEventArgs e)
        {
            // Approve and reject act on the stored request, then share the dismiss path that
            // clears it.
            if (_pendingLinkRequestStation != null) _interconnect.ApproveLinkRequest(_pendingLinkRequestStation);
            OnBannerDismissLinkClick(sender, e);
        }

        private void OnBannerRejectLinkClick(object sender, RoutedEventArgs e)
        {
            if (_pendingLinkRequestStation != null) _interconnect.RejectLinkRequest(_pendingLinkRequestStation);
            OnBannerDismissLinkClick(sender, e);
        }

        /// <summary>
        /// Clears the pending request and hides the banner without answering.
        /// </summary>
        private void OnBannerDismissLinkClick(object sender, RoutedEventArgs e)
        {
            _pendingLinkRequestStation = null;
            BannerLinkRequestNotification.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Also used by the auto-hide timer tick.
        /// </summary>
        private void OnDismissRemoteCommandAlertClick(object sender, RoutedEventArgs e)
        {
            _remoteCommandAlertTimer?.Stop();
            BannerRemoteCommandAlert.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region Interconnect tab: circuit, role, station link
        private void OnInterconnectSubTabChanged(object sender, RoutedEventArgs e)
        {
            // Also fires while the XAML is still being built.
            if (SubPanelChain == null || SubPanelDuplex == null || LeftChainControls == null || LeftDuplexControls == null) return;
            bool duplex = SubTabBtnDuplex.IsChecked == true;
            SubPanelChain.Visibility = duplex ? Visibility.Collapsed : Visibility.Visible;
            LeftChainControls.Visibility = duplex ? Visibility.Collapsed : Visibility.Visible;
            SubPanelDuplex.Visibility = duplex ? Visibility.Visible : Visibility.Collapsed;
            LeftDuplexControls.Visibility = duplex ? Visibility.Visible : Visibility.Collapsed;
            // Re-routes because the duplex and chain tabs follow different on-air rules.
            ApplyWebRtcRouting();
        }

        private void OnWebRtcRoleChanged(object sender, RoutedEventArgs e)
        {
            // Same early-event guard as the sub-tab handler.
            if (PanelMatrizControls == null || PanelRepetidoraControls == null) return;
            // Only the subscriber radio sets Subscriber; any other state counts as Broadcaster.
            var role = RbRoleSubscriber.IsChecked == true ? WebRtcInterconnectRole.Subscriber : WebRtcInterconnectRole.Broadcaster;
            PanelMatrizControls.Visibility = role == WebRtcInterconnectRole.Broadcaster ? Visibility.Visible : Visibility.Collapsed;
            PanelRepetidoraControls.Visibility = role == WebRtcInterconnectRole.Subscriber ? Visibility.Visible : Visibility.Collapsed;
            TxtRepeatersHeaderTitle.Text = role == WebRtcInterconnectRole.Broadcaster ? "Repetidoras" : "Radio matriz y emisoras aliadas";

            // The relay knows a station by the role it joined with.
            if (role != _interconnect.Role)
            {
                _interconnect.Role = role;
                // A live session is dropped when the role changes; the user must connect again
                // with the new role.
                if (_interconnect.State != WebRtcConnectionStatus.Disconnected) _ = _interconnect.DisconnectAsync();
            }
        }

        /// <summary>
        /// Toggles: any state other than Disconnected, including Connecting, disconnects.
        /// </summary>
        private async void OnWebRtcConnectClick(object sender, RoutedEventArgs e)
        {
            if (_interconnect.State != WebRtcConnectionStatus.Disconnected)
            {
                await _interconnect.DisconnectAsync();
                return;
            }

            // An empty or whitespace-only code stops here with a message.
            string code = TxtWebRtcCircuitCode.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show(this, "Escriba el código del circuito.", "Interconexión", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_interconnect.Role == WebRtcInterconnectRole.Broadcaster)
            {
                // A matrix joins with its own station PIN as the token.
                await _interconnect.ConnectAsync(code, AppStationSettings.GetStationLinkPin());
                return;
            }

            // A repeater joins with the PIN of its matrix (the selected one, or the last linked).
            var matrix = DgAlliedStations.SelectedItem as AlliedStationItem ?? _interconnect.AlliedStations.LastOrDefault();
            if (matrix == null)
            {
                // With no known matrix, the add-matrix dialog opens instead and connects on
                // success.
                OnConnectToMatrixClick(sender, e);
                return;
            }
            // Joins using the matrix's stored AuthToken.
            await _interconnect.ConnectAsync(code, matrix.AuthToken);
        }

        private void OnCopyStationLinkClick(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(TxtTopStationLink.Text);
        }

        private void OnRegenStationPinClick(object sender, RoutedEventArgs e)
        {
            // GetInt32 excludes its upper bound, so the PIN is always four digits, from 1000 to
            // 9998.
            AppStationSettings.SetStationLinkPin(RandomNumberGenerator.GetInt32(1000, 9999).ToString());
            // The link text is read again after the PIN changes.
            TxtTopStationLink.Text = _interconnect.StationLink;
        }
        #endregion

        #region Matrix chain control
        /// <summary>
        /// Sends a chain order only while connected and reports how many repeaters SendCommandAsync
        /// says it reached.
        /// </summary>
        private async Task SendChainCommandAsync(string command, string description, int seconds = 0)
        {
            if (_interconnect.State != WebRtcConnectionStatus.Connected)
            {
                MessageBox.Show(this, "Conecte primero el circuito de interconexión.", "Interconexión", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            int repeaters = await _interconnect.SendCommandAsync(command, seconds);
            ShowRemoteCommandAlert($"📡 {description}: orden enviada a {repeaters} repetidora(s).");
        }

        /// <summary>
        /// The handlers below differ only in command, description and, for breaks, seconds.
        /// </summary>
        private async void OnForceChainNowClick(object sender, RoutedEventArgs e)
        {
            await SendChainCommandAsync(WebRtcInterconnectService.ForceChainNow, "Encadenar ahora");
        }

        private async void OnChainAfterCurrentTrackClick(object sender, RoutedEventArgs e)
        {
            await SendChainCommandAsync(WebRtcInterconnectService.ChainAfterCurrentTrack, "Encadenar al terminar el tema");
        }

        private async void OnStartCommercialBreakClick(object sender, RoutedEventArgs e)
        {
            // Duration comes from the selected item's Tag; with no selection or no string Tag it
            // defaults to 120, and a non-numeric Tag makes int.Parse throw.
            int seconds = int.Parse((CmbCommercialBreakDuration.SelectedItem as ComboBoxItem)?.Tag as string ?? "120");
            await SendChainCommandAsync(WebRtcInterconnectService.CommercialBreak, $"Tanda local de {seconds} segundos", seconds);
        }

        private async void OnReleaseChainClick(object sender, RoutedEventArgs e)
        {
            await SendChainCommandAsync(WebRtcInterconnectService.ReleaseChain, "Liberar cadena");
        }
        #endregion

        #region Repeater controls and chain jingles
        /// <summary>
        /// The dialog is set up for a repeater and pre-filled with the current circuit code.
        /// </summary>
        private async void OnConnectToMatrixClick(object sender, RoutedEventArgs e)
        {
            var dialog = new AddAlliedStationDialog { Owner = this };
            dialog.ConfigureForRole(WebRtcInterconnectRole.Subscriber, TxtWebRtcCircuitCode.Text);
            // Cancel or no result station leaves everything unchanged.
            if (dialog.ShowDialog() != true || dialog.ResultStation == null) return;

            // The station is stored first, then its circuit code replaces the text box and is used
            // to connect.
            _interconnect.AddStation(dialog.ResultStation);
            TxtWebRtcCircuitCode.Text = dialog.ResultCircuitCode;
            await _interconnect.ConnectAsync(dialog.ResultCircuitCode, dialog.ResultStation.AuthToken);
        }

        /// <summary>
        /// Leaves the chain locally; the button is enabled only while chained.
        /// </summary>
        private void OnRepeaterOverrideClick(object sender, RoutedEventArgs e)
        {
            _interconnect.ExitChain();
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled.
        /// </summary>
        private static string? BrowseJingle()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Elegir jingle de cadena",
                Filter = "Archivos de Audio (*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma)|*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma|Todos los archivos (*.*)|*.*"
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private void OnBrowseEntryJingleClick(object sender, RoutedEventArgs e)
        {
            string? path = BrowseJingle();
            if (path == null) return;
            TxtChainEntryJinglePath.Text = path;
            // The text box and stored setting are updated together, and OnChainStateChanged reads
            // the setting on each chain change.
            AppStationSettings.SetChainEntryJinglePath(path);
        }

        private void OnTestEntryJingleClick(object sender, RoutedEventArgs e)
        {
            // Test playback with no completion callback, so routing and the deck are unaffected.
            _audioEngine.PlayChainJingle(TxtChainEntryJinglePath.Text);
        }

        private void OnClearEntryJingleClick(object sender, RoutedEventArgs e)
        {
            TxtChainEntryJinglePath.Text = string.Empty;
            // Clearing stores an empty path in the setting.
            AppStationSettings.SetChainEntryJinglePath(string.Empty);
        }

        private void OnBrowseExitJingleClick(object sender, RoutedEventArgs e)
        {
            string? path = BrowseJingle();
            if (path == null) return;
            TxtChainExitJinglePath.Text = path;
            AppStationSettings.SetChainExitJinglePath(path);
        }

        private void OnTestExitJingleClick(object sender, RoutedEventArgs e)
        {
            _audioEngine.PlayChainJingle(TxtChainExitJinglePath.Text);
        }

        private void OnClearExitJingleClick(object sender, RoutedEventArgs e)
        {
            TxtChainExitJinglePath.Text = string.Empty;
            AppStationSettings.SetChainExitJinglePath(string.Empty);
        }

        /// <summary>
        /// The choice is saved at once, and the repeater mode text is refreshed to match.
        /// </summary>
        private void OnChainAutoConnectImmediateChanged(object sender, RoutedEventArgs e)
        {
            AppStationSettings.SetChainAutoConnectImmediate(ChkChainAutoConnectImmediate.IsChecked == true);
            UpdateChainStatusTexts();
        }
        #endregion

        #region Allied stations and duplex
        private void OnAddAlliedStationClick(object sender, RoutedEventArgs e)
        {
            var dialog = new AddAlliedStationDialog { Owner = this };
            // The dialog follows the current role, unlike the matrix dialog, which always uses
            // Subscriber.
            dialog.ConfigureForRole(_interconnect.Role, TxtWebRtcCircuitCode.Text);
            if (dialog.ShowDialog() != true || dialog.ResultStation == null) return;

            _interconnect.AddStation(dialog.ResultStation);
            // The dialog's circuit code fills the text box only when it is blank, so an existing
            // code is kept.
            if (string.IsNullOrWhiteSpace(TxtWebRtcCircuitCode.Text)) TxtWebRtcCircuitCode.Text = dialog.ResultCircuitCode;
        }

        private void OnRemoveAlliedStationClick(object sender, RoutedEventArgs e)
        {
            // Needs a grid selection, then a Yes confirmation before removing.
            if (DgAlliedStations.SelectedItem is not AlliedStationItem station) return;
            if (MessageBox.Show(this, $"¿Quitar '{station.StationName}' de las emisoras aliadas?", "Interconexión", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _interconnect.RemoveStation(station);
            }
        }

        private void OnRefreshAlliedStationsClick(object sender, RoutedEventArgs e)
        {
            // Fire-and-forget; the collection handler updates the count when the list changes.
            _ = _interconnect.RefreshStationsAsync();
        }

        private void OnAllStationsCueClick(object sender, RoutedEventArgs e)
        {
            // Toggles and re-routes; it only changes the outcome while the duplex tab is active.
            _allStationsOnCue = !_allStationsOnCue;
            BtnAllStationsCue.Content = _allStationsOnCue ? "📢 Devolver todas al aire" : "🎧 Escuchar todas en CUE";
            ApplyWebRtcRouting();
        }

        private void OnToggleAecClick(object sender, RoutedEventArgs e)
        {
            // Reads the checkbox after the click has already toggled it.
            _audioEngine.EchoCancellationEnabled = ChkAecEchoCancellation.IsChecked == true;
        }

        /// <summary>
        /// Queues an allied station's signal (its stream URL) to go on air for the chosen time.
        /// </summary>
        private void OnAddWebRtcLinkClick(object sender, RoutedEventArgs e)
        {
            // The grid selection wins, even without a stream URL, in which case the check below
            // rejects it; otherwise the first station with a URL is used.
            var station = DgAlliedStations.SelectedItem as AlliedStationItem
                          ?? _interconnect.AlliedStations.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.StreamUrl));
            if (station == null || string.IsNullOrWhiteSpace(station.StreamUrl))
            {
                MessageBox.Show(this, "Ninguna emisora aliada tiene URL de señal. Añádala en la pestaña de interconexión.", "Interconexión", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This TrackItem only feeds the duration prompt; the queue receives a separate
            // PlaylistItem.
            var link = new TrackItem { Title = station.StationName, Artist = "Enlace de interconexión", FilePath = station.StreamUrl, IsInternetStream = true, CustomStreamName = station.StationName };
            var durationDlg = new StreamDurationPromptDialog(link) { Owner = this };
            if (durationDlg.ShowDialog() != true) return;

            // Queued as an internet stream item with the chosen duration and an ENLACE badge.
            _playlistManager.Queue.Add(new PlaylistItem
            {
                Title = station.StationName,
                Artist = "Enlace de interconexión",
                DurationMs = durationDlg.SelectedDurationMs,
                TargetPath = station.StreamUrl,
                ItemType = PlaylistItemType.InternetStream,
                CustomStreamName = station.StationName,
                CustomBadge = "ENLACE"
            });
            // Lets the playout pick up the newly queued item as a next-track candidate.
            _ = _playout.RefreshNextTrackAsync();
        }
        #endregion
    }
}
