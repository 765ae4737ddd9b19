/*
 * Each test writes through Log or Logbook into the temporary data folder InDataFolder sets up,
 * then reads back the file or rows and compares their exact text. The export test checks the CSV
 * byte for byte, apart from the time. The Logbook tests check how failures are grouped, how
 * results are worded, and that a dry run is not stored.
 */
using System.Text;
using Cinder.Core;

namespace Cinder.Tests;

/// <summary>
/// Paths is static, so every class that sets the data folder joins the "data" collection and
/// never runs beside another; each test gets a fresh folder and puts back the one it found.
/// </summary>
public abstract class InDataFolder : IDisposable
{
    /// <summary>
    /// This is a field initializer, so it captures the override before the constructor body
    /// replaces it with Dir.
    /// </summary>
    private readonly string? _before = Paths.Override;
    protected readonly string Dir = Directory.CreateTempSubdirectory("cinder-").FullName;

    protected InDataFolder() => Paths.Init(["--data", Dir]);

    public void Dispose()
    {
        if (_before is not null) Paths.Init(["--data", _before]);
        // The delete is recursive, so the log and export files the test wrote go with the folder.
        Directory.Delete(Dir, true);
    }
}

[Collection("data")]
public class LogTests : InDataFolder
{
    [Fact]
    public void The_log_appends_stamped_lines_starts_afresh_past_2_MB_and_never_throws()
    {
        Log.Write("first");
        Log.Write("second");
        var lines = File.ReadAllLines(Paths.LogFile);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d first$", lines[0]);
        // Two writes give two lines: each write appends one line rather than rewriting the file.
        Assert.Equal(2, lines.Length);

        // This pushes the file past 2,000,000 characters of padding. The next write must start the
        // file afresh, leaving only its own line.
        File.AppendAllText(Paths.LogFile, new string('x', 2_000_000));
        Log.Write("third");
        Assert.EndsWith(" third", Assert.Single(File.ReadAllLines(Paths.LogFile)));

        // A data folder that cannot be made (it would sit under a file) loses the line quietly.
        Paths.Init(["--data", Path.Combine(Paths.LogFile, "sub")]);
        // There is no assertion here; the test passes as long as Write does not throw.
        Log.Write("lost");
    }

    [Fact]
    public void Export_log_writes_every_row_oldest_first_as_quoted_CSV()
    {
        using (var db = new Db())
        {
            // The model holds a quote and a comma to exercise CSV quoting. ok: false makes this a
            // failed erase row.
            Logbook.Erase(db, new DriveReport
            {
                Model = "Disk \"X\", 1 TB", Serial = "S1", Connection = "USB", DriveType = "SSD", Method = "One pass of zeros",
                Verification = "read back", Result = "Failed: the drive stopped answering.", BytesWritten = 10,
            }, ok: false);
            Logbook.Shred(db, new ShredReport { Items = [
                new() { Path = "/a", Outcome = Outcome.Destroyed },
                new() { Path = "/b", Outcome = Outcome.Failed, Detail = "It was not changed. Access is denied." }] },
                new Plan(), scheduled: true);
        }
        var file = Path.Combine(Dir, "log.csv");
        // As --export-log runs it: a new Db over the data folder.
        using (var db = new Db()) db.ExportLog(file);

        var bytes = File.ReadAllBytes(file);
        // A UTF-8 byte order mark comes first, then CRLF-separated lines. The trailing line break
        // leaves one empty final element.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n");
        // Quoted lines drop their first 22 characters, the quoted date and its comma, since the
        // time varies; the unquoted header is kept whole. Rows come oldest first. Text fields are
        // quoted with inner quotes doubled, while numbers and yes/no are left bare.
        Assert.Equal(["Date,Operation,Items,Bytes,Method,Drive type,Result,Scheduled,Failures,Names,Device model,Device serial,Verification",
            "\"Erase drive\",1,10,\"One pass of zeros\",\"SSD (USB)\",\"Failed: the drive stopped answering. \",no,\"Failed: the drive stopped answering.\",\"\",\"Disk \"\"X\"\", 1 TB\",\"S1\",\"read back\"",
            "\"Shred\",1,0,\"One pass of random data\",\"\",\"Finished with problems: 1 destroyed, 1 failed\",yes,\"It was not changed. Access is denied.\",\"\",\"\",\"\",\"\"",
            ""], lines.Select(l => l.StartsWith('"') ? l[22..] : l));
        // Characters 1 to 19 are the date inside its quotes. Read as local time, it must fall
        // within the 60 seconds up to Fmt.Now.
        var date = DateTime.ParseExact(lines[1][1..20], "yyyy-MM-dd HH:mm:ss", null);
        Assert.InRange(new DateTimeOffset(date).ToUnixTimeSeconds(), Fmt.Now - 60, Fmt.Now);
    }
}

