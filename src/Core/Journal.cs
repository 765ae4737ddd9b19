namespace Cinder.Core;

/// <summary>
/// Pushes harmless entries through an NTFS volume's change journal, so entries about files
/// that were shredded fall off its far end.
/// </summary>
public static class Journal
{
    private const uint FSCTL_QUERY_USN_JOURNAL = 0x900F4;

    // Windows' usual journal: 32 MiB kept, trimmed 8 MiB at a time. Used when the drive will
    // not say (not an administrator, or no journal to ask about).
    private const long Usual = (32L << 20) + (8L << 20);

    // A throwaway's name is always 16 characters, so each journal record it makes is 60 bytes
    // plus 32 for the name, 96 once aligned; making and deleting it writes at least two.
    private const int PerThrowaway = 2 * 96;

    private const long Budget = 20_000;

    /// <summary>
    /// Makes empty throwaway files in <paramref name="workFolder"/> until the journal has gone
    /// right round, about twenty seconds have passed, or the job is cancelled. Gives back how
    /// many were made and how many going round takes.
    /// </summary>
    public static (int made, int wanted) Cycle(string workFolder, string root, JobControl control)
    {
        // Old entries are dropped only once the journal passes its size plus one trim step,
        // so going round means writing both.
        long bytes = Size(root) ?? Usual;
        int wanted = (int)Math.Min(int.MaxValue, (bytes + PerThrowaway - 1) / PerThrowaway);
        var p = control.Progress;
        long start = Environment.TickCount64, paused = p.PausedMs;
        int made = 0;
        // Time spent paused does not count against the twenty seconds.
        while (made < wanted && control.Checkpoint() && Environment.TickCount64 - start - (p.PausedMs - paused) < Budget)
        {
            Danger.CreateThrowaway(workFolder, $"j{made:x15}");
            made++;
            if (made % 256 == 0) p.Current = $"{made:N0} of {wanted:N0} entries";
        }
        p.Current = $"{made:N0} of {wanted:N0} entries";
        return (made, wanted);
    }

    /// <summary>The journal's size plus its trim step in bytes, or null when it cannot be read.</summary>
    private static long? Size(string root)
    {
        using var volume = Native.CreateFileW(Native.VolumePath(root), Native.GENERIC_READ, Native.ShareFlags.All,
            IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero);
        // USN_JOURNAL_DATA: MaximumSize at 40, AllocationDelta at 48.
        byte[] data = new byte[80];
        return !volume.IsInvalid && Native.DeviceIoControl(volume, FSCTL_QUERY_USN_JOURNAL, null, 0, data, data.Length, out int n, IntPtr.Zero) && n >= 56
            ? BitConverter.ToInt64(data, 40) + BitConverter.ToInt64(data, 48)
            : null;
    }
}
