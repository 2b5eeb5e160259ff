/*
 * Posts a JSON status report to the bridge URL, both from a System.Threading.Timer and from
 * callers of SyncAsync, and tracks whether the last report succeeded. The report combines
 * branding, the station link id, the track on air and recent plays.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace alreTia.Services
{
    /// <summary>
    /// Reports the station to TITAN (AppStationSettings.GetTitanBridgeUrl): its identity, the track
    /// on air and the last day's play history, every five minutes and on demand. A report
    /// TITAN accepts marks the bridge connected; a failed one, disconnected. The event comes from a
    /// worker thread.
    /// </summary>
    public class TitanBridgeService : IDisposable
    {
        private static readonly Lazy<TitanBridgeService> _instance = new Lazy<TitanBridgeService>(() => new TitanBridgeService());
        public static TitanBridgeService Instance => _instance.Value;

        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        private readonly Timer _timer;

        public bool IsConnected { get; private set; }
        public DateTime? LastSyncUtc { get; private set; }

        public event Action<bool>? ConnectionStatusChanged;

        private TitanBridgeService()
        {
            // The first run comes 10 s after the singleton is built and then every 5 minutes. The
            // task is discarded, which works because SyncAsync catches every exception.
            _timer = new Timer(_ => _ = SyncAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5));
        }

        public async Task<bool> SyncAsync()
        {
            bool ok;
            try
            {
                var branding = StationBrandingService.Instance.CurrentBranding;
                var history = await DatabaseService.Instance.GetMusicPlayHistoryRangeAsync(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow, string.Empty, 50);
                // PostAsJsonAsync uses web JSON defaults, so these names go out in camelCase. With
                // no current track, nowPlaying is sent as null.
                var report = new
                {
                    stationId = AppStationSettings.GetStationLinkId(),
                    stationName = branding.StationName,
                    frequency = branding.Frequency,
                    sentAtUtc = DateTime.UtcNow,
                    nowPlaying = PlayoutController.Instance.CurrentTrack is { } onAir ? new { onAir.Artist, onAir.Title } : null,
                    history = history.Select(h => new { h.PlayedAtUtc, h.Category, h.Artist, h.Title, h.DurationMs })
                };
                using var response = await _http.PostAsJsonAsync(AppStationSettings.GetTitanBridgeUrl(), report);
                ok = response.IsSuccessStatusCode;
            }
            catch
            {
                // Any exception counts as a failed report, including the 8 s timeout, a bad URL or
                // an unreachable host.
                ok = false;
            }

            if (ok) LastSyncUtc = DateTime.UtcNow;
            // The event fires only when the status changes. Because IsConnected starts false,
            // failures before the first success raise nothing, and LastSyncUtc keeps the time of
            // the last success.
            if (ok != IsConnected)
            {
                IsConnected = ok;
                ConnectionStatusChanged?.Invoke(ok);
            }
            return ok;
        }

        public void Dispose()
        {
            _timer.Dispose();
            _http.Dispose();
        }
    }
}
