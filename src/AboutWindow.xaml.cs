/*
 * Shows the About window. On load it fills in the running version and a license badge from the
 * update and license services. Its buttons open web pages in the default browser or run an update
 * check. The update check awaits the update service and maps each result status to either a modal
 * update window or a message box. Any exception thrown during the check is shown in an error box
 * instead of escaping the async void handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Text.Json;
using alreTia.Services;

namespace alreTia;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Both services come from their static Instance properties rather than being constructed by
    /// this window.
    /// </summary>
    private readonly UpdateService _updateService = UpdateService.Instance;
    private readonly LicenseService _licenseService = LicenseService.Instance;

    public AboutWindow()
    {
        InitializeComponent();
        // The labels and badge colours are set once the window has loaded, after
        // InitializeComponent has created the named elements they write to.
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        var v = _updateService.CurrentVersion;
        // Build is clamped because a Version built from only major and minor reports Build as -1,
        // so version 2.1 is shown as 2.1.0 instead of 2.1.-1.
        TxtAppVersion.Text = $"Versión {v.Major}.{v.Minor}.{Math.Max(0, v.Build)} Oficial (64-bit)";

        // Each branch sets the text, foreground, badge background and badge border together, so
        // the badge reads green for Pro and amber for Community.
        if (_licenseService.IsPro)
        {
            TxtLicenseStatus.Text = "🛡️ LICENCIA PRO PERPETUA ACTIVA";
            TxtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153)); // Emerald
            BadgeLicenseStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 78, 59)); // Dark Emerald bg
            BadgeLicenseStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
        }
        else
        {
            TxtLicenseStatus.Text = "⏱️ EDICIÓN COMMUNITY (FREE)";
            TxtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)); // Amber
            BadgeLicenseStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(69, 26, 3));
            BadgeLicenseStatus.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));
        }
    }

    private void OnOpenTelmetroWebClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for a web address to open in the default browser; any
            // failure to launch is ignored by the empty catch.
            var process = new Process { StartInfo = new ProcessStartInfo("https://publisher-network.example") { UseShellExecute = true } };
            process.Start();
        }
        catch { }
    }

    private void OnOpenDownloadsPortalClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var process = new Process { StartInfo = new ProcessStartInfo("https://publisher-software.example/descargas") { UseShellExecute = true } };
            process.Start();
        }
        catch { }
    }

    private void OnOpenManualClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var process = new Process { StartInfo = new ProcessStartInfo("https://manual.publisher-software.example") { UseShellExecute = true } };
            process.Start();
        }
        catch { }
    }

    private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await _updateService.CheckForUpdatesAsync();
            // A manifest is required as well as the status because UpdateWindow is built from it;
            // an UpdateAvailable result with a null manifest falls through to the final generic
            // warning.
            if (result.Status == Models.UpdateCheckStatus.UpdateAvailable && result.Manifest != null)
            {
                var updateWin = new UpdateWindow(result.Manifest, result.CurrentVersion)
                {
                    Owner = this
                };
                // ShowDialog suspends this handler until the update window closes, and Owner keeps
                // that window in front of this one.
                updateWin.ShowDialog();
            }
            else if (result.Status == Models.UpdateCheckStatus.UpToDate)
            {
                MessageBox.Show(this, $"¡eBoss Studio Radio está actualizado!\n\nDispones de la versión oficial más reciente (v{result.CurrentVersion.Major}.{result.CurrentVersion.Minor}.{Math.Max(0, result.CurrentVersion.Build)}).\nNo se requieren nuevas descargas en este momento.",
                    "Software Actualizado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (result.Status == Models.UpdateCheckStatus.ServerUnavailable)
            {
                // A missing manifest is reported as information, not as an error, and the current
                // version is shown with the same Build clamp.
                MessageBox.Show(this, $"No se detectó un manifiesto de versión en publisher-software.example/descargas/version.json.\n\nTu versión actual (v{result.CurrentVersion.Major}.{result.CurrentVersion.Minor}.{Math.Max(0, result.CurrentVersion.Build)}) continúa funcionando normalmente.",
                    "Servidor de Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(this, "No se pudo comprobar la actualización:\n" + result.ErrorMessage, "Comprobación de Actualización", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Because the handler is async void, an exception from the check would otherwise reach
            // the dispatcher; it is shown here instead.
            MessageBox.Show(this, "Error al comprobar actualizaciones: " + ex.Message, "Error de Actualización", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
