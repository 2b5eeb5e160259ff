/*
 * Holds one row of the daily schedule grid: the window fills the display strings and status brush,
 * SortMinute orders rows by minute of day, and Block keeps the source block so the row can be
 * fired directly.
 */
namespace alreTia;

using System.Runtime.CompilerServices;
using WpfBrush = System.Windows.Media.Brush;

public class DailyScheduleItemViewModel
{
    public long Id { get; set; }
    public int SortMinute { get; set; }
    public alreTia.Models.ScheduleBlockType BlockType { get; set; }

    public string Name { get; set; } = string.Empty;
    public string DisplayScheduleTime { get; set; } = string.Empty;
    public string DisplayBlockType { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public System.Windows.Media.Brush StatusColor { get; set; } = System.Windows.Media.Brushes.LightGray;

    public alreTia.Models.CommercialBlock Block { get; set; } = new alreTia.Models.CommercialBlock();
}