[Collection("data")]
public class LogbookTests : InDataFolder
{
    [Fact]
    public void Failures_are_grouped_by_reason_unless_names_are_kept()
    {
        // /b and /c fail for one in-use reason with different program names, /e and /f are both
        // refusals, and /d fails part way through.
        var report = new ShredReport { Method = Method.ThreePass, Verified = true, Items = [
            new() { Path = "/a", Outcome = Outcome.Destroyed },
            new() { Path = "/b", Outcome = Outcome.Failed, Detail = "In use, so it was not touched. Open in: Word. Close it there and try again." },
            new() { Path = "/c", Outcome = Outcome.Failed, Detail = "In use, so it was not touched. Open in: Excel. Close it there and try again." },
            new() { Path = "/d", Outcome = Outcome.Failed, Detail = "It failed after: one pass. The file may be partly overwritten, and is still there. The device is not ready." },
            new() { Path = "/e", Outcome = Outcome.Failed, Detail = "Refused: /e. It is a link or a folder; its target is never overwritten." },
            new() { Path = "/f", Outcome = Outcome.Failed, Detail = "Refused. It is a system file." }] };
        using var db = new Db();
        var row = Logbook.Shred(db, report, new Plan());
        Assert.Equal("Three passes (zeros, ones, random data), read back", row.Method);
        // Without kept names, failures are grouped by reason, with a count only when items share
        // one. No names are stored.
        Assert.Equal(["2 items: In use by another program", "Failed part of the way through", "2 items: Refused by Cinder's guard rails"], row.Failures);
        Assert.Empty(row.Names);

        var s = db.LoadSettings();
        s.LogNames = true;
        db.SaveSettings(s);
        row = Logbook.Shred(db, report, new Plan());
        // With LogNames on, each failure keeps its own path and detail, and Names lists the
        // destroyed item.
        Assert.Equal(5, row.Failures.Count);
        Assert.Equal("/b: " + report.Items[1].Detail, row.Failures[0]);
        Assert.Equal(["/a"], row.Names);

        // What was stored reads back the same, newest first.
        var stored = db.Log();
        Assert.Equal(row.Id, stored[0].Id);
        Assert.Equal(row.Failures, stored[0].Failures);
        Assert.Equal(row.Names, stored[0].Names);
    }

    [Fact]
    public void The_result_says_cancelled_problems_or_completed_and_a_dry_run_is_not_logged()
    {
        using var db = new Db();
        static PlanItem Item(Outcome o) => new() { Outcome = o, Detail = "x" };
        string Result(ShredReport r) => Logbook.Shred(db, r, new Plan()).Result;
        Assert.Equal("Cancelled: 1 destroyed, 1 not reached, 1 failed",
            Result(new() { Cancelled = true, Items = [Item(Outcome.Destroyed), Item(Outcome.NotReached), Item(Outcome.Failed)] }));
        Assert.Equal("Finished with problems: 1 destroyed, 0 failed, 1 with an old copy left in free space",
            Result(new() { Items = [Item(Outcome.Destroyed)], LeftInFreeSpace = ["/a"] }));
        Assert.Equal("Completed: 1 destroyed, 1 left alone", Result(new() { Items = [Item(Outcome.Destroyed), Item(Outcome.LeftAlone)] }));

        var dry = Logbook.Shred(db, new ShredReport { DryRun = true, Items = [Item(Outcome.Destroyed)] }, new Plan());
        Assert.Equal("Completed: 1 destroyed", dry.Result);
        // A dry run still gets a result, but Id 0 and no stored row, so only the three rows
        // written above are in the log.
        Assert.Equal(0, dry.Id);
        Assert.Equal(3, db.Log().Count);
    }
}
