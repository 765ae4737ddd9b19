/*
 * Holds the data for one shredding job. A Plan lists the items to act on, ShredOptions chooses the
 * method and switches, and JobControl carries pause, cancel and a live Progress between the
 * working thread and the screen. ShredReport collects each item's Outcome afterward. Every count
 * and total on Plan and ShredReport is recomputed by scanning Items on each read, so none of them
 * can fall out of step with the list.
 */
namespace Cinder.Core;

public enum Method { Random, Zeros, ThreePass }

public enum ItemKind { File, Folder, Link, LeftAlone }

public enum Outcome { Pending, Destroyed, WouldDestroy, Failed, LeftAlone, NotReached }

public sealed class PlanItem
{
    public string Path { get; set; } = "";
    public ItemKind Kind { get; set; }
    public long Size { get; set; }
    public long OnDisk { get; set; }
    public int Streams { get; set; }
    public int Links { get; set; }
    public uint Attributes { get; set; }
    public bool Network { get; set; }
    public List<string> OtherNames { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    public Outcome Outcome { get; set; }
    public string Reason { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>What will be destroyed.</summary>
public sealed class Plan
{
    public List<string> Asked { get; set; } = new();
    public List<PlanItem> Items { get; set; } = new();
    public List<(string Path, string Reason)> Refused { get; set; } = new();
    public List<VolumeInfo> Volumes { get; set; } = new();

    public int Files => Items.Count(i => i.Kind == ItemKind.File);
    public int Folders => Items.Count(i => i.Kind == ItemKind.Folder);
    public int Links => Items.Count(i => i.Kind == ItemKind.Link);
    public int LeftAlone => Items.Count(i => i.Kind == ItemKind.LeftAlone);
    /// <summary>
    /// Bytes and OnDisk sum File items only, so folders and links add nothing even if their sizes
    /// are set.
    /// </summary>
    public long Bytes => Items.Where(i => i.Kind == ItemKind.File).Sum(i => i.Size);
    public long OnDisk => Items.Where(i => i.Kind == ItemKind.File).Sum(i => i.OnDisk);
    /// <summary>
    /// LeftAlone items are excluded, so 3 files, 1 folder and 2 left alone give a Count of 4.
    /// </summary>
    public int Count => Files + Folders + Links;
}

public sealed class ShredOptions
{
    public Method Method { get; set; }
    public bool Verify { get; set; }
    public bool CycleJournal { get; set; } = true;
    public bool DryRun { get; set; }
}

/// <summary>Shared between the shredding thread and the screen.</summary>
public sealed class Progress
{
    public string Phase = "";
    public string Current = "";
    public long BytesDone;
    public long BytesTotal;
    public int ItemsDone;
    public int ItemsTotal;
    /// <summary>
    /// The clock starts when the Progress object is built, which is when its JobControl is built.
    /// </summary>
    public long StartedTick = Environment.TickCount64;
    public long PausedMs;

    /// <summary>
    /// Elapsed time excludes PausedMs and is floored at 0.001 s, so Speed never divides by zero.
    /// </summary>
    public double Seconds => Math.Max(0.001, (Environment.TickCount64 - StartedTick - PausedMs) / 1000.0);
    public double Speed   => BytesDone / Seconds;
    /// <summary>
    /// Stays null until some bytes are done, some remain and more than two seconds have run; for
    /// example, 100 MB of 400 MB in 10 s gives 10 MB/s and 30 s left.
    /// </summary>
    public TimeSpan? Remaining => BytesDone > 0 && BytesTotal > BytesDone && Seconds > 2
        ? TimeSpan.FromSeconds((BytesTotal - BytesDone) / Speed)
        : null;
}

public sealed class JobControl
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly ManualResetEventSlim _run = new(true);
    public readonly Progress Progress = new();

    /// <summary>Polled at checkpoints. Returning true holds the job; it is asked again
    /// every half second while the job is held.</summary>
    public Func<bool>? Hold;

    public bool Cancelled => _cancel.IsCancellationRequested;
    public bool Paused => !_run.IsSet;

    /// <summary>
    /// Setting _run as well wakes a Checkpoint that is waiting out a pause, so the cancel is seen
    /// at once.
    /// </summary>
    public void Cancel() { _cancel.Cancel(); _run.Set(); }
    public void Pause() => _run.Reset();
    public void Resume() => _run.Set();

    /// <summary>Waits while the job is paused or held; returns false once it is cancelled.</summary>
    public bool Checkpoint()
    {
        if (!_run.IsSet || (Hold?.Invoke() ?? false))
        {
            // When only held, the loop waits on the cancel handle; when paused, it waits on the
            // run handle. Either way it wakes after at most 500 ms to ask Hold again, and the
            // whole wait goes into PausedMs.
            var since = Environment.TickCount64;
            while (!Cancelled && (!_run.IsSet || (Hold?.Invoke() ?? false))) (_run.IsSet ? _cancel.Token.WaitHandle : _run.WaitHandle).WaitOne(500);
            Progress.PausedMs += Environment.TickCount64 - since;
        }
        return !Cancelled;
    }
}

public sealed class ShredReport
{
    public bool DryRun { get; set; }
    public bool Cancelled { get; set; }
    public Method Method { get; set; }
    public bool Verified { get; set; }
    public long BytesOverwritten { get; set; }
    public double Seconds { get; set; }
    public List<PlanItem> Items { get; set; } = new();
    public List<(string Path, string Reason)> Refused { get; set; } = new();
    public List<string> LeftInFreeSpace { get; set; } = new();
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// These tallies go by Outcome, not Kind, so Pending and WouldDestroy items fall in none of the
    /// four.
    /// </summary>
    public int Destroyed => Items.Count(i => i.Outcome == Outcome.Destroyed);
    public int Failed => Items.Count(i => i.Outcome == Outcome.Failed);
    public int NotReached => Items.Count(i => i.Outcome == Outcome.NotReached);
    public int LeftAlone => Items.Count(i => i.Outcome == Outcome.LeftAlone);
}
