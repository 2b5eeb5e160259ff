using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using alreTia.Models;
using alreTia.Services;
using Microsoft.Win32;

namespace alreTia;

/// <summary>
/// Music schedule: blocks that apply a musical clock or a playlist file to the on-air queue, and
/// the clock items (folders, time announcements, breaks, jingles) of a musical clock.
/// </summary>
public partial class MusicalClockWindow : Window
{
    private readonly DatabaseService _db = DatabaseService.Instance;
    private readonly ObservableCollection<MusicBlockDisplayModel> _blocks = new();
    private readonly ObservableCollection<MusicalClockItem> _clockItems = new();

    public MusicalClockWindow()
    {
        InitializeComponent();
        DgMusicBlocks.ItemsSource = _blocks;
        DgClockItems.ItemsSource = _clockItems;
        ShowBlock(new MusicBlockDisplayModel { BlockType = ScheduleBlockType.MusicalClock });
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e) => Run(LoadAsync);

    /// <summary>
    /// Runs a UI action and reports its failure instead of letting it escape an event handler.
    /// </summary>
    private async void Run(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Error: " + ex.Message, "Pautas Musicales", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadAsync()
    {
        var blocks = await _db.GetAllCommercialBlocksAsync();
        _blocks.Clear();
        foreach (var b in blocks.Where(b => b.BlockType == ScheduleBlockType.MusicalClock || b.BlockType == ScheduleBlockType.PlaylistFile))
        {
            _blocks.Add(new MusicBlockDisplayModel
            {
                Id = b.Id, Name = b.Name, BlockType = b.BlockType, TriggerTime = b.TriggerTime, MinuteOffset = b.MinuteOffset, TargetPlaylistPath = b.TargetPlaylistPath,
                ReplaceCurrentPlaylist = b.ReplaceCurrentPlaylist, MusicalClockDefinitionJson = b.MusicalClockDefinitionJson, DaysMask = b.DaysMask, IsActive = b.IsActive
            });
        }
    }

    private static T ParseTag<T>(ComboBox combo, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>((combo.SelectedItem as ComboBoxItem)?.Tag as string, out var value) ? value : fallback;

    private static void SelectTag(ComboBox combo, string tag) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag);

    // ---------------------------------------------------------------- blocks

    private void ShowBlock(MusicBlockDisplayModel b)
    {
        TxtBlockName.Text = b.Name;
        SelectTag(CmbBlockType, b.BlockType.ToString());
        TxtBlockMinute.Text = b.MinuteOffset >= 0 ? b.MinuteOffset.ToString() : string.Empty;
        TxtBlockTime.Text = b.TriggerTime;
        foreach (var c in PnlBlockDays.Children.OfType<CheckBox>().Where(c => c.Tag != null))
            c.IsChecked = (b.DaysMask & int.Parse((string)c.Tag)) != 0;
        ChkBlockActive.IsChecked = b.IsActive;
        TxtPlaylistPath.Text = b.TargetPlaylistPath;
        ChkReplacePlaylist.IsChecked = b.ReplaceCurrentPlaylist;
        _clockItems.Clear();
        foreach (var item in MusicalClockService.Instance.ParseClockDefinition(b.MusicalClockDefinitionJson))
            _clockItems.Add(item);
    }

    private void OnBlockSelected(object sender, SelectionChangedEventArgs e)
    {
        if (DgMusicBlocks.SelectedItem is MusicBlockDisplayModel b) ShowBlock(b);
    }

    private void OnNewBlockClick(object sender, RoutedEventArgs e)
    {
        DgMusicBlocks.SelectedItem = null;
        ShowBlock(new MusicBlockDisplayModel { BlockType = ScheduleBlockType.MusicalClock });
    }

    private void OnBrowsePlaylistClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Seleccione la playlist", Filter = "Playlist (*.ebosslist)|*.ebosslist|Todos los archivos (*.*)|*.*" };
        if (dlg.ShowDialog(this) == true)
            TxtPlaylistPath.Text = dlg.FileName;
    }

    private void OnSaveBlockClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        if (string.IsNullOrWhiteSpace(TxtBlockName.Text))
        {
            MessageBox.Show(this, "Indique el nombre de la pauta.", "Datos incompletos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string time = TxtBlockTime.Text.Trim();
        var block = new CommercialBlock
        {
            Id = (DgMusicBlocks.SelectedItem as MusicBlockDisplayModel)?.Id ?? 0,
            Name = TxtBlockName.Text.Trim(),
            BlockType = ParseTag(CmbBlockType, ScheduleBlockType.MusicalClock),
            MinuteOffset = int.TryParse(TxtBlockMinute.Text.Trim(), out int minute) ? minute : -1,
            // Stored as HH:mm, the form the scheduler matches against the clock.
            TriggerTime = TimeSpan.TryParse(time, out var ts) ? ts.ToString(@"hh\:mm") : time,
            DaysMask = PnlBlockDays.Children.OfType<CheckBox>().Where(c => c.Tag != null && c.IsChecked == true).Sum(c => int.Parse((string)c.Tag)),
            IsActive = ChkBlockActive.IsChecked == true,
            TargetPlaylistPath = TxtPlaylistPath.Text.Trim(),
            ReplaceCurrentPlaylist = ChkReplacePlaylist.IsChecked == true,
            MusicalClockDefinitionJson = MusicalClockService.Instance.SerializeClockDefinition(_clockItems.ToList())
        };
        await _db.UpsertCommercialBlockAsync(block);
        await LoadAsync();
        DgMusicBlocks.SelectedItem = _blocks.FirstOrDefault(b => b.Id == block.Id);
    });

