using System.Windows;

namespace alreTia;

public partial class DspTrialExpiredDialog : Window
{
    public DspTrialExpiredDialog()
    {
        InitializeComponent();
    }

    private void OnActivateLicenseClick(object sender, RoutedEventArgs e)
    {
        var settings = new SettingsWindow("license");
        // The settings window takes this dialog's owner rather than this dialog, so it stays tied
        // to the parent window after this one closes.
        settings.Owner = Owner;
        // Closing first lets the modal settings window replace this dialog instead of stacking on
        // it.
        Close();
        settings.ShowDialog();
    }

    private void OnGetProClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.vendor.example",
                UseShellExecute = true,
            });
        }
        catch { }
        // Failures to start the browser are swallowed above, so the dialog closes either way.
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
