/*
 * Keeps a single list of sponsor banners, persisted as JSON at
 * LocalApplicationData\alreTia\settings\sponsors.json. The first access to Instance loads that
 * file, or seeds and saves the built-in defaults when it is missing, unreadable or empty.
 * SyncRemoteSponsorsAsync downloads a list from the primary and then the backup endpoint and
 * replaces the local one through SaveSponsors. Every save forces target URLs to https via
 * EnforceHttpsUrl and raises OnSponsorsChanged. All list access goes through _lock, and
 * GetNextActiveSponsor rotates through the enabled items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services;

public class SponsorService
{
    // Primary and backup sponsor JSON endpoints
    public const string PrimaryRemoteUrl = "https://sponsors-primary.example/api/sponsors.json";
    public const string BackupRemoteUrl = "https://sponsors-backup.example/api/sponsors.json";

    /// <summary>
    /// Lazy's default mode is thread-safe, so the constructor, with its directory creation and file
    /// IO, runs once on the first Instance access.
    /// </summary>
    private static readonly Lazy<SponsorService> _instance = new Lazy<SponsorService>(() => new SponsorService());
    public static SponsorService Instance => _instance.Value;

    /// <summary>
    /// Raised after every SaveSponsors call on that caller's thread; after a remote sync this is
    /// whichever thread resumes after the await.
    /// </summary>
    public event Action? OnSponsorsChanged;

    private readonly object _lock = new object();
    private List<SponsorBannerItem> _sponsors = new List<SponsorBannerItem>();
    private readonly string _filePath;
    /// <summary>
    /// Starts at -1 so the first GetNextActiveSponsor call returns the item at index 0.
    /// </summary>
    private int _currentIndex = -1;

    // Shared HttpClient with a bounded timeout (5 sec) so the startup + background sync never blocks
    // the app if the remote server or network is slow. Static reuse prevents socket exhaustion.
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    private SponsorService()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "settings");
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        _filePath = Path.Combine(dir, "sponsors.json");
        LoadSponsors();
    }

    /// <summary>
    /// Tries to download the latest sponsors JSON from the primary endpoint,
    /// falling back to the backup endpoint. Returns true if a
    /// usable, non-empty list was downloaded and saved. Never throws.
    /// </summary>
    public async Task<bool> SyncRemoteSponsorsAsync()
    {
        // Endpoints are tried in order, and the first one returning a non-empty list ends the
        // loop.
        string[] endpoints = new[] { PrimaryRemoteUrl, BackupRemoteUrl };
        foreach (string url in endpoints)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Lightweight UA so shared hosting / CDNs don't block the default .NET UA.
                request.Headers.Add("User-Agent", "alreTia/1.0");
                using var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    continue; // try next endpoint
                }

                string json = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(json))
                {
                    continue;
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Property names match case-insensitively; a JSON null or an empty array both fall
                // through to the next endpoint.
                var remote = JsonSerializer.Deserialize<List<SponsorBannerItem>>(json, options);
                if (remote != null && remote.Count > 0)
                {
                    // Replaces the local list silently, no UI prompt.
                    SaveSponsors(remote);
                    return true;
                }
            }
            catch
            {
                // Network / parse error: try the next endpoint, else keep offline fallback.
            }
        }
        // Both endpoints failed or returned nothing usable; the local list is left untouched.
        return false;
    }

    public bool ExportSponsorsToJson(string destinationPath)
    {
        try
        {
            // Holding the lock keeps SaveSponsors from swapping the list while it is serialized.
            lock (_lock)
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(_sponsors, options);
                File.WriteAllText(destinationPath, json);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    public List<SponsorBannerItem> GetSponsors()
    {
        lock (_lock)
        {
            // Returns clones so callers cannot change the stored items.
            return _sponsors.Select(s => s.Clone()).ToList();
        }
    }

    public void SaveSponsors(IEnumerable<SponsorBannerItem> items)
    {
        lock (_lock)
        {
            // Stores clones with normalized URLs, so the caller's items are never modified.
            _sponsors = items.Select(i => {
                var clone = i.Clone();
                clone.TargetUrl = EnforceHttpsUrl(clone.TargetUrl);
                return clone;
            }).ToList();
            // A failed write is ignored: the in-memory list is still replaced and the event still
            // fires.
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(_sponsors, options);
                File.WriteAllText(_filePath, json);
            }
            catch
            {
            }
        }
        // Invoked after the lock is released, so other threads are not blocked while handlers run.
        OnSponsorsChanged?.Invoke();
    }

    public SponsorBannerItem? GetNextActiveSponsor()
    {
        lock (_lock)
        {
            // The enabled subset is rebuilt on each call, and the modulo keeps the index in range
            // if it shrinks: with three enabled items the index runs 0, 1, 2, 0; with index 2 and
            // two enabled items it becomes 3 % 2 = 1.
            var active = _sponsors.Where(s => s.IsEnabled).ToList();
            if (active.Count == 0)
            {
                return null;
            }

            _currentIndex = (_currentIndex + 1) % active.Count;
            return active[_currentIndex];
        }
    }

    private void LoadSponsors()
    {
        lock (_lock)
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    string json = File.ReadAllText(_filePath);
                    // Default options are used, matching the default property names that
                    // SaveSponsors writes.
                    var items = JsonSerializer.Deserialize<List<SponsorBannerItem>>(json);
                    if (items != null && items.Count > 0)
                    {
                        _sponsors = items;
                        return;
                    }
                }
                catch
                {
                }
            }

            // Reached for a missing or unreadable file or an empty list. SaveSponsors takes _lock
            // again on the same thread, which Monitor allows; it clones the defaults, writes the
            // file, and raises an event that has no subscribers yet.
            _sponsors = GetDefaultSponsors();
            SaveSponsors(_sponsors);
        }
    }

    /// <summary>
    /// A new Guid is generated on every call, so each seeding gives the defaults fresh Ids.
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
                TargetUrl = "https://station-network.example",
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
                TargetUrl = "https://streaming-host.example",
                BadgeText = "OFERTA",
                IsEnabled = true
            },
            new SponsorBannerItem
            {
                Id = Guid.NewGuid().ToString(),
                Title = "TELMETRO NETwork Cloud",
                Subtitle = "Soluciones tecnológicas avanzadas y soporte técnico broadcast.",
                ButtonText = "Ir al Sitio",
                ButtonColorHex = "#7c3aed",
                TargetUrl = "https://station-network.example",
                BadgeText = "PROMO",
                IsEnabled = true
            }
        };
    }

    public static string EnforceHttpsUrl(string rawUrl)
    {
        // Null is treated as empty, and surrounding whitespace is removed before any checks.
        string url = (rawUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            return "https://station-network.example";
        }

        // These schemes are replaced by the fixed default URL instead of being kept.
        if (Regex.IsMatch(url, @"^(javascript|data|vbscript|file|about):", RegexOptions.IgnoreCase))
        {
            return "https://station-network.example";
        }

        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url.Substring(7);
        }
        else if (!url.Contains("://"))
        {
            url = "https://" + url.TrimStart('/');
        }

        return url;
    }
}
