/*
 * Three independent helpers sit here, each a static class or a lazily created singleton. The first
 * is a per-install machine identifier, cached in memory and persisted to a text file, used with an
 * HMAC-SHA256 signature to stamp outgoing requests with identity, timestamp and signature headers.
 * The second is a sponsor banner list that loads from a local JSON file, can be replaced from a
 * primary or backup remote URL, and is handed out in rotation. The third holds the station
 * branding loaded through DatabaseService and saves edits back through it, raising a change event
 * after each update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    // 1. HMAC-SHA256 request signing & Machine ID
    public static class SecurityHelper
    {
        public const string DefaultHmacSecret = "YOUR_HMAC_SECRET_HERE";

        /// <summary>
        /// Holds the identifier for the life of the process, so after the first call the disk is
        /// not touched again.
        /// </summary>
        private static string _cachedMachineId;

        public static string GetMachineId()
        {
            if (!string.IsNullOrEmpty(_cachedMachineId))
                return _cachedMachineId;

            try
            {
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia");
                if (!Directory.Exists(dataDir))
                    Directory.CreateDirectory(dataDir);

                string machineIdFile = Path.Combine(dataDir, "machine_id.txt");
                // A stored value shorter than 16 characters or blank is ignored, and a new
                // identifier is generated and written over the file.
                if (File.Exists(machineIdFile))
                {
                    string storedId = File.ReadAllText(machineIdFile).Trim();
                    if (!string.IsNullOrEmpty(storedId) && storedId.Length >= 16)
                    {
                        _cachedMachineId = storedId;
                        return _cachedMachineId;
                    }
                }

                // Generate new identifier and persist it
                string rawData = $"{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessorCount}|{Guid.NewGuid():N}";
                // The random GUID in the input makes the result unique per generation rather than
                // reproducible from the machine details. The 32-byte hash becomes 64 hex
                // characters, which passes the 16-character check on the next start.
                using var sha256 = SHA256.Create();
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                
                _cachedMachineId = sb.ToString();
                File.WriteAllText(machineIdFile, _cachedMachineId);
                return _cachedMachineId;
            }
            catch
            {
                // Any I/O failure lands here. The fallback ID is cached for this process but not
                // written to disk, so a later run generates a new one.
                _cachedMachineId = "EBOSS-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
                return _cachedMachineId;
            }
        }

        /// <summary>
        /// The signed text is "machineId:timestamp:payload". For example, ID "ab12", timestamp 1700
        /// and payload "{}" sign "ab12:1700:{}". A null or whitespace key falls back to
        /// DefaultHmacSecret, and the result is 64 lowercase hex characters.
        /// </summary>
        public static string GenerateRequestSignature(string machineId, long timestamp, string payload, string secretKey = null)
        {
            string secret = string.IsNullOrWhiteSpace(secretKey) ? DefaultHmacSecret : secretKey;
            string signatureInput = $"{machineId}:{timestamp}:{payload}";
            
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureInput));
            
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            
            return sb.ToString().ToLowerInvariant();
        }

        public static void ApplySecurityHeaders(HttpRequestMessage request, string machineId, long timestamp, string payload, string secretKey = null)
        {
            string signature = GenerateRequestSignature(machineId, timestamp, payload, secretKey);
            // Removing first means signing the same request again replaces these headers instead
            // of adding second values to them.
            request.Headers.Remove("X-Machine-Id");
            request.Headers.Remove("X-Timestamp");
            request.Headers.Remove("X-Signature");
            request.Headers.Add("X-Machine-Id", machineId);
            // The timestamp goes into the header exactly as it went into the signed text, so a
            // receiver can rebuild the same input.
            request.Headers.Add("X-Timestamp", timestamp.ToString());
            request.Headers.Add("X-Signature", signature);
        }
    }

    // 2. Standalone Sponsor Banners Service
    public class SponsorService
    {
        private static readonly Lazy<SponsorService> _instance = new(() => new SponsorService());
        public static SponsorService Instance => _instance.Value;

        private readonly object _lock = new();
        /// <summary>
        /// One shared client for all instances, with a 5-second timeout so an unreachable URL fails
        /// quickly and the loop moves on to the backup.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
        private List<SponsorBannerItem> _sponsors = new();
        private readonly string _filePath;
        
        public const string PrimaryRemoteUrl = "https://sponsors.example/api/sponsors.json";
        public const string BackupRemoteUrl = "https://sponsors-backup.example/api/sponsors.json";

        /// <summary>
        /// Starts at -1 so the first GetNextActiveSponsor call yields index 0.
        /// </summary>
        private int _currentIndex = -1;

        public event Action OnSponsorsChanged;

        /// <summary>
        /// Loading runs in the constructor, so the first access to Instance reads or creates the
        /// sponsors file.
        /// </summary>
        private SponsorService()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "settings");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, "sponsors.json");
            LoadSponsors();
        }

        /// <summary>
        /// The primary URL is tried first, then the backup. A non-success status, empty body, null
        /// or empty list, or any exception moves on to the next URL. The first non-empty list is
        /// saved, replacing the whole local list, and the method returns true. It returns false if
        /// both URLs fail.
        /// </summary>
        public async Task<bool> SyncRemoteSponsorsAsync()
        {
            string[] urls = { PrimaryRemoteUrl, BackupRemoteUrl };
            foreach (var url in urls)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Add("User-Agent", "alreTia/1.0");
                    using var response = await _httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                            var remoteItems = JsonSerializer.Deserialize<List<SponsorBannerItem>>(json, jsonOptions);
                            if (remoteItems != null && remoteItems.Count > 0)
                            {
                                SaveSponsors(remoteItems);
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Writes the in-memory list under the lock and reports any write or serialization error as
        /// false.
        /// </summary>
        public bool ExportSponsorsToJson(string destinationPath)
        {
            try
            {
                lock (_lock)
                {
                    var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                    string json = JsonSerializer.Serialize(_sponsors, jsonOptions);
                    File.WriteAllText(destinationPath, json);
                    return true;
                }
            }
            catch { return false; }
        }

        public List<SponsorBannerItem> GetSponsors()
        {
            lock (_lock)
            {
                // Returns clones, so callers can edit what they get without changing the stored
                // list.
                return _sponsors.Select(s => s.Clone()).ToList();
            }
        }

        /// <summary>
        /// Every item is cloned and its TargetUrl passed through EnforceHttpsUrl before it is
        /// stored. A failed file write is swallowed, so the in-memory list still changes. The event
        /// is raised outside the lock, so handlers that call back into this service do not run
        /// while it is held.
        /// </summary>
        public void SaveSponsors(IEnumerable<SponsorBannerItem> items)
        {
            lock (_lock)
            {
                _sponsors = items.Select(i => 
                {
                    var clone = i.Clone();
                    clone.TargetUrl = EnforceHttpsUrl(clone.TargetUrl);
                    return clone;
                }).ToList();

                try
                {
                    var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                    string json = JsonSerializer.Serialize(_sponsors, jsonOptions);
                    File.WriteAllText(_filePath, json);
                }
                catch { }
            }
            OnSponsorsChanged?.Invoke();
        }

        /// <summary>
        /// Rotates through enabled items only. With 3 enabled, successive calls give indexes 0, 1,
        /// 2, 0. The modulo keeps the shared index in range if the enabled count shrinks between
        /// calls.
        /// </summary>
        public SponsorBannerItem GetNextActiveSponsor()
        {
            lock (_lock)
            {
                var active = _sponsors.Where(s => s.IsEnabled).ToList();
                if (active.Count == 0)
                    return null;

                _currentIndex = (_currentIndex + 1) % active.Count;
                return active[_currentIndex];
            }
        }

        /// <summary>
        /// Reads with default JSON options, which match the property names SaveSponsors writes. A
        /// missing, unreadable, empty or unparsable file falls through to the defaults.
        /// </summary>
        private void LoadSponsors()
        {
            lock (_lock)
            {
                if (File.Exists(_filePath))
                {
                    try
                    {
                        string json = File.ReadAllText(_filePath);
                        var items = JsonSerializer.Deserialize<List<SponsorBannerItem>>(json);
                        if (items != null && items.Count > 0)
                        {
                            _sponsors = items;
                            return;
                        }
                    }
                    catch { }
                }

                _sponsors = GetDefaultSponsors();
                // SaveSponsors takes the same lock again; C# locks are re-entrant on one thread,
                // so this does not block. It also normalizes the defaults' URLs and writes them to
                // the file.
                SaveSponsors(_sponsors);
            }
        }

        /// <summary>
        /// Each call creates new GUID Ids, so the defaults get different Ids every time they are
        /// created.
        /// </summary>
        public static List<SponsorBannerItem> GetDefaultSponsors()
        {
            return new List<SponsorBannerItem>
            {
                new SponsorBannerItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = "Titan Audio Encoder Pro",
                    Subtitle = "El codificador broadcast para Icecast y SHOUTcast con procesador DSP.",
                    ButtonText = "Descargar",
                    ButtonColorHex = "#0284c7",
                    TargetUrl = "https://vendor.example",
                    BadgeText = "SPONSOR",
                    IsEnabled = true
                },
                new SponsorBannerItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = "Hosting Streaming Radio 320kbps",
                    Subtitle = "Servidores para estaciones de radio con AutoDJ y oyentes ilimitados.",
                    ButtonText = "Ver Oferta",
                    ButtonColorHex = "#059669",
                    TargetUrl = "https://streaming-panel.example",
                    BadgeText = "OFERTA",
                    IsEnabled = true
                },
                new SponsorBannerItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = "Vertex Systems Cloud",
                    Subtitle = "Soluciones tecnológicas avanzadas y soporte técnico broadcast.",
                    ButtonText = "Ir al Sitio",
                    ButtonColorHex = "#7c3aed",
                    TargetUrl = "https://vendor.example",
                    BadgeText = "PROMO",
                    IsEnabled = true
                }
            };
        }

        public static string EnforceHttpsUrl(string rawUrl)
        {
            string u = (rawUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(u)) return "https://vendor.example";
            
            if (Regex.IsMatch(u, @"^(javascript|data|vbscript|file|about):", RegexOptions.IgnoreCase))
                return "https://vendor.example";
            
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                u = "https://" + u.Substring(7);
            else if (!u.Contains("://"))
                u = "https://" + u.TrimStart('/');

            return u;
        }
    }

    // 3. Station Branding Service
    public class StationBrandingService
    {
        private static readonly Lazy<StationBrandingService> _instance = new(() => new StationBrandingService());
        public static StationBrandingService Instance => _instance.Value;

        public event Action<StationBranding> OnBrandingChanged;

        private StationBranding _currentBranding;

        private StationBrandingService()
        {
            // The branding object comes from the database once, at first access to Instance, and
            // is then edited in place.
            _currentBranding = DatabaseService.Instance.GetStationBranding();
        }

        /// <summary>
        /// Returns the same object that UpdateBranding changes, so holders of this reference see
        /// later edits.
        /// </summary>
        public StationBranding CurrentBranding => _currentBranding;

        public void UpdateBranding(string name, string slogan, string frequency, string sourceLogoFilePath, bool? timeFormat24h = null)
        {
            // Starts from the existing logo path, so a missing source file or a failed copy keeps
            // the previous logo.
            string finalLogoPath = _currentBranding.LogoPath;

            // Handle custom logo copy
            if (!string.IsNullOrWhiteSpace(sourceLogoFilePath) && File.Exists(sourceLogoFilePath))
            {
                try
                {
                    string logosFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "branding");
                    if (!Directory.Exists(logosFolder))
                        Directory.CreateDirectory(logosFolder);

                    string ext = Path.GetExtension(sourceLogoFilePath);
                    // A tick-based name gives each upload its own file instead of overwriting the
                    // one currently in use.
                    string destinationPath = Path.Combine(logosFolder, $"station_logo_{DateTime.UtcNow.Ticks}{ext}");
                    File.Copy(sourceLogoFilePath, destinationPath, true);
                    finalLogoPath = destinationPath;
                }
                catch { }
            }

            // Blank values fall back to fixed default texts, and non-blank values are trimmed.
            _currentBranding.StationName = string.IsNullOrWhiteSpace(name) ? "eBoss Studio Radio" : name.Trim();
            _currentBranding.StationSlogan = string.IsNullOrWhiteSpace(slogan) ? "Tu Emisora Broadcast en Vivo" : slogan.Trim();
            _currentBranding.Frequency = string.IsNullOrWhiteSpace(frequency) ? "ONLINE / FM" : frequency.Trim();
            _currentBranding.LogoPath = finalLogoPath;
            // Null leaves the time format as it was, so callers can update the text fields alone.
            if (timeFormat24h.HasValue)
                _currentBranding.TimeFormat24H = timeFormat24h.Value;

            // The object is saved first, and then the event is raised with the same instance.
            DatabaseService.Instance.SaveStationBranding(_currentBranding);
            OnBrandingChanged?.Invoke(_currentBranding);
        }
    }
}
