/*
 * Resolves a local image path for a track's cover art by trying cheap sources before slow ones and
 * stopping at the first hit. It checks disk caches first, then a stored cover path or URL, then
 * the picture embedded in the audio file, then three remote lookups: a backend song API, the
 * iTunes search API and the Deezer search API. Any image it finds is written under a per-user
 * cache folder, keyed by an MD5 of the artist and title. When the file's hash is known, a second
 * copy is also kept under that hash. Every failure in a step is swallowed, so the method returns
 * either a path or null and does not throw from those steps.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Process-wide singleton that owns one shared HttpClient and the cache folder, so callers must
    /// go through Instance rather than constructing it.
    /// </summary>
    public class CoverArtService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once even if several threads ask
        /// for it at the same time.
        /// </summary>
        private static readonly Lazy<CoverArtService> _instance = new Lazy<CoverArtService>(() => new CoverArtService());
        public static CoverArtService Instance => _instance.Value;
        private readonly DatabaseService _db = DatabaseService.Instance;

        /// <summary>
        /// A single shared client for every lookup, so pooled connections are reused across calls
        /// instead of being opened per request.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _cacheDir;

        private CoverArtService()
        {
            // Configurar cliente HTTP con tiempos de gracia de red rápidos
            var handler = new SocketsHttpHandler()
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(4)
            };

            // A 4-second connect limit and a 5-second total limit per request bound each remote
            // step. In the worst case a miss costs a few such timeouts in a row before null is
            // returned.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            _http.DefaultRequestHeaders.Add("User-Agent", "alreTia/1.0 (TELMETRO NETwork Broadcast Suite)");
            
            // The cache lives under the user's local application data folder. It is created here,
            // before any lookup writes into it.
            _cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "cache", "covers");
            if (!Directory.Exists(_cacheDir))
            {
                Directory.CreateDirectory(_cacheDir);
            }
        }

        /// <summary>
        /// Obtiene o extrae de forma eficiente la portada de la canción devolviendo la ruta local cacheada.
        /// </summary>
        public async Task<string?> GetCoverArtPathAsync(TrackItem track)
        {
            if (track == null) return null;
            // Forwards the track's fields unchanged; the isStream flag is passed on but the lookup
            // below never reads it.
            return await GetCoverArtPathForTrackAsync(track.Artist, track.Title, track.FilePath, track.CoverArtUrl, track.FileHash, track.IsInternetStream);
        }
        /// <summary>
        /// Returns the first non-empty image found, in the numbered order below. Every image found
        /// in steps 4 to 8 is saved to the artist/title cache file, so a later call for the same
        /// song stops at step 1.
        /// </summary>
        public async Task<string?> GetCoverArtPathForTrackAsync(string artist, string title, string filePath = "", string existingCoverUrl = "", string fileHash = "", bool isStream = false)
        {
            // 0. Limpieza profunda de strings para evitar nombres sucios (Artist):(title), CON MP3, etc.
            string cleanArtist = TagCleanerService.CleanText(artist);
            // Both names are cleaned before hashing, so differently tagged copies of one song can
            // share a cache key.
            string cleanTitle = TagCleanerService.CleanText(title);

            // Si el artista está vacío pero el título contiene " - " (ej. "Artista - Canción"), dividirlo
            if (string.IsNullOrWhiteSpace(cleanArtist) && !string.IsNullOrWhiteSpace(cleanTitle) && cleanTitle.Contains(" - "))
            {
                // Limiting the split to 2 keeps any later separators in the title. For example, "A
                // - B - C" becomes artist "A" and title "B - C". If one side comes out empty, only
                // one part remains and nothing is changed.
                var parts = cleanTitle.Split(new[] { " - " }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    cleanArtist = TagCleanerService.CleanText(parts[0]);
                    cleanTitle = TagCleanerService.CleanText(parts[1]);
                }
            }

            // Because && binds tighter than ||, this returns null when both names are blank, or
            // when either one matches the live-stream placeholder text on its own.
            if (string.IsNullOrWhiteSpace(cleanArtist) && string.IsNullOrWhiteSpace(cleanTitle) || 
                cleanArtist.Equals("Radio Streaming", StringComparison.OrdinalIgnoreCase) || 
                cleanTitle.Equals("Señal en Vivo", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // 1. Revisar en caché local por artista y título
            // Usar formato consistente identificable: "Artist_Title" en minúsculas
            string normalizedInput = (cleanArtist + "_" + cleanTitle).Trim().ToLowerInvariant();
            // The key is "art_" plus 32 lowercase hex digits. The "art_" prefix keeps these names
            // apart from the file-hash cache names in the same folder.
            string artistHash = "art_" + ComputeMd5(normalizedInput);
            string artistCachedFile = Path.Combine(_cacheDir, artistHash + ".jpg");

            // A zero-length file is treated as a miss, so a failed earlier write does not block a
            // new fetch.
            if (File.Exists(artistCachedFile) && new FileInfo(artistCachedFile).Length > 0)
            {
                return artistCachedFile;
            }

            // 2. Preparar hash de la pista para guardado en disco
            string fileHashStr = string.Empty;
            if (!string.IsNullOrEmpty(fileHash))
            {
                fileHashStr = fileHash;
            }
            else if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // When no hash was supplied, one is computed from the file on disk.
                fileHashStr = QuickHashService.ComputeQuickHash(filePath);
                if (string.IsNullOrEmpty(fileHashStr))
                {
                    // If the quick hash comes back empty, this falls back to hashing the path text
                    // rather than the file's contents.
                    fileHashStr = ComputeMd5(filePath);
                }
            }

            string? fileCachedFile = !string.IsNullOrEmpty(fileHashStr) 
                ? Path.Combine(_cacheDir, fileHashStr + ".jpg") 
                : null;

            // On a hit in the file cache, the image is also copied under the artist/title key. A
            // copy failure is ignored because the file-cache path is still returned.
            if (fileCachedFile != null && File.Exists(fileCachedFile) && new FileInfo(fileCachedFile).Length > 0)
            {
                // Vincular copia del caché por archivo al caché por artista y título
                try { File.Copy(fileCachedFile, artistCachedFile, true); } catch { }
                return fileCachedFile;
            }

            // 3. Revisar caché en base de datos de la carátula ya adquirida de forma añadida
            if (!string.IsNullOrEmpty(existingCoverUrl) && File.Exists(existingCoverUrl) && new FileInfo(existingCoverUrl).Length > 0)
            {
                // The stored cover value is treated first as a local file path. When it exists, it
                // is mirrored into the artist/title cache and its own path is returned.
                try { File.Copy(existingCoverUrl, artistCachedFile, true); } catch { }
                return existingCoverUrl;
            }

            // 4. Descargar desde URL remota si existe url válida (HTTP o HTTPS)
            if (!string.IsNullOrEmpty(existingCoverUrl) && Uri.TryCreate(existingCoverUrl, UriKind.Absolute, out var uri))
            {
                // Any exception here, such as a timeout, a bad scheme or an HTTP error status
                // thrown by GetByteArrayAsync, falls through to the embedded-picture step.
                try
                {
                    string safeUrlStr = uri.ToString();
                    if (safeUrlStr.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        safeUrlStr = "https://" + safeUrlStr.Substring(7);
                    }

                    var imageBytes = await _http.GetByteArrayAsync(safeUrlStr);
                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        // The artist/title file is written first and the file-hash copy is made
                        // from it. This keeps the two cache entries identical.
                        await File.WriteAllBytesAsync(artistCachedFile, imageBytes);
                        if (fileCachedFile != null)
                        {
                            try { File.Copy(artistCachedFile, fileCachedFile, true); } catch { }
                        }
                        return artistCachedFile;
                    }
                }
                catch
                {
                    // Fallback en caso de error de red rápido (ej. mobile tether disconnected)
                }
            }

            // 5. Extraer portada embebida directamente de los metadatos de audio (para archivos locales)
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    // TagLib reads the audio file's tags. The using statement releases the file
                    // when this block ends.
                    using var tagFile = TagLib.File.Create(filePath);
                    if (tagFile.Tag.Pictures != null && tagFile.Tag.Pictures.Length > 0)
                    {
                        // Only the first embedded picture is used, whatever its picture type.
                        var picture = tagFile.Tag.Pictures[0]; // Extrae la imagen carátula principal
                        if (picture.Data.Data != null && picture.Data.Data.Length > 0)
                        {
                            await File.WriteAllBytesAsync(artistCachedFile, picture.Data.Data);
                            if (fileCachedFile != null)
                            {
                                try { File.Copy(artistCachedFile, fileCachedFile, true); } catch { }
                            }
                            return artistCachedFile;
                        }
                    }
                }
                catch
                {
                    // Ignorar errores de extracción de portada embebida
                }
            }
            // 6. API Backend primaria
            try
            {
                // If one name is blank, the other is sent for both query parameters, so the API
                // always gets two non-empty values.
                string apiArtist = !string.IsNullOrWhiteSpace(cleanArtist) ? cleanArtist : cleanTitle;
                string apiTitle = !string.IsNullOrWhiteSpace(cleanTitle) ? cleanTitle : cleanArtist;
                string apiUrl = "https://api.broadcast-metadata.example/song?artist=" + Uri.EscapeDataString(apiArtist) + "&title=" + Uri.EscapeDataString(apiTitle);
                
                using var resp = await _http.GetAsync(apiUrl);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    
                    string? artworkUrl = null;
                    // "artwork" is preferred and "cover" is the fallback. GetString throws if the
                    // property is not a JSON string, and that is caught at the end of this step.
                    if (root.TryGetProperty("artwork", out var artworkElem) && !string.IsNullOrWhiteSpace(artworkElem.GetString()))
                    {
                        artworkUrl = artworkElem.GetString();
                    }
                    else if (root.TryGetProperty("cover", out var coverElem) && !string.IsNullOrWhiteSpace(coverElem.GetString()))
                    {
                        artworkUrl = coverElem.GetString();
                    }
                    
                    // URLs that point to generic placeholder images are rejected, so a stock image
                    // is never cached as a real cover.
                    if (!string.IsNullOrEmpty(artworkUrl) && 
                        !artworkUrl.Contains("placeholder", StringComparison.OrdinalIgnoreCase) && 
                        !artworkUrl.Contains("default-cover", StringComparison.OrdinalIgnoreCase))
                    {
                        if (artworkUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        {
                            artworkUrl = "https://" + artworkUrl.Substring(7);
                        }

                        byte[] imageData = await _http.GetByteArrayAsync(artworkUrl);
                        if (imageData != null && imageData.Length > 0)
                        {
                            await File.WriteAllBytesAsync(artistCachedFile, imageData);
                            if (fileCachedFile != null)
                            {
                                try { File.Copy(artistCachedFile, fileCachedFile, true); } catch { }
                            }
                            return artistCachedFile;
                        }
                    }
                }
            }
            catch { }

            // 7. Búsqueda Remota entre servicios de streaming de forma limpia y precisa (iTunes Fallback)
            try
            {
                // Unlike the backend query, this sends artist and title as one search term and
                // takes only the top result.
                string query = Uri.EscapeDataString(cleanArtist + " " + cleanTitle);
                string searchUrl = "https://itunes.apple.com/search?term=" + query + "&entity=song&limit=1";
                
                using var resp = await _http.GetAsync(searchUrl);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
                    {
                        var firstTrack = results[0];
                        if (firstTrack.TryGetProperty("artworkUrl100", out var artProp))
                        {
                            string? artworkUrl = artProp.GetString();
                            if (!string.IsNullOrEmpty(artworkUrl))
                            {
                                // Escalar a 600x600 para calidad UI del Mini Player
                                string highResUrl = artworkUrl.Replace("100x100bb.jpg", "600x600bb.jpg");

                                if (highResUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    highResUrl = "https://" + highResUrl.Substring(7);
                                }

                                byte[] imageData = await _http.GetByteArrayAsync(highResUrl);
                                if (imageData != null && imageData.Length > 0)
                                {
                                    await File.WriteAllBytesAsync(artistCachedFile, imageData);
                                    if (fileCachedFile != null)
                                    {
                                        try { File.Copy(artistCachedFile, fileCachedFile, true); } catch { }
                                    }
                                    return artistCachedFile;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // 8. Búsqueda Remota entre servicios de streaming de forma limpia y precisa (Deezer Fallback)
            try
            {
                // Deezer is the last remote source, reached only when every earlier step found
                // nothing or failed.
                string query = Uri.EscapeDataString(cleanArtist + " " + cleanTitle);
                string deezerUrl = "https://api.deezer.com/search?q=" + query + "&limit=1";
                
                using var resp = await _http.GetAsync(deezerUrl);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("data", out var data) && data.GetArrayLength() > 0)
                    {
                        var firstTrack = data[0];
                        if (firstTrack.TryGetProperty("album", out var album))
                        {
                            string artworkUrl = string.Empty;
                            // Sizes are tried from largest to smallest. An empty cover_xl or
                            // cover_big moves on to the next size, and a null cover_medium ends as
                            // an empty string, which skips the download.
                            if (album.TryGetProperty("cover_xl", out var coverXlProp) && !string.IsNullOrEmpty(coverXlProp.GetString()))
                            {
                                artworkUrl = coverXlProp.GetString()!;
                            }
                            else if (album.TryGetProperty("cover_big", out var coverBigProp) && !string.IsNullOrEmpty(coverBigProp.GetString()))
                            {
                                artworkUrl = coverBigProp.GetString()!;
                            }
                            else if (album.TryGetProperty("cover_medium", out var coverMedProp))
                            {
                                artworkUrl = coverMedProp.GetString() ?? "";
                            }

                            if (!string.IsNullOrEmpty(artworkUrl))
                            {
                                if (artworkUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                {
                                    artworkUrl = "https://" + artworkUrl.Substring(7);
                                }

                                byte[] imageData = await _http.GetByteArrayAsync(artworkUrl);
                                if (imageData != null && imageData.Length > 0)
                                {
                                    await File.WriteAllBytesAsync(artistCachedFile, imageData);
                                    if (fileCachedFile != null)
                                    {
                                        try { File.Copy(artistCachedFile, fileCachedFile, true); } catch { }
                                    }
                                    return artistCachedFile;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Reached only when no source produced a non-empty image. Nothing is cached in this
            // case, so the next call runs the full chain again.
            return null;
        }

        /// <summary>
        /// Hex-encodes an MD5 digest as 32 lowercase characters: 16 bytes, two "x2" digits each.
        /// </summary>
        private static string ComputeMd5(string input)
        {
            // Empty or null input maps to the fixed name "default" instead of being hashed.
            if (string.IsNullOrEmpty(input)) return "default";
            using var md5 = MD5.Create();
            byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            var sb = new StringBuilder(hashBytes.Length * 2);
            foreach (byte b in hashBytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
