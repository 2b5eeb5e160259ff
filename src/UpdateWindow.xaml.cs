using System;
using System.Diagnostics;
using System.Windows;
using alreTia.Models;

namespace alreTia;

public partial class UpdateWindow : Window
{
    private readonly UpdateManifest _manifest;

    public UpdateWindow(UpdateManifest manifest, Version currentVersion)
    {
        InitializeComponent();
        _manifest = manifest;
        TxtNewVersion.Text = $"Nueva versión {manifest.Version} disponible";
        TxtCurrentVersion.Text = $"Tu versión: {currentVersion.Major}.{currentVersion.Minor}.{Math.Max(0, currentVersion.Build)}";
        TxtReleaseNotes.Text = manifest.ReleaseNotes;
    }

    private void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var process = new Process { StartInfo = new ProcessStartInfo(_manifest.DownloadUrl) { UseShellExecute = true } };
            process.Start();
        }
        catch { }
        Close();
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
