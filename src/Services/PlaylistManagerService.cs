using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Owns the on-air queue bound to the playlist grid. The queue is changed on the thread that
    /// created the service (the UI thread in the program): RunOnUi runs work there and waits for
    /// it. Items play from the top: the first one neither played nor on air is next, unless the
    /// operator picked another with SetCustomNextItem.
    /// </summary>
    public class PlaylistManagerService
    {
        private static readonly Lazy<PlaylistManagerService> _instance = new Lazy<PlaylistManagerService>(() => new PlaylistManagerService());
        public static PlaylistManagerService Instance => _instance.Value;

        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
        private readonly int _uiThreadId = Environment.CurrentManagedThreadId;
        private PlaylistItem? _customNext;

        public ObservableCollection<PlaylistItem> Queue { get; } = new ObservableCollection<PlaylistItem>();
        public string CurrentPlaylistName { get; private set; } = "Nueva Lista";

        public event Action? OnQueueModified;
        public event Action<string>? PlaylistNameChanged;

        private PlaylistManagerService() { }

        public void RunOnUi(Action action)
        {
            if (_uiContext == null || Environment.CurrentManagedThreadId == _uiThreadId)
                action();
            else
                _uiContext.Send(_ => action(), null);
        }

        public void NotifyQueueModified() => OnQueueModified?.Invoke();

        public void SetPlaylistName(string name)
        {
            CurrentPlaylistName = name;
            PlaylistNameChanged?.Invoke(name);
        }

        public static bool IsFolder(PlaylistItem item) => item.ItemType is PlaylistItemType.FolderRandom or PlaylistItemType.FolderSequential
            or PlaylistItemType.FolderShuffle or PlaylistItemType.FolderSingleTrack or PlaylistItemType.FolderBatch;

        public static bool IsTrackPlayable(TrackItem track) => track != null && (track.IsInternetStream
            || track.FilePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || track.FilePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || File.Exists(track.FilePath));

        public bool HasFoldersInQueue() => Snapshot().Any(IsFolder);

        internal List<PlaylistItem> Snapshot()
        {
            List<PlaylistItem> items = new List<PlaylistItem>();
            RunOnUi(() => items = Queue.ToList());
            return items;
        }

        /// <summary>
        /// The items still to play, in the order they will play.
        /// </summary>
        internal List<PlaylistItem> UpcomingItems()
        {
            var order = Snapshot().Where(i => i.PlayState != ItemPlayState.Played && i.PlayState != ItemPlayState.OnAir).ToList();
            var custom = _customNext;
            if (custom != null && order.Remove(custom)) order.Insert(0, custom);
            return order;
        }

        /// <summary>
        /// The item at onAirIndex goes on air (-1: none), any other on-air item counts as played,
        /// and the next two items to play are marked Next and Upcoming.
        /// </summary>
        public void MarkCurrentAndNext(int onAirIndex)
        {
            RunOnUi(() =>
            {
                var onAir = onAirIndex >= 0 && onAirIndex < Queue.Count ? Queue[onAirIndex] : null;
                if (onAir != null && onAir == _customNext) _customNext = null;
                foreach (var item in Queue)
                {
                    if (item == onAir) item.PlayState = ItemPlayState.OnAir;
                    else if (item.PlayState == ItemPlayState.OnAir) item.PlayState = ItemPlayState.Played;
                    else if (item.PlayState is ItemPlayState.Next or ItemPlayState.Upcoming) item.PlayState = ItemPlayState.Scheduled;
                }
                var order = UpcomingItems();
                if (order.Count > 0) order[0].PlayState = ItemPlayState.Next;
                if (order.Count > 1) order[1].PlayState = ItemPlayState.Upcoming;
            });
        }

        public void SetCustomNextItem(PlaylistItem item)
        {
            _customNext = item;
            RunOnUi(() =>
            {
                var onAir = Queue.FirstOrDefault(i => i.PlayState == ItemPlayState.OnAir);
                MarkCurrentAndNext(onAir == null ? -1 : Queue.IndexOf(onAir));
            });
        }

        /// <summary>
        /// Shuffles the items still to play among their own places; the items on air and played
        /// stay where they are.
        /// </summary>
        public void ShuffleUpcoming()
        {
            RunOnUi(() =>
            {
                var slots = Enumerable.Range(0, Queue.Count).Where(i => Queue[i].PlayState is not (ItemPlayState.OnAir or ItemPlayState.Played)).ToList();
                var items = slots.Select(i => Queue[i]).OrderBy(_ => Random.Shared.Next()).ToList();
                for (int k = slots.Count - 1; k >= 0; k--) Queue.RemoveAt(slots[k]);
                for (int k = 0; k < slots.Count; k++) Queue.Insert(slots[k], items[k]);
            });
        }

        /// <summary>
        /// Moves the item one place up (-1) or down (+1); false at either end of the queue.
        /// </summary>
        public bool MoveItem(PlaylistItem item, int offset)
        {
            bool moved = false;
            RunOnUi(() =>
            {
                int from = Queue.IndexOf(item), to = from + offset;
                if (from < 0 || to < 0 || to >= Queue.Count) return;
                Queue.Move(from, to);
                moved = true;
            });
            return moved;
        }

        /// <summary>
        /// Removes the items from the queue, except the one on air; returns how many went.
        /// </summary>
        public int RemoveItems(IEnumerable<PlaylistItem> items)
        {
            int removed = 0;
            RunOnUi(() =>
            {
                foreach (var item in items.Where(i => i.PlayState != ItemPlayState.OnAir).ToList())
                    if (Queue.Remove(item)) removed++;
            });
            return removed;
        }

        /// <summary>
        /// Start times ("HH:mm:ss") of the items still to play, from now plus what remains of the
        /// current one. Items after a stop marker get none.
        /// </summary>
        public void RecalculateAirTimes(double currentTrackRemainingMs = 0)
        {
            DateTime at = DateTime.Now.AddMilliseconds(currentTrackRemainingMs);
            bool stopped = false;
            foreach (var item in UpcomingItems())
            {
                item.EstimatedAirTime = stopped ? string.Empty : at.ToString("HH:mm:ss");
                stopped |= item.ItemType == PlaylistItemType.StopMarker;
                at = at.AddMilliseconds(item.ItemType == PlaylistItemType.PauseSilence && item.DurationMs <= 0 ? 5000 : item.DurationMs);
            }
        }

        /// <summary>
        /// Every item starts again as scheduled (the playlist loops).
        /// </summary>
        internal void ResetForLoop()
        {
            RunOnUi(() =>
            {
                foreach (var item in Queue)
                {
                    item.PlayState = ItemPlayState.Scheduled;
                    item.BatchPlayed = 0;
                }
            });
        }

        /// <summary>
        /// Saves the queue as a JSON list of PlaylistItem, without the display-only (read-only)
        /// properties; play states are reset on load.
        /// </summary>
        public void SavePlaylist(string path)
        {
            var options = new JsonSerializerOptions { WriteIndented = true, IgnoreReadOnlyProperties = true };
            File.WriteAllText(path, JsonSerializer.Serialize(Snapshot(), options), Encoding.UTF8);
        }

        /// <summary>
        /// Loads an .ebosslist into the queue, replacing it or appending to it. With autoplay the
        /// playout starts unless the station waits a startup delay (the main window then starts it).
        /// </summary>
        public async Task LoadPlaylistFromFileAsync(string path, bool replace = true, bool autoplay = false)
        {
            var loaded = await Task.Run(() => JsonSerializer.Deserialize<List<PlaylistItem>>(File.ReadAllText(path, Encoding.UTF8))) ?? new List<PlaylistItem>();
            RunOnUi(() =>
            {
                if (replace)
                {
                    Queue.Clear();
                    _customNext = null;
                }
                foreach (var item in loaded)
                {
                    item.PlayState = ItemPlayState.Scheduled;
                    Queue.Add(item);
                }
            });
            if (replace) SetPlaylistName(Path.GetFileNameWithoutExtension(path));
            NotifyQueueModified();

            await EnsureAllFoldersPreparedAsync();
            await PlayoutController.Instance.RefreshNextTrackAsync();
            if (autoplay && AppStationSettings.GetStartupDelaySeconds() <= 0)
            {
                await PlayoutController.Instance.StartPlayoutAsync();
            }
        }

        /// <summary>
        /// Picks the track a folder item will play next (PreparedNextTrack) through the rotation
        /// rules, unless one is already prepared.
        /// </summary>
        public async Task EnsureFolderPreparedAsync(PlaylistItem folderItem)
        {
            if (folderItem == null || !IsFolder(folderItem)) return;
            if (folderItem.PreparedNextTrack != null && IsTrackPlayable(folderItem.PreparedNextTrack)) return;

            var track = await RotationEngineService.Instance.PeekNextTrackFromFolderAsync(folderItem.TargetPath, folderItem.ItemType != PlaylistItemType.FolderSequential);
            if (track != null) folderItem.PreparedNextTrack = track;
        }

        public async Task EnsureAllFoldersPreparedAsync()
        {
            foreach (var item in Snapshot().Where(i => IsFolder(i) && i.PlayState != ItemPlayState.Played))
            {
                await EnsureFolderPreparedAsync(item);
            }
        }

        /// <summary>
        /// The track an item plays: a folder's prepared pick, or the item's own file or stream.
        /// Null for items that are not audio files (time announcement, break, stop, pause).
        /// </summary>
        public async Task<TrackItem?> GetTrackFromPlaylistItemAsync(PlaylistItem item)
        {
            if (IsFolder(item))
            {
                await EnsureFolderPreparedAsync(item);
                return item.PreparedNextTrack;
            }
            if (item.ItemType is PlaylistItemType.TimeAnnouncement or PlaylistItemType.CommercialBlock or PlaylistItemType.StopMarker or PlaylistItemType.PauseSilence)
                return null;

            string path = !string.IsNullOrEmpty(item.TargetPath) ? item.TargetPath : item.CurrentTrack?.FilePath ?? string.Empty;
            if (item.ItemType == PlaylistItemType.JingleSweeper && !File.Exists(path))
            {
                // A jingle that names a folder (or no file) plays a sweeper picked from it.
                path = SweeperTriggerService.Instance.PickSweeperFile(Directory.Exists(path) ? path : null) ?? path;
            }

            var track = await DatabaseService.Instance.GetTrackByPathAsync(path) ?? new TrackItem { FilePath = path, FileName = Path.GetFileName(path) };
            if (!string.IsNullOrWhiteSpace(item.Artist)) track.Artist = item.Artist;
            if (!string.IsNullOrWhiteSpace(item.Title)) track.Title = item.Title;
            if (item.DurationMs > 0) track.DurationMs = item.DurationMs;
            if (item.CueInMs > 0) track.CueInMs = item.CueInMs;
            if (item.IntroMs > 0) track.IntroMs = item.IntroMs;
            if (item.NextMs > 0) track.NextMs = item.NextMs;
            if (item.CueOutMs > 0) track.CueOutMs = item.CueOutMs;
            track.IsJingle = item.ItemType == PlaylistItemType.JingleSweeper;
            track.IsCommercial = item.ItemType == PlaylistItemType.CommercialSpot;
            if (item.ItemType == PlaylistItemType.InternetStream)
            {
                track.IsInternetStream = true;
                track.ReadStreamMetadata = item.ReadStreamMetadata;
                track.CustomStreamName = item.CustomStreamName;
            }
            return track;
        }

        /// <summary>
        /// The first playable track among the items still to play.
        /// </summary>
        public async Task<TrackItem?> ResolveNextTrackAsync()
        {
            foreach (var item in UpcomingItems())
            {
                var track = await GetTrackFromPlaylistItemAsync(item);
                if (track != null && IsTrackPlayable(track)) return track;
            }
            return null;
        }

        /// <summary>
        /// Tops the queue up with Auto DJ tracks until minItems are still to play.
        /// </summary>
        public async Task EnsureAutoDjBufferAsync(int minItems)
        {
            for (int missing = minItems - UpcomingItems().Count; missing > 0; missing--)
            {
                if (!await RotationEngineService.Instance.GenerateAndInjectAutoDjTrackAsync()) break;
            }
        }
    }
}
