using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Singleton orchestrator that manages the lifecycle of all configured local streaming encoders/mounts.
    /// Subscribes to the central BassAudioEngine Master Out PCM chunks and pushes them to active workers.
    /// </summary>
    public class MultiStreamingService : IDisposable
    {
        private static readonly Lazy<MultiStreamingService> _instance = new Lazy<MultiStreamingService>(() => new MultiStreamingService());
        public static MultiStreamingService Instance => _instance.Value;

        private readonly BassAudioEngine _audio = BassAudioEngine.Instance;
        private readonly PlayoutController _playout = PlayoutController.Instance;
        private readonly DatabaseService _db = DatabaseService.Instance;

        // Active running worker instances mapped by Encoder ID
        private readonly ConcurrentDictionary<string, StreamingWorkerInstance> _workers = new ConcurrentDictionary<string, StreamingWorkerInstance>();

        // Cache storing the last musical artist/song title, sent while commercials play
        private string _lastMusicalTrackTitle = "almeRen Studio Radio";

        // Observable collection of configured streaming endpoints
        public ObservableCollection<StreamingEncoderItem> Encoders { get; } = new ObservableCollection<StreamingEncoderItem>();

        public event Action<int> OnActiveEncodersCountChanged;
        public event Action<StreamingEncoderItem, string> OnEncoderLog;

        /// <summary>
        /// Only workers that are running and whose encoder reports Streaming are counted. Workers
        /// that are still connecting or reconnecting sit in _workers but add nothing to the count.
        /// </summary>
        public int ActiveEncodersCount => _workers.Values.Count(w => w.IsRunning && w.Encoder.State == EncoderState.Streaming);

        private MultiStreamingService()
        {
            // Load saved endpoints from the database
            LoadEncodersFromDatabase();

            // Subscribe to the mixed Master Output signal
            _audio.OnMasterPcmChunk += HandleMasterPcmAudio;

            // Subscribe to playout track changes to update ICY metadata headers dynamically
            _playout.OnAirStateChanged += HandleOnAirTrackChanged;

            // Auto-start encoders if stream_auto_start setting is enabled
            if (AppStationSettings.GetStreamingAutoStart())
            {
                // Starting is deferred by 2.5 seconds on a thread-pool continuation, so the
                // constructor returns before any worker exists. StartAll then runs off the UI
                // thread.
                _ = System.Threading.Tasks.Task.Delay(2500).ContinueWith(_ => 
                {
                    StartAll();
                });
            }
        }

        private void LoadEncodersFromDatabase()
        {
            Encoders.Clear();
            var list = _db.GetStreamingEncoders();
            if (list != null && list.Count > 0)
            {
                foreach (var enc in list)
                {
                    // Clean up legacy dead configurations if found
                    if (enc.ServerHost == "streaming.legacy-host.example" && enc.Password == "hackme")
                    {
                        _db.DeleteStreamingEncoder(enc.Id);
                    }
                    else
                    {
                        Encoders.Add(enc);
                    }
                }
            }
        }

        /// <summary>
        /// Intercepts raw PCM audio buffers and forwards them to running internal playout workers.
        /// </summary>
        private void HandleMasterPcmAudio(byte[] buffer, int length)
        {
            // This runs for every master PCM chunk, so it returns early when no worker exists or
            // the chunk is empty.
            if (length <= 0 || _workers.IsEmpty) return;

            foreach (var worker in _workers.Values)
            {
                // Only workers fed from the internal playout mix receive master PCM. Other running
                // workers are skipped here but still get metadata through BroadcastMetadata.
                if (worker.IsRunning && worker.UsesInternalPlayoutMix)
                {
                    worker.PushPcmAudio(buffer, length);
                }
            }
        }

        /// <summary>
        /// Automatically updates metadata forwarding based on the metadata rules when songs change.
        /// </summary>
        private void HandleOnAirTrackChanged(TrackItem current, TrackItem next)
        {
            // A null current track means nothing is on air. The station's live text is then sent,
            // and the last-song cache is left as it was.
            if (current == null)
            {
                BroadcastMetadata("almeRen Studio Radio - Emisión en Vivo");
                return;
            }

            // Determine if current track is a musical track or an advertisement/spot/jingle
            bool isAd = current.IsCommercial || current.IsJingle ||
                        (!string.IsNullOrEmpty(current.Genre) && 
                         (current.Genre.Equals("Jingle", StringComparison.OrdinalIgnoreCase) ||
                          current.Genre.Equals("Cuña", StringComparison.OrdinalIgnoreCase) ||
                          current.Genre.Equals("Comercial", StringComparison.OrdinalIgnoreCase) ||
                          current.Genre.Equals("Sweeper", StringComparison.OrdinalIgnoreCase)));

            string metadataToSend;
            // Only musical tracks overwrite _lastMusicalTrackTitle. That keeps the cache holding
            // the last song, so FreezeLastSong can repeat it through a run of spots and jingles.
            if (!isAd)
            {
                // Always cache and advertise musical tracks normally
                string artist = !string.IsNullOrWhiteSpace(current.Artist) ? current.Artist.Trim() : "almeRen";
                // When Title is blank, DisplayName is used. An artist "Foo " with a blank title
                // and DisplayName "bar.mp3" becomes "Foo - bar.mp3".
                string title = !string.IsNullOrWhiteSpace(current.Title) ? current.Title.Trim() : current.DisplayName;
                _lastMusicalTrackTitle = $"{artist} - {title}";
                metadataToSend = _lastMusicalTrackTitle;
            }
            else
            {
                // We are currently playing a commercial (spot/jingle)
                // Read metadata injection policy from settings
                var rule = AppStationSettings.GetStreamingMetadataPautaRule();

                switch (rule)
                {
                    case MetadataPautaRule.SendRealTags:
                        string adArtist = !string.IsNullOrWhiteSpace(current.Artist) ? current.Artist.Trim() : "Publicidad";
                        string adTitle = !string.IsNullOrWhiteSpace(current.Title) ? current.Title.Trim() : current.DisplayName;
                        metadataToSend = $"{adArtist} - {adTitle}";
                        break;

                    case MetadataPautaRule.MaskStaticText:
                        metadataToSend = AppStationSettings.GetStreamingMetadataStaticText();
                        break;

                    // Any rule value without its own case falls here as well, so an unrecognised
                    // setting behaves like FreezeLastSong.
                    case MetadataPautaRule.FreezeLastSong:
                    default:
                        // Keep last valid music track metadata active on the ICY header (cacheo de etiqueta)
                        metadataToSend = !string.IsNullOrWhiteSpace(_lastMusicalTrackTitle) 
                                         ? _lastMusicalTrackTitle 
                                         : AppStationSettings.GetStreamingMetadataStaticText();
                        break;
                }
            }

            BroadcastMetadata(metadataToSend);
        }

        /// <summary>
        /// Broadcasts metadata update string to all active worker mounts instantly.
        /// </summary>
        public void BroadcastMetadata(string metadata)
        {
            // Blank text is never pushed, so a MaskStaticText rule with an empty static text
            // leaves the previous metadata on the mounts.
            if (string.IsNullOrWhiteSpace(metadata)) return;

            foreach (var worker in _workers.Values)
            {
                if (worker.IsRunning)
                {
                    worker.UpdateMetadata(metadata);
                }
            }
        }

        // --------------------------------------------------------
        // Operational Methods for Dashboard Streaming Tab buttons
        // --------------------------------------------------------

        public void StartEncoder(StreamingEncoderItem encoder)
        {
            if (encoder == null) return;

            // An existing worker is reused, so event handlers are attached only once per Id. A
            // second Start on the same encoder does not stack subscriptions.
            if (!_workers.TryGetValue(encoder.Id, out var worker))
            {
                worker = new StreamingWorkerInstance(encoder);
                worker.OnStateChanged += HandleWorkerStateChanged;
                worker.OnLogMessage += (enc, msg) => OnEncoderLog?.Invoke(enc, msg);
                _workers[encoder.Id] = worker;
            }

            worker.Start();
        }

        public void StopEncoder(StreamingEncoderItem encoder)
        {
            if (encoder == null) return;

            // The worker is taken out of the dictionary before it is stopped. PCM and metadata
            // loops stop seeing it even while Stop and Dispose are running.
            if (_workers.TryRemove(encoder.Id, out var worker))
            {
                worker.Stop();
                worker.Dispose();
            }
            else
            {
                // Just ensure state is updated
                encoder.State = EncoderState.Disconnected;
            }
            NotifyActiveCount();
        }

        public void ToggleEncoder(StreamingEncoderItem encoder)
        {
            if (encoder == null) return;

            // Connecting and Reconnecting count as active, so a toggle during a connection attempt
            // stops it rather than starting a second worker.
            if (encoder.State == EncoderState.Streaming || 
                encoder.State == EncoderState.Connecting || 
                encoder.State == EncoderState.Reconnecting)
            {
                StopEncoder(encoder);
            }
            else
            {
                StartEncoder(encoder);
            }
        }

        public void StartAll()
        {
            // The enabled list is copied first, so the loop works on a snapshot of Encoders.
            var enabled = Encoders.Where(e => e.IsEnabled).ToList();
            foreach (var enc in enabled)
            {
                StartEncoder(enc);
            }
        }

        public void StopAll()
        {
            foreach (var enc in Encoders)
            {
                StopEncoder(enc);
            }
        }

        public void AddOrUpdateEncoder(StreamingEncoderItem encoder)
        {
            if (encoder == null) return;

            _db.SaveStreamingEncoder(encoder);

            // Update in memory collection
            var existing = Encoders.FirstOrDefault(e => e.Id == encoder.Id);
            if (existing != null)
            {
                int idx = Encoders.IndexOf(existing);
                Encoders[idx] = encoder;
                
                // If it was running, reload the worker with new settings
                if (_workers.ContainsKey(encoder.Id))
                {
                    // The old instance is stopped and the new one started. The new worker is built
                    // from the replacement object, not the stale one.
                    StopEncoder(existing);
                    StartEncoder(encoder);
                }
            }
            else
            {
                Encoders.Add(encoder);
            }
        }

        public void DeleteEncoder(string encoderId)
        {
            if (string.IsNullOrWhiteSpace(encoderId)) return;

            var existing = Encoders.FirstOrDefault(e => e.Id == encoderId);
            if (existing != null)
            {
                StopEncoder(existing);
                Encoders.Remove(existing);
                _db.DeleteStreamingEncoder(encoderId);
            }
        }

        private void HandleWorkerStateChanged(StreamingEncoderItem encoder)
        {
            // Refresh the active count on the UI thread
            System.Windows.Application.Current.Dispatcher.Invoke(() => NotifyActiveCount());
        }

        private void NotifyActiveCount()
        {
            OnActiveEncodersCountChanged?.Invoke(ActiveEncodersCount);
        }

        public void Dispose()
        {
            _audio.OnMasterPcmChunk -= HandleMasterPcmAudio;
            _playout.OnAirStateChanged -= HandleOnAirTrackChanged;

            // Workers are disposed without an explicit Stop, unlike in StopEncoder.
            foreach (var worker in _workers.Values)
            {
                worker.Dispose();
            }
            _workers.Clear();
        }
    }
}
