/*
 * Edits commercial spots and commercial-type breaks, plans the ordered items of one break, and
 * previews what that break resolves to today. LoadAsync reads spots and blocks from the database
 * into observable collections that the grids and pickers are bound to. Every save or delete writes
 * through DatabaseService and then reloads. The plan tab edits _planItems, which matches
 * _assignments row for row: each edit renumbers the whole list, saves it and reads it back. Every
 * asynchronous handler goes through Run, so its errors appear as a message box rather than
 * escaping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using alreTia.Models;
using alreTia.Services;
using Microsoft.Win32;

namespace alreTia;

/// <summary>
/// Commercial traffic: spots under contract, the breaks (blocks) they air in, each block's
/// assignments with the break it resolves to today, and the media-plan exports.
/// </summary>
public partial class CommercialTrafficWindow : Window
{
    /// <summary>
    /// Shared database instance; every load and save in this window goes through it.
    /// </summary>
    private readonly DatabaseService _db = DatabaseService.Instance;
    private readonly ObservableCollection<SpotDisplayModel> _spots = new();
    private readonly ObservableCollection<BlockDisplayModel> _blocks = new();
    private readonly ObservableCollection<AssignmentDisplayModel> _assignments = new();
    private readonly ObservableCollection<ResolvedDisplayModel> _resolved = new();
    /// <summary>
    /// Model objects of the selected block's plan, in air order. Row i of DgAssignments shows item
    /// i, which MoveAssignment and OnRemoveAssignmentClick rely on. Replaced with fresh objects on
    /// each LoadPlanAsync.
    /// </summary>
    private List<CommercialBlockAssignment> _planItems = new();

    public CommercialTrafficWindow()
    {
        InitializeComponent();
        DgSpots.ItemsSource = _spots;
        // The same spot collection feeds the grid and the plan's spot picker, so both change
        // together on every reload.
        CmbPlanSpot.ItemsSource = _spots;
        DgBlocks.ItemsSource = _blocks;
        CmbPlanBlock.ItemsSource = _blocks;
        DgAssignments.ItemsSource = _assignments;
        DgResolved.ItemsSource = _resolved;
        // Starts with an empty form; the data only arrives later, from OnWindowLoaded.
        ShowSpot(new CommercialSpot());
        // MinuteOffset -1 shows as an empty minute box, and 127 has the low seven bits set, so
        // every day box whose Tag is one of those bits starts checked.
        ShowBlock(new BlockDisplayModel { MinuteOffset = -1, DaysMask = 127, IsActive = true });
    }

    /// <summary>
    /// Brings the block planning (assignments and resolved break) to the front.
    /// </summary>
    public void ShowPlanView() => TabMain.SelectedItem = TabPlan;

    private void OnWindowLoaded(object sender, RoutedEventArgs e) => Run(LoadAsync);

    /// <summary>
    /// Runs a UI action and reports its failure instead of letting it escape an event handler.
    /// </summary>
    private async void Run(Func<Task> work)
    {
        try
        {
            // Awaiting inside the try catches both a synchronous throw and a failed task. Because
            // Run is async void and nothing can await it, this is the only place these errors
            // surface.
            await work();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Error: " + ex.Message, "Tráfico Comercial", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadAsync()
    {
        // Both lists are read before anything is cleared, so a failing read leaves the grids as
        // they were.
        var spots = await _db.GetAllCommercialSpotsAsync();
        var blocks = await _db.GetAllCommercialBlocksAsync();
        // The plan's block is remembered by Id before _blocks is cleared, because clearing the
        // bound collection drops the combo box's selection.
        long planBlockId = (CmbPlanBlock.SelectedItem as BlockDisplayModel)?.Id ?? 0;

        _spots.Clear();
        foreach (var s in spots)
        {
            _spots.Add(new SpotDisplayModel
            {
                Id = s.Id, ClientName = s.ClientName, CampaignTitle = s.CampaignTitle, CategoryRubro = s.CategoryRubro, FilePath = s.FilePath,
                DurationMs = s.DurationMs, StartDateUtc = s.StartDateUtc, EndDateUtc = s.EndDateUtc, DaysMask = s.DaysMask, Priority = s.Priority, IsActive = s.IsActive
            });
        }

        _blocks.Clear();
        // Only blocks of the commercial type are listed; other schedule block types stay out of
        // this window.
        foreach (var b in blocks.Where(b => b.BlockType == ScheduleBlockType.CommercialSpots))
        {
            _blocks.Add(new BlockDisplayModel
            {
                Id = b.Id, Name = b.Name, MinuteOffset = b.MinuteOffset, TriggerTime = b.TriggerTime, TargetPlaylistPath = b.TargetPlaylistPath,
                ReplaceCurrentPlaylist = b.ReplaceCurrentPlaylist, Behavior = b.Behavior, FadeOutMs = b.FadeOutMs, MaxDurationSeconds = b.MaxDurationSeconds,
                DaysMask = b.DaysMask, IsActive = b.IsActive, BlockType = b.BlockType, MusicalClockDefinitionJson = b.MusicalClockDefinitionJson
            });
        }

        // The category being typed is saved here and written back after the suggestion list is
        // replaced, so replacing the list does not lose it.
        string rubro = CmbSpotRubro.Text;
        // Suggestions are the station's configured categories plus every category already used by
        // a spot. Blanks are dropped, duplicates are merged ignoring case, and the result is
        // sorted, so "Banca" and "banca" appear only once.
        CmbSpotRubro.ItemsSource = AppStationSettings.GetCommercialCategories().Concat(spots.Select(s => s.CategoryRubro))
            .Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(r => r).ToList();
        CmbSpotRubro.Text = rubro;

        // Restores the remembered block, or falls back to the first one; a changed selection
        // raises OnPlanBlockChanged, which loads the plan. With no blocks the selection is null
        // and the plan empties.
        CmbPlanBlock.SelectedItem = _blocks.FirstOrDefault(b => b.Id == planBlockId) ?? _blocks.FirstOrDefault();
    }

    // ---------------------------------------------------------------- shared form helpers

    private static int ReadDays(Panel days) => days.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Sum(c => int.Parse((string)c.Tag));

    /// <summary>
    /// The inverse of ReadDays, which adds up the numeric Tags of the checked boxes (0 when none is
    /// checked). Here a box is checked when its Tag shares any bit with the mask: mask 5 checks the
    /// boxes tagged 1 and 4 and clears the box tagged 2.
    /// </summary>
    private static void ShowDays(Panel days, int mask)
    {
        foreach (var c in days.Children.OfType<CheckBox>())
            c.IsChecked = (mask & int.Parse((string)c.Tag)) != 0;
    }

    private bool Confirm(string question) => MessageBox.Show(this, question, "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    // ---------------------------------------------------------------- spots

    private void ShowSpot(CommercialSpot s)
    {
        TxtSpotClient.Text = s.ClientName;
        TxtSpotCampaign.Text = s.CampaignTitle;
        CmbSpotRubro.Text = s.CategoryRubro;
        TxtSpotFile.Text = s.FilePath;
        // Stored UTC instants are shown as local calendar days, and saving converts them back, so
        // a saved contract reappears on the same dates.
        DpSpotStart.SelectedDate = s.StartDateUtc.ToLocalTime().Date;
        DpSpotEnd.SelectedDate = s.EndDateUtc.ToLocalTime().Date;
        ShowDays(PnlSpotDays, s.DaysMask);
        TxtSpotPriority.Text = s.Priority.ToString();
        ChkSpotActive.IsChecked = s.IsActive;
    }

    private void OnSpotSelected(object sender, SelectionChangedEventArgs e)
    {
        // Reuses ShowSpot by copying the row into a fresh CommercialSpot. A null selection, as
        // during a reload, leaves the form untouched.
        if (DgSpots.SelectedItem is SpotDisplayModel s)
        {
            ShowSpot(new CommercialSpot
            {
                ClientName = s.ClientName, CampaignTitle = s.CampaignTitle, CategoryRubro = s.CategoryRubro, FilePath = s.FilePath,
                StartDateUtc = s.StartDateUtc, EndDateUtc = s.EndDateUtc, DaysMask = s.DaysMask, Priority = s.Priority, IsActive = s.IsActive
            });
        }
    }

    private void OnNewSpotClick(object sender, RoutedEventArgs e)
    {
        // With no row selected, the next save computes Id 0 and so inserts a new spot.
        DgSpots.SelectedItem = null;
        ShowSpot(new CommercialSpot());
    }

    private void OnBrowseSpotFileClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Seleccione el audio de la cuña", Filter = "Audio (*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma)|*.mp3;*.wav;*.aac;*.m4a;*.flac;*.ogg;*.wma|Todos los archivos (*.*)|*.*" };
        if (dlg.ShowDialog(this) == true)
            TxtSpotFile.Text = dlg.FileName;
    }

    private void OnAddCategoryClick(object sender, RoutedEventArgs e)
    {
        var dlg = new AddCategoryDialog { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            AppStationSettings.AddCommercialCategory(dlg.CategoryName);
            // The new name is added to the current suggestions instead of reloading them all; a
            // name matching an existing one in any letter case is dropped.
            CmbSpotRubro.ItemsSource = ((IEnumerable<string>)CmbSpotRubro.ItemsSource ?? Enumerable.Empty<string>()).Append(dlg.CategoryName)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(r => r).ToList();
            CmbSpotRubro.Text = dlg.CategoryName;
        }
    }

    private void OnSaveSpotClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        string path = TxtSpotFile.Text.Trim();
        // Only the client and the file are required; every other field falls back to a default
        // below.
        if (string.IsNullOrWhiteSpace(TxtSpotClient.Text) || path.Length == 0)
        {
            MessageBox.Show(this, "Indique el cliente y el archivo de audio de la cuña.", "Datos incompletos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Id is 0 for a new spot, else the selected row's Id. The duration is read from the audio
        // file at save time. AddDays(1).AddTicks(-1) lands on 23:59:59.9999999 of the last day, so
        // picking the same day twice covers that whole day. An unparsable priority becomes 0.
        var spot = new CommercialSpot
        {
            Id = (DgSpots.SelectedItem as SpotDisplayModel)?.Id ?? 0,
            ClientName = TxtSpotClient.Text.Trim(),
            CampaignTitle = TxtSpotCampaign.Text.Trim(),
            CategoryRubro = CmbSpotRubro.Text.Trim(),
            FilePath = path,
            DurationMs = AudioMetadataHelper.GetAudioDurationMs(path),
            // The contract runs from the start of the first day to the end of the last, local time.
            StartDateUtc = (DpSpotStart.SelectedDate ?? DateTime.Today).ToUniversalTime(),
            EndDateUtc = (DpSpotEnd.SelectedDate ?? DateTime.Today).AddDays(1).AddTicks(-1).ToUniversalTime(),
            DaysMask = ReadDays(PnlSpotDays),
            Priority = int.TryParse(TxtSpotPriority.Text.Trim(), out int priority) ? priority : 0,
            IsActive = ChkSpotActive.IsChecked == true
        };
        // After saving, the lists are reloaded and the spot is selected again by its Id, which
        // refills the form through OnSpotSelected.
        await _db.UpsertCommercialSpotAsync(spot);
        await LoadAsync();
        DgSpots.SelectedItem = _spots.FirstOrDefault(s => s.Id == spot.Id);
    });

    private void OnDeleteSpotClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        // Nothing happens without a selected row, or when the operator declines.
        if (DgSpots.SelectedItem is not SpotDisplayModel s || !Confirm($"¿Eliminar la cuña '{s.ClientName} - {s.CampaignTitle}' y quitarla de todas las tandas?")) return;
        await _db.DeleteCommercialSpotAsync(s.Id);
        await LoadAsync();
        // The form is reset because the deleted row no longer exists.
        ShowSpot(new CommercialSpot());
    });

    // ---------------------------------------------------------------- blocks

    private void ShowBlock(BlockDisplayModel b)
    {
        TxtBlockName.Text = b.Name;
        // A negative offset means no minute is set and shows as an empty box.
        TxtBlockMinute.Text = b.MinuteOffset >= 0 ? b.MinuteOffset.ToString() : string.Empty;
        TxtBlockTime.Text = b.TriggerTime;
        ShowDays(PnlBlockDays, b.DaysMask);
        // The behavior item is found by a Tag equal to the enum name; with no match, nothing is
        // selected.
        CmbBlockBehavior.SelectedItem = CmbBlockBehavior.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == b.Behavior.ToString());
        TxtBlockFade.Text = b.FadeOutMs.ToString();
        TxtBlockMax.Text = b.MaxDurationSeconds.ToString();
        ChkBlockActive.IsChecked = b.IsActive;
    }

    private void OnBlockSelected(object sender, SelectionChangedEventArgs e)
    {
        if (DgBlocks.SelectedItem is BlockDisplayModel b) ShowBlock(b);
    }

    private void OnNewBlockClick(object sender, RoutedEventArgs e)
    {
        DgBlocks.SelectedItem = null;
        ShowBlock(new BlockDisplayModel { MinuteOffset = -1, DaysMask = 127, IsActive = true });
    }

    private void OnSaveBlockClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        if (string.IsNullOrWhiteSpace(TxtBlockName.Text))
        {
            MessageBox.Show(this, "Indique el nombre de la tanda.", "Datos incompletos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // TargetPlaylistPath and ReplaceCurrentPlaylist have no fields in this form, so they are
        // carried over from the selected block. A new block gets an empty path and true.
        var selected = DgBlocks.SelectedItem as BlockDisplayModel;
        string time = TxtBlockTime.Text.Trim();
        // An empty or non-numeric minute box stores -1, the value ShowBlock displays as empty. A
        // time typed as 7:30 is stored as 07:30, while text that does not parse is kept as typed.
        // Unparsable fade and maximum fields store 0, and a missing behavior falls back to
        // WaitForSongEnd.
        var block = new CommercialBlock
        {
            Id = selected?.Id ?? 0,
            Name = TxtBlockName.Text.Trim(),
            MinuteOffset = int.TryParse(TxtBlockMinute.Text.Trim(), out int minute) ? minute : -1,
            // Stored as HH:mm, the form the scheduler matches against the clock.
            TriggerTime = TimeSpan.TryParse(time, out var ts) ? ts.ToString(@"hh\:mm") : time,
            DaysMask = ReadDays(PnlBlockDays),
            IsActive = ChkBlockActive.IsChecked == true,
            BlockType = ScheduleBlockType.CommercialSpots,
            Behavior = Enum.TryParse<CommercialBlockBehavior>((CmbBlockBehavior.SelectedItem as ComboBoxItem)?.Tag as string, out var behavior) ? behavior : CommercialBlockBehavior.WaitForSongEnd,
            FadeOutMs = int.TryParse(TxtBlockFade.Text.Trim(), out int fade) ? fade : 0,
            MaxDurationSeconds = int.TryParse(TxtBlockMax.Text.Trim(), out int max) ? max : 0,
            TargetPlaylistPath = selected?.TargetPlaylistPath ?? string.Empty,
            ReplaceCurrentPlaylist = selected?.ReplaceCurrentPlaylist ?? true
        };
        await _db.UpsertCommercialBlockAsync(block);
        await LoadAsync();
        // Reselects the saved block by Id once the list is rebuilt.
        DgBlocks.SelectedItem = _blocks.FirstOrDefault(b => b.Id == block.Id);
    });

    private void OnDeleteBlockClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        if (DgBlocks.SelectedItem is not BlockDisplayModel b || !Confirm($"¿Eliminar la tanda '{b.Name}' con todas sus asignaciones?")) return;
        await _db.DeleteCommercialBlockAsync(b.Id);
        await LoadAsync();
        // Reuses the new-block handler to clear the selection and reset the form.
        OnNewBlockClick(sender, e);
    });

    // ---------------------------------------------------------------- plan: assignments and resolved break

    private void OnPlanBlockChanged(object sender, SelectionChangedEventArgs e) => Run(LoadPlanAsync);

    private async Task LoadPlanAsync()
    {
        // A null block, as while the block list is being rebuilt, loads nothing and empties the
        // plan.
        var block = CmbPlanBlock.SelectedItem as BlockDisplayModel;
        // Assignments are the stored list, while spots are what ResolveBlockSpotsAsync makes of
        // that block, so the two lists need not match one to one.
        var items = block == null ? new List<CommercialBlockAssignment>() : await _db.GetBlockAssignmentsAsync(block.Id);
        var spots = block == null ? new List<CommercialSpot>() : await CommercialTrafficService.Instance.ResolveBlockSpotsAsync(block.Id);
        // Selection changes reload the plan while an earlier load may still be running; only the
        // load of the block still selected is shown.
        if (CmbPlanBlock.SelectedItem != block) return;

        // The model list is replaced by the fresh copy, so later edits start from what the
        // database holds.
        _planItems = items;
        _assignments.Clear();
        foreach (var a in items)
        {
            _assignments.Add(new AssignmentDisplayModel
            {
                Id = a.Id, BlockId = a.BlockId, SpotId = a.SpotId, ItemType = a.ItemType, CustomTitle = a.CustomTitle,
                OrderIndex = a.OrderIndex, FixedPosition = a.FixedPosition, Spot = a.Spot
            });
        }

        _resolved.Clear();
        string previousRubro = string.Empty;
        foreach (var s in spots)
        {
            // The category is trimmed and null becomes empty, so the comparison below sees
            // consistent text.
            string rubro = (s.CategoryRubro ?? string.Empty).Trim();
            // Order is 1-based because the list was just cleared. Two marker file paths become
            // hour and jingle labels instead of a client name. A row is flagged when its category
            // equals the previous row's, ignoring case: "Banca" followed by "BANCA" flags the
            // second row, while an empty category is never flagged.
            _resolved.Add(new ResolvedDisplayModel
            {
                Order = _resolved.Count + 1,
                Client = s.FilePath == "[TIME_ANNOUNCEMENT]" ? "⏰ Hora" : s.FilePath == "[JINGLE_SWEEPER]" ? "⚡ Jingle" : s.ClientName,
                Campaign = s.CampaignTitle,
                Rubro = rubro,
                Duration = s.FormattedDuration,
                SeparationNote = rubro.Length > 0 && string.Equals(rubro, previousRubro, StringComparison.OrdinalIgnoreCase) ? "⚠ Mismo rubro que la anterior" : string.Empty
            });
            // Updated on every row, so only adjacent rows are compared.
            previousRubro = rubro;
        }
        // Counts every resolved item and sums their DurationMs; three spots of 30000 ms each show
        // 3 elemento(s) and 01:30.
        TxtPlanTotal.Text = block == null ? string.Empty : $"{spots.Count} elemento(s) al aire hoy, {TimeSpan.FromMilliseconds(spots.Sum(s => s.DurationMs)):mm\\:ss}";
    }

    /// <summary>
    /// Stores the edited assignment list of the selected block in its current order.
    /// </summary>
    private async Task SavePlanAsync(int selectIndex)
    {
        // Without a selected block nothing is saved, and _planItems stays as edited.
        if (CmbPlanBlock.SelectedItem is not BlockDisplayModel block) return;
        // OrderIndex is rewritten 1-based from list position, so swaps and removals are stored as
        // the new order.
        for (int i = 0; i < _planItems.Count; i++)
            _planItems[i].OrderIndex = i + 1;
        // The whole list of the block is written in one call.
        await _db.SaveBlockAssignmentsAsync(block.Id, _planItems);
        await LoadPlanAsync();
        // Selects the requested row, clamped to the last one. Removing the third of three rows
        // selects index 1, and an empty plan gives -1, which clears the selection.
        DgAssignments.SelectedIndex = Math.Min(selectIndex, _assignments.Count - 1);
    }

    private void AddAssignment(CommercialBlockAssignment a) => Run(async () =>
    {
        // The block is checked before _planItems is touched, so an item is never added with
        // nowhere to save it.
        if (CmbPlanBlock.SelectedItem is not BlockDisplayModel)
        {
            MessageBox.Show(this, "Seleccione primero una tanda.", "Plan de Tandas", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The fixed position is the position combo's Tag parsed as FixedPositionType; an
        // unparsable or missing Tag means Rotative.
        a.FixedPosition = Enum.TryParse<FixedPositionType>((CmbPlanPosition.SelectedItem as ComboBoxItem)?.Tag as string, out var position) ? position : FixedPositionType.Rotative;
        _planItems.Add(a);
        // The item is appended at the end and is selected once saved.
        await SavePlanAsync(_planItems.Count - 1);
    });

    private void OnAddAssignmentSpotClick(object sender, RoutedEventArgs e)
    {
        // Nothing is added when no spot is picked.
        if (CmbPlanSpot.SelectedItem is SpotDisplayModel spot)
            AddAssignment(new CommercialBlockAssignment { SpotId = spot.Id });
    }

    private void OnAddTimeAnnouncementClick(object sender, RoutedEventArgs e) =>
        AddAssignment(new CommercialBlockAssignment { ItemType = "TimeAnnouncement", CustomTitle = "Locución de la Hora" });

    private void OnAddJingleClick(object sender, RoutedEventArgs e) =>
        AddAssignment(new CommercialBlockAssignment { ItemType = "Jingle", CustomTitle = "Jingle / Cortina" });

    private void MoveAssignment(int offset) => Run(async () =>
    {
        // The grid index doubles as the _planItems index because both lists share one order. On
        // the top row, offset -1 gives j = -1, and on the bottom row j equals the count; either
        // way nothing moves.
        int i = DgAssignments.SelectedIndex, j = i + offset;
        if (i < 0 || j < 0 || j >= _planItems.Count) return;
        (_planItems[i], _planItems[j]) = (_planItems[j], _planItems[i]);
        // The selection follows the moved item to j.
        await SavePlanAsync(j);
    });

    private void OnMoveAssignmentUpClick(object sender, RoutedEventArgs e) => MoveAssignment(-1);

    private void OnMoveAssignmentDownClick(object sender, RoutedEventArgs e) => MoveAssignment(1);

    private void OnRemoveAssignmentClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        int i = DgAssignments.SelectedIndex;
        if (i < 0) return;
        _planItems.RemoveAt(i);
        // The same index is selected again, which is now the following item or the new last one.
        await SavePlanAsync(i);
    });

    // ---------------------------------------------------------------- media plan exports

    private void OnExportPlanCsvClick(object sender, RoutedEventArgs e) =>
        ExportPlan("Archivo CSV (*.csv)|*.csv", "csv", CommercialAuditReportService.Instance.ExportMediaPlanCsvAsync);

    private void OnExportPlanXlsxClick(object sender, RoutedEventArgs e) =>
        ExportPlan("Libro de Excel (*.xlsx)|*.xlsx", "xlsx", CommercialAuditReportService.Instance.ExportMediaPlanXlsxAsync);

    /// <summary>
    /// The default file name is stamped yyyyMMdd_HHmm with the current local time. The delegate
    /// receives the chosen path.
    /// </summary>
    private void ExportPlan(string filter, string extension, Func<string, Task<string>> export)
    {
        var dlg = new SaveFileDialog { Title = "Guardar Plan de Medios", Filter = filter, FileName = $"Plan_de_Medios_{DateTime.Now:yyyyMMdd_HHmm}.{extension}" };
        // The save dialog runs outside Run, so cancelling does nothing and only the export itself
        // can report a failure.
        if (dlg.ShowDialog(this) != true) return;
        Run(async () =>
        {
            await export(dlg.FileName);
            // The success message appears only if the export finished without throwing.
            MessageBox.Show(this, "Plan de medios exportado a:\n" + dlg.FileName, "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }
}
