/*
 * Shows an incoming link request from an allied station and records the user's answer in
 * UserChoice. Approve sets DialogResult true; reject and dismiss set it false, so callers must
 * read UserChoice to tell them apart. Closing the window any other way leaves the default Dismiss.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using alreTia.Models;

namespace alreTia
{
    public partial class LinkRequestPromptWindow : Window
    {
        public enum PromptResult
        {
            Approve,
            Reject,
            Dismiss
        }

        public AlliedStationItem Station { get; }
        public PromptResult UserChoice { get; private set; } = PromptResult.Dismiss;

        public LinkRequestPromptWindow(AlliedStationItem station, string senderRole)
        {
            InitializeComponent();
            Station = station ?? throw new ArgumentNullException(nameof(station));

            // Only the exact text "Matriz" is shown as the master role; any other value, including
            // null, is described as a repeater.
            string roleDescription = senderRole == "Matriz" 
                ? "Radio Matriz (Control Maestro)" 
                : "Radio Repetidora (Esclava)";

            TxtStationHeading.Text = $"La emisora '{station.StationName}' solicita vincularse a su red.";
            TxtStationDetails.Text = $"Sede / Frecuencia: {station.CityFrequency} • Solicitado como: {roleDescription}";

            // Optional system beep / alert sound
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        }

        private void OnApproveClick(object sender, RoutedEventArgs e)
        {
            UserChoice = PromptResult.Approve;
            DialogResult = true;
            Close();
        }

        private void OnRejectClick(object sender, RoutedEventArgs e)
        {
            UserChoice = PromptResult.Reject;
            DialogResult = false;
            Close();
        }

        private void OnDismissClick(object sender, RoutedEventArgs e)
        {
            UserChoice = PromptResult.Dismiss;
            DialogResult = false;
            Close();
        }
    }
}
