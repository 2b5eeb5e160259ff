/*
 * Holds the station branding, loaded once from DatabaseService when Instance is first used.
 * UpdateBranding copies any new logo into LocalApplicationData\alreTia\branding, fills blank text
 * fields with default texts, saves through DatabaseService and raises OnBrandingChanged.
 */
using System;
using System.IO;
using alreTia.Models;

namespace alreTia.Services;

public class StationBrandingService
{
    private static readonly Lazy<StationBrandingService> _instance = new Lazy<StationBrandingService>(() => new StationBrandingService());
    public static StationBrandingService Instance => _instance.Value;

    /// <summary>
    /// This one object is changed in place by UpdateBranding, so CurrentBranding and the event
    /// argument are the same reference.
    /// </summary>
    private StationBranding _currentBranding;
    public event Action<StationBranding>? OnBrandingChanged;

    private StationBrandingService()
    {
        _currentBranding = DatabaseService.Instance.GetStationBranding();
    }

    public StationBranding CurrentBranding => _currentBranding;

    public void UpdateBranding(string name, string slogan, string frequency, string sourceLogoFilePath, bool? timeFormat24h = null)
    {
        // The previous logo path is kept unless a copy below succeeds.
        string savedLogoPath = _currentBranding.LogoPath;

        // If a new physical logo filepath is provided, copy it to app AppData local storage
        if (!string.IsNullOrWhiteSpace(sourceLogoFilePath) && File.Exists(sourceLogoFilePath))
        {
            try
            {
                string brandingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia", "branding");
                if (!Directory.Exists(brandingDir))
                {
                    Directory.CreateDirectory(brandingDir);
                }

                string ext = Path.GetExtension(sourceLogoFilePath);
                // The tick count gives every copy a new file name, so the saved path always
                // differs from the previous one.
                string targetFileName = $"station_logo_{DateTime.UtcNow.Ticks}{ext}";
                string destinationPath = Path.Combine(brandingDir, targetFileName);

                File.Copy(sourceLogoFilePath, destinationPath, true);
                savedLogoPath = destinationPath;
            }
            catch
            {
                // Ignore copy failures
            }
        }

        // Blank input falls back to a fixed default; otherwise the value is trimmed.
        _currentBranding.StationName = string.IsNullOrWhiteSpace(name) ? "eBoss Studio Radio" : name.Trim();
        _currentBranding.StationSlogan = string.IsNullOrWhiteSpace(slogan) ? "Tu Emisora Broadcast en Vivo" : slogan.Trim();
        _currentBranding.Frequency = string.IsNullOrWhiteSpace(frequency) ? "ONLINE / FM" : frequency.Trim();
        _currentBranding.LogoPath = savedLogoPath;
        // Null leaves the stored time format unchanged.
        if (timeFormat24h.HasValue)
        {
            _currentBranding.TimeFormat24H = timeFormat24h.Value;
        }

        DatabaseService.Instance.SaveStationBranding(_currentBranding);
        // Raised only after the save, with the same mutated instance.
        OnBrandingChanged?.Invoke(_currentBranding);
    }
}
