/*
 * Edits the Auto DJ settings held on the shared RotationEngineService rules object, and manages
 * the list of watched music folders kept by DatabaseService. On load, the stored rules are copied
 * into the checkboxes, radio buttons, duration combo and tolerance slider, and then the folder
 * grid is filled from the database. Adding or removing a folder writes straight to the database
 * and reloads the grid. Rule changes reach the rules object and storage only when Save is clicked.
 * Picking a quick-mix duration also switches the mode and trigger radio buttons, except while
 * stored settings are being applied.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class AutoDjConfigWindow : System.Windows.Window
    {
        /// <summary>
        /// Shared instance used both for folder operations and for saving the rules.
        /// </summary>
        private readonly DatabaseService _db;
        /// <summary>
        /// Bound to the grid in the constructor, so the Clear and Add calls in
        /// LoadWatchedFoldersAsync update the grid without any re-binding.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<WatchedFolderInfo> _folders = new System.Collections.ObjectModel.ObservableCollection<WatchedFolderInfo>();
        /// <summary>
        /// True only around the combo selection in OnWindowLoaded, so the selection-changed handler
        /// can tell a programmatic load from a user pick.
        /// </summary>
        private bool _isApplyingStoredSettings;

        public AutoDjConfigWindow()
        {
            InitializeComponent();
            _db = DatabaseService.Instance;
            GridWatchedFolders.ItemsSource = _folders;
        }

        /// <summary>
        /// Any exception thrown while copying rules into the controls is shown in the status text
        /// rather than escaping this async void handler.
        /// </summary>
        private async void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Values are only read here; the same instance is written back in OnSaveClick.
                var rules = alreTia.Services.RotationEngineService.Instance.Rules;
                
                ChkEnableAutoDj.IsChecked = rules.AutoDjEnabled;
                
                // Any mode other than SmartDjMix is shown as Sequential.
                if (rules.AutoDjMode == AutoDjPlaybackMode.SmartDjMix)
                {
                    RbModeSmartDjMix.IsChecked = true;
                }
                else
                {
                    RbModeSequential.IsChecked = true;
                }
                
                if (rules.AutoDjQuickMixEnabled)
                {
                    RbTriggerQuickMix.IsChecked = true;
                }
                else
                {
                    RbTriggerOutro.IsChecked = true;
                }
                
                // The guard is raised before selecting so that OnQuickMixDurationSelectionChanged
                // ignores the event this selection raises.
                _isApplyingStoredSettings = true;
                // The stored percent is matched against the combo item tags as seconds. Values
                // below 50 are replaced by 80, so a stored 30 looks for the item tagged 80.
                SelectQuickMixDurationCombo(rules.AutoDjMixPercent >= 50 ? rules.AutoDjMixPercent : 80);
                _isApplyingStoredSettings = false;
                
                ChkVocalClash.IsChecked = rules.AutoDjVocalClashAvoidance;
                // The slider shows 1 to 10, so a stored 0.5 displays as 1 and 15 as 10. Whatever
                // clamped value is shown is what Save writes back.
                SliderBpmTolerance.Value = Math.Clamp(rules.AutoDjBpmTolerancePercent, 1.0, 10.0);
                // Formatted with no decimals, so 2.6 shows as "± 3%".
                TxtBpmToleranceValue.Text = $"± {SliderBpmTolerance.Value:0}%";
                ChkHarmonicMixing.IsChecked = rules.AutoDjHarmonicMixing;
                ChkBeatSync.IsChecked = rules.AutoDjBeatSyncEnabled;
                ChkBassCutoff.IsChecked = rules.AutoDjBassCutoffEnabled;

                // Refreshes which panels are enabled once every radio button holds its stored
                // value.
                UpdateModeUi();
                UpdateTriggerUi();
                
                // Folder errors are caught inside LoadWatchedFoldersAsync, so the catch below only
                // sees failures from copying the rules.
                await LoadWatchedFoldersAsync();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error al cargar configuración: " + ex.Message;
            }
        }

        private void OnModeChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateModeUi();
        }

        private void OnTriggerModeChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateTriggerUi();
        }

        /// <summary>
        /// Dims and disables the smart-mix panel unless Smart DJ Mix is checked. It returns early
        /// while the panel field is still null.
        /// </summary>
        private void UpdateModeUi()
        {
            if (PanelSmartMixSettings == null) return;
            
            bool isSmart = RbModeSmartDjMix?.IsChecked == true;
            
            PanelSmartMixSettings.IsEnabled = isSmart;
            PanelSmartMixSettings.Opacity = isSmart ? 1.0 : 0.45;
        }

        /// <summary>
        /// Same pattern for the quick-mix duration panel, driven by the quick-mix trigger radio
        /// button.
        /// </summary>
        private void UpdateTriggerUi()
        {
            if (PanelQuickMixDuration == null) return;
            
            bool isQuickMix = RbTriggerQuickMix?.IsChecked == true;
            
            PanelQuickMixDuration.IsEnabled = isQuickMix;
            PanelQuickMixDuration.Opacity = isQuickMix ? 1.0 : 0.45;
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag parses to durationSec. Entries that are not
        /// ComboBoxItem, or whose tags are not numeric, are skipped.
        /// </summary>
        private void SelectQuickMixDurationCombo(int durationSec)
        {
            if (CmbQuickMixDuration == null) return;
            foreach (var item in CmbQuickMixDuration.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem cbi)
                {
                    if (int.TryParse(cbi.Tag?.ToString(), out int tag) && tag == durationSec)
                    {
                        CmbQuickMixDuration.SelectedItem = cbi;
                        return;
                    }
                }
            }
            // Reached when no tag matches, for example a durationSec of 95 with no item tagged 95.
            CmbQuickMixDuration.SelectedIndex = 1; // 80s default
        }

        /// <summary>
        /// Returns 80 when nothing is selected or when the selected item's Tag is not an integer.
        /// </summary>
        private int GetSelectedQuickMixDurationSec()
        {
            if (CmbQuickMixDuration?.SelectedItem is System.Windows.Controls.ComboBoxItem cbi)
            {
                if (int.TryParse(cbi.Tag?.ToString(), out int tag))
                {
                    return tag;
                }
            }
            return 80;
        }

        private void OnQuickMixDurationSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Setting SelectedItem while the window loads raises this event, and IsLoaded is
            // already true inside the Loaded handler; without the _isApplyingStoredSettings guard,
            // loading would force Smart DJ Mix and quick mix on and override the stored mode.
            if (!IsLoaded || _isApplyingStoredSettings) return;
            // Choosing a duration implies quick mixing in Smart DJ Mix mode, so both radio buttons
            // are switched on if they are not already.
            if (RbModeSmartDjMix != null && RbModeSmartDjMix.IsChecked != true)
            {
                RbModeSmartDjMix.IsChecked = true;
            }
            if (RbTriggerQuickMix != null && RbTriggerQuickMix.IsChecked != true)
            {
                RbTriggerQuickMix.IsChecked = true;
            }
        }

        /// <summary>
        /// Reads the slider rather than e.NewValue. The null checks cover the event firing before
        /// both named elements are assigned.
        /// </summary>
        private void OnBpmToleranceChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtBpmToleranceValue != null && SliderBpmTolerance != null)
            {
                TxtBpmToleranceValue.Text = $"± {SliderBpmTolerance.Value:0}%";
            }
        }

        /// <summary>
        /// Replaces the collection contents with the database rows and reports the count. Because
        /// the fetch happens before Clear, a failed read leaves the grid as it was and puts the
        /// message in the status text.
        /// </summary>
        private async Task LoadWatchedFoldersAsync()
        {
            try
            {
                var folders = await _db.GetAllWatchedFoldersAsync();
                _folders.Clear();
                foreach (var f in folders)
                {
                    _folders.Add(f);
                }
                TxtStatus.Text = $"Se cargaron {_folders.Count} carpeta(s) para almeRen DJ 24/7";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error al leer carpetas: " + ex.Message;
            }
        }

        /// <summary>
        /// A folder is added with "Random" and 1, and the grid is then reloaded from the database
        /// so it reflects the stored row.
        /// </summary>
        private async void OnAddFolderClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "Seleccionar carpeta musical para almeRen DJ 24/7"
                };

                if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
                {
                    var path = dialog.FolderName;
                    // Paths are compared case-insensitively, so two paths differing only in letter
                    // case count as the same folder. The check uses only the in-memory list.
                    if (_folders.Any(f => f.FolderPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    {
                        System.Windows.MessageBox.Show(this, "Esta carpeta ya está agregada al módulo almeRen DJ.", 
                            "Carpeta Duplicada", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }

                    await _db.AddWatchedFolderAsync(path, "Random", 1);
                    await LoadWatchedFoldersAsync();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Error al añadir carpeta: " + ex.Message, 
                    "almeRen DJ 24/7", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Nothing is removed unless a row is selected and the user answers Yes. Removal is keyed
        /// by FolderPath, not by the displayed FolderName.
        /// </summary>
        private async void OnRemoveFolderClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(GridWatchedFolders.SelectedItem is WatchedFolderInfo selected))
            {
                System.Windows.MessageBox.Show(this, "Por favor seleccione una carpeta de la lista para quitarla.", 
                    "almeRen DJ 24/7", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var result = System.Windows.MessageBox.Show(this, 
                $"¿Desea quitar la carpeta '{selected.FolderName}' del almeRen DJ 24/7?", 
                "Confirmar Eliminación", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                await _db.RemoveWatchedFolderAsync(selected.FolderPath);
                await LoadWatchedFoldersAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Error al quitar carpeta: " + ex.Message, 
                    "almeRen DJ 24/7", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async void OnRefreshFoldersClick(object sender, System.Windows.RoutedEventArgs e)
        {
            await LoadWatchedFoldersAsync();
        }

        /// <summary>
        /// Copies every control into the shared rules object, persists it, and then closes with
        /// DialogResult true. If saving throws, the window stays open and the rules object has
        /// already been changed.
        /// </summary>
        private async void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var rules = alreTia.Services.RotationEngineService.Instance.Rules;
                
                rules.AutoDjEnabled = ChkEnableAutoDj.IsChecked == true;
                rules.AutoDjMode = RbModeSmartDjMix.IsChecked == true ? AutoDjPlaybackMode.SmartDjMix : AutoDjPlaybackMode.Sequential;
                
                rules.AutoDjQuickMixEnabled = RbTriggerQuickMix.IsChecked == true;
                
                // The selected duration in seconds is stored in both the mix-percent field and the
                // duration field.
                rules.AutoDjMixPercent = GetSelectedQuickMixDurationSec();
                rules.AutoDjQuickMixDurationSec = rules.AutoDjMixPercent;
                
                rules.AutoDjVocalClashAvoidance = ChkVocalClash.IsChecked == true;
                // Stored unrounded, so a slider at 3.4 saves 3.4 even though the label showed 3.
                rules.AutoDjBpmTolerancePercent = SliderBpmTolerance.Value;
                rules.AutoDjHarmonicMixing = ChkHarmonicMixing.IsChecked == true;
                rules.AutoDjBeatSyncEnabled = ChkBeatSync.IsChecked == true;
                rules.AutoDjBassCutoffEnabled = ChkBassCutoff.IsChecked == true;

                await _db.SaveRotationRulesAsync(rules);
                
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Error al guardar configuración de almeRen DJ: " + ex.Message, 
                    "Error al Guardar", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes without touching the rules or the database. Folder additions and removals made
        /// earlier were already written when they happened.
        /// </summary>
        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
