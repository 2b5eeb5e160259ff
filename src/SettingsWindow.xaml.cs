/*
 * A settings dialog that loads every station setting into its controls when it opens and writes
 * them back only when Save is pressed. The category folder rows are built in code from
 * FolderCategories, and their text boxes are kept in _folderBoxes for saving. Streaming encoders
 * are edited in a separate form over the shared MultiStreamingService: selecting a grid row fills
 * the form, and saving the form builds a new item that is passed to AddOrUpdateEncoder. Encoder
 * events arrive on other threads and are posted to the dispatcher. The subscriptions made in the
 * constructor are removed in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The order of this array sets the order of the rows in the folder panel. Each name is
        /// used both as the row label and in the folder dialog title.
        /// </summary>
        private static readonly (RadioAudioCategory Category, string Name)[] FolderCategories =
        {
            (RadioAudioCategory.Music, "Música"),
            (RadioAudioCategory.Sweeper, "Sweepers (SW)"),
            (RadioAudioCategory.Jingle, "Jingles (JG)"),
            (RadioAudioCategory.Separator, "Separadores (SP)"),
            (RadioAudioCategory.StationId, "Identificaciones (ID)")
        };

        private readonly Dictionary<RadioAudioCategory, TextBox> _folderBoxes = new();
        private readonly MultiStreamingService _streaming = MultiStreamingService.Instance;
        /// <summary>
        /// Holds a logo path picked in this window. It stays empty unless the logo is browsed for,
        /// and it is reset after each save.
        /// </summary>
        private string _newLogoPath = string.Empty;

        public SettingsWindow(string? section = null)
        {
            InitializeComponent();

            SelectByTag(CmbStartupMode, AppStationSettings.GetStartupPlayoutMode());
            TxtStartupPlaylist.Text = AppStationSettings.GetStartupSpecificPlaylist() ?? string.Empty;
            TxtStartupDelay.Text = AppStationSettings.GetStartupDelaySeconds().ToString();
            CmbLanguage.ItemsSource = LocalizationService.Instance.AvailableLanguages;
            CmbLanguage.SelectedItem = LocalizationService.Instance.AvailableLanguages
                .FirstOrDefault(l => l.Code.Equals(LocalizationService.Instance.CurrentLanguage, StringComparison.OrdinalIgnoreCase));
            ChkChainAutoConnect.IsChecked = AppStationSettings.GetChainAutoConnectImmediate();

            foreach (var (category, name) in FolderCategories)
            {
                var box = new TextBox { Text = AppStationSettings.GetCategoryFolder(category) };
                var browse = new Button { Content = "Examinar…", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
                // Each handler captures its own box and name, so a browse button fills only the
                // row it sits in.
                browse.Click += (_, _) =>
                {
                    var dialog = new OpenFolderDialog { Title = $"Seleccionar carpeta raíz de {name}" };
                    if (dialog.ShowDialog(this) == true) box.Text = dialog.FolderName;
                };
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                // Browse is docked right and added first. The text box, added last, fills the
                // remaining width because DockPanel fills with its last child by default.
                DockPanel.SetDock(browse, Dock.Right);
                row.Children.Add(browse);
                row.Children.Add(new TextBlock { Text = name, Width = 160, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(box);
                PanelCategoryFolders.Children.Add(row);
                _folderBoxes[category] = box;
            }

            ChkTrackMatchWriteTags.IsChecked = AppStationSettings.GetMiniShazamWriteTags();
            ChkTrackMatchAutoRename.IsChecked = AppStationSettings.GetMiniShazamAutoRenameDisk();
            TxtTrackMatchApiUrl.Text = AppStationSettings.GetMiniShazamApiUrl();
            TxtTrackMatchSecret.Password = AppStationSettings.GetMiniShazamSecretKey();

            ShowDevices(CmbMasterOutput, BassAudioEngine.GetOutputDevices(), AppStationSettings.GetMasterOutputDevice());
            ShowDevices(CmbCueOutput, BassAudioEngine.GetOutputDevices(), AppStationSettings.GetCueOutputDevice());
            ShowDevices(CmbWebRtcInput, BassAudioEngine.GetInputDevices(), AppStationSettings.GetWebRtcInputDevice());

            ChkStreamingAutoStart.IsChecked = AppStationSettings.GetStreamingAutoStart();
            SelectByTag(CmbMetadataRule, AppStationSettings.GetStreamingMetadataPautaRule());
            TxtMetadataStaticText.Text = AppStationSettings.GetStreamingMetadataStaticText();
            DgEncoders.ItemsSource = _streaming.Encoders;
            ShowEncoder(new StreamingEncoderItem());
            _streaming.OnEncoderLog += HandleEncoderLog;
            _streaming.OnActiveEncodersCountChanged += HandleActiveEncodersChanged;

            var branding = StationBrandingService.Instance.CurrentBranding;
            TxtStationName.Text = branding.StationName;
            TxtStationSlogan.Text = branding.StationSlogan;
            TxtStationFrequency.Text = branding.Frequency;
            TxtStationLogo.Text = branding.LogoPath;
            ChkTimeFormat24h.IsChecked = branding.TimeFormat24H;

            ShowLicenseState();

            // Every tab whose string Tag matches section, ignoring case, is selected in turn, so
            // the last match wins. When nothing matches, the default tab stays selected.
            foreach (TabItem tab in TabSections.Items)
            {
                if (string.Equals(tab.Tag as string, section, StringComparison.OrdinalIgnoreCase))
                {
                    TabSections.SelectedItem = tab;
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _streaming.OnEncoderLog -= HandleEncoderLog;
            _streaming.OnActiveEncodersCountChanged -= HandleActiveEncodersChanged;
            base.OnClosed(e);
        }

        /// <summary>
        /// The saved device is matched by name, ignoring case. If it is missing or not found, the
        /// first device is selected, and an empty list leaves nothing selected.
        /// </summary>
        private static void ShowDevices(ComboBox combo, List<AudioDeviceInfo> devices, string? savedName)
        {
            combo.ItemsSource = devices;
            combo.SelectedItem = devices.FirstOrDefault(d => d.Name.Equals(savedName, StringComparison.OrdinalIgnoreCase)) ?? devices.FirstOrDefault();
        }

        /// <summary>
        /// Item Tags must hold enum member names. For example, Tag "LastSession" selects the item
        /// for StartupPlayoutMode.LastSession.
        /// </summary>
        private static void SelectByTag(ComboBox combo, Enum value)
        {
            combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value.ToString());
        }

        /// <summary>
        /// Reverses SelectByTag and returns fallback when nothing is selected. Enum.Parse throws on
        /// a tag that names no member of T.
        /// </summary>
        private static T SelectedTag<T>(ComboBox combo, T fallback) where T : struct, Enum
        {
            return combo.SelectedItem is ComboBoxItem item ? Enum.Parse<T>((string)item.Tag) : fallback;
        }

        private void ShowLicenseState()
        {
            var license = LicenseService.Instance.CurrentLicense;
            TxtLicenseBadge.Text = license.StatusBadge;
            TxtLicenseStatus.Text = license.FormattedStatusText;
            TxtMachineId.Text = SecurityHelper.GetMachineId();
        }

        /// <summary>
        /// The button is disabled while the request runs, so a second activation cannot start while
        /// one is pending. The license display is refreshed afterwards whatever the result.
        /// </summary>
        private async void OnActivateLicenseClick(object sender, RoutedEventArgs e)
        {
            BtnActivateLicense.IsEnabled = false;
            TxtActivationResult.Text = "Consultando el servidor de licencias…";
            var result = await LicenseService.Instance.ActivateAsync(TxtLicenseKey.Text);
            TxtActivationResult.Text = result.Activated ? "✅ Licencia activada." : "❌ " + result.Message;
            BtnActivateLicense.IsEnabled = true;
            ShowLicenseState();
        }

        private void OnBrowseStartupPlaylistClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Seleccionar la lista de arranque", Filter = "Listas eBoss (*.ebosslist)|*.ebosslist" };
            if (dialog.ShowDialog(this) == true) TxtStartupPlaylist.Text = dialog.FileName;
        }

        private void OnBrowseLogoClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "Seleccionar el logotipo de la emisora", Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (dialog.ShowDialog(this) == true)
            {
                _newLogoPath = dialog.FileName;
                TxtStationLogo.Text = dialog.FileName;
            }
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Each fallback applies only when its combo has no selection. A blank playlist is
            // saved as null.
            AppStationSettings.SetStartupPlayoutMode(SelectedTag(CmbStartupMode, StartupPlayoutMode.LastSession));
            AppStationSettings.SetStartupSpecificPlaylist(string.IsNullOrWhiteSpace(TxtStartupPlaylist.Text) ? null : TxtStartupPlaylist.Text.Trim());
            // A delay that does not parse as an integer leaves the saved value unchanged.
            if (int.TryParse(TxtStartupDelay.Text, out int delay)) AppStationSettings.SetStartupDelaySeconds(delay);
            // The language is switched only when it differs from the current one, so saving with
            // no change does not reapply it.
            if (CmbLanguage.SelectedItem is LanguageInfo language && language.Code != LocalizationService.Instance.CurrentLanguage)
            {
                LocalizationService.Instance.SetLanguage(language.Code);
            }
            AppStationSettings.SetChainAutoConnectImmediate(ChkChainAutoConnect.IsChecked == true);

            // Every folder row is saved, including blank ones, after trimming.
            foreach (var (category, box) in _folderBoxes)
            {
                AppStationSettings.SetCategoryFolder(category, box.Text.Trim());
            }

            AppStationSettings.SetMiniShazamWriteTags(ChkTrackMatchWriteTags.IsChecked == true);
            AppStationSettings.SetMiniShazamAutoRenameDisk(ChkTrackMatchAutoRename.IsChecked == true);
            AppStationSettings.SetMiniShazamApiUrl(TxtTrackMatchApiUrl.Text.Trim());
            AppStationSettings.SetMiniShazamSecretKey(TxtTrackMatchSecret.Password);

            // When no device is selected, the name passed is null.
            AppStationSettings.SetMasterOutputDevice((CmbMasterOutput.SelectedItem as AudioDeviceInfo)?.Name);
            AppStationSettings.SetCueOutputDevice((CmbCueOutput.SelectedItem as AudioDeviceInfo)?.Name);
            AppStationSettings.SetWebRtcInputDevice((CmbWebRtcInput.SelectedItem as AudioDeviceInfo)?.Name);

            AppStationSettings.SetStreamingAutoStart(ChkStreamingAutoStart.IsChecked == true);
            AppStationSettings.SetStreamingMetadataPautaRule(SelectedTag(CmbMetadataRule, MetadataPautaRule.FreezeLastSong));
            AppStationSettings.SetStreamingMetadataStaticText(TxtMetadataStaticText.Text);

            // Branding is updated from the text fields together with any newly picked logo path,
            // then the path is cleared so the next save does not resend it.
            StationBrandingService.Instance.UpdateBranding(TxtStationName.Text, TxtStationSlogan.Text, TxtStationFrequency.Text, _newLogoPath, ChkTimeFormat24h.IsChecked == true);
            _newLogoPath = string.Empty;

            MessageBox.Show(this, "Configuración guardada.", "Configuración", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowEncoder(StreamingEncoderItem encoder)
        {
            TxtEncName.Text = encoder.Name;
            TxtEncHost.Text = encoder.ServerHost;
            TxtEncPort.Text = encoder.ServerPort.ToString();
            TxtEncMount.Text = encoder.MountPoint;
            TxtEncUser.Text = encoder.Username;
            TxtEncPassword.Password = encoder.Password;
            TxtEncGenre.Text = encoder.Genre;
            TxtEncQuality.Text = encoder.Quality.ToString();
            TxtEncDescription.Text = encoder.Description;
            ChkEncEnabled.IsChecked = encoder.IsEnabled;
            ChkEncPublic.IsChecked = encoder.IsPublic;
        }

        private void OnEncoderSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a row only fills the form. The item itself changes only through
            // AddOrUpdateEncoder on save.
            if (DgEncoders.SelectedItem is StreamingEncoderItem encoder) ShowEncoder(encoder);
        }

        private void OnNewEncoderClick(object sender, RoutedEventArgs e)
        {
            // Clearing the selection means the next save does not copy an Id, so it is passed as a
            // new encoder.
            DgEncoders.SelectedItem = null;
            ShowEncoder(new StreamingEncoderItem());
        }

        private void OnSaveEncoderClick(object sender, RoutedEventArgs e)
        {
            // A fresh object is built from the form. Its Id and State are copied from the selected
            // row, if there is one, so that the service can match it to the existing encoder.
            var encoder = new StreamingEncoderItem
            {
                Name = TxtEncName.Text.Trim(),
                ServerHost = TxtEncHost.Text.Trim(),
                MountPoint = TxtEncMount.Text.Trim(),
                Username = TxtEncUser.Text.Trim(),
                Password = TxtEncPassword.Password,
                Genre = TxtEncGenre.Text.Trim(),
                Description = TxtEncDescription.Text.Trim(),
                IsEnabled = ChkEncEnabled.IsChecked == true,
                IsPublic = ChkEncPublic.IsChecked == true
            };
            // A port that does not parse keeps the item's default value.
            if (int.TryParse(TxtEncPort.Text, out int port)) encoder.ServerPort = port;
            // A comma is accepted as the decimal separator, so "0,5" and "0.5" both give 0.5. Text
            // that does not parse keeps the default quality.
            if (float.TryParse(TxtEncQuality.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float quality)) encoder.Quality = quality;
            if (DgEncoders.SelectedItem is StreamingEncoderItem selected)
            {
                encoder.Id = selected.Id;
                encoder.State = selected.State;
            }
            _streaming.AddOrUpdateEncoder(encoder);
            // Selects the newly built object so the grid and form follow it.
            DgEncoders.SelectedItem = encoder;
        }

        private void OnDeleteEncoderClick(object sender, RoutedEventArgs e)
        {
            if (DgEncoders.SelectedItem is not StreamingEncoderItem encoder) return;
            // Deleting asks for confirmation, and only a Yes answer proceeds.
            if (MessageBox.Show(this, $"¿Eliminar el codificador «{encoder.Name}»?", "Streaming", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _streaming.DeleteEncoder(encoder.Id);
            ShowEncoder(new StreamingEncoderItem());
        }

        private void OnStartEncoderClick(object sender, RoutedEventArgs e)
        {
            if (DgEncoders.SelectedItem is StreamingEncoderItem encoder) _streaming.StartEncoder(encoder);
        }

        private void OnStopEncoderClick(object sender, RoutedEventArgs e)
        {
            if (DgEncoders.SelectedItem is StreamingEncoderItem encoder) _streaming.StopEncoder(encoder);
            // The grid is refreshed even when no row is selected.
            DgEncoders.Items.Refresh();
        }

        private void HandleEncoderLog(StreamingEncoderItem encoder, string message)
        {
            // Encoder events arrive on streaming threads. BeginInvoke posts the UI update to the
            // window's thread without blocking the sender.
            Dispatcher.BeginInvoke(() =>
            {
                TxtEncoderLog.Text = $"{encoder.Name}: {message}";
                DgEncoders.Items.Refresh();
            });
        }

        private void HandleActiveEncodersChanged(int count)
        {
            Dispatcher.BeginInvoke(() => DgEncoders.Items.Refresh());
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
