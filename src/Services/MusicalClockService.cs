/*
 * Turns a schedule block into changes to the live playlist queue. For a playlist-file block it
 * loads the file; for a musical-clock block it builds playlist entries from the clock's JSON.
 * ExecuteScheduledBlockAsync hands off to ApplyBlockToLiveQueueAsync, which calls
 * GeneratePlaylistItemsFromClockAsync; that method parses the JSON with ParseClockDefinition and
 * maps each clock item by its type string. Folder entries are previewed through the rotation
 * engine so a duration is known before they air. The finished list either replaces the queue or is
 * inserted after the on-air entry, and then air times are recalculated.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Service controlling Musical Clocks that combine folders, jingles,
    /// time announcements and commercial blocks into schedule-compatible playlists.
    /// </summary>
    public class MusicalClockService
    {
        /// <summary>
        /// Lazy creates the single instance on the first read of Instance, and the private
        /// constructor stops other code from making more.
        /// </summary>
        private static readonly Lazy<MusicalClockService> _instance = new Lazy<MusicalClockService>(() => new MusicalClockService());
        public static MusicalClockService Instance => _instance.Value;

        /// <summary>
        /// _playlist owns the live queue and playlist loading, while _rotation is used here only to
        /// peek at the next track of a folder.
        /// </summary>
        private readonly PlaylistManagerService _playlist = PlaylistManagerService.Instance;
        private readonly RotationEngineService _rotation = RotationEngineService.Instance;

        private MusicalClockService() { }

        /// <summary>
        /// Deserializes custom musical clock definition JSON into list of items.
        /// </summary>
        public List<MusicalClockItem> ParseClockDefinition(string json)
        {
            // Null, empty or whitespace input returns an empty list rather than null, so callers
            // can test Count directly.
            if (string.IsNullOrWhiteSpace(json)) return new List<MusicalClockItem>();

            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Property names bind regardless of case. A JSON literal null makes Deserialize
                // return null, which is replaced by an empty list.
                return JsonSerializer.Deserialize<List<MusicalClockItem>>(json, options) ?? new List<MusicalClockItem>();
            }
            catch
            {
                // Every parse failure, such as malformed JSON or a type mismatch, is swallowed and
                // reported as an empty clock, which the generator treats the same as having no
                // definition.
                return new List<MusicalClockItem>();
            }
        }

        /// <summary>
        /// Serializes clock item list to string.
        /// </summary>
        public string SerializeClockDefinition(List<MusicalClockItem> items)
        {
            // A null or empty list becomes an empty string rather than "[]", and
            // ParseClockDefinition turns that string back into an empty list.
            if (items == null || items.Count == 0) return string.Empty;
            var options = new JsonSerializerOptions { WriteIndented = false };
            return JsonSerializer.Serialize(items, options);
        }

        /// <summary>
        /// Compiles a sequential, ordered list of PlaylistItems matching the musical clock sequence.
        /// </summary>
        public async Task<List<PlaylistItem>> GeneratePlaylistItemsFromClockAsync(CommercialBlock block)
        {
            var result = new List<PlaylistItem>();
            // A missing definition and one that parses to zero items both return the same empty
            // result.
            if (block == null || string.IsNullOrWhiteSpace(block.MusicalClockDefinitionJson)) return result;

            var items = ParseClockDefinition(block.MusicalClockDefinitionJson);
            if (items.Count == 0) return result;

            // Items are mapped in clock order. An item whose path is blank or doesn't exist is
            // skipped without notice, so the result can be shorter than the clock. ItemType
            // comparisons are exact and case-sensitive, and any other string, including null,
            // falls through to the folder branch.
            foreach (var item in items)
            {
                if (item.ItemType == "TimeAnnouncement")
                {
                    result.Add(new PlaylistItem
                    {
                        ItemType = PlaylistItemType.TimeAnnouncement,
                        Title = "Locución de Hora Exacta",
                        Artist = "Cabina",
                        TargetPath = "[HORA]" // Placeholder resolved at play-time
                    });
                }
                else if (item.ItemType == "CommercialBlock")
                {
                    result.Add(new PlaylistItem
                    {
                        ItemType = PlaylistItemType.CommercialBlock,
                        Title = !string.IsNullOrWhiteSpace(item.CommercialBlockName) ? item.CommercialBlockName : "Tanda Comercial",
                        Artist = "Publicidad",
                        TargetPath = "[TANDA]" // Placeholder resolved at play-time
                    });
                }
                else if (item.ItemType == "Jingle") // Legacy support jingle
                {
                    // A jingle path may name a single file or a folder, and File.Exists is checked
                    // first. A file keeps its own tags and duration; without a title tag it uses
                    // the file name without extension.
                    if (!string.IsNullOrWhiteSpace(item.FolderPath) && System.IO.File.Exists(item.FolderPath))
                    {
                        var meta = AudioMetadataHelper.ReadAudioMetadata(item.FolderPath);
                        result.Add(new PlaylistItem
                        {
                            TargetPath = item.FolderPath,
                            Title = !string.IsNullOrWhiteSpace(meta.Title) ? meta.Title : System.IO.Path.GetFileNameWithoutExtension(item.FolderPath),
                            Artist = !string.IsNullOrWhiteSpace(meta.Artist) ? meta.Artist : (!string.IsNullOrWhiteSpace(item.FolderName) ? item.FolderName : "Jingle / ID"),
                            DurationMs = meta.DurationMs,
                            ItemType = PlaylistItemType.JingleSweeper
                        });
                    }
                    else if (!string.IsNullOrWhiteSpace(item.FolderPath) && System.IO.Directory.Exists(item.FolderPath))
                    {
                        // Jingle folder: play a single track from it
                        string name = !string.IsNullOrWhiteSpace(item.FolderName) ? item.FolderName : System.IO.Path.GetFileName(item.FolderPath.TrimEnd('\\', '/'));
                        // A folder jingle ignores the clock's FolderMode and BatchCount and always
                        // becomes one single-track entry.
                        var pItem = new PlaylistItem
                        {
                            TargetPath = item.FolderPath,
                            Title = name,
                            FolderMode = FolderPlaybackMode.SingleTrack,
                            BatchCount = 1,
                            ItemType = PlaylistItemType.FolderSingleTrack
                        };

                        // When the peek returns null, the entry is still added with
                        // PreparedNextTrack unset and DurationMs left at its default.
                        var previewTrack = await _rotation.PeekNextTrackFromFolderAsync(item.FolderPath, item.IsShuffle);
                        if (previewTrack != null)
                        {
                            pItem.PreparedNextTrack = previewTrack;
                            pItem.DurationMs = previewTrack.DurationMs;
                        }

                        result.Add(pItem);
                    }
                }
                else // Folder type
                {
                    if (!string.IsNullOrWhiteSpace(item.FolderPath) && System.IO.Directory.Exists(item.FolderPath))
                    {
                        string name = !string.IsNullOrWhiteSpace(item.FolderName) ? item.FolderName : System.IO.Path.GetFileName(item.FolderPath.TrimEnd('\\', '/'));
                        // BatchCount is raised to at least 1, so a value of 0 or -2 becomes 1.
                        // FolderMode chooses the item type, and for any other mode IsShuffle picks
                        // shuffle or sequential. For example, mode BatchCount with BatchCount 3
                        // gives FolderBatch with a count of 3.
                        var pItem = new PlaylistItem
                        {
                            TargetPath = item.FolderPath,
                            Title = name,
                            FolderMode = item.FolderMode,
                            BatchCount = Math.Max(1, item.BatchCount),
                            ItemType = item.FolderMode switch
                            {
                                FolderPlaybackMode.SingleTrack => PlaylistItemType.FolderSingleTrack,
                                FolderPlaybackMode.BatchCount => PlaylistItemType.FolderBatch,
                                _ => item.IsShuffle ? PlaylistItemType.FolderShuffle : PlaylistItemType.FolderSequential
                            }
                        };

                        // Peek first track to display correct duration
                        var previewTrack = await _rotation.PeekNextTrackFromFolderAsync(item.FolderPath, item.IsShuffle);
                        if (previewTrack != null)
                        {
                            pItem.PreparedNextTrack = previewTrack;
                            pItem.DurationMs = previewTrack.DurationMs;
                        }

                        result.Add(pItem);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Applies a schedule block to the live queue.
        /// </summary>
        public async Task ApplyBlockToLiveQueueAsync(CommercialBlock block)
        {
            if (block == null) return;

            // A blank or nonexistent playlist path makes this block do nothing. Otherwise
            // ReplaceCurrentPlaylist is passed straight through to the loader.
            if (block.BlockType == ScheduleBlockType.PlaylistFile)
            {
                if (!string.IsNullOrWhiteSpace(block.TargetPlaylistPath) && System.IO.File.Exists(block.TargetPlaylistPath))
                {
                    await _playlist.LoadPlaylistFromFileAsync(block.TargetPlaylistPath, block.ReplaceCurrentPlaylist);
                }
            }
            else if (block.BlockType == ScheduleBlockType.MusicalClock)
            {
                var items = await GeneratePlaylistItemsFromClockAsync(block);
                if (items.Count > 0)
                {
                    // The queue edits run inside the delegate given to RunOnUi. Each edit holds
                    // the lock on the Queue instance, so it is serialized with any other code that
                    // locks that same instance.
                    _playlist.RunOnUi(() =>
                    {
                        if (block.ReplaceCurrentPlaylist)
                        {
                            // Hard replace queue
                            lock (_playlist.Queue)
                            {
                                // Replace mode removes every entry, including one currently on
                                // air, and then names the playlist after the block.
                                _playlist.Queue.Clear();
                                foreach (var item in items)
                                {
                                    _playlist.Queue.Add(item);
                                }
                            }
                            _playlist.SetPlaylistName(block.Name);
                        }
                        else
                        {
                            // Insert after current "ON AIR"
                            lock (_playlist.Queue)
                            {
                                // Insert mode keeps an on-air first entry in place by starting at
                                // index 1 when Queue[0].IsOnAir is set, otherwise at 0. For
                                // example, queue [A on air, B] with items [X, Y] becomes [A, X, Y,
                                // B].
                                int onAirIdx = (_playlist.Queue.Count > 0 && _playlist.Queue[0].IsOnAir) ? 1 : 0;
                                for (int i = 0; i < items.Count; i++)
                                {
                                    _playlist.Queue.Insert(onAirIdx + i, items[i]);
                                }
                            }
                        }

                        // Air times are recomputed in both modes, because new entries shift the
                        // start times of everything after them.
                        _playlist.RecalculateAirTimes();
                    });

                    // The playout controller is asked to refresh its next track only when the
                    // clock produced entries; an empty clock leaves both the queue and the
                    // controller untouched.
                    PlayoutController.Instance.RefreshNextTrackAsync();
                }
            }
        }

        /// <summary>
        /// Executes a generic schedule block.
        /// </summary>
        public async Task ExecuteScheduledBlockAsync(CommercialBlock block)
        {
            // Block types other than PlaylistFile and MusicalClock match neither branch in
            // ApplyBlockToLiveQueueAsync, so running them here has no effect.
            await ApplyBlockToLiveQueueAsync(block);
        }
    }
}
