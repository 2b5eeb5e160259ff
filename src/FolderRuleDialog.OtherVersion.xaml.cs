/*
 * Edits a folder separation rule in a modal window. The constructor copies any given rule into a
 * new Rule object, and LoadRuleIntoUi then pushes its values into the controls. Track separation
 * and artist separation each have a minutes box and an hours:minutes:seconds box. The change and
 * lost-focus handlers keep each pair in step, and the shared _isSyncingTime flag stops them from
 * reacting to their own writes. OnAcceptClick checks the folder path, copies the control values
 * back onto Rule and closes with DialogResult true. Cancel closes with false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using alreTia.Models;

namespace alreTia
{
    public partial class FolderRuleDialog : Window
    {
        /// <summary>
        /// Set while code writes to a minutes or time box, so that the TextChanged and LostFocus
        /// handlers ignore that write instead of triggering each other.
        /// </summary>
        private bool _isSyncingTime = false;

        /// <summary>
        /// Always a separate object from any rule passed in; read it after ShowDialog returns true
        /// to get the edited values.
        /// </summary>
        public FolderSeparationRule Rule { get; private set; }

        public FolderRuleDialog(FolderSeparationRule existingRule = null)
        {
            InitializeComponent();

            if (existingRule == null)
            {
                Rule = new FolderSeparationRule();
            }
            else
            {
                // Field-by-field copy, so edits made in the dialog do not reach existingRule.
                Rule = new FolderSeparationRule
                {
                    Id = existingRule.Id,
                    FolderPath = existingRule.FolderPath,
                    IncludeSubfolders = existingRule.IncludeSubfolders,
                    Priority = existingRule.Priority,
                    PlaybackMode = existingRule.PlaybackMode,
                    OverrideGlobalRules = existingRule.OverrideGlobalRules,
                    TrackSeparationMinutes = existingRule.TrackSeparationMinutes,
                    ArtistSeparationMinutes = existingRule.ArtistSeparationMinutes
                };
            }

            LoadRuleIntoUi(Rule);
        }

        private void LoadRuleIntoUi(FolderSeparationRule rule)
        {
            TxtFolderPath.Text = rule.FolderPath;
            ChkIncludeSubfolders.IsChecked = rule.IncludeSubfolders;

            // Select PlaybackMode
            foreach (ComboBoxItem item in CmbPlaybackMode.Items)
            {
                // Matches by comparing the enum's name with the item's Tag text; if no item
                // matches, the combo keeps its current selection.
                if (item.Tag?.ToString() == rule.PlaybackMode.ToString())
                {
                    CmbPlaybackMode.SelectedItem = item;
                    break;
                }
            }

            // Select Priority
            foreach (ComboBoxItem item in CmbFolderPriority.Items)
            {
                if (item.Tag?.ToString() == rule.Priority.ToString())
                {
                    CmbFolderPriority.SelectedItem = item;
                    break;
                }
            }

            // Custom rules overrides
            ChkOverrideGlobalRules.IsChecked = rule.OverrideGlobalRules;
            // Runs after the checkbox is set so the override panel's enabled state and opacity
            // reflect the loaded value.
            UpdateOverrideControlsState();

            // Non-positive stored values fall back to defaults: a stored 0 shows 60 track minutes
            // and 30 artist minutes.
            SetTrackMinutes(rule.TrackSeparationMinutes > 0 ? rule.TrackSeparationMinutes : 60);
            SetArtistMinutes(rule.ArtistSeparationMinutes > 0 ? rule.ArtistSeparationMinutes : 30);
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFolderDialog dialog = new OpenFolderDialog
                {
                    Title = "Seleccione la Carpeta de Música",
                    Multiselect = false
                };

                // The picker starts in the current path only if that folder exists.
                if (!string.IsNullOrWhiteSpace(TxtFolderPath.Text) && Directory.Exists(TxtFolderPath.Text))
                {
                    dialog.InitialDirectory = TxtFolderPath.Text;
                }

                if (dialog.ShowDialog(this) == true)
                {
                    TxtFolderPath.Text = dialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                // Any failure opening the picker is shown as a warning rather than escaping the
                // click handler.
                MessageBox.Show(this, "No se pudo abrir el selector de carpetas: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnOverrideCheckedChange(object sender, RoutedEventArgs e)
        {
            UpdateOverrideControlsState();
        }

        private void UpdateOverrideControlsState()
        {
            // Skips the update while the panel field is still null.
            if (BdOverrideControls == null) return;

            // Unchecked and indeterminate both count as not overriding; when disabled, the panel
            // is dimmed to 0.45 opacity.
            bool isOverride = ChkOverrideGlobalRules.IsChecked == true;
            BdOverrideControls.IsEnabled = isOverride;
            BdOverrideControls.Opacity = isOverride ? 1.0 : 0.45;
        }

        private void SetTrackMinutes(int minutes)
        {
            // Raising the flag stops OnTrackMinutesChanged from reacting to the text set below;
            // the finally block clears it even if formatting throws.
            _isSyncingTime = true;
            try
            {
                TxtTrackMinutes.Text = minutes.ToString();
                TimeSpan ts = TimeSpan.FromMinutes(minutes);
                // Hours come from TotalHours, so values of a day or more are not wrapped: 90
                // minutes gives 01:30:00 and 1500 minutes gives 25:00:00.
                TxtTrackTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            finally
            {
                _isSyncingTime = false;
            }
        }

        private void SetArtistMinutes(int minutes)
        {
            // Same flag handling and formatting as SetTrackMinutes, applied to the artist pair.
            _isSyncingTime = true;
            try
            {
                TxtArtistMinutes.Text = minutes.ToString();
                TimeSpan ts = TimeSpan.FromMinutes(minutes);
                TxtArtistTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            finally
            {
                _isSyncingTime = false;
            }
        }

        private void OnTrackMinutesChanged(object sender, TextChangedEventArgs e)
        {
            if (_isSyncingTime) return;

            // Only non-negative integers update the time box; any other text leaves the time box
            // showing its last value.
            if (int.TryParse(TxtTrackMinutes.Text.Trim(), out int mins) && mins >= 0)
            {
                _isSyncingTime = true;
                try
                {
                    TimeSpan ts = TimeSpan.FromMinutes(mins);
                    TxtTrackTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally
                {
                    _isSyncingTime = false;
                }
            }
        }

        private void OnTrackTimeLostFocus(object sender, RoutedEventArgs e)
        {
            if (_isSyncingTime) return;

            // TimeSpan.TryParse reads "1:30" as one hour thirty minutes. The result is rounded to
            // whole minutes with Math.Round's default to-even rule, so 0:00:45 becomes 1 and
            // 0:00:30 becomes 0.
            if (TimeSpan.TryParse(TxtTrackTime.Text.Trim(), out TimeSpan ts))
            {
                _isSyncingTime = true;
                try
                {
                    int totalMins = (int)Math.Round(ts.TotalMinutes);
                    TxtTrackMinutes.Text = totalMins.ToString();
                    // Rewrites the time box in HH:MM:SS form and keeps any seconds typed, while
                    // the minutes box holds the rounded value.
                    TxtTrackTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally
                {
                    _isSyncingTime = false;
                }
            }
            else
            {
                // Revert formatting
                if (int.TryParse(TxtTrackMinutes.Text.Trim(), out int mins))
                    SetTrackMinutes(mins);
            }
        }

        private void OnArtistMinutesChanged(object sender, TextChangedEventArgs e)
        {
            if (_isSyncingTime) return;

            // Same rule as the track minutes handler, applied to the artist boxes.
            if (int.TryParse(TxtArtistMinutes.Text.Trim(), out int mins) && mins >= 0)
            {
                _isSyncingTime = true;
                try
                {
                    TimeSpan ts = TimeSpan.FromMinutes(mins);
                    TxtArtistTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally
                {
                    _isSyncingTime = false;
                }
            }
        }

        private void OnArtistTimeLostFocus(object sender, RoutedEventArgs e)
        {
            if (_isSyncingTime) return;

            // Same parsing and rounding as OnTrackTimeLostFocus, applied to the artist boxes.
            if (TimeSpan.TryParse(TxtArtistTime.Text.Trim(), out TimeSpan ts))
            {
                _isSyncingTime = true;
                try
                {
                    int totalMins = (int)Math.Round(ts.TotalMinutes);
                    TxtArtistMinutes.Text = totalMins.ToString();
                    TxtArtistTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally
                {
                    _isSyncingTime = false;
                }
            }
            else
            {
                // Revert formatting
                if (int.TryParse(TxtArtistMinutes.Text.Trim(), out int mins))
                    SetArtistMinutes(mins);
            }
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            string folder = TxtFolderPath.Text.Trim();
            // Empty and whitespace-only paths are rejected; whether the folder exists is not
            // checked here.
            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show(this, "Debe seleccionar o escribir una ruta de carpeta válida.", "Validación de Carpeta", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtFolderPath.Focus();
                return;
            }

            Rule.FolderPath = folder;
            Rule.IncludeSubfolders = ChkIncludeSubfolders.IsChecked == true;

            // If nothing is selected or the Tag does not parse as an enum name, Rule keeps its
            // loaded mode; the same applies to priority below.
            if (CmbPlaybackMode.SelectedItem is ComboBoxItem pmItem)
            {
                if (Enum.TryParse<DeckPlaybackMode>(pmItem.Tag?.ToString(), out var pm))
                    Rule.PlaybackMode = pm;
            }

            if (CmbFolderPriority.SelectedItem is ComboBoxItem prItem)
            {
                if (Enum.TryParse<FolderPriority>(prItem.Tag?.ToString(), out var prio))
                    Rule.Priority = prio;
            }

            Rule.OverrideGlobalRules = ChkOverrideGlobalRules.IsChecked == true;

            // Negative numbers are clamped to 0, and unparseable text leaves the loaded value on
            // Rule.
            if (int.TryParse(TxtTrackMinutes.Text.Trim(), out int tm))
                Rule.TrackSeparationMinutes = Math.Max(0, tm);

            if (int.TryParse(TxtArtistMinutes.Text.Trim(), out int am))
                Rule.ArtistSeparationMinutes = Math.Max(0, am);

            // Setting DialogResult on a window opened with ShowDialog hands this value back as
            // ShowDialog's return.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Rule keeps its loaded values, because control values are copied onto it only in
            // OnAcceptClick.
            DialogResult = false;
            Close();
        }
    }
}
