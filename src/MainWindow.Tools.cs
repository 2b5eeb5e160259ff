/*
 * Click handlers on the main window that open tool windows, settings, the station logo picker,
 * help links and the update check. Windows open in one of three ways: as modeless windows that
 * each click creates again, as modal dialogs that block until closed, or as single instances held
 * in a field that the window's Closed event clears. The settings path notes the shown category's
 * folder before the dialog and compares it afterwards, so the folder tree reloads only after a
 * real change. Cartwall handlers rely on _isWindowInitialized and _currentCartwallCategory, and
 * the traffic-plan handler relies on the traffic window's field being set by the handler it calls
 * first.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class MainWindow
    {
        #region Tool windows
        private void OnOpenAudioNormalizerClick(object sender, RoutedEventArgs e)
        {
            // Each click creates a new modeless window, so repeated clicks can leave several open;
            // Owner keeps it above the main window and minimizes it along with it.
            new AudioNormalizerWindow { Owner = this }.Show();
        }

        private void OnOpenDuplicateFinderClick(object sender, RoutedEventArgs e)
        {
            new DuplicateFinderWindow { Owner = this }.Show();
        }

        private void OnOpenMusicAuditReportClick(object sender, RoutedEventArgs e)
        {
            new MusicAuditReportWindow { Owner = this }.Show();
        }

        private void OnOpenCommercialTrafficAuditClick(object sender, RoutedEventArgs e)
        {
            new CommercialAuditWindow { Owner = this }.Show();
        }

        private void OnOpenMusicalClockClick(object sender, RoutedEventArgs e)
        {
            new MusicalClockWindow { Owner = this }.Show();
        }

        private void OnOpenZaraMigrationClick(object sender, RoutedEventArgs e)
        {
            new ZaraMigrationWindow { Owner = this }.Show();
        }

        private void OnOpenSongManagerClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks here until the window closes and disables the main window
            // meanwhile, so only one can be open.
            new SongManagerWindow { Owner = this }.ShowDialog();
        }

        private void OnOpenSeparationRulesClick(object sender, RoutedEventArgs e)
        {
            new SeparationRulesWindow { Owner = this }.ShowDialog();
        }

        private void OnOpenAuxiliaryPlayerClick(object sender, RoutedEventArgs e)
        {
            // Single-instance pattern: the field is null only when no window is open.
            if (_auxiliaryPlayerWindow == null)
            {
                _auxiliaryPlayerWindow = new AuxiliaryPlayerWindow { Owner = this };
                // Clearing the field on close lets the next click build a new window; without it,
                // the field would keep pointing at a closed window and no new one would be
                // created.
                _auxiliaryPlayerWindow.Closed += (s, ev) => _auxiliaryPlayerWindow = null;
                _auxiliaryPlayerWindow.Show();
            }
            // Runs for both a new and an already open window, so a second click brings the
            // existing one to the front.
            _auxiliaryPlayerWindow.Activate();
        }

        private void OnOpenDspProcessorClick(object sender, RoutedEventArgs e)
        {
            if (_dspRackWindow == null)
            {
                _dspRackWindow = new DspRackWindow { Owner = this };
                _dspRackWindow.Closed += (s, ev) => _dspRackWindow = null;
                _dspRackWindow.Show();
            }
            _dspRackWindow.Activate();
        }

        private void OnDspStatusFooterClick(object sender, MouseButtonEventArgs e)
        {
            // MouseButtonEventArgs derives from RoutedEventArgs, so the footer click reuses the
            // menu handler unchanged.
            OnOpenDspProcessorClick(sender, e);
        }

        private void OnOpenCommercialTrafficClick(object sender, RoutedEventArgs e)
        {
            if (_activeTrafficWindow == null)
            {
                _activeTrafficWindow = new CommercialTrafficWindow { Owner = this };
                _activeTrafficWindow.Closed += (s, ev) => _activeTrafficWindow = null;
                _activeTrafficWindow.Show();
            }
            _activeTrafficWindow.Activate();
        }

        private void OnOpenCommercialTrafficPlanClick(object sender, RoutedEventArgs e)
        {
            // The call first makes sure the traffic window exists and is active; only after that
            // is there a window to switch to the plan view.
            OnOpenCommercialTrafficClick(sender, e);
            _activeTrafficWindow?.ShowPlanView();
        }

        private void OnOpenBatchMiniShazamClick(object sender, RoutedEventArgs e)
        {
            // The same licence check as the tree's batch button: without Pro, the demo quota must
            // still allow TrackMatch.
            if (!LicenseService.Instance.IsPro && !AppStationSettings.CanUseTrackMatch())
            {
                // Shown modally, so the return below runs only after the user closes the notice,
                // and the batch window never opens in this case.
                new MiniShazamProModal { Owner = this }.ShowDialog();
                return;
            }

            new BatchMiniShazamWindow { Owner = this }.ShowDialog();
        }

        private void OnOpenMiniShazamClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Identificar archivo con TITAN TrackMatch",
                Filter = "Archivos de Audio (*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg)|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg|Todos los archivos (*.*)|*.*"
            };
            // ShowDialog returns bool?, and comparing with true treats both Cancel (false) and
            // null as "no file chosen".
            if (dlg.ShowDialog(this) == true)
            {
                RunTrackMatchForFilePath(dlg.FileName);
            }
        }
        #endregion

        #region Settings, licence and footer
        private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
        {
            // A null section opens the settings window at its default page; the other handlers
            // pass a section key to open a specific page.
            OpenSettings(null);
        }

        private void OnLicenseBadgeClick(object sender, MouseButtonEventArgs e)
        {
            OpenSettings("license");
        }

        private void OnStreamingStatusFooterClick(object sender, MouseButtonEventArgs e)
        {
            OpenSettings("streaming");
        }

        /// <summary>
        /// Branding and licence changes reach the window through their services' events; a new
        /// folder for the shown category reloads the tree.
        /// </summary>
        private void OpenSettings(string? section)
        {
            // The folder is read before the dialog opens so it can be compared afterwards. For
            // example, if the category's folder changes from one path to another, the tree is
            // rebuilt; if it is unchanged, the rebuild is skipped.
            string folder = AppStationSettings.GetCategoryFolder(_activeAudioCategory);
            new SettingsWindow(section) { Owner = this }.ShowDialog();
            if (AppStationSettings.GetCategoryFolder(_activeAudioCategory) != folder)
            {
                InitFolderTree();
            }
        }
        #endregion

        #region Cartwall and branding
        private void OnCartwallCategoryChanged(object sender, RoutedEventArgs e)
        {
            // Raised while the XAML checks the first category; OnWindowLoaded loads that one.
            if (!_isWindowInitialized || sender is not RadioButton radio) return;

            // Null Content keeps the previous category name, so the slots reload for the category
            // already shown.
            _currentCartwallCategory = radio.Content?.ToString() ?? _currentCartwallCategory;
            LoadCartwallSlots(_currentCartwallCategory);
        }

        private void OnLogoImageClick(object sender, MouseButtonEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Seleccionar el logotipo de la emisora", Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            // Comparing with true also returns on a null result, not only on Cancel.
            if (dlg.ShowDialog(this) != true) return;

            // The service copies the image and raises OnBrandingChanged, which shows the new logo.
            var branding = _brandingService.CurrentBranding;
            // The name, slogan and frequency already stored are passed back unchanged, so only the
            // logo path differs.
            _brandingService.UpdateBranding(branding.StationName, branding.StationSlogan, branding.Frequency, dlg.FileName);
        }
        #endregion

        #region Help, links and updates
        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void OnOpenManualClick(object sender, RoutedEventArgs e)
        {
            OpenInBrowser("https://manual.publisher-software.example");
        }

        private void OnVisitTelmetroClick(object sender, RoutedEventArgs e)
        {
            OpenInBrowser("https://publisher-network.example");
        }

        private void OnOpenPlanRadioStreamingClick(object sender, RoutedEventArgs e)
        {
            OpenInBrowser("https://streaming-host.example");
        }

        private void OnOpenPlanHostingWebClick(object sender, RoutedEventArgs e)
        {
            OpenInBrowser("https://publisher-software.example");
        }

        private void OnOpenPlanTelmetroClick(object sender, RoutedEventArgs e)
        {
            OpenInBrowser("https://station-network.example");
        }

        /// <summary>
        /// Any exception from the launch is swallowed, so callers never see a failure.
        /// </summary>
        private static void OpenInBrowser(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; a failed
                // launch does nothing.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// The same check as the About window's button, owned by this window.
        /// </summary>
        private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The result reports a status, the current version, an optional manifest and an
                // error message; the branches below choose a message from the status.
                var result = await UpdateService.Instance.CheckForUpdatesAsync();
                var v = result.CurrentVersion;
                // An available update that comes without a manifest does not match this branch or
                // the next two, so it ends in the final else and shows the error message.
                if (result.Status == UpdateCheckStatus.UpdateAvailable && result.Manifest != null)
                {
                    new UpdateWindow(result.Manifest, v) { Owner = this }.ShowDialog();
                }
                else if (result.Status == UpdateCheckStatus.UpToDate)
                {
                    // The build number is clamped at 0, so a negative build prints as 0: major 2,
                    // minor 3, build -1 shows as "v2.3.0".
                    MessageBox.Show(this, $"¡eBoss Studio Radio está actualizado!\n\nDispones de la versión oficial más reciente (v{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}).\nNo se requieren nuevas descargas en este momento.",
                        "Software Actualizado", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (result.Status == UpdateCheckStatus.ServerUnavailable)
                {
                    MessageBox.Show(this, $"No se detectó un manifiesto de versión en el servidor de actualizaciones.\n\nTu versión actual (v{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}) continúa funcionando normalmente.",
                        "Servidor de Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(this, "No se pudo comprobar la actualización:\n" + result.ErrorMessage, "Comprobación de Actualización", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // The handler is async void, so any exception from the awaited check would
                // otherwise escape to the dispatcher; here it becomes an error box.
                MessageBox.Show(this, "Error al comprobar actualizaciones: " + ex.Message, "Error de Actualización", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
