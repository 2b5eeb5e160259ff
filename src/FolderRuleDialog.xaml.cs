/*
 * Edits a folder separation rule in a modal dialog, working on a private copy so the caller's rule
 * stays untouched unless the user accepts. The constructor builds that copy and loads it into the
 * controls, and accept validates the path and writes the controls back into Rule before closing
 * with DialogResult true. Each separation value is shown twice, as a minutes box and an hh:mm:ss
 * box. The two boxes sync through handlers that share the _isSyncingTime flag, so one box's update
 * does not trigger the other's handler.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using alreTia.Models;
using Microsoft.Win32;

namespace alreTia
{
    public partial class FolderRuleDialog : Window
    {
        /// <summary>
        /// The callers read this after ShowDialog returns true; it is a new instance even when an
        /// existing rule was passed in.
        /// </summary>
        public FolderSeparationRule Rule { get; private set; }
        /// <summary>
        /// Raised while code writes into a minutes or time box so the TextChanged and LostFocus
        /// handlers return at once instead of echoing the change back.
        /// </summary>
        private bool _isSyncingTime = false;

        public FolderRuleDialog(FolderSeparationRule? existingRule = null)
        {
            InitializeComponent();
            if (existingRule == null)
            {
                Rule = new FolderSeparationRule();
            }
            else
            {
                // Clonar propiedades para evitar modificaciones accidentales en la regla original si se cancela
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
            // Combo items are matched by their Tag text against the enum's ToString, so each Tag
            // must equal an enum member name exactly; if no item matches, the combo keeps its
            // current selection.
            TxtFolderPath.Text = rule.FolderPath;
            ChkIncludeSubfolders.IsChecked = rule.IncludeSubfolders;
            
            // Seleccionar PlaybackMode
            foreach (ComboBoxItem item in CmbPlaybackMode.Items)
            {
                string? tag = item.Tag?.ToString();
                if (tag != null && tag == rule.PlaybackMode.ToString())
                {
                    CmbPlaybackMode.SelectedItem = item;
                    break;
                }
            }

            // Seleccionar Folder Priority
            foreach (ComboBoxItem item in CmbFolderPriority.Items)
            {
                string? tag = item.Tag?.ToString();
                if (tag != null && tag == rule.Priority.ToString())
                {
                    CmbFolderPriority.SelectedItem = item;
                    break;
                }
            }

            // Estado de checkbox de control propio
            ChkOverrideGlobalRules.IsChecked = rule.OverrideGlobalRules;
            // The override controls must be enabled or dimmed to match the checkbox as soon as the
            // dialog opens.
            UpdateOverrideControlsState();

            // Valores de minutos y sincronizar relojes
            SetTrackMinutes(rule.TrackSeparationMinutes > 0 ? rule.TrackSeparationMinutes : 60);
            // Zero or negative stored values are shown as the defaults of 60 and 30 minutes, so a
            // rule saved with 0 reopens showing 60 and 30, and is saved with those values if
            // accepted unchanged.
            SetArtistMinutes(rule.ArtistSeparationMinutes > 0 ? rule.ArtistSeparationMinutes : 30);
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "Seleccione la Carpeta de Música",
                    Multiselect = false
                };

                // The picker only starts in the typed folder when that folder exists; otherwise it
                // uses its own default location.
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
                // Any failure opening the picker is reported as a warning, and the path box keeps
                // its text.
                MessageBox.Show(this, "No se pudo abrir el selector de carpetas: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnOverrideCheckedChange(object sender, RoutedEventArgs e)
        {
            UpdateOverrideControlsState();
        }

        private void UpdateOverrideControlsState()
        {
            // Returns early while the border field is still null, which lets this run before that
            // named element has been assigned.
            if (BdOverrideControls == null) return;
            bool isChecked = ChkOverrideGlobalRules.IsChecked ?? false;
            BdOverrideControls.IsEnabled = isChecked;
            // Disabled controls are also faded to 45% opacity so the disabled state is visible.
            BdOverrideControls.Opacity = isChecked ? 1.0 : 0.45;
        }

        private void SetTrackMinutes(int minutes)
        {
            // Writing the minutes box fires OnTrackMinutesChanged, which the flag turns into a
            // no-op; the time box is filled here directly. For example, 90 gives "01:30:00", and
            // 1500 gives "25:00:00" because whole hours are not wrapped into days.
            _isSyncingTime = true;
            try
            {
                TxtTrackMinutes.Text = minutes.ToString();
                TimeSpan ts = TimeSpan.FromMinutes(minutes);
                TxtTrackTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            finally { _isSyncingTime = false; }
        }

        private void SetArtistMinutes(int minutes)
        {
            _isSyncingTime = true;
            try
            {
                TxtArtistMinutes.Text = minutes.ToString();
                TimeSpan ts = TimeSpan.FromMinutes(minutes);
                TxtArtistTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            finally { _isSyncingTime = false; }
        }

        private void OnTrackMinutesChanged(object sender, TextChangedEventArgs e)
        {
            if (_isSyncingTime) return;
            // Only non-negative integers update the time box; while the text is empty or invalid,
            // the time box keeps its last value.
            if (int.TryParse(TxtTrackMinutes.Text.Trim(), out int minutes) && minutes >= 0)
            {
                _isSyncingTime = true;
                try
                {
                    TimeSpan ts = TimeSpan.FromMinutes(minutes);
                    TxtTrackTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally { _isSyncingTime = false; }
            }
        }

        private void OnTrackTimeLostFocus(object sender, RoutedEventArgs e)
        {
            if (_isSyncingTime) return;
            // TimeSpan.TryParse reads a bare number as days, so "2" becomes 2880 minutes. Seconds
            // are rounded to the nearest minute with banker's rounding: "01:30:40" gives 91, and
            // "01:30:30" gives 90.
            if (TimeSpan.TryParse(TxtTrackTime.Text.Trim(), out TimeSpan ts))
            {
                _isSyncingTime = true;
                try
                {
                    int totalMinutes = (int)Math.Round(ts.TotalMinutes);
                    TxtTrackMinutes.Text = totalMinutes.ToString();
                    // The time box is rewritten in the hh:mm:ss form but keeps the typed seconds,
                    // so it can show seconds that the minutes box has rounded away.
                    TxtTrackTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally { _isSyncingTime = false; }
            }
            else
            {
                // Restaurar desde minutos si es inválido
                if (int.TryParse(TxtTrackMinutes.Text.Trim(), out int m))
                    SetTrackMinutes(m);
            }
        }

        /// <summary>
        /// Same as the track version, for the artist boxes.
        /// </summary>
        private void OnArtistMinutesChanged(object sender, TextChangedEventArgs e)
        {
            if (_isSyncingTime) return;
            if (int.TryParse(TxtArtistMinutes.Text.Trim(), out int minutes) && minutes >= 0)
            {
                _isSyncingTime = true;
                try
                {
                    TimeSpan ts = TimeSpan.FromMinutes(minutes);
                    TxtArtistTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally { _isSyncingTime = false; }
            }
        }

        /// <summary>
        /// Same parsing, rounding and restore rules as OnTrackTimeLostFocus.
        /// </summary>
        private void OnArtistTimeLostFocus(object sender, RoutedEventArgs e)
        {
            if (_isSyncingTime) return;
            if (TimeSpan.TryParse(TxtArtistTime.Text.Trim(), out TimeSpan ts))
            {
                _isSyncingTime = true;
                try
                {
                    int totalMinutes = (int)Math.Round(ts.TotalMinutes);
                    TxtArtistMinutes.Text = totalMinutes.ToString();
                    TxtArtistTime.Text = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                }
                finally { _isSyncingTime = false; }
            }
            else
            {
                if (int.TryParse(TxtArtistMinutes.Text.Trim(), out int m))
                    SetArtistMinutes(m);
            }
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            string path = TxtFolderPath.Text.Trim();
            // An empty path keeps the dialog open with the focus on the path box. The folder is
            // not checked for existence.
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(this, "Debe seleccionar o escribir una ruta de carpeta válida.", "Validación de Carpeta", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtFolderPath.Focus();
                return;
            }

            Rule.FolderPath = path;
            Rule.IncludeSubfolders = ChkIncludeSubfolders.IsChecked ?? false;

            // Playback Mode
            if (CmbPlaybackMode.SelectedItem is ComboBoxItem selPlayback)
            {
                string? playbackVal = selPlayback.Tag?.ToString();
                // If nothing is selected or the Tag is not a valid member name, Rule keeps the
                // mode copied from the original or the default.
                if (Enum.TryParse<DeckPlaybackMode>(playbackVal, out var playbackMode))
                    Rule.PlaybackMode = playbackMode;
            }

            // Folder Priority
            if (CmbFolderPriority.SelectedItem is ComboBoxItem selPrio)
            {
                string? prioVal = selPrio.Tag?.ToString();
                if (Enum.TryParse<FolderPriority>(prioVal, out var priority))
                    Rule.Priority = priority;
            }

            Rule.OverrideGlobalRules = ChkOverrideGlobalRules.IsChecked ?? false;

            // Unparseable minutes leave the previous value in place. Negative minutes are clamped
            // to 0, and a 0 is later shown as the default when the dialog reopens.
            if (int.TryParse(TxtTrackMinutes.Text.Trim(), out int tMinutes))
                Rule.TrackSeparationMinutes = Math.Max(0, tMinutes);

            if (int.TryParse(TxtArtistMinutes.Text.Trim(), out int aMinutes))
                Rule.ArtistSeparationMinutes = Math.Max(0, aMinutes);

            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
