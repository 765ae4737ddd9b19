/*
 * Checks how Db stores schedules and how Schedule.DueAt is derived: one test takes a schedule
 * through add, mark-run, disable and delete, and the other computes DueAt from Created, LastRun
 * and EveryDays.
 */
using Cinder.Core;

namespace Cinder.Tests;

[Collection("data")]
public class ScheduleTests : InDataFolder
{
    [Fact]
    public void A_schedule_starts_on_is_marked_run_switched_off_and_deleted()
    {
        using var db = new Db();
        // The Schedules page passes only kind, drive and days; the rest is the database's.
        db.AddSchedule(new Schedule { Kind = "freespace", Drive = @"D:\", EveryDays = 7, Enabled = false, LastRun = 5 });
        var s = Assert.Single(db.Schedules());
        // Enabled=false and LastRun=5 were passed in but come back as true and 0, so AddSchedule
        // sets these itself.
        Assert.Equal(("freespace", @"D:\", 7, true, 0L), (s.Kind, s.Drive, s.EveryDays, s.Enabled, s.LastRun));
        Assert.InRange(s.Created, Fmt.Now - 60, Fmt.Now);

        db.MarkScheduleRun(s.Id, "Completed. 2 GB written.");
        s = db.Schedules()[0];
        Assert.Equal("Completed. 2 GB written.", s.LastResult);
        Assert.InRange(s.LastRun, s.Created, Fmt.Now);

        db.SetScheduleEnabled(s.Id, false);
        Assert.False(db.Schedules()[0].Enabled);
        db.DeleteSchedule(s.Id);
        Assert.Empty(db.Schedules());
    }

    [Fact]
    public void The_next_run_counts_from_creation_until_the_first_run_then_from_the_last()
    {
        // With EveryDays unset the interval is 30 days, and LastRun 0 counts as never run, so the
        // base is Created: 100 + 2,592,000.
        Assert.Equal(100 + 30 * 86_400, new Schedule { Created = 100 }.DueAt);
        Assert.Equal(5_000 + 7 * 86_400, new Schedule { Created = 100, LastRun = 5_000, EveryDays = 7 }.DueAt);
    }
}
