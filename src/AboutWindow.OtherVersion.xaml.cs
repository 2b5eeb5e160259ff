/*
 * Fills an about window with the running version and a license badge, opens web pages in the
 * default browser, and runs an update check on demand. Both services come from shared instances
 * held in fields, so the window shows whatever state they already hold. The version and badge are
 * set in the Loaded handler, which runs after InitializeComponent has created the named controls.
 * The result of the update check decides whether an update dialog or a message box is shown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using alreTia.Services;

namespace alreTia;

/// <summary>
/// Ventana flotante de información corporativa, créditos y versión actual de eBoss Studio Radio Pro.
/// </summary>
public partial class AboutWindow : Window
{
    private readonly UpdateService _updateService = UpdateService.Instance;
    private readonly LicenseService _licenseService = LicenseService.Instance;

    public AboutWindow()
    {
        InitializeComponent();
        
        // Cargar datos de versión y licencia al cargar la ventana
        Loaded += OnWindowLoaded;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        var v = _updateService.CurrentVersion;
        // Version.Build is -1 when a version has only two parts, so Math.Max clamps it to 0. For
        // example, version 3.2 is shown as 3.2.0.
        TxtAppVersion.Text = $"Versión {v.Major}.{v.Minor}.{Math.Max(0, v.Build)} Oficial (64-bit)";

        // Only IsPro chooses the badge. Each branch sets the same four properties, so the badge
        // never mixes colors from both states.
        if (_licenseService.IsPro)
        {
            TxtLicenseStatus.Text = "🛡️ LICENCIA PRO PERPETUA ACTIVA";
            TxtLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153)); // Emerald Green
            BadgeLicenseStatus.Background = new SolidColorBrush(Color.FromRgb(6, 78, 59));  // Emerald Glass BG
            BadgeLicenseStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        }
        else
        {
            TxtLicenseStatus.Text = "⏱️ EDICIÓN COMMUNITY (FREE)";
            TxtLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)); // Amber Orange
            BadgeLicenseStatus.Background = new SolidColorBrush(Color.FromRgb(69, 26, 3));   // Amber Glass BG
            BadgeLicenseStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(217, 119, 6));
        }
    }

    private void OnOpenTelmetroWebClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser on .NET Core
            // and later. If the launch fails, the empty catch swallows the error, so the click
            // does nothing instead of throwing.
            Process.Start(new ProcessStartInfo("https://vendor-network.example") { UseShellExecute = true });
        }
        catch { /* Evitar interrupciones */ }
    }

    private void OnOpenDownloadsPortalClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://vendor-downloads.example/descargas") { UseShellExecute = true });
        }
        catch { /* Evitar interrupciones */ }
    }

    private void OnOpenManualClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://manual.vendor-downloads.example") { UseShellExecute = true });
        }
        catch { /* Evitar interrupciones */ }
    }

    private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The handler resumes on the UI thread after the await, so the dialogs below can use
            // this window as their owner.
            var result = await _updateService.CheckForUpdatesAsync();
            
            // An available update also needs a manifest. Without one, the result falls past the
            // next two checks and ends in the warning box with ErrorMessage.
            if (result.Status == Models.UpdateCheckStatus.UpdateAvailable && result.Manifest != null)
            {
                // Mostrar ventana animada de actualización corporativa
                var updateWin = new UpdateWindow(result.Manifest, result.CurrentVersion)
                {
                    Owner = this
                };
                // ShowDialog blocks this handler until the update window closes. Setting Owner
                // makes that window modal to this one.
                updateWin.ShowDialog();
            }
            else if (result.Status == Models.UpdateCheckStatus.UpToDate)
            {
                System.Windows.MessageBox.Show(this, 
                    $"¡eBoss Studio Radio está actualizado!\n\nDispones de la versión oficial más reciente (v{result.CurrentVersion.Major}.{result.CurrentVersion.Minor}.{Math.Max(0, result.CurrentVersion.Build)}).\nNo se requieren nuevas descargas en este momento.", 
                    "Software Actualizado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (result.Status == Models.UpdateCheckStatus.ServerUnavailable)
            {
                System.Windows.MessageBox.Show(this, 
                    $"No se detectó un manifiesto de versión en vendor-downloads.example/descargas/version.json.\n\nTu versión actual (v{result.CurrentVersion.Major}.{result.CurrentVersion.Minor}.{Math.Max(0, result.CurrentVersion.Build)}) continúa funcionando normalmente.", 
                    "Servidor de Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(this, 
                    "No se pudo comprobar la actualización:\n" + result.ErrorMessage, 
                    "Comprobación de Actualización", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the check itself are caught here, because an async void handler
            // would otherwise pass them on to the dispatcher.
            System.Windows.MessageBox.Show(this, "Error al comprobar actualizaciones: " + ex.Message, 
                "Error de Actualización", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
