/*
 * Keeps one WebSocket session with the interconnect relay and tracks which allied stations are
 * present, linked and chained. ConnectAsync opens the socket and starts three concurrent workers:
 * a receive loop that reassembles messages and hands them to HandleText or HandleAudio, an audio
 * pump that sends captured PCM every 20 ms, and a ping timer that fires every 2 seconds. Shared
 * state (the socket, peer roster, acceptance set, pending requests and AlliedStations) is guarded
 * by one lock, while a semaphore lets only one send run at a time. Whichever path first sees the
 * link end, CloseAsync or the receive loop, clears the socket field and runs OnLinkClosed once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using alreTia.Models;

[assembly: InternalsVisibleTo("alreTia.Tests")]

namespace alreTia.Services
{
    /// <summary>
    /// Links this station with its allied stations through the interconnect relay
    /// (AppStationSettings.GetInterconnectRelayUrl): a master ("matriz") opens a circuit with its PIN
    /// and repeaters join it with the same code and PIN. Text frames carry link answers, remote
    /// commands and latency pings; binary frames carry 44.1 kHz stereo 16-bit PCM behind the
    /// sender's station ID. Events are raised on network threads.
    /// </summary>
    public class WebRtcInterconnectService : IDisposable
    {
        /// <summary>
        /// These command names are used as the JSON "type" of chain messages and are the values
        /// passed on through RemoteCommandReceived.
        /// </summary>
        public const string ForceChainNow = "FORCE_CHAIN_NOW";
        public const string ChainAfterCurrentTrack = "CHAIN_AFTER_CURRENT_TRACK";
        public const string ReleaseChain = "RELEASE_CHAIN";
        public const string CommercialBreak = "COMMERCIAL_BREAK";

        /// <summary>
        /// 20 ms of 44.1 kHz stereo 16-bit audio, the engine's chunk size.
        /// </summary>
        private const int AudioChunkBytes = 3528;

        /// <summary>
        /// The shared instance uses the private constructor, which loads the persisted allied
        /// stations.
        /// </summary>
        private static readonly Lazy<WebRtcInterconnectService> _instance = new Lazy<WebRtcInterconnectService>(() => new WebRtcInterconnectService());

        public static WebRtcInterconnectService Instance => _instance.Value;

        private readonly object _lock = new object();
        /// <summary>
        /// Lets only one SendAsync run at a time, because ClientWebSocket allows a single
        /// outstanding send. Pings, link answers and audio frames are sent from different threads.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only by the internal constructor. When it is null, the identity comes from settings
        /// and SaveStations persists changes. When it is set, nothing is saved.
        /// </summary>
        private readonly string? _stationId;
        private readonly string? _stationName;
        /// <summary>
        /// Stations the relay announced through JOIN, keyed by ID, with the name, city and role
        /// they declared. Entries are removed on LEAVE and all are cleared when the link closes.
        /// </summary>
        private readonly Dictionary<string, (string Name, string City, string Role)> _peers = new Dictionary<string, (string, string, string)>();
        /// <summary>
        /// IDs that sent LINK_ACCEPT to this station. A listed station shows Connected only once it
        /// has accepted this station and this station has it in AlliedStations.
        /// </summary>
        private readonly HashSet<string> _acceptedBy = new HashSet<string>();
        /// <summary>
        /// Link requests from JOIN senders that are not in AlliedStations. Each waits here until
        /// ApproveLinkRequest or RejectLinkRequest removes it.
        /// </summary>
        private readonly Dictionary<string, AlliedStationItem> _pendingRequests = new Dictionary<string, AlliedStationItem>();
        /// <summary>
        /// A monotonic clock whose milliseconds travel out in PING and return in PONG, so latency
        /// is measured entirely on this station's clock.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private ClientWebSocket? _socket;
        private CancellationTokenSource? _cts;
        private Timer? _pingTimer;
        /// <summary>
        /// A one-shot timer that puts a repeater back into the chain after a commercial break.
        /// </summary>
        private Timer? _breakTimer;
        private Func<byte[], int, int>? _captureAudio;
        private Action<byte[], int>? _playAudio;

        public ObservableCollection<AlliedStationItem> AlliedStations { get; } = new ObservableCollection<AlliedStationItem>();
        public WebRtcConnectionStatus State { get; private set; } = WebRtcConnectionStatus.Disconnected;
        public WebRtcInterconnectRole Role { get; set; }
        private string CircuitCode { get; set; } = string.Empty;
        public bool IsChained { get; private set; }
        public double LatencyMs { get; private set; }

        /// <summary>
        /// The code shared with other stations is the station ID and link PIN joined by a colon.
        /// For example, ID "R1" and PIN "4321" give "R1:4321".
        /// </summary>
        public string StationLink => $"{StationId}:{AppStationSettings.GetStationLinkPin()}";

        public event Action<WebRtcConnectionStatus, string>? StateChanged;
        public event Action<AlliedStationItem, string>? LinkRequestReceived;
        public event Action<string, int>? RemoteCommandReceived;
        public event Action<bool>? ChainStateChanged;
        public event Action<double>? MetricsUpdated;

        private WebRtcInterconnectService()
        {
            foreach (var station in AppStationSettings.GetAlliedStations())
            {
                // Loaded stations start Disconnected, because their status only means something
                // once the relay reports them in the current session.
                station.Status = StationConnectionStatus.Disconnected;
                AlliedStations.Add(station);
            }
        }

        /// <summary>
        /// A second station in the same process (tests): its own identity, nothing persisted.
        /// </summary>
        internal WebRtcInterconnectService(string stationId, string stationName)
        {
            _stationId = stationId;
            _stationName = stationName;
        }

        /// <summary>
        /// Test instances use their own ID, while the shared instance reads it from settings on
        /// each use.
        /// </summary>
        private string StationId => _stationId ?? AppStationSettings.GetStationLinkId();

        /// <summary>
        /// capture fills a buffer with the audio to send and returns its length; play takes the PCM
        /// received from a linked station.
        /// </summary>
        public void AttachAudio(Func<byte[], int, int> capture, Action<byte[], int> play)
        {
            _captureAudio = capture;
            _playAudio = play;
        }

        /// <summary>
        /// Closes any previous session first, so at most one socket exists at a time. The circuit
        /// code is trimmed and upper-cased, so " ab12 " becomes "AB12". Every query value is
        /// escaped except role, which is one of two fixed words. Returns false and stays
        /// Disconnected if the handshake fails or takes more than 10 seconds.
        /// </summary>
        public async Task<bool> ConnectAsync(string circuitCode, string pin)
        {
            await DisconnectAsync();
            CircuitCode = circuitCode.Trim().ToUpperInvariant();
            SetState(WebRtcConnectionStatus.Connecting, $"Conectando al circuito {CircuitCode}...");

            string name = _stationName ?? StationBrandingService.Instance.CurrentBranding.StationName;
            string city = _stationName != null ? string.Empty : StationBrandingService.Instance.CurrentBranding.Frequency;
            string role = Role == WebRtcInterconnectRole.Broadcaster ? "matriz" : "repetidora";
            string query = $"?circuit={Uri.EscapeDataString(CircuitCode)}&id={Uri.EscapeDataString(StationId)}&name={Uri.EscapeDataString(name)}" +
                           $"&city={Uri.EscapeDataString(city)}&role={role}&pin={Uri.EscapeDataString(pin.Trim())}";

            var socket = new ClientWebSocket();
            // Keeps the handshake's HTTP status so that a refusal can be explained in the catch
            // block.
            socket.Options.CollectHttpResponseDetails = true;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await socket.ConnectAsync(new Uri(AppStationSettings.GetInterconnectRelayUrl() + query), timeout.Token);
            }
            catch (Exception ex)
            {
                // Known relay refusals map to readable reasons by status code. Any other status,
                // including the case where no response arrived, reports the exception message.
                string reason = (int)socket.HttpStatusCode switch
                {
                    403 => "PIN incorrecto",
                    404 => "el circuito no existe o su matriz no está conectada",
                    409 => "ya hay una matriz o una emisora con el mismo ID en el circuito",
                    _ => ex.Message
                };
                socket.Dispose();
                SetState(WebRtcConnectionStatus.Disconnected, $"Conexión rechazada: {reason}");
                return false;
            }

            // Each session gets its own token source, and the workers receive the socket and token
            // directly. The receive loop can therefore tell whether its socket is still the
            // current one.
            var cts = new CancellationTokenSource();
            lock (_lock)
            {
                _socket = socket;
                _cts = cts;
            }
            SetState(WebRtcConnectionStatus.Connected, $"Conectado al circuito {CircuitCode}");
            _ = Task.Run(() => ReceiveLoopAsync(socket, cts.Token));
            _ = Task.Run(() => AudioPumpAsync(socket, cts.Token));
            // The first ping goes out at once and then every 2 seconds. Each PONG refreshes that
            // station's latency.
            _pingTimer = new Timer(_ => _ = SendPingAsync(), null, 0, 2000);
            return true;
        }

        public Task DisconnectAsync() => CloseAsync("Desconectado");

        /// <summary>
        /// Takes the socket under the lock, so only one caller (this method or the receive loop)
        /// disposes it and runs OnLinkClosed; a second call returns at once. Cancelling first stops
        /// the receive loop and audio pump. A close frame is then attempted for up to 2 seconds,
        /// and any error from it is ignored.
        /// </summary>
        private async Task CloseAsync(string message)
        {
            ClientWebSocket? socket;
            lock (_lock)
            {
                socket = _socket;
                _socket = null;
            }
            if (socket == null) return;

            _cts?.Cancel();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token).ConfigureAwait(false);
            }
            catch { }
            socket.Dispose();
            OnLinkClosed(message);
        }

        /// <summary>
        /// Resets everything learned from the relay. The rosters are cleared, every allied station
        /// returns to Disconnected with zero latency and meters, the chain is left and overall
        /// latency is zeroed.
        /// </summary>
        private void OnLinkClosed(string message)
        {
            _pingTimer?.Dispose();
            _pingTimer = null;
            lock (_lock)
            {
                _peers.Clear();
                _acceptedBy.Clear();
                _pendingRequests.Clear();
                foreach (var station in AlliedStations)
                {
                    station.Status = StationConnectionStatus.Disconnected;
                    station.LatencyMs = 0;
                    station.VuLevelLeft = 0;
                    station.VuLevelRight = 0;
                }
            }
            // Fail-safe: a repeater that loses its matrix goes back to its own programming.
            ExitChain();
            LatencyMs = 0;
            SetState(WebRtcConnectionStatus.Disconnected, message);
        }

        private void SetState(WebRtcConnectionStatus state, string message)
        {
            State = state;
            StateChanged?.Invoke(state, message);
        }

        /// <summary>
        /// When the added station is already present on the circuit, adding it also accepts it: its
        /// status shows whether it has accepted this station, and a LINK_ACCEPT is sent to it. A
        /// station not yet present is only stored, and it gets accepted when its JOIN arrives.
        /// </summary>
        public void AddStation(AlliedStationItem station)
        {
            bool present;
            lock (_lock)
            {
                AlliedStations.Add(station);
                present = _peers.ContainsKey(station.Id);
                if (present) station.Status = _acceptedBy.Contains(station.Id) ? StationConnectionStatus.Connected : StationConnectionStatus.WaitingRemote;
            }
            SaveStations();
            if (present) _ = SendTextAsync(new JsonObject { ["type"] = "LINK_ACCEPT", ["to"] = station.Id });
        }

        public void RemoveStation(AlliedStationItem station)
        {
            lock (_lock)
            {
                AlliedStations.Remove(station);
            }
            SaveStations();
        }

        /// <summary>
        /// The station is added only if it is not already listed, so a repeated approval just drops
        /// the pending entry. Because the requester is in _peers, AddStation then sends it
        /// LINK_ACCEPT.
        /// </summary>
        public void ApproveLinkRequest(AlliedStationItem station)
        {
            lock (_lock)
            {
                _pendingRequests.Remove(station.Id);
            }
            if (FindStation(station.Id) == null) AddStation(station);
        }

        public void RejectLinkRequest(AlliedStationItem station)
        {
            lock (_lock)
            {
                _pendingRequests.Remove(station.Id);
            }
            // The requester receives LINK_REJECT, which makes it close its whole session (see the
            // LINK_REJECT case in HandleText).
            _ = SendTextAsync(new JsonObject { ["type"] = "LINK_REJECT", ["to"] = station.Id });
        }

        private void SaveStations()
        {
            // Test instances never write settings.
            if (_stationId != null) return;
            lock (_lock)
            {
                AppStationSettings.SetAlliedStations(AlliedStations);
            }
        }

        private AlliedStationItem? FindStation(string id)
        {
            lock (_lock)
            {
                return AlliedStations.FirstOrDefault(s => s.Id == id);
            }
        }

        /// <summary>
        /// Sends a chain command to the circuit; returns how many linked stations are connected.
        /// </summary>
        public async Task<int> SendCommandAsync(string command, int seconds = 0)
        {
            // The count is taken after the send finishes and includes every Connected station. It
            // does not depend on whether the send succeeded, because SendAsync ignores send
            // errors.
            await SendTextAsync(new JsonObject { ["type"] = command, ["seconds"] = seconds });
            lock (_lock)
            {
                return AlliedStations.Count(s => s.Status == StationConnectionStatus.Connected);
            }
        }

        public void EnterChain()
        {
            // Entering again has no effect, so ChainStateChanged fires only on an actual change.
            if (IsChained) return;
            IsChained = true;
            ChainStateChanged?.Invoke(true);
        }

        public void ExitChain()
        {
            // Any pending break timer is cancelled even when not chained. This stops an earlier
            // break from re-entering the chain after a release or a disconnect.
            _breakTimer?.Dispose();
            _breakTimer = null;
            if (!IsChained) return;
            IsChained = false;
            ChainStateChanged?.Invoke(false);
        }

        public Task RefreshStationsAsync() => SendPingAsync();

        /// <summary>
        /// The send time travels in the ping as "t" and comes back unchanged in the PONG.
        /// </summary>
        private Task SendPingAsync() => SendTextAsync(new JsonObject { ["type"] = "PING", ["t"] = _clock.Elapsed.TotalMilliseconds });

        private async Task SendTextAsync(JsonObject message)
        {
            // Every text message is stamped with this station's ID. Receivers use it to find the
            // sending station and to address their replies.
            message["from"] = StationId;
            await SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text);
        }

        private async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            ClientWebSocket? socket = _socket;
            // With no open socket, the message is dropped without notice, so callers never check
            // the connection first.
            if (socket == null || socket.State != WebSocketState.Open) return;
            await _sendLock.WaitAsync();
            try
            {
                // Each payload goes out as one complete message, with endOfMessage set to true.
                await socket.SendAsync(data, type, true, CancellationToken.None);
            }
            catch { }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            // Fragments build up in the stream until EndOfMessage, then the whole message is
            // dispatched and the stream is reset by length so it can be reused. Any exception,
            // including cancellation, ends the loop.
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;

                    // GetBuffer avoids a copy, but only the first Length bytes of it belong to
                    // this message.
                    if (result.MessageType == WebSocketMessageType.Text)
                        HandleText(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    else
                        HandleAudio(message.GetBuffer(), (int)message.Length);
                    message.SetLength(0);
                }
            }
            catch { }

            bool lost;
            lock (_lock)
            {
                // If CloseAsync has already taken the socket, cleanup is left to it. Otherwise the
                // relay dropped the link, and this loop disposes the socket and reports the loss.
                lost = _socket == socket;
                if (lost) _socket = null;
            }
            if (lost)
            {
                socket.Dispose();
                OnLinkClosed("Enlace perdido con el servidor de interconexión");
            }
        }

        private void HandleText(string text)
        {
            JsonObject? message;
            // Text that is not JSON, or is not a JSON object, is ignored.
            try { message = JsonNode.Parse(text) as JsonObject; } catch { return; }
            if (message == null) return;
            string type = (string?)message["type"] ?? string.Empty;
            string from = (string?)message["from"] ?? string.Empty;
            string? to = (string?)message["to"];
            // A message addressed to another station is skipped. A message with no "to" field is a
            // broadcast and is handled.
            if (to != null && to != StationId) return;

            // The sender's ID is looked up in AlliedStations. The result is null for stations that
            // are not listed, and each case below handles that.
            var station = FindStation(from);
            switch (type)
            {
                // A listed station gets this station's LINK_ACCEPT and shows Connected if it has
                // already accepted, or WaitingRemote if not. A station that is not listed becomes
                // a pending request raised through LinkRequestReceived.
                case "JOIN":
                    string role = (string?)message["role"] ?? string.Empty;
                    lock (_lock)
                    {
                        _peers[from] = ((string?)message["name"] ?? from, (string?)message["city"] ?? string.Empty, role);
                    }
                    if (station != null)
                    {
                        lock (_lock)
                        {
                            station.Status = _acceptedBy.Contains(from) ? StationConnectionStatus.Connected : StationConnectionStatus.WaitingRemote;
                        }
                        _ = SendTextAsync(new JsonObject { ["type"] = "LINK_ACCEPT", ["to"] = from });
                    }
                    else
                    {
                        var request = new AlliedStationItem
                        {
                            Id = from,
                            StationName = (string?)message["name"] ?? from,
                            CityFrequency = (string?)message["city"] ?? string.Empty,
                            Status = StationConnectionStatus.WaitingRemote
                        };
                        lock (_lock)
                        {
                            _pendingRequests[from] = request;
                        }
                        LinkRequestReceived?.Invoke(request, role == "matriz" ? "Matriz" : "Repetidora");
                    }
                    break;

                case "LEAVE":
                    bool matrixLeft;
                    lock (_lock)
                    {
                        // The role is read before the peer is removed, because it decides whether
                        // this departure drops the chain.
                        matrixLeft = _peers.TryGetValue(from, out var left) && left.Role == "matriz";
                        _peers.Remove(from);
                        _acceptedBy.Remove(from);
                        _pendingRequests.Remove(from);
                    }
                    if (station != null)
                    {
                        station.Status = StationConnectionStatus.Disconnected;
                        station.LatencyMs = 0;
                        if (matrixLeft) ExitChain();
                    }
                    break;

                case "LINK_ACCEPT":
                    lock (_lock)
                    {
                        _acceptedBy.Add(from);
                    }
                    if (station != null) station.Status = StationConnectionStatus.Connected;
                    break;

                case "LINK_REJECT":
                    // A rejection ends this station's whole session, not just its link with the
                    // rejecting station.
                    _ = CloseAsync($"La emisora {station?.StationName ?? from} rechazó la vinculación");
                    break;

                case "PING":
                    // The original "t" is echoed only to the sender, which computes the round trip
                    // itself.
                    _ = SendTextAsync(new JsonObject { ["type"] = "PONG", ["to"] = from, ["t"] = (double?)message["t"] ?? 0 });
                    break;

                case "PONG":
                    if (station == null) break;
                    // Round trip: a ping sent at 1000 ms whose PONG arrives at 1042 ms gives 42
                    // ms.
                    station.LatencyMs = _clock.Elapsed.TotalMilliseconds - ((double?)message["t"] ?? 0);
                    lock (_lock)
                    {
                        var connected = AlliedStations.Where(s => s.Status == StationConnectionStatus.Connected).ToList();
                        // Overall latency is the average over Connected stations, so 40 and 60 ms
                        // give 50. With none Connected, it takes the latest sample.
                        LatencyMs = connected.Count > 0 ? connected.Average(s => s.LatencyMs) : station.LatencyMs;
                    }
                    MetricsUpdated?.Invoke(LatencyMs);
                    break;

                case ForceChainNow:
                case ChainAfterCurrentTrack:
                case ReleaseChain:
                case CommercialBreak:
                    bool fromMatrix;
                    lock (_lock)
                    {
                        fromMatrix = _peers.TryGetValue(from, out var peer) && peer.Role == "matriz";
                    }
                    // Only a repeater obeys, and only its linked matrix.
                    if (Role != WebRtcInterconnectRole.Subscriber || station == null || !fromMatrix) break;
                    // A missing "seconds" value counts as 0.
                    int seconds = (int?)message["seconds"] ?? 0;
                    // ForceChainNow and ChainAfterCurrentTrack are only passed on through this
                    // event, because this method does not call EnterChain for them.
                    RemoteCommandReceived?.Invoke(type, seconds);
                    if (type == ReleaseChain)
                    {
                        ExitChain();
                    }
                    else if (type == CommercialBreak && IsChained)
                    {
                        // Local break, then back to the matrix signal.
                        ExitChain();
                        // A break applies only while chained: the chain is left now and a one-shot
                        // timer rejoins it later. For example, 30 seconds schedules it at 30000
                        // ms, and 0 seconds fires almost at once. It re-enters only if the session
                        // is still Connected.
                        _breakTimer = new Timer(_ => { if (State == WebRtcConnectionStatus.Connected) EnterChain(); }, null, seconds * 1000, Timeout.Infinite);
                    }
                    break;
            }
        }

        private void HandleAudio(byte[] frame, int length)
        {
            // Frame layout is one length byte n, then n bytes of sender ID in UTF-8, then PCM. A
            // frame too short to hold its ID is dropped, and so is a frame from a station that is
            // not listed.
            if (length < 1 || length < 1 + frame[0]) return;
            var station = FindStation(Encoding.UTF8.GetString(frame, 1, frame[0]));
            if (station == null) return;

            int offset = 1 + frame[0];
            int count = length - offset;
            int peakLeft = 0, peakRight = 0;
            // Each step reads one 4-byte stereo frame, left sample then right, and a trailing
            // partial frame is skipped. The meter is the peak divided by 32768, so a peak sample
            // of -16384 gives 0.5.
            for (int i = 0; i + 3 < count; i += 4)
            {
                peakLeft = Math.Max(peakLeft, Math.Abs((int)BitConverter.ToInt16(frame, offset + i)));
                peakRight = Math.Max(peakRight, Math.Abs((int)BitConverter.ToInt16(frame, offset + i + 2)));
            }
            station.VuLevelLeft = peakLeft / 32768.0;
            station.VuLevelRight = peakRight / 32768.0;

            // The PCM is copied out because frame is the receive stream's buffer, which the next
            // message overwrites.
            var pcm = new byte[count];
            Buffer.BlockCopy(frame, offset, pcm, 0, count);
            _playAudio?.Invoke(pcm, count);
        }

        /// <summary>
        /// Every 20 ms, while a linked station is connected, sends what the capture gives.
        /// </summary>
        private async Task AudioPumpAsync(ClientWebSocket socket, CancellationToken token)
        {
            // The header (length byte plus ID) is built once, and the same frame array is reused
            // on every tick. Because the ID's UTF-8 length is stored in one byte, the format
            // allows IDs of up to 255 bytes.
            byte[] id = Encoding.UTF8.GetBytes(StationId);
            var frame = new byte[1 + id.Length + AudioChunkBytes];
            frame[0] = (byte)id.Length;
            id.CopyTo(frame, 1);
            var chunk = new byte[AudioChunkBytes];

            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    var capture = _captureAudio;
                    bool linked;
                    lock (_lock)
                    {
                        linked = AlliedStations.Any(s => s.Status == StationConnectionStatus.Connected);
                    }
                    // Nothing is captured or sent while no allied station is Connected or no
                    // capture delegate is attached.
                    if (capture == null || !linked) continue;

                    int count = capture(chunk, AudioChunkBytes);
                    if (count <= 0) continue;
                    Buffer.BlockCopy(chunk, 0, frame, 1 + id.Length, count);
                    // A short capture sends only the header plus count bytes. For example, a
                    // 4-byte ID with 1764 captured bytes gives a 1769-byte message.
                    await SendAsync(count == AudioChunkBytes ? frame : frame[..(1 + id.Length + count)], WebSocketMessageType.Binary);
                }
            }
            catch (OperationCanceledException) { }
        }

        public void Dispose()
        {
            // Runs the disconnect on the thread pool and waits at most 3 seconds for it before
            // disposing the break timer.
            Task.Run(DisconnectAsync).Wait(TimeSpan.FromSeconds(3));
            _breakTimer?.Dispose();
        }
    }
}
