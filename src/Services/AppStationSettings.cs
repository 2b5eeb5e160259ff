/*
 * Keeps station-wide settings as one object that is loaded from a JSON file on first access and
 * then cached for the rest of the run. Every public getter goes through Read and every setter
 * through Write, both under one lock, so all threads see and change the same cached object. Each
 * Write applies one change and then rewrites the whole file, so the file always holds every
 * setting, not just the changed one. A missing or unreadable file gives defaults, which reach disk
 * only at the next Write. The station link ID and PIN are generated on first read and saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Station-wide settings, kept in one JSON file (station_settings.json) in the settings folder
    /// of the app's data root, where sponsors.json and the last session's playlist also live.
    /// </summary>
    public static class AppStationSettings
    {
        /// <summary>
        /// Songs a free edition may identify with TrackMatch.
        /// </summary>
        public const int TrackMatchDemoLimit = 50;

        /// <summary>
        /// Guards both the cached object and the file; Load is reached only through Read and Write,
        /// which hold it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until the first Load. After that it is the only instance: setters change it in
        /// place and it is never reloaded, so edits made to the file while the program runs are not
        /// seen.
        /// </summary>
        private static SettingsData? _data;

        /// <summary>
        /// Serialized with default System.Text.Json options, so the JSON keys are these property
        /// names as written; renaming a property makes its stored value fall back to the
        /// initializer. A key absent from the file also keeps its initializer, because the
        /// serializer creates the object first and then sets only the properties it finds.
        /// </summary>
        private class SettingsData
        {
            /// <summary>
            /// With these options, enums are written as their numbers, so reordering the members of
            /// StartupPlayoutMode, AppThemeMode or MetadataPautaRule changes what the stored values
            /// mean.
            /// </summary>
            public StartupPlayoutMode StartupPlayoutMode { get; set; } = StartupPlayoutMode.LastSession;
            public string? StartupSpecificPlaylist { get; set; }
            public int StartupDelaySeconds { get; set; }
            public Dictionary<RadioAudioCategory, string> CategoryFolders { get; set; } = new Dictionary<RadioAudioCategory, string>();
            public List<string> CommercialCategories { get; set; } = new List<string>();
            /// <summary>
            /// A running total raised by IncrementTrackMatchDemoProcessedCount and compared against
            /// TrackMatchDemoLimit in CanUseTrackMatch.
            /// </summary>
            public int TrackMatchDemoProcessedCount { get; set; }
            public bool MiniShazamWriteTags { get; set; } = true;
            public bool MiniShazamAutoRenameDisk { get; set; }
            public string MiniShazamApiUrl { get; set; } = "http://127.0.0.1:5380/identify";
            public string MiniShazamSecretKey { get; set; } = string.Empty;
            public string LicenseServerUrl { get; set; } = "http://127.0.0.1:5381/license/activate";
            public string UpdateManifestUrl { get; set; } = "https://publisher-software.example/descargas/version.json";
            public int AutoDjRefillDelaySeconds { get; set; } = 3;
            public string? MasterOutputDevice { get; set; }
            public string? CueOutputDevice { get; set; }
            public string? WebRtcInputDevice { get; set; }
            public string? UiLanguage { get; set; }
            public AppThemeMode UiTheme { get; set; } = AppThemeMode.Dark;
            public bool DspMasterEnabled { get; set; }
            public string DspMasterPreset { get; set; } = "FM Comercial / Top 40 (Curva en V con mucha pegada)";
            public float DspMasterAgcDriveDb { get; set; } = 3f;
            public float DspMasterStereoWidth { get; set; } = 35f;
            public float DspMasterCeilingDb { get; set; } = -0.5f;
            public bool DspMasterIsCustom { get; set; }
            public float[]? DspMasterBandGains { get; set; }
            /// <summary>
            /// Three days in seconds: 3 × 86400 = 259200.
            /// </summary>
            public int DspTrialRemainingSeconds { get; set; } = (int)TimeSpan.FromDays(3).TotalSeconds;
            public bool StreamingAutoStart { get; set; }
            public MetadataPautaRule StreamingMetadataPautaRule { get; set; } = MetadataPautaRule.FreezeLastSong;
            public string StreamingMetadataStaticText { get; set; } = "Publicidad - Volvemos enseguida";
            public bool ChainAutoConnectImmediate { get; set; }
            public string ChainEntryJinglePath { get; set; } = string.Empty;
            public string ChainExitJinglePath { get; set; } = string.Empty;
            /// <summary>
            /// Both stay null until GetStationLinkId or GetStationLinkPin first runs and fills and
            /// saves them.
            /// </summary>
            public string? StationLinkId { get; set; }
            public string? StationLinkPin { get; set; }
            public List<AlliedStationItem> AlliedStations { get; set; } = new List<AlliedStationItem>();
            public string InterconnectRelayUrl { get; set; } = "ws://127.0.0.1:5390/interconnect";
            public string TitanBridgeUrl { get; set; } = "http://127.0.0.1:5391/titan/sync";
        }

        public static string GetSettingsDirectory()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "settings");
            // Has no effect when the folder already exists, so it can run on every access.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Evaluated on each use, so each read or write of the file also makes sure the folder
        /// exists.
        /// </summary>
        private static string SettingsFilePath => Path.Combine(GetSettingsDirectory(), "station_settings.json");

        /// <summary>
        /// The getter runs inside the lock. A copy it makes, as in GetCommercialCategories, comes
        /// from a consistent state, but a value it returns as is, such as the band-gain array, is
        /// the cached object itself.
        /// </summary>
        private static T Read<T>(Func<SettingsData, T> getter)
        {
            lock (_lock)
            {
                return getter(Load());
            }
        }

        private static void Write(Action<SettingsData> setter)
        {
            lock (_lock)
            {
                // The change is applied to the cached object before saving, so it takes effect for
                // this run even if the save below fails.
                var data = Load();
                setter(data);
                try
                {
                    // Serializes every setting, indented, and replaces the file whole.
                    File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch (Exception ex)
                {
                    // A failed save is only logged: the file keeps its previous content and the
                    // caller is not told.
                    System.Diagnostics.Debug.WriteLine($"[AppStationSettings] No se pudo guardar: {ex.Message}");
                }
            }
        }

        private static SettingsData Load()
        {
            // Once loaded, the file is not read again.
            if (_data != null) return _data;
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    // A file holding the JSON literal null gives null here, which then falls
                    // through to defaults as a missing file does.
                    _data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(SettingsFilePath));
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON or an I/O error ends up here, with _data still null.
                System.Diagnostics.Debug.WriteLine($"[AppStationSettings] Ajustes ilegibles, se usan los valores por defecto: {ex.Message}");
            }
            // Defaults are kept in memory only; nothing is written until the next setter runs.
            return _data ??= new SettingsData();
        }

        // Startup
        public static StartupPlayoutMode GetStartupPlayoutMode() => Read(d => d.StartupPlayoutMode);
        public static void SetStartupPlayoutMode(StartupPlayoutMode mode) => Write(d => d.StartupPlayoutMode = mode);
        public static string? GetStartupSpecificPlaylist() => Read(d => d.StartupSpecificPlaylist);
        public static void SetStartupSpecificPlaylist(string? path) => Write(d => d.StartupSpecificPlaylist = path);
        public static int GetStartupDelaySeconds() => Read(d => d.StartupDelaySeconds);
        public static void SetStartupDelaySeconds(int seconds) => Write(d => d.StartupDelaySeconds = seconds);

        // Category folders
        public static string GetCategoryFolder(RadioAudioCategory category) =>
            Read(d => d.CategoryFolders.TryGetValue(category, out var folder) ? folder : string.Empty);
        /// <summary>
        /// Overwrites any folder already set for the category; the string is stored as given, even
        /// if empty.
        /// </summary>
        public static void SetCategoryFolder(RadioAudioCategory category, string folder) => Write(d => d.CategoryFolders[category] = folder);
        /// <summary>
        /// An unset category yields an empty string, for which Directory.Exists returns false. A
        /// folder that was set and later removed also gives false.
        /// </summary>
        public static bool HasConfiguredFolder(RadioAudioCategory category) => Directory.Exists(GetCategoryFolder(category));
        public static string GetMusicRootFolder() => GetCategoryFolder(RadioAudioCategory.Music);

        // Commercial categories ("rubros") offered for spots
        public static List<string> GetCommercialCategories() => Read(d => new List<string>(d.CommercialCategories));
        /// <summary>
        /// Contains compares exactly, so "Rock" and "rock" are both kept. The file is rewritten
        /// even when the name was already present. GetCommercialCategories hands out copies, so
        /// this is the only way to add a name.
        /// </summary>
        public static void AddCommercialCategory(string name) => Write(d => { if (!d.CommercialCategories.Contains(name)) d.CommercialCategories.Add(name); });

        // TrackMatch
        public static bool CanUseTrackMatch() => Read(d => d.TrackMatchDemoProcessedCount < TrackMatchDemoLimit);
        /// <summary>
        /// Adds the whole batch with no clamp, so the total can pass the limit. For example, at 49
        /// the check 49 &lt; 50 passes; adding 3 gives 52, and CanUseTrackMatch then returns false.
        /// </summary>
        public static void IncrementTrackMatchDemoProcessedCount(int count) => Write(d => d.TrackMatchDemoProcessedCount += count);
        public static bool GetMiniShazamWriteTags() => Read(d => d.MiniShazamWriteTags);
        public static void SetMiniShazamWriteTags(bool value) => Write(d => d.MiniShazamWriteTags = value);
        public static bool GetMiniShazamAutoRenameDisk() => Read(d => d.MiniShazamAutoRenameDisk);
        public static void SetMiniShazamAutoRenameDisk(bool value) => Write(d => d.MiniShazamAutoRenameDisk = value);
        public static string GetMiniShazamApiUrl() => Read(d => d.MiniShazamApiUrl);
        public static void SetMiniShazamApiUrl(string url) => Write(d => d.MiniShazamApiUrl = url);
        public static string GetMiniShazamSecretKey() => Read(d => d.MiniShazamSecretKey);
        public static void SetMiniShazamSecretKey(string key) => Write(d => d.MiniShazamSecretKey = key);

        // Licence
        public static string GetLicenseServerUrl() => Read(d => d.LicenseServerUrl);
        public static void SetLicenseServerUrl(string url) => Write(d => d.LicenseServerUrl = url);

        // Updates
        public static string GetUpdateManifestUrl() => Read(d => d.UpdateManifestUrl);
        public static void SetUpdateManifestUrl(string url) => Write(d => d.UpdateManifestUrl = url);

        // Auto DJ
        public static int AutoDjRefillDelaySeconds => Read(d => d.AutoDjRefillDelaySeconds);

        // Devices
        public static string? GetMasterOutputDevice() => Read(d => d.MasterOutputDevice);
        public static void SetMasterOutputDevice(string? name) => Write(d => d.MasterOutputDevice = name);
        public static string? GetCueOutputDevice() => Read(d => d.CueOutputDevice);
        public static void SetCueOutputDevice(string? name) => Write(d => d.CueOutputDevice = name);
        public static string? GetWebRtcInputDevice() => Read(d => d.WebRtcInputDevice);
        public static void SetWebRtcInputDevice(string? name) => Write(d => d.WebRtcInputDevice = name);

        // Language
        public static string? GetUiLanguage() => Read(d => d.UiLanguage);
        public static void SetUiLanguage(string code) => Write(d => d.UiLanguage = code);

        // Theme
        public static AppThemeMode GetUiTheme() => Read(d => d.UiTheme);
        public static void SetUiTheme(AppThemeMode mode) => Write(d => d.UiTheme = mode);

        // DSP master
        public static bool GetDspMasterEnabled() => Read(d => d.DspMasterEnabled);
        public static void SetDspMasterEnabled(bool value) => Write(d => d.DspMasterEnabled = value);
        public static string GetDspMasterPreset() => Read(d => d.DspMasterPreset);
        public static void SetDspMasterPreset(string value) => Write(d => d.DspMasterPreset = value);
        public static float GetDspMasterAgcDriveDb() => Read(d => d.DspMasterAgcDriveDb);
        public static void SetDspMasterAgcDriveDb(float value) => Write(d => d.DspMasterAgcDriveDb = value);
        public static float GetDspMasterStereoWidth() => Read(d => d.DspMasterStereoWidth);
        public static void SetDspMasterStereoWidth(float value) => Write(d => d.DspMasterStereoWidth = value);
        public static float GetDspMasterCeilingDb() => Read(d => d.DspMasterCeilingDb);
        public static void SetDspMasterCeilingDb(float value) => Write(d => d.DspMasterCeilingDb = value);
        public static bool GetDspMasterIsCustom() => Read(d => d.DspMasterIsCustom);
        public static void SetDspMasterIsCustom(bool value) => Write(d => d.DspMasterIsCustom = value);
        public static float[]? GetDspMasterBandGains() => Read(d => d.DspMasterBandGains);
        /// <summary>
        /// Stores the caller's array itself, and GetDspMasterBandGains returns that same array.
        /// Changing its elements alters the cached settings, but the file is not updated until the
        /// next Write.
        /// </summary>
        public static void SetDspMasterBandGains(float[] gains) => Write(d => d.DspMasterBandGains = gains);
        public static int GetDspTrialRemainingSeconds() => Read(d => d.DspTrialRemainingSeconds);
        /// <summary>
        /// Stores any int; no range is enforced here.
        /// </summary>
        public static void SetDspTrialRemainingSeconds(int seconds) => Write(d => d.DspTrialRemainingSeconds = seconds);

        // Streaming
        public static bool GetStreamingAutoStart() => Read(d => d.StreamingAutoStart);
        public static void SetStreamingAutoStart(bool value) => Write(d => d.StreamingAutoStart = value);
        public static MetadataPautaRule GetStreamingMetadataPautaRule() => Read(d => d.StreamingMetadataPautaRule);
        public static void SetStreamingMetadataPautaRule(MetadataPautaRule rule) => Write(d => d.StreamingMetadataPautaRule = rule);
        public static string GetStreamingMetadataStaticText() => Read(d => d.StreamingMetadataStaticText);
        public static void SetStreamingMetadataStaticText(string text) => Write(d => d.StreamingMetadataStaticText = text);

        // TITAN
        public static string GetTitanBridgeUrl() => Read(d => d.TitanBridgeUrl);
        public static void SetTitanBridgeUrl(string url) => Write(d => d.TitanBridgeUrl = url);

        // Interconnect
        public static bool GetChainAutoConnectImmediate() => Read(d => d.ChainAutoConnectImmediate);
        public static void SetChainAutoConnectImmediate(bool value) => Write(d => d.ChainAutoConnectImmediate = value);
        public static string GetChainEntryJinglePath() => Read(d => d.ChainEntryJinglePath);
        public static void SetChainEntryJinglePath(string path) => Write(d => d.ChainEntryJinglePath = path);
        public static string GetChainExitJinglePath() => Read(d => d.ChainExitJinglePath);
        public static void SetChainExitJinglePath(string path) => Write(d => d.ChainExitJinglePath = path);
        /// <summary>
        /// ToList gives the caller a new list, so adding or removing entries does not change the
        /// settings; use SetAlliedStations to save a change.
        /// </summary>
        public static List<AlliedStationItem> GetAlliedStations() => Read(d => d.AlliedStations.ToList());
        /// <summary>
        /// Copies the sequence into a new list that replaces the stored one; the sequence is
        /// enumerated inside the lock.
        /// </summary>
        public static void SetAlliedStations(IEnumerable<AlliedStationItem> stations) => Write(d => d.AlliedStations = stations.ToList());
        public static string GetInterconnectRelayUrl() => Read(d => d.InterconnectRelayUrl);
        public static void SetInterconnectRelayUrl(string url) => Write(d => d.InterconnectRelayUrl = url);

        /// <summary>
        /// The station's own link "ID:PIN" that allied stations paste; both parts are made on first use.
        /// </summary>
        public static string GetStationLinkId()
        {
            string? id = Read(d => d.StationLinkId);
            // Null and empty both count as unset, so an empty ID in the file is also replaced.
            if (string.IsNullOrEmpty(id))
            {
                // GetInt32 excludes its upper bound, so the number runs from 1000 to 9998, always
                // four digits.
                id = $"EBOSS-{RandomNumberGenerator.GetInt32(1000, 9999)}";
                // Even if the save fails, the cached value keeps this ID for the rest of the run,
                // so later calls return the same one.
                Write(d => d.StationLinkId = id);
            }
            return id;
        }

        /// <summary>
        /// Works like GetStationLinkId: on the first call it generates a PIN from 1000 to 9998 and
        /// saves it, and later calls return it until SetStationLinkPin replaces it.
        /// </summary>
        public static string GetStationLinkPin()
        {
            string? pin = Read(d => d.StationLinkPin);
            if (string.IsNullOrEmpty(pin))
            {
                pin = RandomNumberGenerator.GetInt32(1000, 9999).ToString();
                // Goes through the public setter, so a generated PIN and one set by hand are saved
                // the same way.
                SetStationLinkPin(pin);
            }
            return pin;
        }

        /// <summary>
        /// Accepts any string, including an empty one; an empty PIN makes the next
        /// GetStationLinkPin generate a new one.
        /// </summary>
        public static void SetStationLinkPin(string pin) => Write(d => d.StationLinkPin = pin);
    }
}
