/*
 * Reads an audio file's tags and duration with TagLib#. If the file cannot be read, the error is
 * only logged and the method still returns a tuple. Artist and title then go through
 * TagCleanerService, with the file name as the fallback source. Duration stays 0 when reading
 * fails.
 */
using System;
using System.IO;

namespace alreTia.Services
{
    /// <summary>
    /// Reads artist, title and duration of an audio file with TagLib#, falling back to the file
    /// name when the tags are empty.
    /// </summary>
    public static class AudioMetadataHelper
    {
        public static (string Artist, string Title, double DurationMs) ReadAudioMetadata(string path)
        {
            string artist = string.Empty, title = string.Empty;
            double durationMs = 0;
            // A missing or unparsable file leaves artist and title empty and duration at 0, so the
            // cleaner below works from the file name alone.
            try
            {
                using var file = TagLib.File.Create(path);
                artist = file.Tag.FirstPerformer ?? string.Empty;
                title = file.Tag.Title ?? string.Empty;
                durationMs = file.Properties.Duration.TotalMilliseconds;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AudioMetadataHelper] {path}: {ex.Message}");
            }

            var resolved = TagCleanerService.CleanSongMetadata(artist, title, Path.GetFileNameWithoutExtension(path));
            return (resolved.Artist, resolved.Title, durationMs);
        }

        /// <summary>
        /// Reads only the duration. This method logs nothing and returns 0 on any failure.
        /// </summary>
        public static double GetAudioDurationMs(string path)
        {
            try
            {
                using var file = TagLib.File.Create(path);
                return file.Properties.Duration.TotalMilliseconds;
            }
            catch
            {
                return 0;
            }
        }

        public static (string Artist, string Title, double DurationMs) ReadAudioMetadataWithMusicalAttributes(string path) => ReadAudioMetadata(path);
    }
}