    private void OnDeleteBlockClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        if (DgMusicBlocks.SelectedItem is not MusicBlockDisplayModel b) return;
        if (MessageBox.Show(this, $"¿Eliminar la pauta '{b.Name}'?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await _db.DeleteCommercialBlockAsync(b.Id);
        await LoadAsync();
        OnNewBlockClick(sender, e);
    });

    // ---------------------------------------------------------------- clock items

    private MusicalClockItem ReadItem()
    {
        string type = (CmbItemType.SelectedItem as ComboBoxItem)?.Tag as string ?? "Folder";
        string path = TxtItemPath.Text.Trim();
        string name = TxtItemName.Text.Trim();
        return new MusicalClockItem
        {
            ItemType = type,
            FolderPath = path,
            FolderName = type == "CommercialBlock" ? string.Empty : (name.Length > 0 ? name : Path.GetFileName(path.TrimEnd('\\', '/'))),
            CommercialBlockName = type == "CommercialBlock" ? name : string.Empty,
            FolderMode = ParseTag(CmbItemMode, FolderPlaybackMode.SingleTrack),
            BatchCount = int.TryParse(TxtItemBatch.Text.Trim(), out int batch) && batch > 0 ? batch : 1,
            IsShuffle = ChkItemShuffle.IsChecked == true
        };
    }

    private void OnClockItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (DgClockItems.SelectedItem is not MusicalClockItem item) return;
        SelectTag(CmbItemType, item.ClockType switch
        {
            ClockItemType.TimeAnnouncement => "TimeAnnouncement",
            ClockItemType.CommercialBlock => "CommercialBlock",
            ClockItemType.JingleSweeper => "Jingle",
            _ => "Folder"
        });
        TxtItemName.Text = item.ItemType == "CommercialBlock" ? item.CommercialBlockName : item.FolderName;
        TxtItemPath.Text = item.FolderPath;
        SelectTag(CmbItemMode, item.FolderMode.ToString());
        TxtItemBatch.Text = item.BatchCount.ToString();
        ChkItemShuffle.IsChecked = item.IsShuffle;
    }

    private void OnBrowseItemFolderClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Seleccione la carpeta" };
        if (dlg.ShowDialog(this) == true)
            TxtItemPath.Text = dlg.FolderName;
    }

    private void OnBrowseItemFileClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Seleccione el audio", Filter = "Audio (*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma)|*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma|Todos los archivos (*.*)|*.*" };
        if (dlg.ShowDialog(this) == true)
            TxtItemPath.Text = dlg.FileName;
    }

    /// <summary>
    /// Numbers the clock items in their list order and selects the given row.
    /// </summary>
    private void Renumber(int select)
    {
        for (int i = 0; i < _clockItems.Count; i++)
            _clockItems[i].OrderIndex = i + 1;
        DgClockItems.Items.Refresh();
        DgClockItems.SelectedIndex = Math.Min(select, _clockItems.Count - 1);
    }

    private void OnAddItemClick(object sender, RoutedEventArgs e)
    {
        _clockItems.Add(ReadItem());
        Renumber(_clockItems.Count - 1);
    }

    private void OnUpdateItemClick(object sender, RoutedEventArgs e)
    {
        int i = DgClockItems.SelectedIndex;
        if (i < 0) return;
        _clockItems[i] = ReadItem();
        Renumber(i);
    }

    private void OnRemoveItemClick(object sender, RoutedEventArgs e)
    {
        int i = DgClockItems.SelectedIndex;
        if (i < 0) return;
        _clockItems.RemoveAt(i);
        Renumber(i);
    }

    private void MoveItem(int offset)
    {
        int i = DgClockItems.SelectedIndex, j = i + offset;
        if (i < 0 || j < 0 || j >= _clockItems.Count) return;
        _clockItems.Move(i, j);
        Renumber(j);
    }

    private void OnMoveItemUpClick(object sender, RoutedEventArgs e) => MoveItem(-1);

    private void OnMoveItemDownClick(object sender, RoutedEventArgs e) => MoveItem(1);
}
