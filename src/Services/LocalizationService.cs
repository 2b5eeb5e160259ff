using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Text.Json;

namespace alreTia.Services
{
    /// <summary>
    /// Service for handling language strings for the application.
    /// </summary>
    public class LocalizationService : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the singleton instance of the LocalizationService.
        /// </summary>
        public static LocalizationService Instance => _instance.Value;
        /// <summary>
        /// Lazy makes creation thread-safe and defers it until Instance is first read, so
        /// Initialize still has to be called explicitly.
        /// </summary>
        private static readonly Lazy<LocalizationService> _instance = new Lazy<LocalizationService>(() => new LocalizationService());

        /// <summary>
        /// Spanish is the starting value, so CurrentLanguage and the Is* flags read "es" before
        /// Initialize or SetLanguage runs.
        /// </summary>
        private string _currentLanguage = "es";
        
        /// <summary>
        /// The currently selected culture code (e.g. 'es', 'en', 'pt', 'fr', 'it').
        /// </summary>
        public string CurrentLanguage => _currentLanguage;

        /// <summary>
        /// True if the current language is Spanish.
        /// </summary>
        public bool IsSpanish => _currentLanguage.Equals("es", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True if the current language is English.
        /// </summary>
        public bool IsEnglish => _currentLanguage.Equals("en", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True if the current language is Portuguese.
        /// </summary>
        public bool IsPortuguese => _currentLanguage.StartsWith("pt", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True if the current language is French.
        /// </summary>
        public bool IsFrench => _currentLanguage.StartsWith("fr", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True if the current language is Italian.
        /// </summary>
        public bool IsItalian => _currentLanguage.StartsWith("it", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A collection of all available language codes.
        /// </summary>
        public List<LanguageInfo> AvailableLanguages { get; } = new List<LanguageInfo>();

        /// <summary>
        /// Event triggered when the language changes.
        /// </summary>
        public event Action? LanguageChanged;

        /// <summary>
        /// Property changed event for INotifyPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Private constructor for the singleton.
        /// </summary>
        private LocalizationService()
        {
        }

        /// <summary>
        /// Initializes language settings on application startup.
        /// </summary>
        public void Initialize()
        {
            // Scanning first means the external overlay in SetLanguage can find a custom file for
            // the chosen code.
            ReloadAvailableLanguages();

            // 1. Check for temporary transient bootstrap handoff payload
            string? bootstrappedLang = null;
            // Any failure reading or deleting the handoff file is swallowed, and startup falls
            // through to the saved preference.
            try
            {
                string handoffPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "initial_language.txt");
                if (File.Exists(handoffPath))
                {
                    // The code is trimmed and lowercased, so a file containing " PT\n" yields
                    // "pt".
                    string code = File.ReadAllText(handoffPath).Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(code))
                    {
                        // A handoff value wins over the saved preference and overwrites it, so
                        // this file only has to be read once.
                        bootstrappedLang = code;
                        // Persist the bootstrapped language as the user's preference
                        AppStationSettings.SetUiLanguage(bootstrappedLang);
                    }
                    // Delete the transient file after consuming it
                    try { File.Delete(handoffPath); } catch { }
                }
            }
            catch { }

            // 2. Load user's saved language preference from central AppStationSettings if not bootstrapped
            string langCode = bootstrappedLang!;
            // Reached when there was no handoff file, the file was empty, or reading it threw.
            if (string.IsNullOrWhiteSpace(langCode))
            {
                // A null or blank saved value falls through to OS detection below.
                langCode = AppStationSettings.GetUiLanguage()!;
            }

            // 3. If not explicitly set by user or bootstrap, attempt to fallback or auto-detect installed OS language
            if (string.IsNullOrWhiteSpace(langCode))
            {
                // InstalledUICulture reflects the OS install language, not the current user's
                // culture; only the prefix is used, so "pt-PT" and "pt-BR" both map to "pt".
                var osCulture = CultureInfo.InstalledUICulture.Name; // e.g. es-ES, en-US, pt-BR, fr-FR
                if (osCulture.StartsWith("es", StringComparison.OrdinalIgnoreCase))
                    langCode = "es";
                else if (osCulture.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
                    langCode = "pt";
                else if (osCulture.StartsWith("fr", StringComparison.OrdinalIgnoreCase))
                    langCode = "fr";
                else if (osCulture.StartsWith("it", StringComparison.OrdinalIgnoreCase))
                    langCode = "it";
                else if (osCulture.StartsWith("de", StringComparison.OrdinalIgnoreCase))
                    langCode = "de";
                else
                    langCode = "en"; // Fallback safeguard default
            }

            // 4. Apply the selected or auto-detected language
            SetLanguage(langCode, persist: false);
        }

        /// <summary>
        /// Re-scans the app directory and %LOCALAPPDATA% for language dictionaries.
        /// </summary>
        public void ReloadAvailableLanguages()
        {
            // Clearing first means entries from deleted files disappear, and custom edits made to
            // built-in entries on the last scan are dropped.
            AvailableLanguages.Clear();

            // 1. Resource built-in languages (Base paths)
            var builtInLanguages = new List<LanguageInfo>
            {
                new LanguageInfo { Code = "es", Name = "Spanish", NativeName = "Español", FlagEmoji = "🇻🇪" },
                new LanguageInfo { Code = "en", Name = "English", NativeName = "English", FlagEmoji = "🇺🇸" },
                new LanguageInfo { Code = "pt", Name = "Portuguese", NativeName = "Português", FlagEmoji = "🇧🇷" },
                new LanguageInfo { Code = "fr", Name = "French", NativeName = "Français", FlagEmoji = "🇫🇷" },
                new LanguageInfo { Code = "it", Name = "Italian", NativeName = "Italiano", FlagEmoji = "🇮🇹" },
                new LanguageInfo { Code = "de", Name = "German", NativeName = "Deutsch", FlagEmoji = "🇩🇪" }
            };

            // Built-ins go in first so a scanned file with the same code updates that entry in
            // place instead of adding a duplicate.
            foreach (var lang in builtInLanguages)
            {
                AvailableLanguages.Add(lang);
            }

            // 2. Scan directories for custom languages
            string appDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");
            // Scanned after the app folder, so a per-user file wins over an app-folder file with
            // the same code.
            string portableDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "Languages");

            // The app folder may hold overrides for built-in codes; they are marked non-external.
            ScanLanguageDirectory(appDir, isExternal: false);
            ScanLanguageDirectory(portableDir, isExternal: true);
        }

        /// <summary>
        /// Every matching file either updates an existing entry or adds one; a file that fails to
        /// read or parse is skipped on its own.
        /// </summary>
        private void ScanLanguageDirectory(string dirPath, bool isExternal)
        {
            if (!Directory.Exists(dirPath)) return;

            try
            {
                var jsonFiles = Directory.GetFiles(dirPath, "*.json");
                foreach (var file in jsonFiles)
                {
                    try
                    {
                        string jsonContent = File.ReadAllText(file);
                        using var doc = JsonDocument.Parse(jsonContent);
                        var root = doc.RootElement;

                        // With no LanguageCode property, the file name decides the code, so
                        // "pl.json" becomes "pl".
                        string code = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                        if (root.TryGetProperty("LanguageCode", out var codeProp) && !string.IsNullOrWhiteSpace(codeProp.GetString()))
                            code = codeProp.GetString()!.ToLowerInvariant();

                        // Missing names cascade: Name falls back to the code and NativeName to
                        // Name.
                        string name = code;
                        if (root.TryGetProperty("LanguageName", out var nameProp) && !string.IsNullOrWhiteSpace(nameProp.GetString()))
                            name = nameProp.GetString()!;

                        string nativeName = name;
                        if (root.TryGetProperty("LanguageNative", out var nativeProp) && !string.IsNullOrWhiteSpace(nativeProp.GetString()))
                            nativeName = nativeProp.GetString()!;

                        string flag = "🌐";
                        if (root.TryGetProperty("LanguageFlag", out var flagProp) && !string.IsNullOrWhiteSpace(flagProp.GetString()))
                            flag = flagProp.GetString()!;

                        // Search for flag image files
                        string? flagImagePath = null;
                        // GetDirectoryName returns null only for a root path; dirPath stands in
                        // for that case.
                        string fileDir = Path.GetDirectoryName(file) ?? dirPath;
                        // Each extension is tried in turn, and a file beside the JSON beats one in
                        // "flags" for the same extension.
                        string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".ico", ".svg" };

                        // Check for matching images: {code}.png in same dir or 'flags' subfolder
                        foreach (var ext in imageExtensions)
                        {
                            string directMatch = Path.Combine(fileDir, code + ext);
                            if (File.Exists(directMatch))
                            {
                                flagImagePath = directMatch;
                                break;
                            }

                            // Example: code "pl" checks "pl.png", then "flags/pl.png", before
                            // moving on to ".jpg".
                            string subfolderMatch = Path.Combine(fileDir, "flags", code + ext);
                            if (File.Exists(subfolderMatch))
                            {
                                flagImagePath = subfolderMatch;
                                break;
                            }
                        }

                        // Check if "LanguageFlag" points to a custom PNG/JPG file path
                        if (string.IsNullOrEmpty(flagImagePath))
                        {
                            string? customImagePathStr = null;
                            // An explicit LanguageFlagImage takes precedence over a LanguageFlag
                            // that happens to name an image file.
                            if (root.TryGetProperty("LanguageFlagImage", out var customImgProp) && !string.IsNullOrWhiteSpace(customImgProp.GetString()))
                                customImagePathStr = customImgProp.GetString();
                            else if (!string.IsNullOrWhiteSpace(flag))
                            {
                                // Only .png, .jpg and .ico qualify here; .jpeg and .svg are still
                                // found by the name match above.
                                if (flag.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || 
                                    flag.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                    flag.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                                {
                                    customImagePathStr = flag;
                                }
                            }

                            if (!string.IsNullOrEmpty(customImagePathStr))
                            {
                                // A relative path is resolved against the JSON file's own folder,
                                // not the working directory.
                                string finalCustomPath = Path.IsPathRooted(customImagePathStr)
                                    ? customImagePathStr
                                    : Path.Combine(fileDir, customImagePathStr);

                                // A path that does not exist leaves FlagImagePath null, so the
                                // emoji or text in FlagEmoji is shown instead.
                                if (File.Exists(finalCustomPath))
                                    flagImagePath = finalCustomPath;
                            }
                        }

                        // Matching is case-insensitive, so a later file with the same code
                        // replaces an earlier one's fields instead of adding a second entry.
                        var existing = AvailableLanguages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            // Updating in place keeps the object identity of a built-in entry, so
                            // its FlagEmoji may end up holding an image file name.
                            existing.FilePath = file;
                            existing.Name = name;
                            existing.NativeName = nativeName;
                            existing.FlagEmoji = flag;
                            existing.FlagImagePath = flagImagePath;
                            existing.IsExternal = isExternal;
                        }
                        else
                        {
                            AvailableLanguages.Add(new LanguageInfo
                            {
                                Code = code,
                                Name = name,
                                NativeName = nativeName,
                                FlagEmoji = flag,
                                FlagImagePath = flagImagePath,
                                FilePath = file,
                                IsExternal = isExternal
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the active language, updates CLR threads, and replaces XAML merged dictionaries.
        /// </summary>
        public void SetLanguage(string cultureCode, bool persist = true)
        {
            // A null or blank code falls back to Spanish, the same as the field's initial value.
            if (string.IsNullOrWhiteSpace(cultureCode))
                cultureCode = "es";

            string normalized = cultureCode.ToLowerInvariant();
            _currentLanguage = normalized;

            // Create Culture for System.Threading.Thread and tools (DateTime.ToString, etc.)
            CultureInfo culture;
            try
            {
                // Two-letter codes are widened to full cultures so dates and numbers follow a
                // region; any other code is passed through as given.
                string netCultureCode = normalized switch
                {
                    "es" => "es-ES",
                    "en" => "en-US",
                    "pt" => "pt-BR",
                    "fr" => "fr-FR",
                    "it" => "it-IT",
                    "de" => "de-DE",
                    _ => normalized
                };
                // A code that .NET rejects throws here, and the invariant culture is used while
                // _currentLanguage keeps the raw code.
                culture = new CultureInfo(netCultureCode);
            }
            catch
            {
                culture = CultureInfo.InvariantCulture;
            }

            // The current thread is set directly because the defaults below apply only to threads
            // that have not set their own culture.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // Update WPF XAML Resources
            if (Application.Current != null)
            {
                var globalResources = Application.Current.Resources;

                // Create a new dictionary to hold the flattened language strings
                var langDict = new ResourceDictionary();
                // This marker key lets the cleanup pass find and remove this dictionary on the
                // next language change.
                langDict["__IsLanguageDictionary"] = true;

                // 1. Load built-in language file (e.g. Strings.es.xaml)
                string builtInCode = normalized switch
                {
                    "es" => "es",
                    "en" => "en",
                    "pt" => "pt",
                    "fr" => "fr",
                    "it" => "it",
                    "de" => "de",
                    _ => "es"
                };

                try
                {
                    // Unknown codes load the Spanish XAML as a base, so a custom language missing
                    // some keys shows Spanish for those.
                    var builtInUri = new Uri($"/alreTia;component/Resources/Strings.{builtInCode}.xaml", UriKind.RelativeOrAbsolute);
                    var builtInDict = new ResourceDictionary { Source = builtInUri };
                    
                    // Merge built-in entries into our dictionary and also directly into globalResources
                    langDict.MergedDictionaries.Add(builtInDict);
                    foreach (var key in builtInDict.Keys)
                    {
                        // Only string values are copied out; non-string resources stay reachable
                        // only through the merged dictionary.
                        if (builtInDict[key] is string xamlStr)
                        {
                            langDict[key] = xamlStr;
                            // Writing to the top-level resources as well means the new value
                            // shadows any copy of that key in merged dictionaries.
                            globalResources[key] = xamlStr;
                        }
                    }
                }
                catch
                {
                    // Fallback to Spanish if loading the built-in dictionary failed
                    try
                    {
                        var fallbackUri = new Uri("/alreTia;component/Resources/Strings.es.xaml", UriKind.RelativeOrAbsolute);
                        var fallbackDict = new ResourceDictionary { Source = fallbackUri };
                        langDict.MergedDictionaries.Add(fallbackDict);
                        foreach (var key in fallbackDict.Keys)
                        {
                            if (fallbackDict[key] is string xamlStr)
                            {
                                langDict[key] = xamlStr;
                                globalResources[key] = xamlStr;
                            }
                        }
                    }
                    catch { }
                }

                // 2. Overlay external custom language if selected (missing values become empty)
                var selectedLang = AvailableLanguages.FirstOrDefault(l => string.Equals(l.Code, normalized, StringComparison.OrdinalIgnoreCase));
                // A built-in code with no JSON file has a null FilePath and gets no overlay.
                if (selectedLang != null && !string.IsNullOrEmpty(selectedLang.FilePath) && File.Exists(selectedLang.FilePath))
                {
                    try
                    {
                        string json = File.ReadAllText(selectedLang.FilePath, System.Text.Encoding.UTF8);
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;

                        foreach (var prop in root.EnumerateObject())
                        {
                            // GetString throws on non-string values such as numbers or booleans,
                            // so those are skipped and the rest of the overlay still applies.
                            if (prop.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) continue;
                            string text = prop.Value.GetString() ?? string.Empty;
                            // Metadata keys such as LanguageCode are also copied in as ordinary
                            // string resources.
                            langDict[prop.Name] = text;
                            globalResources[prop.Name] = text;
                        }
                    }
                    catch { }
                }

                // 3. Clean up old language dictionaries from global resources
                for (int i = globalResources.MergedDictionaries.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards so RemoveAt does not shift indexes that are still to
                    // be visited.
                    var merged = globalResources.MergedDictionaries[i];
                    // Any merged dictionary whose source contains "Strings." is removed, as well
                    // as dictionaries this method created.
                    if ((merged.Contains("__IsLanguageDictionary")) ||
                        (merged.Source != null && merged.Source.OriginalString.Contains("Strings.", StringComparison.OrdinalIgnoreCase)))
                    {
                        globalResources.MergedDictionaries.RemoveAt(i);
                    }
                }

                // Insert new language dictionary
                globalResources.MergedDictionaries.Add(langDict);

                // 4. Also clean up and update any open windows' resources directly (fallback for old resources)
                foreach (Window win in Application.Current.Windows)
                {
                    try
                    {
                        // Windows may hold their own merged copies that would shadow the
                        // application-level strings.
                        for (int i = win.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
                        {
                            var merged = win.Resources.MergedDictionaries[i];
                            if ((merged.Contains("__IsLanguageDictionary")) ||
                                (merged.Source != null && merged.Source.OriginalString.Contains("Strings.", StringComparison.OrdinalIgnoreCase)))
                            {
                                win.Resources.MergedDictionaries.RemoveAt(i);
                            }
                        }
                        // The same langDict instance is shared by the application and every open
                        // window.
                        win.Resources.MergedDictionaries.Add(langDict);
                    }
                    catch { }
                }
            }

            // Startup passes persist false so that the detected OS language is not saved as an
            // explicit user choice.
            if (persist)
            {
                AppStationSettings.SetUiLanguage(normalized);
            }

            // Fire events for dynamic updates
            LanguageChanged?.Invoke();
            // An empty property name tells WPF that every property changed, which re-reads all
            // indexer bindings.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>
        /// Helper to fetch a string by key from app resources, falling back if key missing.
        /// </summary>
        public string GetString(string key, string? fallback = null)
        {
            // Contains searches merged dictionaries too, so keys loaded by SetLanguage are found.
            if (Application.Current != null && Application.Current.Resources.Contains(key))
            {
                var text = Application.Current.Resources[key] as string;
                if (!string.IsNullOrEmpty(text))
                    return text;
            }
            // An empty string counts as missing, so a blank overlay value shows the fallback or
            // the raw key.
            return fallback ?? key;
        }

        /// <summary>
        /// Indexes a property by name for dynamic text display in XAML bindings.
        /// </summary>
        public string this[string key] => GetString(key);

        /// <summary>
        /// Opens the application's languages directory in Windows Explorer.
        /// </summary>
        public void OpenLanguagesFolder()
        {
            // Only the app-folder directory is opened, not the per-user directory that is also
            // scanned.
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // Quoting the path keeps folders with spaces as a single argument to explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{path}\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
