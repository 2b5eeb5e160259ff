/*
 * Collects the details of a new allied station and builds an item from them. If the id, PIN or
 * city is missing, the dialog fills in a default, and it normalizes the stream address. The
 * station name is the only required field. The caller reads ResultStation after ShowDialog returns
 * true; when the dialog is cancelled, ResultStation stays null.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using alreTia.Models;

namespace alreTia;

public partial class AddAlliedStationDialog : Window
{
    public AlliedStationItem? ResultStation { get; private set; }

    public AddAlliedStationDialog()
    {
        InitializeComponent();
    }

    private void OnGeneratePinClick(object sender, RoutedEventArgs e)
    {
        // The upper bound of GetInt32 is exclusive, so the number runs from 100000 to 999998 and
        // always has six digits.
        TxtAuthToken.Text = $"EB-{RandomNumberGenerator.GetInt32(100000, 999999)}";
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var name = TxtStationName.Text.Trim();
        var city = TxtCityFrequency.Text.Trim();
        var id = TxtStationId.Text.Trim();
        var pin = TxtAuthToken.Text.Trim();
        // The URL is sanitized before any check runs. A rejected or empty address becomes an empty
        // string, so it never stops the save.
        var streamUrl = SanitizeHttpsUrl(TxtStreamUrl.Text.Trim());

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Debe ingresar el nombre oficial de la emisora.", "Validación",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtStationName.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            // Ticks modulo 1000 gives a value from 0 to 999, padded to three digits. For example,
            // ticks ending in 042 give ST-042.
            id = $"ST-{DateTime.UtcNow.Ticks % 1000:D3}";
        }

        if (string.IsNullOrWhiteSpace(pin))
        {
            pin = $"EB-{RandomNumberGenerator.GetInt32(100000, 999999)}";
        }

        // A new station starts Offline, with zero latency and both meters at zero.
        ResultStation = new AlliedStationItem
        {
            Id = id,
            StationName = name,
            CityFrequency = string.IsNullOrWhiteSpace(city) ? "ONLINE / FM" : city,
            AuthToken = pin,
            StreamUrl = streamUrl,
            Status = StationConnectionStatus.Offline,
            LatencyMs = 0,
            VuLevelLeft = 0f,
            VuLevelRight = 0f
        };

        DialogResult = true;
        Close();
    }

    /// <summary>Normalizes a station URL for the studio player. HTTP is upgraded to HTTPS, URLs without a scheme get HTTPS, and script/data/file schemes are discarded.</summary>
    private static string SanitizeHttpsUrl(string url)
    {
        url = (url ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        // Addresses with these schemes are dropped outright and return an empty string.
        if (Regex.IsMatch(url, @"^(javascript|data|vbscript|file|about):", RegexOptions.IgnoreCase)) return string.Empty;
        if (Regex.IsMatch(url, @"^http://", RegexOptions.IgnoreCase))
            url = Regex.Replace(url, @"^http://", "https://", RegexOptions.IgnoreCase);
        else if (!Regex.IsMatch(url, @"^[a-zA-Z][a-zA-Z0-9+.-]*://", RegexOptions.IgnoreCase))
            url = "https://" + url.TrimStart('/');
        // An address that parses as https or wss is returned in the normalized form that Uri
        // produces. Anything else is returned as the rewritten string.
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == "wss")
            ? u.ToString() : url;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
