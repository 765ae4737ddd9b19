using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Cinder.Core;

/// <summary>
/// Writes over given runs of free clusters by moving a work file of random data onto them,
/// run by run, with the defragmentation call. Windows moves clusters only into free space,
/// so this can never land on anything still in use.
/// </summary>
public static class Mop
{
    private const uint FSCTL_MOVE_FILE = 0x90074;

    [StructLayout(LayoutKind.Sequential)]
    private struct MoveData
    {
        public IntPtr File;
        public long Vcn, Lcn;
        public uint Count;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, ref MoveData input, int inputSize,
        IntPtr output, int outputSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// Writes random data over free cluster runs (start cluster, cluster count), at most
    /// <paramref name="step"/> clusters per move. Gives back the starts of the runs written over
    /// completely, or null when the volume does not allow it (not an administrator, a network
    /// drive, a file system without the call).
    /// </summary>
    public static unsafe HashSet<long>? Cover(string root, string workFolder, List<(long Offset, long Length, string)> runs, uint clusterSize, int step)
    {
        // Both callers give clusters: FreeSpace the volume bitmap's free runs, Shredder the
        // extents Native.Extents reported.
        var wanted = runs.Where(r => r.Offset >= 0 && r.Length > 0).ToList();
        using var volume = Native.CreateFileW(Native.VolumePath(root), Native.GENERIC_READ | Native.GENERIC_WRITE,
            Native.ShareFlags.All, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero);
        if (volume.IsInvalid) return null;
        var covered = new HashSet<long>();
        if (wanted.Count == 0) return covered;

        // The work file is as long as one step, or the longest run if that is shorter. Its name
        // starts "fill-" so FreeSpace's clean-up would recognise it, though delete-on-close
        // already removes it whatever happens.
        long clusters = Math.Max(1, Math.Min(step, wanted.Max(r => r.Length)));
        long size = clusters * clusterSize;
        using var file = Danger.CreateOwn(Path.Combine(workFolder, $"fill-{Shredder.RandomName(8)}.bin"), true, true);
        // Uncompressed, so every cluster of the file holds random data and can be moved freely;
        // a work folder inside a compressed folder would otherwise pass compression on to it.
        ushort none = Native.CompressionNone;
        Native.DeviceIoControl(file, Native.FSCTL_SET_COMPRESSION, ref none, 2, IntPtr.Zero, 0, out _, IntPtr.Zero);
        if (!Native.SetFilePointerEx(file, size, out _, 0) || !Native.SetEndOfFile(file))
            throw Native.Error("Making the work file");
        Native.SetFilePointerEx(file, 0, out _, 0);
        int chunk = (int)Math.Min(size, 4L << 20);
        byte* mem = (byte*)NativeMemory.AlignedAlloc((nuint)chunk, 4096);
        try
        {
            using var pattern = Pattern.Random();
            for (long done = 0; done < size;)
            {
                int want = (int)Math.Min(chunk, size - done);
                pattern.Fill(new Span<byte>(mem, want), done);
                if (!Native.WriteFile(file, mem, want, out int wrote, IntPtr.Zero) || wrote == 0)
                    throw Native.Error("Writing the work file");
                done += wrote;
            }
        }
        finally { NativeMemory.AlignedFree(mem); }

        foreach (var (start, length, _) in wanted)
        {
            bool whole = true;
            for (long at = start, end = start + length; at < end && whole;)
            {
                // Clusters the work file sits on already hold its random data and are passed
                // over; the piece up to the next of them is written by moving the file there.
                // Each move leaves the file's random data behind in the clusters it left.
                var mine = Native.Extents(file) ?? [];
                var under = mine.FirstOrDefault(e => e.lcn <= at && at < e.lcn + e.n);
                if (under.n > 0) { at = Math.Min(end, under.lcn + under.n); continue; }
                long next = mine.Where(e => e.lcn > at).Select(e => e.lcn).DefaultIfEmpty(end).Min();
                var move = new MoveData { File = file.DangerousGetHandle(), Vcn = 0, Lcn = at, Count = (uint)Math.Min(clusters, Math.Min(end, next) - at) };
                if (DeviceIoControl(volume, FSCTL_MOVE_FILE, ref move, Marshal.SizeOf<MoveData>(), IntPtr.Zero, 0, out _, IntPtr.Zero))
                {
                    at += move.Count;
                    continue;
                }
                int err = Marshal.GetLastWin32Error();
                // 1 and 50: this file system or drive does not move clusters at all.
                if (err is 1 or 50) return null;
                // Anything else, typically 5 or 1237 when the clusters are no longer free: this
                // run is not covered.
                whole = false;
            }
            if (whole) covered.Add(start);
        }
        return covered;
    }
}
