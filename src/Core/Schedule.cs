/*
 * Holds the stored records for recurring wipes and the log. A Schedule works out when it is next
 * due from its last run or its creation time. A LogRow records one job's totals and can carry a
 * DriveReport for a whole volume.
 */
namespace Cinder.Core;

/// <summary>
/// A wipe that recurs every N days.
/// </summary>
public sealed class Schedule
{
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    public string Drive { get; set; } = "";
    public int EveryDays { get; set; } = 30;
    public long LastRun { get; set; }
    public bool Enabled { get; set; } = true;
    public string LastResult { get; set; } = "";
    public long Created { get; set; }

    /// <summary>
    /// Times count in seconds, at 86,400 per day, and a LastRun of 0 falls back to Created. For
    /// example, Created 1,000,000 with EveryDays 30 and no run gives 3,592,000.
    /// </summary>
    public long DueAt => (LastRun > 0 ? LastRun : Created) + EveryDays * 86_400L;
}

/// <summary>One row of the log.</summary>
public sealed class LogRow
{
    public long Id { get; set; }
    public long Ts { get; set; }
    public string Kind { get; set; } = "";
    public string Method { get; set; } = "";
    public bool Scheduled { get; set; }
    public string DriveType { get; set; } = "";
    public int Items { get; set; }
    public long Bytes { get; set; }
    public string Result { get; set; } = "";
    public List<string> Failures { get; set; } = new();
    public List<string> Names { get; set; } = new();
    public DriveReport? Report { get; set; }
}

/// <summary>A volume shredding certificate.</summary>
public sealed class DriveReport
{
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Connection { get; set; } = "";
    public long Size { get; set; }
    public string DriveType { get; set; } = "";
    public string Method { get; set; } = "";
    public string Verification { get; set; } = "";
    public long Started { get; set; }
    public long Finished { get; set; }
    public string Result { get; set; } = "";

    public string Formatted { get; set; } = "";

    public long BytesWritten { get; set; }
    public string Computer { get; set; } = "";
    public string CinderVersion { get; set; } = "";
}
