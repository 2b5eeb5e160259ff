/*
 * Identifies an audio track from a fingerprint and its duration in up to three stages: a signed
 * POST to the configured identification endpoint, then an AcoustID lookup, then an iTunes catalog
 * search driven by a filename hint or by the artist and title. It returns a
 * MiniShazamIdentifyResponse. One lazily created instance owns a single HttpClient that every
 * request shares, and it caches a per-install machine id that is persisted under
 * LocalApplicationData and is part of each signature. Matches get a cover URL, looked up first
 * from a cover endpoint and then from iTunes, and that cover is downloaded into a local cache
 * keyed by artist and title. Two further public methods apply an accepted match: one writes ID3
 * tags and renames the file, the other updates or inserts the library row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace alreTia.Services
{
    /// <summary>
    /// Cliente de identificación de pistas de audio: servicio propio firmado con HMAC-SHA256 y el identificador
    /// único del nodo cliente, con respaldo en AcoustID y en la búsqueda de iTunes.
    /// </summary>
    public class MiniShazamApiService
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safe mode runs the private constructor at most
        /// once, so every caller shares the same HttpClient and machine-id cache.
        /// </summary>
        private static readonly Lazy<MiniShazamApiService> _instance =
            new Lazy<MiniShazamApiService>(() => new MiniShazamApiService());
        public static MiniShazamApiService Instance => _instance.Value;

        /// <summary>
        /// Sent as the "client" form field of every AcoustID lookup request.
        /// </summary>
        private const string AcoustIdClientKey = "YOUR_ACOUSTID_CLIENT_KEY";

        /// <summary>
        /// Shared by every request in this class, including cover downloads. Shorter per-call
        /// limits are added with linked cancellation tokens rather than separate clients.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Null until GetMachineId first runs. From then on it holds either the persisted id or the
        /// in-memory fallback id, and it is returned without touching the disk.
        /// </summary>
        private string? _cachedMachineId;

        private MiniShazamApiService()
        {
            // A five-minute PooledConnectionLifetime lets pooled connections be replaced
            // periodically in this long-lived client. ConnectTimeout limits only connection setup,
            // to 5 s.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(5)
            };
            // The 8 s Timeout is the ceiling for any single request. The 2.5 s and 3.5 s cut-offs
            // used further down can only shorten a request, never extend it past this.
            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(8)
            };
            // Added once to the default headers, so AcoustID, iTunes and cover downloads all
            // receive this User-Agent.
            _http.DefaultRequestHeaders.Add("User-Agent", "alreTia/1.0 (TITAN TrackMatch Client; TELMETRO NETwork)");
        }

        /// <summary>
        /// Obtiene el identificador único del nodo cliente, generándolo y guardándolo en el primer uso.
        /// </summary>
        public string GetMachineId()
        {
            // Fast path. After the first call, the id never changes for the life of this instance.
            if (!string.IsNullOrEmpty(_cachedMachineId))
                return _cachedMachineId;

            try
            {
                // The id file sits in an "alreTia" folder under the per-user local application
                // data folder. That folder is created here if it is missing.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string idFolder = Path.Combine(localAppData, "alreTia");
                if (!Directory.Exists(idFolder))
                    Directory.CreateDirectory(idFolder);

                string idPath = Path.Combine(idFolder, "machine_id.txt");
                if (File.Exists(idPath))
                {
                    // Trim drops a trailing newline or spaces left by an editor. A stored value
                    // shorter than 16 characters is treated as invalid, and a new id is generated
                    // over it.
                    string existing = File.ReadAllText(idPath).Trim();
                    if (!string.IsNullOrEmpty(existing) && existing.Length >= 16)
                    {
                        _cachedMachineId = existing;
                        return _cachedMachineId;
                    }
                }

                // Generar un identificador hexadecimal único y aleatorio en el primer uso
                string seed = $"{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessorCount}|{Guid.NewGuid():N}";
                // The random Guid in the seed makes every generated id unique, even on the same
                // machine and user. SHA-256 gives 32 bytes, which become 64 lowercase hex
                // characters, well above the 16-character minimum checked on the next read.
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash)
                        sb.Append(b.ToString("x2"));
                    _cachedMachineId = sb.ToString();
                    // Persisting the id lets later runs sign with the same identity. If this write
                    // throws, the catch below replaces the id just computed.
                    File.WriteAllText(idPath, _cachedMachineId);
                    return _cachedMachineId;
                }
            }
            catch
            {
                // Identificador aleatorio si falla el acceso a FileSystem
                _cachedMachineId = "ALMEREN-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
                // The fallback id is never written to disk, so each process that reaches this
                // branch signs with a different identity, although the id stays stable within the
                // process.
                return _cachedMachineId;
            }
        }

        /// <summary>
        /// Identifica una pista de audio.
        /// </summary>
        public async Task<MiniShazamIdentifyResponse?> IdentifyTrackAsync(string fingerprint, int durationSeconds, string? hint = null, string? artist = null, string? title = null, CancellationToken ct = default)
        {
            // The URL and secret come from the application settings on every call, so a change to
            // the settings takes effect on the next identification.
            string apiUrl = AppStationSettings.GetMiniShazamApiUrl();
            string secretKey = AppStationSettings.GetMiniShazamSecretKey();
            // The same id is both sent in the X-Machine-Id header and included in the signed
            // message, so the two must come from this one value.
            string machineId = GetMachineId();

            // 1. Construcción del timestamp Unix
            long unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The same timestamp string goes into the signed message and the X-Timestamp header.
            // Computing it twice could make the header and the signature disagree.
            string timestampStr = unixTimestamp.ToString();

            // 2. Construcción del cuerpo JSON
            var payloadObj = new
            {
                fingerprint = fingerprint ?? "",
                durationSeconds = durationSeconds,
                hint = hint ?? "",
                artist = artist ?? "",
                title = title ?? ""
            };
            // This exact serialized text is both signed and sent as the body. Re-serializing
            // later, or changing a property, would break the signature. Null arguments become "",
            // so all five fields are always present.
            string bodyJson = JsonSerializer.Serialize(payloadObj);

            // 3. Firma HMAC-SHA256
            // message = X-Machine-Id:X-Timestamp:BODY
            string message = $"{machineId}:{timestampStr}:{bodyJson}";
            // Example: with machine id M, timestamp 1700000000 and body B, the signed message is
            // "M:1700000000:B". The result is 64 lowercase hex characters.
            string signature = ComputeHmacSha256(secretKey, message);

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, apiUrl))
                {
                    // The body is sent as UTF-8, matching the encoding used to sign it.
                    request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

                    // Cabeceras de autenticación
                    request.Headers.Add("X-Machine-Id", machineId);
                    request.Headers.Add("X-Timestamp", timestampStr);
                    request.Headers.Add("X-Signature", signature);

                    // The linked source cancels when the caller cancels or after 2.5 s, whichever
                    // comes first. A timeout here throws OperationCanceledException while ct is
                    // not cancelled, so the generic catch below absorbs it and control moves on to
                    // AcoustID.
                    using (var ctsApi = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        ctsApi.CancelAfter(2500); // Corte de 2.5 s antes de pasar a los respaldos

                        using (var response = await _http.SendAsync(request, ctsApi.Token))
                        {
                            // A non-success status raises no exception. It simply falls through to
                            // the fallbacks below.
                            if (response.IsSuccessStatusCode)
                            {
                                // Invalid JSON makes JsonDocument.Parse throw, and the generic
                                // catch turns that into a fallback as well.
                                string jsonStr = await response.Content.ReadAsStringAsync(ct);
                                using (var doc = JsonDocument.Parse(jsonStr))
                                {
                                    var root = doc.RootElement;

                                    // Lectura de estatus de la API (acepta "success" con artista o la presencia de un título)
                                    string status = root.TryGetProperty("status", out var st) ? (st.GetString() ?? "") : "";
                                    // A reply counts as a match when it carries a non-empty title,
                                    // or a non-empty artist with status "success" (any case). A
                                    // reply with neither goes on to the fallbacks.
                                    if ((status.Equals("success", StringComparison.OrdinalIgnoreCase) && root.TryGetProperty("artist", out var ta) && !string.IsNullOrEmpty(ta.GetString())) ||
                                        (root.TryGetProperty("title", out var tt) && !string.IsNullOrEmpty(tt.GetString())))
                                    {
                                        // The artist may end up empty here when the reply matched
                                        // on its title alone.
                                        string resArtist = root.TryGetProperty("artist", out var a) ? (a.GetString() ?? "") : "";
                                        string resTitle = root.TryGetProperty("title", out var t) ? (t.GetString() ?? "") : "";
                                        string album = root.TryGetProperty("album", out var al) ? (al.GetString() ?? "") : "";

                                        // Extracción de carátula y caché local
                                        string coverUrl = root.TryGetProperty("cover_url", out var cv) ? (cv.GetString() ?? "") : "";

                                        coverUrl = EnsureHttpsUrl(coverUrl);
                                        // A failed or impossible cover download returns "" and
                                        // does not stop the match from being returned.
                                        string localCoverPath = await CacheCoverArtLocallyAsync(resArtist, resTitle, coverUrl, ct);

                                        // CleanString is applied to the three text fields only.
                                        // The cover URL and the local path are returned as they
                                        // are.
                                        return new MiniShazamIdentifyResponse
                                        {
                                            Success = true,
                                            Artist = CleanString(resArtist),
                                            Title = CleanString(resTitle),
                                            Album = CleanString(album),
                                            CoverUrl = coverUrl,
                                            LocalCoverPath = localCoverPath
                                        };
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                // Red inaccesible, proxy mal configurado o servicio bloqueado: respaldo en AcoustID
            }

            // PRIMER RESPALDO: AcoustID (acoustid.org)
            var acoustIdResult = await QueryAcoustIdAsync(fingerprint ?? "", durationSeconds, hint, ct);
            // A null result and a result with Success false are treated the same way: both move on
            // to the catalog stage.
            if (acoustIdResult != null && acoustIdResult.Success)
                return acoustIdResult;

            // SEGUNDO RESPALDO: iTunes Search API con validación de artista y duración.
            if (!string.IsNullOrWhiteSpace(hint) || (!string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(title)))
            {
                // A non-blank hint always wins. Otherwise artist "Foo" and title "Bar" give "Foo -
                // Bar". The Trim of spaces and dashes only removes leftovers at the ends.
                string searchHint = !string.IsNullOrWhiteSpace(hint) ? hint! : (artist + " - " + title).Trim(' ', '-');
                return await FallbackCatalogRecognitionAsync(searchHint, durationSeconds, artist, title, ct);
            }
            // Reached when every stage failed and there was too little text to try the catalog.
            return new MiniShazamIdentifyResponse { Success = false, ErrorMessage = "Pista no identificada en el banco acústico de TITAN TrackMatch." };
        }

        /// <summary>
        /// Cálculo interno rápido HMAC-SHA256.
        /// </summary>
        private static string ComputeHmacSha256(string key, string message)
        {
            // The key bytes are the UTF-8 encoding of the configured secret string.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                // HMAC-SHA256 always yields 32 bytes, so the StringBuilder capacity of 64 is
                // exact.
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Asegura que la URL use HTTPS.
        /// </summary>
        private static string EnsureHttpsUrl(string url)
        {
            // Null, empty or whitespace input yields "", which callers treat as "no cover".
            if (string.IsNullOrWhiteSpace(url)) return "";
            url = url.Trim();
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url.Substring(7);
            else if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("/"))
                url = "https://" + url.TrimStart('/');
            return url;
        }

        /// <summary>
        /// Almacén local de carátulas en %LOCALAPPDATA%\alreTia\cache\covers\
        /// </summary>
        private async Task<string> CacheCoverArtLocallyAsync(string artist, string title, string coverUrl, CancellationToken ct)
        {
            try
            {
                // The cache lives under the local application data folder in alreTia\cache\covers
                // and is created on first use.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string coversFolder = Path.Combine(localAppData, "alreTia", "cache", "covers");
                if (!Directory.Exists(coversFolder))
                    Directory.CreateDirectory(coversFolder);

                // The name is built from cleaned artist and title, with invalid file-name
                // characters replaced by '_'. Trimming '_' means a missing artist gives just
                // "Title", a missing title just "Artist".
                string safeArtist = ToCoverFileNamePart(CleanString(artist));
                string safeTitle = ToCoverFileNamePart(CleanString(title));
                string fileName = (safeArtist + "_" + safeTitle).Trim('_');
                // When both parts are empty, a random Guid name is used. That file can never be
                // found again by a later lookup, so such covers are downloaded every time.
                if (string.IsNullOrEmpty(fileName))
                    fileName = Guid.NewGuid().ToString("N");

                // The cache root gets exactly one trailing separator, so the prefix test below
                // cannot match a sibling folder whose name merely starts with "covers".
                string coversRoot = Path.GetFullPath(coversFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string localFile = Path.GetFullPath(Path.Combine(coversFolder, fileName + ".jpg"));
                // Any name that resolves outside the covers folder yields "" and nothing is read
                // or written.
                if (!localFile.StartsWith(coversRoot, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;

                // Si ya tenemos esta carátula en caché local, retornamos la ruta física
                if (File.Exists(localFile) && new FileInfo(localFile).Length > 0)
                    return localFile;

                // Descargar de forma asíncrona si no está en disco
                if (!string.IsNullOrEmpty(coverUrl))
                {
                    // Uses only the client's 8 s timeout and the caller's token. The bytes are
                    // saved with a .jpg extension whatever their actual format.
                    var imgBytes = await _http.GetByteArrayAsync(coverUrl, ct);
                    if (imgBytes != null && imgBytes.Length > 0)
                    {
                        // Any exception here, including one from the write, is swallowed by the
                        // catch below and the method returns "".
                        await File.WriteAllBytesAsync(localFile, imgBytes, ct);
                        return localFile;
                    }
                }
            }
            catch
            {
                // Ignorar fallas de cacheo local
            }

            return string.Empty;
        }

        /// <summary>
        /// Reconocimiento de huellas digitales usando AcoustID API (acoustid.org).
        /// Resuelve Artist, Title y Album y exige certeza >= 0.75 y duración coherente con el archivo.
        /// </summary>
        private async Task<MiniShazamIdentifyResponse?> QueryAcoustIdAsync(string fingerprint, int durationSeconds, string? hint, CancellationToken ct)
        {
            // Without a fingerprint or a positive duration there is nothing to look up, so null
            // sends the caller on to the next stage.
            if (string.IsNullOrWhiteSpace(fingerprint) || durationSeconds <= 0)
                return null;
            try
            {
                // The lookup is sent as an HTTP form POST. The meta value asks AcoustID to include
                // recordings and release groups, which the loop below reads.
                using var formContent = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client"] = AcoustIdClientKey,
                    ["meta"] = "recordings releasegroups",
                    ["duration"] = durationSeconds.ToString(),
                    ["fingerprint"] = fingerprint
                });

                using (var resp = await _http.PostAsync("https://api.acoustid.org/v2/lookup", formContent, ct))
                {
                    // A non-success status, a status other than "ok" or an empty results array all
                    // return null rather than a failed response.
                    if (!resp.IsSuccessStatusCode)
                        return null;

                    string json = await resp.Content.ReadAsStringAsync(ct);
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        if (!root.TryGetProperty("status", out var statusNode) || statusNode.GetString() != "ok")
                            return null;

                        if (!root.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
                            return null;

                        // The sentinel is below any reachable rank, so the first valid candidate
                        // always replaces it.
                        double bestRankScore = -999999.0;
                        double bestRealScore = 0.0;
                        string? bestArtist = null;
                        string? bestTitle = null;
                        string? bestAlbum = null;

                        // The hint, normally a file name, is split into an expected artist and
                        // title. These only adjust the ranking and the score threshold.
                        var (parsedArtist, parsedTitle) = TagCleanerService.ParseArtistTitleFromFileName(hint ?? "");
                        // A missing, too short or placeholder artist in the hint is ignored, so it
                        // neither rewards nor penalizes candidates.
                        bool hasValidExpectedArtist = !IsGenericOrMissingArtist(parsedArtist);

                        foreach (var result in results.EnumerateArray())
                        {
                            double score = result.TryGetProperty("score", out var sc) ? sc.GetDouble() : 0.0;
                            // Results below 0.75 are skipped when the hint gives a real artist to
                            // check, and below 0.80 otherwise.
                            double threshold = hasValidExpectedArtist ? 0.75 : 0.80;
                            if (score < threshold) continue;

                            if (!result.TryGetProperty("recordings", out var recordings) || recordings.GetArrayLength() == 0)
                                continue;

                            foreach (var rec in recordings.EnumerateArray())
                            {
                                // Only the first listed artist of a recording is compared and
                                // returned.
                                string rTitle = rec.TryGetProperty("title", out var t) ? (t.GetString() ?? "") : "";
                                string rArtist = "";
                                if (rec.TryGetProperty("artists", out var arrArtists) && arrArtists.GetArrayLength() > 0)
                                {
                                    var firstArt = arrArtists[0];
                                    rArtist = firstArt.TryGetProperty("name", out var an) ? (an.GetString() ?? "") : "";
                                }

                                string rAlbum = "";
                                string rReleaseType = "";
                                // The first release group is kept as a fallback, and the first
                                // group of type "Album" replaces it. Example: [Single "X", Album
                                // "Y"] gives album "Y", type Album, while [Single "X"] alone gives
                                // "X", type Single.
                                if (rec.TryGetProperty("releasegroups", out var relGroups) && relGroups.GetArrayLength() > 0)
                                {
                                    foreach (var rg in relGroups.EnumerateArray())
                                    {
                                        string rgTitle = rg.TryGetProperty("title", out var gt) ? (gt.GetString() ?? "") : "";
                                        string rgType = rg.TryGetProperty("type", out var gtp) ? (gtp.GetString() ?? "") : "";
                                        if (string.IsNullOrEmpty(rAlbum))
                                        {
                                            rAlbum = rgTitle;
                                            rReleaseType = rgType;
                                        }
                                        if (rgType.Equals("Album", StringComparison.OrdinalIgnoreCase))
                                        {
                                            rAlbum = rgTitle;
                                            rReleaseType = rgType;
                                            break;
                                        }
                                    }
                                }

                                // Duración de la pista estandarizada
                                int candDurationSec = 0;
                                // An integer duration is used as it is, a fractional one is
                                // rounded, for example 213.6 becomes 214. A missing duration stays
                                // 0 and turns off both duration checks below.
                                if (rec.TryGetProperty("duration", out var durNode) && durNode.ValueKind == JsonValueKind.Number)
                                {
                                    if (durNode.TryGetInt32(out int dInt))
                                        candDurationSec = dInt;
                                    else if (durNode.TryGetDouble(out double dDouble))
                                        candDurationSec = (int)Math.Round(dDouble);
                                }

                                // Recordings without both an artist and a title are never
                                // candidates.
                                if (!string.IsNullOrWhiteSpace(rArtist) && !string.IsNullOrWhiteSpace(rTitle))
                                {
                                    if (durationSeconds > 0 && candDurationSec > 0)
                                    {
                                        // Candidates whose duration differs from the file's by
                                        // more than 12 s are dropped outright.
                                        if (Math.Abs(candDurationSec - durationSeconds) > 12)
                                            continue;
                                    }

                                    // Rank starts at the AcoustID score times 100. A difference of
                                    // 0–4 s adds 20, 5–8 s adds 10, and 9–12 s subtracts 10.
                                    double rankScore = score * 100.0;
                                    if (durationSeconds > 0 && candDurationSec > 0)
                                    {
                                        int diff = Math.Abs(candDurationSec - durationSeconds);
                                        if (diff <= 4) rankScore += 20.0;
                                        else if (diff <= 8) rankScore += 10.0;
                                        else rankScore -= 10.0;
                                    }

                                    string cleanTitleLower = rTitle.ToLowerInvariant();
                                    string cleanAlbumLower = rAlbum.ToLowerInvariant();
                                    // Karaoke, instrumental, tribute, cover or backing-track
                                    // wording in the title, or "karaoke" in the album, costs 60
                                    // points, so such versions rarely pass the final threshold of
                                    // 75.
                                    if (cleanTitleLower.Contains("karaoke") || cleanTitleLower.Contains("instrumental") ||
                                        cleanTitleLower.Contains("tribute") || cleanTitleLower.Contains("cover") ||
                                        cleanTitleLower.Contains("backing track") || cleanAlbumLower.Contains("karaoke"))
                                    {
                                        rankScore -= 60.0;
                                    }

                                    if (hasValidExpectedArtist)
                                    {
                                        // Example: score 0.90 gives 90, a 3 s difference +20, a
                                        // mismatched artist −50 and an Album +10, for a total of
                                        // 70, which fails the final threshold of 75. The same
                                        // recording with a matching artist scores 155 instead.
                                        if (AreArtistsMatching(parsedArtist, rArtist))
                                            rankScore += 35.0;
                                        else
                                            rankScore -= 50.0;
                                    }

                                    // The title bonus needs an expected title longer than two
                                    // characters, and it applies when the normalized candidate
                                    // title contains it.
                                    if (!string.IsNullOrEmpty(parsedTitle) && parsedTitle.Length > 2)
                                    {
                                        string expClean = NormalizeForTextMatch(parsedTitle);
                                        string candClean = NormalizeForTextMatch(rTitle);
                                        if (!string.IsNullOrEmpty(expClean) && candClean.Contains(expClean))
                                            rankScore += 15.0;
                                    }

                                    if (rReleaseType.Equals("Album", StringComparison.OrdinalIgnoreCase))
                                        rankScore += 10.0;
                                    else if (rReleaseType.Equals("Single", StringComparison.OrdinalIgnoreCase))
                                        rankScore += 5.0;

                                    // A strictly greater test means that, on a tie, the candidate
                                    // seen first is kept.
                                    if (rankScore > bestRankScore)
                                    {
                                        bestRankScore = rankScore;
                                        bestRealScore = score;
                                        bestArtist = rArtist;
                                        bestTitle = rTitle;
                                        bestAlbum = rAlbum;
                                    }
                                }
                            }
                        }

                        // Both gates apply to the top-ranked candidate only. Example: score 0.80,
                        // no hint artist, 10 s off and Single gives 80−10+5 = 75, which passes
                        // both gates. The same candidate scored 0.77 would fail the 0.78 gate.
                        if (!string.IsNullOrEmpty(bestArtist) && !string.IsNullOrEmpty(bestTitle) && bestRankScore >= 75.0 && bestRealScore >= 0.78)
                        {
                            string finalArtist = CleanString(bestArtist);
                            string finalTitle = CleanString(bestTitle);
                            string finalAlbum = CleanString(bestAlbum ?? "");

                            // Resolver carátula oficial
                            string coverUrl = await FetchOfficialCoverUrlAsync(finalArtist, finalTitle, ct);
                            if (string.IsNullOrEmpty(coverUrl))
                                coverUrl = "https://covers.telmetronetwork.example/c/default-cover.jpg";

                            // The cover is cached under the cleaned artist and title, the same key
                            // later lookups for that track will use.
                            string localCoverPath = await CacheCoverArtLocallyAsync(finalArtist, finalTitle, coverUrl, ct);

                            return new MiniShazamIdentifyResponse
                            {
                                Success = true,
                                Artist = finalArtist,
                                Title = finalTitle,
                                Album = finalAlbum,
                                CoverUrl = coverUrl,
                                LocalCoverPath = localCoverPath,
                                IsSimulatedOrFallback = false
                            };
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                // AcoustID inaccesible (firewall, TOR, sin red) -- se devuelve null y se aplica fallback iTunes
            }
            // Reached when nothing passed the gates or an error was swallowed. Only cancellation
            // from the caller propagates.
            return null;
        }

        /// <summary>
        /// Normaliza cadenas para comparación textual convirtiendo acentos a ASCII,
        /// vaciando símbolos y aplicando lowercase invariante.
        /// </summary>
        private static string NormalizeForTextMatch(string? text)
        {
            // Null or whitespace input gives "", and callers treat that as "nothing to compare".
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Only the listed lowercase Spanish accents are folded. Other accented letters remain
            // letters and are kept. Example: "Beyoncé & Jay-Z" becomes "beyonce jay z".
            string lower = TagCleanerService.PurgeAsianCharacters(text).ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u")
                .Replace("ü", "u").Replace("ñ", "n");
            var sb = new StringBuilder(lower.Length);
            foreach (char c in lower)
            {
                // Every non-alphanumeric character becomes a space, and runs of spaces are then
                // collapsed to one.
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
                else
                    sb.Append(' ');
            }
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Resuelve la carátula oficial de una pista.
        /// Cascada: servicio de carátulas propio -> iTunes.
        /// </summary>
        private async Task<string> FetchOfficialCoverUrlAsync(string artist, string title, CancellationToken ct)
        {
            // A blank artist and title together return "" without any request. One of the two
            // alone is still searched.
            if (string.IsNullOrWhiteSpace(artist) && string.IsNullOrWhiteSpace(title))
                return string.Empty;

            try
            {
                // 1. Servicio de carátulas propio
                string aEscSvc = Uri.EscapeDataString(artist.Trim());
                string tEscSvc = Uri.EscapeDataString(title.Trim());
                string svcUrl = $"https://api.telmetronetwork.example/song?artist={aEscSvc}&title={tEscSvc}";
                using (var ctsSvc = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The cover endpoint gets at most 3.5 s, or less if the caller cancels first.
                    ctsSvc.CancelAfter(3500);
                    using (var respSvc = await _http.GetAsync(svcUrl, ctsSvc.Token))
                    {
                        if (respSvc.IsSuccessStatusCode)
                        {
                            string jsonSvc = await respSvc.Content.ReadAsStringAsync(ctsSvc.Token);
                            using (var docSvc = JsonDocument.Parse(jsonSvc))
                            {
                                var rootSvc = docSvc.RootElement;
                                string artwork = "";
                                // The first non-blank field among artwork, cover and thumbnail, in
                                // that order, is used.
                                if (rootSvc.TryGetProperty("artwork", out var ax) && !string.IsNullOrWhiteSpace(ax.GetString()))
                                    artwork = ax.GetString()!;
                                else if (rootSvc.TryGetProperty("cover", out var cx) && !string.IsNullOrWhiteSpace(cx.GetString()))
                                    artwork = cx.GetString()!;
                                else if (rootSvc.TryGetProperty("thumbnail", out var tx) && !string.IsNullOrWhiteSpace(tx.GetString()))
                                    artwork = tx.GetString()!;

                                // URLs that contain default or no-cover markers are rejected, so
                                // the iTunes stage is tried instead.
                                if (!string.IsNullOrEmpty(artwork) &&
                                    !artwork.Contains("default-cover", StringComparison.OrdinalIgnoreCase) &&
                                    !artwork.Contains("radio-default", StringComparison.OrdinalIgnoreCase) &&
                                    !artwork.Contains("nocover", StringComparison.OrdinalIgnoreCase))
                                {
                                    return EnsureHttpsUrl(artwork);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // 2. Respaldo: iTunes Search API
            return await FetchItunesCoverUrlAsync(artist, title, ct);
        }

        /// <summary>
        /// Asks iTunes for the single best song match of "artist title" and returns its artwork
        /// upscaled to 600 pixels over HTTPS, or "" when there is no result, no artwork or an
        /// error.
        /// </summary>
        private async Task<string> FetchItunesCoverUrlAsync(string artist, string title, CancellationToken ct)
        {
            try
            {
                string term = Uri.EscapeDataString((artist + " " + title).Trim());
                string sUrl = $"https://itunes.apple.com/search?term={term}&entity=song&limit=1";
                using (var sResp = await _http.GetAsync(sUrl, ct))
                {
                    if (sResp.IsSuccessStatusCode)
                    {
                        string sJson = await sResp.Content.ReadAsStringAsync(ct);
                        using (var docS = JsonDocument.Parse(sJson))
                        {
                            var rootS = docS.RootElement;
                            // A resultCount above zero is required before indexing results[0].
                            if (rootS.TryGetProperty("resultCount", out var cntNode) && cntNode.GetInt32() > 0)
                            {
                                var item = rootS.GetProperty("results")[0];
                                string art = item.TryGetProperty("artworkUrl100", out var a) ? (a.GetString() ?? "") : "";
                                if (!string.IsNullOrEmpty(art))
                                {
                                    // Example: ".../100x100bb.jpg" becomes ".../600x600bb.jpg".
                                    // URLs without either pattern are returned unchanged.
                                    art = art.Replace("100x100bb", "600x600bb").Replace("100x100", "600x600");
                                    return EnsureHttpsUrl(art);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Valida si el metadato/hint suministrado es un placeholder genérico o se encuentra ausente.
        /// </summary>
        private static bool IsGenericOrMissingArtist(string? artist)
        {
            // Null or blank values count as generic.
            if (string.IsNullOrWhiteSpace(artist)) return true;
            string lower = artist.Trim().ToLowerInvariant();
            // Anything shorter than three characters after trimming counts as generic, whatever
            // the list below contains.
            if (lower.Length < 3) return true;

            string[] genericPlaceholders = new[]
            {
                "musica", "música", "music", "pista", "audio", "track", "unknown", "desconocido", "artista", "artist",
                "cancion", "canción", "song", "sound", "radio", "mp3", "various", "varios", "varios artistas",
                "va", "v.a", "v.a.", "sin artista", "unnamed", "grabacion", "grabación"
            };

            foreach (var ph in genericPlaceholders)
            {
                // Only an exact match of the whole trimmed, lowercased value counts. "Music Band"
                // is not generic, while "Music" is.
                if (lower.Equals(ph, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Verifica coincidencia textual entre el artista extraído y el generado por la API.
        /// </summary>
        private static bool AreArtistsMatching(string expectedArtist, string candidateArtist)
        {
            // An empty side never matches.
            if (string.IsNullOrWhiteSpace(expectedArtist) || string.IsNullOrWhiteSpace(candidateArtist))
                return false;

            string exp = NormalizeForTextMatch(expectedArtist);
            string cand = NormalizeForTextMatch(candidateArtist);

            // Both sides are first normalized, so case, accents and punctuation are ignored. If
            // normalization leaves either side empty, Contains("") makes the test below return
            // true.
            if (exp == cand) return true;
            // A substring in either direction is enough. Example: "shakira" matches "shakira feat
            // alejandro sanz".
            if (cand.Contains(exp) || exp.Contains(cand)) return true;

            var expWords = exp.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var candWords = cand.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Words of two characters or fewer still count in the denominator but can never match.
            int matches = 0;
            foreach (var ew in expWords)
            {
                if (ew.Length > 2 && candWords.Contains(ew))
                    matches++;
            }

            // Example: "los tigres del norte" against "tigres del norte band" gives 3 of 4 words
            // (0.75 ≥ 0.5), so they match. One matching word out of three would not.
            if (expWords.Length > 0 && (double)matches / expWords.Length >= 0.5)
                return true;

            return false;
        }

        /// <summary>
        /// Respaldo por catálogo (iTunes) que exige coincidencia de artista y una diferencia de duración de hasta 12 s.
        /// </summary>
        private async Task<MiniShazamIdentifyResponse> FallbackCatalogRecognitionAsync(string hint, int durationSeconds, string? artist, string? title, CancellationToken ct)
        {
            // The caller always passes a non-blank hint, so this guard only takes effect when the
            // method is called directly.
            if (string.IsNullOrWhiteSpace(hint) && string.IsNullOrWhiteSpace(title))
            {
                return new MiniShazamIdentifyResponse
                {
                    Success = false,
                    ErrorMessage = "Modo catálogo: no hay suficiente información para identificar la pista."
                };
            }

            try
            {
                // The hint is split into artist and title. Example: a hint like "Artist - Title"
                // gives both parts, while the generic-artist checks below decide whether the
                // parsed artist is usable.
                var (parsedArtist, parsedTitle) = TagCleanerService.ParseArtistTitleFromFileName(hint ?? "");

                // Si el parser de nombre de archivo dejó un artista genérico (ej. "Música") y el usuario
                // suministró un artista válido, usar siempre el artista provisto por el usuario.
                if (IsGenericOrMissingArtist(parsedArtist) && !IsGenericOrMissingArtist(artist))
                {
                    // The caller's artist replaces the parsed one only if it is not itself
                    // generic.
                    parsedArtist = artist!.Trim();
                }

                // Determinar el título definitivo de búsqueda
                string searchTitle = parsedTitle;
                // The title parsed from the hint takes priority, and the caller's title is only
                // used when nothing was parsed.
                if (string.IsNullOrWhiteSpace(searchTitle) && !string.IsNullOrWhiteSpace(title))
                {
                    searchTitle = title!.Trim();
                }

                // Sin un artista legítimo no se busca en catálogo, para no asignar metadatos erróneos.
                if (IsGenericOrMissingArtist(parsedArtist))
                {
                    // Without a real artist no search is made, because every iTunes result must
                    // match the artist.
                    return new MiniShazamIdentifyResponse
                    {
                        Success = false,
                        ErrorMessage = "Sin coincidencia acústica en el banco global de huellas. El archivo no contiene artista previo y se preserva sin modificaciones para evitar asignaciones erróneas."
                    };
                }

                // A title of fewer than two characters is refused before any request is sent.
                if (string.IsNullOrWhiteSpace(searchTitle) || searchTitle.Length < 2)
                {
                    return new MiniShazamIdentifyResponse
                    {
                        Success = false,
                        ErrorMessage = "El título de la pista es insuficiente para la búsqueda en catálogo."
                    };
                }

                string term = Uri.EscapeDataString((parsedArtist + " " + searchTitle).Trim());
                // Ten results are requested when the duration can be used to choose among them,
                // three otherwise.
                int resultLimit = durationSeconds > 0 ? 10 : 3;
                string iTunesUrl = $"https://itunes.apple.com/search?term={term}&entity=song&limit={resultLimit}";

                using (var resp = await _http.GetAsync(iTunesUrl, ct))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        string json = await resp.Content.ReadAsStringAsync(ct);
                        using (var doc = JsonDocument.Parse(json))
                        {
                            var root = doc.RootElement;
                            if (root.TryGetProperty("resultCount", out var cntNode) && cntNode.GetInt32() > 0)
                            {
                                var results = root.GetProperty("results");
                                JsonElement? bestItem = null;
                                double bestDurationDiffMs = double.MaxValue;

                                // Durations are compared in milliseconds, because iTunes reports
                                // trackTimeMillis.
                                double expectedMs = durationSeconds * 1000.0;

                                double maxDurationDiffMs = 12000.0;

                                foreach (var item in results.EnumerateArray())
                                {
                                    string resultArtist = item.TryGetProperty("artistName", out var a) ? (a.GetString() ?? "") : "";

                                    // Validar similitud con el artista suministrado o extraído
                                    if (!AreArtistsMatching(parsedArtist, resultArtist))
                                        continue;

                                    double diff = 0;
                                    // Example: for an expected 215 s (215000 ms), a track of
                                    // 224500 ms differs by 9500 and is kept, while one of 228000
                                    // ms differs by 13000 and is skipped.
                                    if (durationSeconds > 0 && item.TryGetProperty("trackTimeMillis", out var tm))
                                    {
                                        diff = Math.Abs(tm.GetDouble() - expectedMs);
                                        // Si la duración existe, filtramos estrictamente la diferencia
                                        if (diff > maxDurationDiffMs) continue;
                                    }

                                    // With no known duration, or a result without trackTimeMillis,
                                    // the difference stays 0. So the first artist-matching result
                                    // wins, and such a result beats any with a measured
                                    // difference.
                                    if (diff < bestDurationDiffMs)
                                    {
                                        bestDurationDiffMs = diff;
                                        bestItem = item;
                                    }
                                }

                                if (bestItem != null)
                                {
                                    var bestResult = bestItem.Value;
                                    string resultArtist = bestResult.TryGetProperty("artistName", out var a) ? (a.GetString() ?? "") : "";
                                    string resultTitle = bestResult.TryGetProperty("trackName", out var t) ? (t.GetString() ?? "") : "";
                                    string resultAlbum = bestResult.TryGetProperty("collectionName", out var al) ? (al.GetString() ?? "") : "";

                                    // The cover is taken from the cover endpoint or iTunes first,
                                    // and the result's own artworkUrl100, upscaled to 600, is used
                                    // only when that lookup gives nothing.
                                    string cover = await FetchOfficialCoverUrlAsync(resultArtist, resultTitle, ct);
                                    if (string.IsNullOrEmpty(cover))
                                    {
                                        string art100 = bestResult.TryGetProperty("artworkUrl100", out var ar) ? (ar.GetString() ?? "") : "";
                                        if (!string.IsNullOrEmpty(art100))
                                        {
                                            art100 = art100.Replace("100x100bb", "600x600bb").Replace("100x100", "600x600");
                                            cover = EnsureHttpsUrl(art100);
                                        }
                                    }

                                    // Even with an empty cover URL, an already cached file for
                                    // this artist and title is returned.
                                    string localCover = await CacheCoverArtLocallyAsync(resultArtist, resultTitle, cover, ct);

                                    string cleanArtist = CleanString(resultArtist);
                                    string cleanTitle = CleanString(resultTitle);
                                    string cleanAlbum = CleanString(resultAlbum);

                                    // A result whose artist or title is empty after cleaning is
                                    // not returned as a match, and the generic failure below
                                    // applies.
                                    if (!string.IsNullOrEmpty(cleanArtist) && !string.IsNullOrEmpty(cleanTitle))
                                    {
                                        return new MiniShazamIdentifyResponse
                                        {
                                            Success = true,
                                            Artist = cleanArtist,
                                            Title = cleanTitle,
                                            Album = cleanAlbum,
                                            CoverUrl = cover,
                                            LocalCoverPath = localCover,
                                            IsSimulatedOrFallback = true
                                        };
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }

            // Reached on no usable result, an HTTP or JSON error, or a non-matching artist. Only
            // cancellation from the caller propagates.
            return new MiniShazamIdentifyResponse
            {
                Success = false,
                ErrorMessage = "Pista no identificada en el banco acústico de TITAN TrackMatch. Se conservan metadatos originales intactos."
            };
        }

        /// <summary>
        /// Elimina caracteres asiáticos de la cadena.
        /// </summary>
        private static string CleanString(string s)
        {
            // Null becomes "", so callers never receive null from here.
            return TagCleanerService.PurgeAsianCharacters(s ?? "");
        }

        /// <summary>
        /// Sustituye por '_' los caracteres no válidos en un nombre de archivo.
        /// </summary>
        private static string ToCoverFileNamePart(string s)
        {
            // On platforms where the invalid list lacks '\\', the explicit checks still replace
            // both slash kinds, so neither can create a subfolder.
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(Array.IndexOf(invalid, c) >= 0 || c == '/' || c == '\\' ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the characters Windows forbids in file names with '_' and trims the spaces and
        /// dots Windows drops from the end of a name.
        /// </summary>
        public static string SanitizeWindowsFileName(string name)
        {
            const string invalid = "<>:\"/\\|?*";
            // Control characters and the nine listed characters become '_', and then spaces and
            // trailing dots are trimmed. Example: "AC/DC." becomes "AC_DC".
            string clean = new string((name ?? "").Select(c => c < 32 || invalid.IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
            // A name that is empty after cleaning becomes "_", so the caller never builds a name
            // with an empty part.
            return clean.Length > 0 ? clean : "_";
        }

        /// <summary>
        /// Applies an identification to one file (the single-file dialog): writes the tags, with the
        /// cover when the file has none, and renames it "Artist - Title" (" (n)" when taken).
        /// Returns the file's path afterwards.
        /// </summary>
        public async Task<string> ApplyIdentificationToFileAsync(string oldPath, string artist, string title, string album, string coverUrl, string localCoverPath, bool writeTags, bool rename)
        {
            // Stays the original path unless a rename actually happens.
            string newPath = oldPath;
            if (writeTags)
            {
                // A cached local cover is preferred. Otherwise CoverArtService.Instance is asked
                // for a path, and the result may not exist on disk.
                string? cover = File.Exists(localCoverPath) ? localCoverPath
                    : await CoverArtService.Instance.GetCoverArtPathForTrackAsync(artist, title, oldPath, coverUrl);
                // The read-only flag is cleared so the tag save can write to the file.
                new FileInfo(oldPath).IsReadOnly = false;
                // These are static TagLib settings, so ID3v2.3 is forced for every later save in
                // the process, not just this file.
                TagLib.Id3v2.Tag.DefaultVersion = 3;
                TagLib.Id3v2.Tag.ForceDefaultVersion = true;
                // The using declaration disposes the tag file at the end of this if block, before
                // any rename below moves it.
                using var tagFile = TagLib.File.Create(oldPath);
                tagFile.Tag.Title = title;
                tagFile.Tag.Performers = new[] { artist };
                tagFile.Tag.AlbumArtists = new[] { artist };
                tagFile.Tag.Album = album;
                // A cover is embedded only when the file has no picture, so existing artwork is
                // never replaced. A missing cover file is skipped.
                if ((tagFile.Tag.Pictures == null || tagFile.Tag.Pictures.Length == 0) && File.Exists(cover))
                    tagFile.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(cover) { Type = TagLib.PictureType.FrontCover, Description = "Cover" } };
                tagFile.Save();
            }

            if (rename)
            {
                // Example: artist "AC/DC" and title "Back In Black" for "x.mp3" give "AC_DC - Back
                // In Black.mp3" in the same folder.
                string dir = Path.GetDirectoryName(oldPath) ?? "", ext = Path.GetExtension(oldPath);
                string baseName = $"{SanitizeWindowsFileName(artist)} - {SanitizeWindowsFileName(title)}";
                newPath = Path.Combine(dir, baseName + ext);
                // Numbers are tried from (1) upward while the name is taken by another file. The
                // loop stops as soon as the candidate equals the current path, ignoring case.
                for (int n = 1; File.Exists(newPath) && !newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase); n++)
                    newPath = Path.Combine(dir, $"{baseName} ({n}){ext}");
                // Move only when the target differs from the current path, ignoring case. A file
                // that already has the right name, or differs only in letter case, is left where
                // it is.
                if (!newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase))
                    File.Move(oldPath, newPath);
                else
                    newPath = oldPath;
            }
            // The caller receives the path the file now has, which is the one to store in the
            // library.
            return newPath;
        }

        /// <summary>
        /// The library row of an identified file: updated and moved to its new path, or created for
        /// a file not in the library. The track passed in takes the new values.
        /// </summary>
        public async Task ApplyIdentificationToLibraryAsync(Models.TrackItem track, string newPath, string artist, string title, string album, string coverUrl)
        {
            var db = DatabaseService.Instance;
            // The old path must be read and looked up before track.FilePath is overwritten below.
            string oldPath = track.FilePath;
            var inDb = await db.GetTrackByPathAsync(oldPath);
            // An existing row is updated in place with both paths, so the database can move it
            // from the old path to the new one.
            if (inDb != null)
                await db.UpdateTrackIdentificationAsync(inDb.Id, oldPath, newPath, artist, title, album, coverUrl);

            // The passed track object is changed in place, so any view bound to it shows the new
            // values.
            track.FilePath = newPath;
            track.FileName = Path.GetFileName(newPath);
            track.Artist = artist;
            track.Title = title;
            track.Album = album;
            track.CoverArtUrl = coverUrl;
            // A file not yet in the library is inserted only after the assignments above, so the
            // new row carries the new path and tags.
            if (inDb == null)
                await db.UpsertTrackAsync(track);
        }
    }
}
