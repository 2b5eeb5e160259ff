using System.IO;
using System.Windows;
using alreTia.Models;

namespace alreTia;

/// <summary>
/// Asks how a folder enters the queue: random with the rotation rules or in order, and one track,
/// a fixed batch or the whole folder. ConfiguredItem holds the queue item once accepted.
/// </summary>
public partial class AddFolderModeDialog : Window
{
    private readonly string _folderPath;

    public PlaylistItem? ConfiguredItem { get; private set; }

    public AddFolderModeDialog(string folderPath)
    {
        InitializeComponent();
        _folderPath = folderPath;
        string name = Path.GetFileName(folderPath.TrimEnd('\\', '/'));
        TxtFolderName.Text = "📁 " + (string.IsNullOrEmpty(name) ? folderPath : name);
        TxtFolderPath.Text = folderPath;
        TxtFolderPath.ToolTip = folderPath;
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        int batch = 1;
        if (RbBatch.IsChecked == true && (!int.TryParse(TxtBatchCount.Text.Trim(), out batch) || batch < 1))
        {
            MessageBox.Show(this, "Escribe cuántos temas debe emitir el bloque (1 o más).", "Añadir carpeta", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtBatchCount.Focus();
            return;
        }

        var mode = RbFull.IsChecked == true ? FolderPlaybackMode.FullFolder
            : RbBatch.IsChecked == true ? FolderPlaybackMode.BatchCount
            : FolderPlaybackMode.SingleTrack;

        // In order, the folder is one sequential item whatever the amount; at random the amount
        // picks the item type the queue shows ("1 Tema", "N temas", "Carpeta").
        var type = RbSequential.IsChecked == true ? PlaylistItemType.FolderSequential
            : mode == FolderPlaybackMode.SingleTrack ? PlaylistItemType.FolderSingleTrack
            : mode == FolderPlaybackMode.BatchCount ? PlaylistItemType.FolderBatch
            : PlaylistItemType.FolderRandom;

        ConfiguredItem = new PlaylistItem
        {
            ItemType = type,
            TargetPath = _folderPath,
            Title = Path.GetFileName(_folderPath.TrimEnd('\\', '/')),
            Artist = "Carpeta",
            FolderMode = mode,
            BatchCount = batch
        };
        DialogResult = true;
    }
}
