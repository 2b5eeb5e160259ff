/*
 * Collects an allied station's details for a transmission circuit and returns them through
 * ResultStation and ResultCircuitCode when the dialog closes with a true DialogResult. Before
 * showing the dialog, the caller may call ConfigureForRole to relabel it either for a subscriber
 * linking to its master station or for adding a repeater, and to prefill the circuit code. A
 * pasted quick-link code is split into station ID and token, either on demand or at save time.
 * Saving then fills every blank name, ID, token and city with a derived or random default. The
 * stream address is rewritten toward https before it is stored.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using alreTia.Models;
using alreTia.Services;

namespace alreTia;

public partial class AddAlliedStationDialog : Window
{
    /// <summary>
    /// Null until Save succeeds; read it only after ShowDialog returns true.
    /// </summary>
    public AlliedStationItem? ResultStation { get; private set; }
    public string ResultCircuitCode { get; private set; } = string.Empty;

    public AddAlliedStationDialog()
    {
        InitializeComponent();
    }

    public void ConfigureForRole(WebRtcInterconnectRole role, string? circuitCode = null)
    {
        if (!string.IsNullOrWhiteSpace(circuitCode))
        {
            if (TxtCircuitCode != null)
            {
                // Circuit codes are stored trimmed and upper-case; null or whitespace input leaves
                // the field unchanged.
                TxtCircuitCode.Text = circuitCode.Trim().ToUpperInvariant();
            }
        }

        if (role == WebRtcInterconnectRole.Subscriber)
        {
            Title = "Vincular Radio Matriz (Control Maestro)";
            if (TxtDialogTitle != null)
                TxtDialogTitle.Text = "Vincular Radio Matriz (Control Maestro) al Circuito";
            if (TxtDialogSubtitle != null)
                TxtDialogSubtitle.Text = "Autorice y asocie la emisora matriz de la cual recibirá las órdenes y la señal de transmisión.";
            if (TxtQuickLinkHeader != null)
                TxtQuickLinkHeader.Text = "⚡ Enlace Rápido (Pegar Código Único o PIN de la Matriz):";
            if (TxtQuickLinkCode != null)
                TxtQuickLinkCode.ToolTip = "Pegue aquí el código que le dio la radio matriz (ej: EBOSS-7842:9481 o PIN)";

            // Auto fill defaults if empty
            if (TxtStationName != null && string.IsNullOrWhiteSpace(TxtStationName.Text))
                TxtStationName.Text = "Radio Matriz Principal";
            if (TxtCityFrequency != null && string.IsNullOrWhiteSpace(TxtCityFrequency.Text))
                TxtCityFrequency.Text = "Sede Principal • Matriz";
            if (BtnSave != null)
                BtnSave.Content = "🚀 Vincular Radio Matriz";
        }
        else
        {
            // Any role other than Subscriber gets the repeater wording and, unlike the subscriber
            // branch, no default name or city.
            Title = "Añadir Repetidora al Circuito";
            if (TxtDialogTitle != null)
                TxtDialogTitle.Text = "Registrar Radio Repetidora en Cadena";
            if (TxtDialogSubtitle != null)
                TxtDialogSubtitle.Text = "Autorice y asocie una radio repetidora al directorio del circuito de transmisión en tiempo real.";
            if (TxtQuickLinkHeader != null)
                TxtQuickLinkHeader.Text = "⚡ Enlace Rápido (Pegar Código Único o PIN de la Repetidora):";
            if (TxtQuickLinkCode != null)
                TxtQuickLinkCode.ToolTip = "Pegue aquí el código que le dio la radio repetidora (ej: EBOSS-7842:9481 o PIN)";
            if (BtnSave != null)
                BtnSave.Content = "🚀 Solicitar Vinculación";
        }
    }

    private void OnApplyQuickLinkClick(object sender, RoutedEventArgs e)
    {
        ApplyQuickLinkText(TxtQuickLinkCode.Text.Trim());
    }

    /// <summary>
    /// Accepts ID:TOKEN or ID/TOKEN and uses only the first two pieces; a colon wins if both
    /// separators appear. For example ab-12:3456 gives station ID AB-12 and token 3456. Text with
    /// neither separator becomes the token if it is at least four characters long and parses as an
    /// int; otherwise it becomes the station ID. Whichever field is not written keeps its current
    /// text.
    /// </summary>
    private void ApplyQuickLinkText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;

        if (raw.Contains(':'))
        {
            var parts = raw.Split(':');
            TxtStationId.Text = parts[0].Trim().ToUpperInvariant();
            if (parts.Length > 1)
                TxtAuthToken.Text = parts[1].Trim();
        }
        else if (raw.Contains('/'))
        {
            var parts = raw.Split('/');
            TxtStationId.Text = parts[0].Trim().ToUpperInvariant();
            if (parts.Length > 1)
                TxtAuthToken.Text = parts[1].Trim();
        }
        else
        {
            // Determine if pure PIN (numeric/short) or Station ID
            if (raw.Length >= 4 && int.TryParse(raw, out _))
            {
                TxtAuthToken.Text = raw.Trim();
            }
            else
            {
                TxtStationId.Text = raw.ToUpperInvariant();
            }
        }
    }

    private void OnGeneratePinClick(object sender, RoutedEventArgs e)
    {
        // GetInt32's upper bound is exclusive, so the generated PIN is between 1000 and 9998.
        TxtAuthToken.Text = RandomNumberGenerator.GetInt32(1000, 9999).ToString();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // A pasted quick-link code whose Apply button was never pressed is parsed here while the
        // ID or token is still blank; this can overwrite an ID or token the user already typed.
        if (!string.IsNullOrWhiteSpace(TxtQuickLinkCode?.Text) && (string.IsNullOrWhiteSpace(TxtStationId?.Text) || string.IsNullOrWhiteSpace(TxtAuthToken?.Text)))
        {
            ApplyQuickLinkText(TxtQuickLinkCode.Text.Trim());
        }

        var circuitCode = TxtCircuitCode?.Text?.Trim() ?? string.Empty;
        var name = TxtStationName?.Text?.Trim() ?? string.Empty;
        var city = TxtCityFrequency?.Text?.Trim() ?? string.Empty;
        var stationId = TxtStationId?.Text?.Trim() ?? string.Empty;
        var token = TxtAuthToken?.Text?.Trim() ?? string.Empty;
        var stream = SanitizeHttpsUrl(TxtStreamUrl?.Text?.Trim() ?? string.Empty);

        // If parsing left no token, the whole quick-link text becomes the token: pasting 12 fails
        // the four-character rule, so it sets station ID 12, and then token 12 here.
        if (string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(TxtQuickLinkCode?.Text))
        {
            token = TxtQuickLinkCode.Text.Trim();
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = !string.IsNullOrWhiteSpace(token) ? $"Emisora Aliada ({token})" : "Emisora Aliada";
        }

        if (string.IsNullOrWhiteSpace(stationId))
        {
            // Without a token, the ID comes from the last three digits of the UTC tick count, so
            // ticks ending in 042 give ST-042; with token 9481 the ID is ST-9481.
            stationId = string.IsNullOrWhiteSpace(token) ? $"ST-{DateTime.UtcNow.Ticks % 1000:D3}" : $"ST-{token}";
        }

        // The random token is generated only after the name and ID have been derived, so a
        // generated token never appears in either.
        if (string.IsNullOrWhiteSpace(token))
        {
            token = RandomNumberGenerator.GetInt32(1000, 9999).ToString();
        }

        // A blank circuit code falls back to a fixed literal code.
        ResultCircuitCode = !string.IsNullOrWhiteSpace(circuitCode) ? circuitCode.ToUpperInvariant() : "EXT-9284-CIRCUIT";

        // New stations start as WaitingRemote with zero latency and zero VU levels, and a blank
        // city becomes a generic label.
        ResultStation = new AlliedStationItem
        {
            Id = stationId,
            StationName = name,
            CityFrequency = string.IsNullOrWhiteSpace(city) ? "ONLINE / FM" : city,
            AuthToken = token,
            StreamUrl = stream,
            Status = StationConnectionStatus.WaitingRemote,
            LatencyMs = 0,
            VuLevelLeft = 0,
            VuLevelRight = 0
        };

        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }


    private static string SanitizeHttpsUrl(string url)
    {
        url = (url ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;

        if (Regex.IsMatch(url, @"^(javascript|data|vbscript|file|about):", RegexOptions.IgnoreCase))
        {
            return string.Empty;
        }

        if (Regex.IsMatch(url, @"^http://", RegexOptions.IgnoreCase))
        {
            url = Regex.Replace(url, @"^http://", "https://", RegexOptions.IgnoreCase);
        }
        else if (!Regex.IsMatch(url, @"^[a-zA-Z][a-zA-Z0-9+.-]*://", RegexOptions.IgnoreCase))
        {
            url = "https://" + url.TrimStart('/');
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // wss is accepted alongside https, so a WebSocket stream address keeps its scheme.
            if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "wss")
            {
                return uri.ToString();
            }
        }

        return url;
    }
}
