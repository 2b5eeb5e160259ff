/*
 * A saved internet radio stream and its conversion into the library's track model.
 */
using System;

namespace alreTia.Models
{
    public class SavedStreamItem
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string StreamUrl { get; set; } = string.Empty;
        public string Genre { get; set; } = "Stream";
        public int DurationSec { get; set; }
        public bool ReadMetadata { get; set; } = true;
        public string CustomName { get; set; } = string.Empty;
        public DateTime DateAddedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// CustomName replaces Name as the title when it is not blank, and a blank Genre becomes
        /// "Stream". DurationSec becomes milliseconds, so 90 gives 90,000, and zero or negative
        /// gives 0. The URL goes into FilePath, and artist and album are fixed labels.
        /// </summary>
        public TrackItem ToTrackItem()
        {
            return new TrackItem
            {
                Id = Id,
                FileName = Name,
                Title = !string.IsNullOrWhiteSpace(CustomName) ? CustomName : Name,
                Artist = "Radio Streaming",
                Album = "Emisoras en Vivo",
                Genre = string.IsNullOrWhiteSpace(Genre) ? "Stream" : Genre,
                FilePath = StreamUrl,
                DurationMs = DurationSec > 0 ? DurationSec * 1000.0 : 0.0,
                IsInternetStream = true,
                ReadStreamMetadata = ReadMetadata,
                CustomStreamName = CustomName,
                DateAddedUtc = DateAddedUtc
            };
        }
    }
}
