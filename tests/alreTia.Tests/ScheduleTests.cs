/*
 * Checks which schedule blocks the traffic service reports as due at one fixed Monday moment. Each
 * block is stored under a fresh random prefix in the shared database, and the due list is filtered
 * back to that prefix. The expected set is compared after an ordinal sort, so other tests' blocks
 * and the service's ordering cannot affect the result.
 */
using alreTia.Models;
using alreTia.Services;

namespace alreTia.Tests;

/// <summary>
/// The main window's clock fires, once a minute, the events CheckScheduledBlocksAsync says are due.
/// </summary>
public class ScheduleTests
{
    [Fact]
    public async Task EventsDueAreTheActiveOnesOfTodayAtThisMinuteOrTime()
    {
        string tag = Guid.NewGuid().ToString("N")[..8] + "-";
        var mondayNoonFourteen = new DateTime(2030, 1, 7, 12, 14, 30);
        // Clearing Monday's bit from the mask 127 gives a block that is skipped on this test's
        // Monday, even though its minute matches.
        int notMonday = 127 & ~CommercialSpot.GetDayBit(DayOfWeek.Monday);

        async Task Add(string name, Action<CommercialBlock> set)
        {
            var block = new CommercialBlock { Name = tag + name };
            set(block);
            await DatabaseService.Instance.UpsertCommercialBlockAsync(block);
        }
        await Add("every-hour-at-14", b => b.MinuteOffset = 14);
        await Add("clock-at-12:14", b => { b.TriggerTime = "12:14"; b.BlockType = ScheduleBlockType.MusicalClock; });
        await Add("at-12:14:45", b => b.TriggerTime = "12:14:45");
        await Add("inactive", b => { b.MinuteOffset = 14; b.IsActive = false; });
        await Add("not-on-monday", b => { b.MinuteOffset = 14; b.DaysMask = notMonday; });
        await Add("at-15", b => b.MinuteOffset = 15);
        await Add("at-13:14", b => b.TriggerTime = "13:14");
        // A block with neither a minute offset nor a trigger time is not expected among the due
        // ones.
        await Add("manual", b => { });

        var due = await CommercialTrafficService.Instance.CheckScheduledBlocksAsync(mondayNoonFourteen);

        // A trigger time with seconds (12:14:45) still counts as due at 12:14:30, but 13:14 and
        // minute 15 do not.
        Assert.Equal(new[] { "at-12:14:45", "clock-at-12:14", "every-hour-at-14" },
            due.Where(b => b.Name.StartsWith(tag)).Select(b => b.Name[tag.Length..]).OrderBy(n => n, StringComparer.Ordinal));
    }
}
