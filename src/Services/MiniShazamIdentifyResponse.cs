/*
 * Holds the result of one song identification; its artist, title, album and cover fields start as
 * empty strings, not null, while ErrorMessage is the only text field that can be null.
 */
using System.Net.Http;
using System.Text.Json;
using TagLib;

namespace alreTia.Services
{
    public class MiniShazamIdentifyResponse
    {
        public bool Success { get; set; }
        public string Artist { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Album { get; set; } = string.Empty;
        public string CoverUrl { get; set; } = string.Empty;
        public string LocalCoverPath { get; set; } = string.Empty; // Ruta cacheada local
        public string? ErrorMessage { get; set; }
        public bool IsSimulatedOrFallback { get; set; }
    }
}
