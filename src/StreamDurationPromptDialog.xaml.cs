using System;
using System.Windows;
using alreTia.Models;

namespace alreTia;

/// <summary>
/// Asks how long a live stream stays on air once queued. SelectedDurationMs is 0 for no limit:
/// the stream then plays until the next item is started by hand.
/// </summary>
public partial class StreamDurationPromptDialog : Window
{
    public double SelectedDurationMs { get; private set; }

    public StreamDurationPromptDialog(TrackItem stream)
    {
        InitializeComponent();
        TxtStreamName.Text = "🌐 " + (!string.IsNullOrWhiteSpace(stream.CustomStreamName) ? stream.CustomStreamName : stream.Title);
        TxtStreamUrl.Text = stream.FilePath;
        if (stream.DurationMs > 0) TxtMinutes.Text = Math.Round(stream.DurationMs / 60000.0).ToString();
        Loaded += (s, e) => { TxtMinutes.Focus(); TxtMinutes.SelectAll(); };
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        if (ChkUnlimited.IsChecked == true)
        {
            SelectedDurationMs = 0;
        }
        else if (double.TryParse(TxtMinutes.Text.Trim(), out double minutes) && minutes > 0)
        {
            SelectedDurationMs = minutes * 60000.0;
        }
        else
        {
            MessageBox.Show(this, "Escribe los minutos de emisión (un número mayor que 0) o marca «Sin límite».", "Duración del stream", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtMinutes.Focus();
            return;
        }
        DialogResult = true;
    }
}
