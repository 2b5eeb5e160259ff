/*
 * Shows today's active broadcast blocks in a grid, with the time each one runs next and a status
 * measured against the current clock. LoadDailyScheduleAsync reads every commercial block from the
 * database and keeps those that are active on today's weekday. It builds a row view model for
 * each, sorts the rows by minute, then replaces _allItems on the UI thread. ApplyFilter copies the
 * subset chosen by the radio buttons into _filteredItems, which the constructor binds to the grid,
 * so any reload or filter change rebuilds the visible rows. Row buttons fire a block at once
 * through the playout or musical clock service, and other buttons open related editor windows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using alreTia.Services;
using alreTia.Models;

namespace alreTia;

public partial class DailyScheduleWindow : Window
{
    /// <summary>
    /// Shared database singleton, used only to fetch all commercial blocks on each load.
    /// </summary>
    private readonly DatabaseService _db = DatabaseService.Instance;
    /// <summary>
    /// Every row loaded for today, kept sorted by SortMinute; it is replaced wholesale on each load
    /// and never bound to the grid directly.
    /// </summary>
    private readonly List<DailyScheduleItemViewModel> _allItems = new();
    /// <summary>
    /// The grid's actual source; ApplyFilter clears and refills it from _allItems, and the bound
    /// grid follows those changes.
    /// </summary>
    private readonly ObservableCollection<DailyScheduleItemViewModel> _filteredItems = new();

    // Static frozen brushes to prevent O(n) unfrozen GDI/GPU allocations on UI thread
    private static readonly SolidColorBrush RedBrush = CreateFrozenBrush(239, 68, 68);
    private static readonly SolidColorBrush BlueBrush = CreateFrozenBrush(56, 189, 248);
    private static readonly SolidColorBrush GrayBrush = CreateFrozenBrush(107, 114, 128);

    /// <summary>
    /// Freezing makes the brush read-only, so one instance can be shared by every row and across
    /// threads without change tracking.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Stays false while InitializeComponent runs, so ApplyFilter ignores filter events raised
    /// while the controls are still being built.
    /// </summary>
    private bool _isInitialized = false;

    public DailyScheduleWindow()
    {
        InitializeComponent();
        _isInitialized = true;
        
        // Vincular el ObservableCollection de filtrados directamente a la fuente estática XAML del DataGrid
        if (DgDailySchedule != null)
        {
            DgDailySchedule.ItemsSource = _filteredItems;
        }
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Formats the header date with Spanish weekday and month names, whatever the machine's
            // culture.
            var culture = new System.Globalization.CultureInfo("es-ES");
            if (TxtTodayDate != null)
            {
                TxtTodayDate.Text = DateTime.Now.ToString("dddd, d 'de' MMMM 'de' yyyy", culture);
            }
            await LoadDailyScheduleAsync();
        }
        catch (Exception ex)
        {
            // Catches failures outside the load itself, such as the culture lookup;
            // LoadDailyScheduleAsync reports its own errors.
            if (TxtEventCount != null)
            {
                TxtEventCount.Text = "Error al cargar programación: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Reloading is the only way status texts are recomputed against the current time.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadDailyScheduleAsync();
    }

    public async System.Threading.Tasks.Task LoadDailyScheduleAsync()
    {
        try
        {
            var blocks = await _db.GetAllCommercialBlocksAsync();
            var now = DateTime.Now;
            // Current minute of day, from 0 to 1439, and the comparison point for every status
            // below; 14:50 gives 890.
            var todayMinutes = now.Hour * 60 + now.Minute;
            var todayBitmask = CommercialSpot.GetDayBit(now.DayOfWeek);

            var items = new List<DailyScheduleItemViewModel>();

            foreach (var block in blocks)
            {
                // Check if block is active and scheduled for today
                if (!block.IsActive) continue;
                // DaysMask holds weekday bits; ANDing it with today's bit from GetDayBit gives
                // zero when the block does not run today.
                if ((block.DaysMask & todayBitmask) == 0) continue;

                string timeDisplay = string.Empty;
                string typeDisplay = string.Empty;
                string detail = string.Empty;
                string statusText = string.Empty;
                // Defaults that the branches below override.
                Brush statusColor = GrayBrush;
                int sortMinute = 0;

                // Format scheduled event time
                if (block.MinuteOffset >= 0)
                {
                    // A non-negative offset marks an hourly block that runs at that minute of
                    // every hour, and it takes precedence over TriggerTime.
                    timeDisplay = $":{block.MinuteOffset:D2} cada hora";
                    // When the offset has already passed this hour, the next run is next hour: at
                    // 14:50 with offset 10, target is 15*60+10 = 910, which is 910-890 = 20 minutes
                    // from now, shown as "Próximo en 20m".
                    int targetMinutesToday = now.Minute <= block.MinuteOffset 
                        ? (now.Hour * 60 + block.MinuteOffset) 
                        : ((now.Hour + 1) * 60 + block.MinuteOffset);
                    
                    // Near midnight the target can pass 1439: at 23:50 with offset 10 it is
                    // 24*60+10 = 1450, which still sorts after today's fixed times.
                    sortMinute = targetMinutesToday;
                    int minutesFromNow = targetMinutesToday - todayMinutes;
                    // The target is never earlier than now, so minutesFromNow is never negative
                    // here: 0 to 5 counts as imminent, and anything above 5 shows the wait.
                    if (minutesFromNow >= 0 && minutesFromNow <= 5)
                    {
                        statusText = "🔴 En breve";
                        statusColor = RedBrush;
                    }
                    else
                    {
                        statusText = $"⏳ Próximo en {minutesFromNow}m";
                        statusColor = BlueBrush;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(block.TriggerTime) && TimeSpan.TryParse(block.TriggerTime, out var ts))
                {
                    // Fixed daily time from TriggerTime; "14:30" parses to 870 minutes.
                    timeDisplay = ts.ToString(@"hh\:mm");
                    sortMinute = (int)ts.TotalMinutes;

                    int minutesFromNow = sortMinute - todayMinutes;
                    // A two-minute grace keeps a just-started block marked imminent: for a 14:30
                    // block, at 14:32 the difference is -2 and it stays red, while at 14:33 it is
                    // -3 and shows as already aired.
                    if (minutesFromNow < -2)
                    {
                        statusText = "✅ Ya emitida hoy";
                        statusColor = GrayBrush;
                    }
                    else if (minutesFromNow >= -2 && minutesFromNow <= 5)
                    {
                        statusText = "🔴 En breve";
                        statusColor = RedBrush;
                    }
                    else
                    {
                        statusText = "⏳ Programada";
                        statusColor = BlueBrush;
                    }
                }
                else
                {
                    // Blocks with neither an hourly offset nor a parseable trigger time run only
                    // on demand.
                    timeDisplay = "Manual";
                    // A large sort key puts manual blocks after the timed and hourly rows, for
                    // example after the 1450 of a late hourly block.
                    sortMinute = 9999;
                    statusText = "⚪ Manual";
                    statusColor = GrayBrush;
                }

                // Format event type & detail
                switch (block.BlockType)
                {
                    case ScheduleBlockType.CommercialSpots:
                        typeDisplay = "📢 Tanda Comercial";
                        detail = "Tanda Comercial " + block.ScheduleDescription;
                        break;
                    case ScheduleBlockType.MusicalClock:
                        typeDisplay = "🎵 Pauta Musical";
                        detail = "Pauta Musical Programada";
                        break;
                    case ScheduleBlockType.PlaylistFile:
                        typeDisplay = "📂 Playlist (.ebosslist)";
                        // Shows only the file name of the playlist path, without its folder.
                        detail = System.IO.Path.GetFileName(block.TargetPlaylistPath);
                        break;
                    default:
                        typeDisplay = "Evento";
                        detail = "Evento de Emisión";
                        break;
                }

                items.Add(new DailyScheduleItemViewModel
                {
                    Id = block.Id,
                    Name = block.Name,
                    DisplayScheduleTime = timeDisplay,
                    DisplayBlockType = typeDisplay,
                    Detail = detail,
                    StatusText = statusText,
                    StatusColor = statusColor,
                    SortMinute = sortMinute,
                    BlockType = block.BlockType,
                    Block = block
                });
            }

            // Sort items by scheduled time minute
            items.Sort((a, b) => a.SortMinute.CompareTo(b.SortMinute));

            // The shared lists are touched only on the UI thread. List.Sort above is not stable,
            // so rows sharing a minute keep no fixed order.
            SafeRunOnUI(() =>
            {
                _allItems.Clear();
                _allItems.AddRange(items);
                ApplyFilter();
            });
        }
        catch (Exception ex)
        {
            // If the database call or row building fails, the previous rows stay in place and the
            // message appears in the count label.
            SafeRunOnUI(() =>
            {
                if (TxtEventCount != null)
                {
                    TxtEventCount.Text = "Error cargando eventos: " + ex.Message;
                }
            });
        }
    }

    private void SafeRunOnUI(Action action)
    {
        // Runs the action at once when already on the UI thread; otherwise it queues the action
        // asynchronously, and the caller does not wait for it.
        if (Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.BeginInvoke(action);
        }
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Skips filtering until the constructor has finished and the named controls exist.
        if (!_isInitialized || DgDailySchedule == null || TxtEventCount == null) return;
        
        _filteredItems.Clear();

        IEnumerable<DailyScheduleItemViewModel> source = _allItems;

        // When neither radio button is checked, no filter applies and every loaded row is shown.
        bool filterMusic = RbFilterMusic?.IsChecked == true;
        bool filterCommercials = RbFilterCommercials?.IsChecked == true;

        if (filterMusic)
        {
            // The music filter covers both musical clocks and playlist files.
            source = source.Where(i => i.BlockType == ScheduleBlockType.MusicalClock || i.BlockType == ScheduleBlockType.PlaylistFile);
        }
        else if (filterCommercials)
        {
            source = source.Where(i => i.BlockType == ScheduleBlockType.CommercialSpots);
        }

        foreach (var item in source)
        {
            _filteredItems.Add(item);
        }

        // The count reflects the filtered rows, not every loaded one.
        TxtEventCount.Text = $"Mostrando {_filteredItems.Count} evento(s) pautados para el día de hoy.";
    }

    private async void OnPlayEventNowClick(object sender, RoutedEventArgs e)
    {
        // Each row button carries its row model in Tag; a click from any other element does
        // nothing.
        if (sender is FrameworkElement element && element.Tag is DailyScheduleItemViewModel item)
        {
            var result = MessageBox.Show(this, $"¿Deseas disparar inmediatamente el evento '{item.Name}' al aire?", "Confirmar Emisión Inmediata", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Only commercial blocks go to the playout controller; every other type,
                    // including playlist files and unknown types, goes to the musical clock
                    // service.
                    if (item.BlockType == ScheduleBlockType.CommercialSpots)
                    {
                        await alreTia.Services.PlayoutController.Instance.TriggerCommercialBlockAsync(item.Block);
                        MessageBox.Show(this, $"La tanda '{item.Name}' se ha disparado con éxito.", "Tanda Emitida", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        await alreTia.Services.MusicalClockService.Instance.ApplyBlockToLiveQueueAsync(item.Block);
                        MessageBox.Show(this, $"El evento musical '{item.Name}' ha sido aplicado a la cola de emisión.", "Pauta Aplicada", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    // A failed trigger is reported in a dialog, and the schedule is not reloaded
                    // in either case.
                    MessageBox.Show(this, "Error al emitir evento: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }

    private void OnOpenMusicScheduleClick(object sender, RoutedEventArgs e)
    {
        // The new window gets this window's owner rather than this window, and it opens modeless.
        var win = new MusicalClockWindow { Owner = this.Owner };
        win.Show();
    }

    private void OnOpenTrafficClick(object sender, RoutedEventArgs e)
    {
        // Same ownership as the music window; each click opens a separate instance.
        var win = new CommercialTrafficWindow { Owner = this.Owner };
        win.Show();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
