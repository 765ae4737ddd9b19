/*
 * Wipes a drive's free space in one job. It records and creates a work folder, then fills the free
 * space with large random-data files while a safety margin stays free. When the volume gives a
 * free-cluster map, it repeatedly releases and refills files so the margin's clusters are written
 * as well, and on NTFS it adds small random files to use up free file-table entries. Progress,
 * cancellation and results pass through the JobControl and a WipeReport. The folder is marked
 * pending in the database before it exists and unmarked only once Sweep removes it, so Recover can
 * clear a folder left by an interrupted run at the next start.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Cinder.Core;

/// <summary>What one free-space wipe did.</summary>
public sealed class WipeReport
{
    public string Root { get; set; } = "";
    public MediaKind Kind { get; set; }
    public bool Ok { get; set; }
    public bool Cancelled { get; set; }
    /// <summary>
    /// Counts every byte written to fill files, including refill rounds; it is also checked against
    /// the sandbox cap.
    /// </summary>
    public long BytesWritten { get; set; }
    /// <summary>Bytes of the space kept free that were not written over, or -1 where this was not measured.</summary>
    public long Unreached { get; set; } = -1;
    /// <summary>
    /// Files FillTable added; zero when the drive is not NTFS or the table size could not be read.
    /// </summary>
    public int TableFiles { get; set; }
    public long MarginLeft { get; set; }
    public bool CleanedUp { get; set; }
    /// <summary>
    /// True in folder-mode sandbox: writing is capped and the margin rounds are skipped.
    /// </summary>
    public bool Confined { get; set; }
    public double Seconds { get; set; }
    public string Message { get; set; } = "";
    public List<string> Notes { get; set; } = new();
}

/// <summary>
/// Fills a drive's remaining space with files of random data, goes back over the
/// space that was kept free, and writes random data into free NTFS file-table
/// entries, so deleted data on the drive cannot be brought back.
/// </summary>
public static class FreeSpace
{
    /// <summary>
    /// Prefix of every work-folder name; Recover searches drive roots for it.
    /// </summary>
    public const string Stem = "Cinder-wipe-";
    private const string Note = "READ-ME.txt";
    /// <summary>
    /// Size of each write and of the aligned buffer; piece sizes are rounded to it.
    /// </summary>
    private const int Chunk = 4 * 1024 * 1024;
    private const long FilePiece = 1024L * 1024 * 1024;

    /// <summary>
    /// The drive root loses its trailing backslash so a separator can be appended.
    /// </summary>
    public static string HomeOf(VolumeInfo v) => Sandbox.Active && !Sandbox.IsVolume ? Sandbox.Root : v.Root.TrimEnd('\\');

    public static unsafe WipeReport Wipe(VolumeInfo v, Settings settings, Db db, JobControl control)
    {
        var report = new WipeReport { Root = v.Root, Kind = v.Kind };
        var p = control.Progress;
        var why = Guard.WhyNotVolume(v);
        if (why != null) { report.Message = "Refused. " + why; return report; }
        report.Confined = Sandbox.Active && !Sandbox.IsVolume;
        long cap = report.Confined ? Sandbox.FillCap : long.MaxValue;
        // The margin setting is in megabytes and is shifted into bytes, so 500 becomes
        // 524,288,000; system drives use their own setting.
        long margin = (long)(v.System ? settings.MarginSystemMb : settings.MarginOtherMb) << 20;
        report.MarginLeft = margin;
        string dir = HomeOf(v) + @"\" + Stem + Shredder.RandomName(12) + ".tmp";
        var handles = new List<SafeFileHandle>();
        var tableFiles = new List<string>();
        byte* mem = null;
        Guard.NewJob();
        try
        {
            // Recorded before the folder is created, so a crash right after creation still leaves
            // an entry for Recover.
            db.AddPending(dir);
            Danger.CreateFolder(dir);
            using (var c = Native.CreateFileW(Native.Long(dir), Native.GENERIC_READ | Native.GENERIC_WRITE,
                       Native.ShareFlags.All, IntPtr.Zero, Native.OPEN_EXISTING,
                       Native.FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                ushort comp = Native.CompressionNone;
                // Compression is switched off on the folder so the fill files are stored
                // uncompressed; if the folder cannot be opened this step is skipped.
                if (!c.IsInvalid) Native.DeviceIoControl(c, Native.FSCTL_SET_COMPRESSION, ref comp, 2, IntPtr.Zero, 0, out _, IntPtr.Zero);
            }
            using (var note = Danger.CreateOwn(Path.Combine(dir, Note), false, false))
            using (var s = new FileStream(note, FileAccess.Write))
            {
                byte[] text = Encoding.UTF8.GetBytes(
                    "Cinder made this folder while wiping the free space of this drive. The files in it hold only random data.\r\n" +
                    "If Cinder is not running, it is safe to delete this folder; Cinder also removes it by itself the next time it starts.\r\n");
                // The note is padded with spaces to one cluster, clamped between 4 KiB and 4 MiB,
                // and flushed to disk; IsOurs looks for it when a folder has no database entry.
                byte[] block = new byte[(int)Math.Clamp(Native.ClusterSize(v.Root), 4096U, (uint)Chunk)];
                Array.Fill(block, (byte)' ');
                text.CopyTo(block, 0);
                s.Write(block);
                s.Flush(true);
            }
            if (!Native.GetDiskFreeSpaceExW(dir, out long availableToUs, out _, out _))
                throw Native.Error("Reading the free space");
            p.Phase = "Filling the free space";
            // Free space minus the margin, capped, and never negative.
            p.BytesTotal = Math.Max(0, Math.Min(availableToUs - margin, cap));
            p.StartedTick = Environment.TickCount64;
            mem = (byte*)NativeMemory.AlignedAlloc(Chunk, 4096);
            using var pattern = Pattern.Random();
            // Large files, not a hundred thousand tiny ones: making files is slow
            // on NTFS, so a tiny file size would make the whole wipe impractical.
            long piece = Math.Clamp(p.BytesTotal / 16 / Chunk * Chunk, 64L * 1024 * 1024, FilePiece);
            var sizes = new List<long>();
            int index = 0;
            // Free space is read again before each file because the margin rounds call this again
            // after releasing files.
            void FillToTheEnd()
            {
                byte* buf = mem;
                while (true)
                {
                    if (!control.Checkpoint()) { report.Cancelled = true; return; }
                    Native.GetDiskFreeSpaceExW(dir, out long freeNow, out _, out _);
                    // The smallest of the piece size, the free space above the margin and what the
                    // cap still allows, rounded down to 64 KiB: 70,000 KiB left gives 69,952 KiB.
                    long target = Math.Min(piece, Math.Min(freeNow - margin, cap - report.BytesWritten)) / 65536 * 65536;
                    if (target <= 0) return;
                    string path = Path.Combine(dir, $"fill-{++index:D5}.bin");
                    // The handle and a zero size are stored before anything can fail, so finally
                    // still closes it and sizes stays index-for-index with handles.
                    var h = Danger.CreateOwn(path, true, true);
                    handles.Add(h);
                    sizes.Add(0);
                    // The file is extended to full length first, reserving its clusters, then the
                    // pointer goes back to the start for writing.
                    if (!Native.SetFilePointerEx(h, target, out _, 0) || !Native.SetEndOfFile(h))
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err is 39 or 112) return; // the drive filled up, which is the goal
                        throw Native.Error("Making a fill file", err);
                    }
                    Native.SetFilePointerEx(h, 0, out _, 0);
                    long made = 0;
                    while (made < target)
                    {
                        if (!control.Checkpoint()) { report.Cancelled = true; return; }
                        int want = (int)Math.Min(Chunk, target - made);
                        pattern.Fill(new Span<byte>(buf, want), report.BytesWritten);
                        // A write reporting zero bytes counts as failure, so the loop cannot spin
                        // without progress.
                        if (!Native.WriteFile(h, buf, want, out int wrote, IntPtr.Zero) || wrote == 0)
                            throw Native.Error("Writing a fill file");
                        made += wrote;
                        report.BytesWritten += wrote;
                        p.BytesDone = report.BytesWritten;
                    }
                    // The bytes actually written are what the margin rounds add up when choosing
                    // files to release.
                    sizes[^1] = made;
                }
            }
            FillToTheEnd();
            if (!report.Cancelled && !report.Confined && margin > 0)
            {
                p.Phase = "Going over the space that was left free";
                uint cs = Native.ClusterSize(v.Root);
                using var bitmapHandle = Native.OpenVolumeToAsk(v.Root);
                var freeNow = bitmapHandle.IsInvalid ? null : Native.FreeRuns(bitmapHandle);
                // Without a map exactly two rounds run; with one, rounds go on while any recorded
                // run is still free, at most eight.
                for (int rounds = 0; rounds < 8 && !report.Cancelled && (freeNow == null ? rounds < 2 : freeNow.Count > 0); rounds++)
                {
                    // Give back fill files worth up to twice the margin and fill again, so the
                    // space that was kept free is written over too. On even rounds the files
                    // past the last free run go first, on odd rounds the lowest ones.
                    long top = freeNow is { Count: > 0 } ? freeNow.Max(r => r.lcn + r.n) : long.MaxValue;
                    // A file whose clusters cannot be read gets -1, which sorts last on even
                    // rounds and first on odd ones.
                    var owned = Enumerable.Range(0, handles.Count)
                                          .Select(i => (i, lcn: FirstClusterOf(handles[i])))
                                          .ToList();
                    owned = (rounds % 2 == 0
                                ? owned.OrderByDescending(o => o.lcn > top).ThenByDescending(o => o.lcn)
                                : owned.OrderBy(o => o.lcn))
                            .ToList();
                    long toCut = 0;
                    var chosen = new List<int>();
                    foreach (var (i, _) in owned)
                    {
                        // With a 500 MiB margin and 1 GiB files, one file is enough, since 1,024
                        // MiB reaches 1,000 MiB.
                        if (toCut >= margin * 2) break;
                        toCut += sizes[i];
                        chosen.Add(i);
                    }
                    // Removed from the highest index down so each removal leaves the indexes still
                    // to be removed unchanged.
                    foreach (var i in chosen.OrderByDescending(i => i))
                    {
                        handles[i].Dispose();
                        handles.RemoveAt(i);
                        sizes.RemoveAt(i);
                    }
                    // Nothing released means no fill files are left, so further rounds would do
                    // nothing.
                    if (toCut == 0) break;
                    p.BytesTotal += toCut;
                    FillToTheEnd();
                    if (freeNow != null)
                    {
                        // Keeps only the runs still free after the refill.
                        freeNow = Native.StillFree(bitmapHandle, freeNow);
                    }
                }
                // Whatever is still free is written over directly, and what that covered
                // no longer counts as unreached.
                if (freeNow is { Count: > 0 } && !report.Cancelled)
                {
                    // A quarter of the margin in clusters, between 1 and 2048: a 4 MiB margin on 4
                    // KiB clusters gives 256, a 500 MiB margin gives 32,000, capped at 2048.
                    int step = (int)Math.Clamp(margin / 4 / cs, 1, 2048);
                    var covered = Mop.Cover(v.Root, dir,
                        freeNow.Select(r => (r.lcn, r.n, "")).ToList(), cs, step);
                    // A run is dropped only when its starting cluster is among those Mop.Cover
                    // reports.
                    if (covered != null) freeNow = freeNow.Where(r => !covered.Contains(r.lcn)).ToList();
                }
                // Remaining clusters times cluster size, or -1 without a map; it also stays -1
                // when the margin rounds were skipped.
                report.Unreached = freeNow == null ? -1 : freeNow.Sum(r => r.n) * cs;
            }
            // Fill free entries of the file table with small files of random data.
            if (!report.Cancelled && v.FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
            {
                p.Phase = "Reusing free entries in the file table";
                // Folder-mode sandbox limits the table files to 2,000.
                report.TableFiles = FillTable(dir, tableFiles, control, report.Confined ? 2000 : 4000000, margin, report);
            }
            report.Ok = !report.Cancelled;
            report.Message = report.Cancelled
                ? "Cancelled after " + Fmt.Size(report.BytesWritten) + ". The space that was filled has been overwritten; the rest has not."
                : "Overwrote " + Fmt.Size(report.BytesWritten) + " of free space" +
                  (report.TableFiles > 0 ? $" and reused {report.TableFiles:N0} free entries in the file table" : "") + ".";
            // The text follows Unreached: zero, positive, or -1 when there was no map.
            if (!report.Cancelled && margin > 0 && !report.Confined)
                report.Notes.Add(Fmt.Size(margin) + " was kept free throughout so that Windows did not run out of space. " +
                    (report.Unreached == 0 ? "Cinder went back over that space in turns, and the drive's own map of free clusters shows that every cluster that was free when the wipe began has been written over at least once."
                       : report.Unreached > 0 ? "Cinder went back over that space in turns, but " + Fmt.Size(report.Unreached) + " of it was never handed out by Windows and has not been written over."
                       : "This drive does not give programs its map of free clusters, so Cinder went over the free space twice more without being able to check: treat the last " + Fmt.Size(margin) + " as possibly not wiped."));
            if (report.Confined)
                report.Notes.Add("Sandbox rehearsal: written inside the sandbox folder and capped at " + Fmt.Size(cap) + ". The drive's free space was not wiped.");
        }
        catch (GuardException g) { report.Message = g.Message; }
        catch (Exception ex)
        {
            Log.Write("Free space: " + ex);
            report.Message = "Stopped: " + ex.Message;
        }
        finally
        {
            p.Phase = "Removing the temporary files";
            // Handles are closed before Sweep so the files can be deleted; a folder that cannot be
            // removed stays pending for Recover.
            foreach (var h in handles) h.Dispose();
            if (mem != null) NativeMemory.AlignedFree(mem);
            report.CleanedUp = Sweep(dir);
            if (report.CleanedUp) db.RemovePending(dir);
            else report.Notes.Add("The work folder " + dir + " could not be removed completely. " +
                "Cinder will try again when it next starts.");
            report.Seconds = p.Seconds;
        }
        return report;
    }

    /// <summary>Puts small files in the file table until it stops growing. Returns how many were added.</summary>
    private static int FillTable(string dir, List<string> made, JobControl control, int most, long margin, WipeReport report)
    {
        const uint FsctlGetNtfsVolumeData = 0x90064;
        // Opens the work folder with no access rights just to query NTFS volume data and returns
        // the 64-bit value at byte 56, or -1 when the call fails or returns fewer than 0x40 bytes.
        long Table()
        {
            using var h = Native.CreateFileW(Native.Long(dir), 0, Native.ShareFlags.All, IntPtr.Zero,
                Native.OPEN_EXISTING, Native.FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
            byte[] buf = new byte[128];
            return !h.IsInvalid && Native.DeviceIoControl(h, FsctlGetNtfsVolumeData, null, 0, buf, buf.Length, out int n, IntPtr.Zero) && n >= 0x40
                ? BitConverter.ToInt64(buf, 56) : -1;
        }
        long before = Table();
        // Without a starting size, growth cannot be detected, so no files are made.
        if (before <= 0) { report.Notes.Add("The size of the file table could not be read, so its free entries were not reused."); return 0; }
        byte[] record = new byte[600];
        int added = 0;
        try
        {
            while (added < most && control.Checkpoint())
            {
                // Seven hex digits of the count follow the t- prefix, which Sweep recognises.
                string name = $"t-{added:x7}";
                string path = Path.Combine(dir, name);
                using (var h = Danger.CreateOwn(path, false, false))
                using (var s = new FileStream(h, FileAccess.Write, 1, false))
                {
                    RandomNumberGenerator.Fill(record);
                    s.Write(record);
                }
                made.Add(path);
                added++;
                control.Progress.Current = $"{added:N0} entries";
                // Every 256 files, stops once the table has grown past its starting size or free
                // space falls below half the margin, at least 8 MiB; a 500 MiB margin stops at 250
                // MiB free.
                if (added % 256 == 0 && (Table() > before || Native.GetDiskFreeSpaceExW(dir, out long freeNow, out _, out _) && freeNow < Math.Max(margin / 2, 8L << 20)))
                    break;
            }
        }
        catch (Win32Exception e) when (e.NativeErrorCode is 39 or 112) { /* full: the goal */ }
        // A full drive ends the loop through the caught error, and the count so far is still
        // returned.
        return added;
    }

    /// <summary>Removes a work folder and the files Cinder put in it. Returns true when the folder is gone.</summary>
    private static bool Sweep(string dir)
    {
        // A folder that is already gone counts as removed.
        if (!Directory.Exists(dir)) return true;
        try
        {
            // Delete exactly what Cinder created, nothing else that might be inside it.
            foreach (var f in Directory.EnumerateFiles(dir))
            {
                var name = Path.GetFileName(f);
                // Only the note, fill- and t- files are deleted; a failure on one file is logged
                // and the rest are still tried.
                if (name == Note || name.StartsWith("fill-") || name.StartsWith("t-"))
                    try { Danger.DeleteFile(f); } catch (Exception e) { Log.Write("Clean-up of " + f + ": " + e.Message); }
            }
            Danger.RemoveFolder(dir);
        }
        catch (Exception e) { Log.Write("Clean-up of " + dir + ": " + e.Message); }
        // Success is judged only by whether the folder still exists.
        return !Directory.Exists(dir);
    }

    /// <summary>Removes work folders left by wipes that did not finish. Returns how many were removed.</summary>
    public static int Recover(Db db)
    {
        int removed = 0;
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in db.Pending())
        {
            done.Add(dir);
            // Database entries pass known as true, so their folders need no note.
            if (IsOurs(dir, known: true) && Sweep(dir)) removed++;
            // The entry is dropped whenever the folder is gone, whether this run removed it or
            // not.
            if (!Directory.Exists(dir)) db.RemovePending(dir);
        }
        // A work folder left by a wipe that was stopped and never got to be recorded:
        // look on every drive, recognised by its name and the file Cinder puts in it.
        var roots = new List<string>();
        if (Sandbox.Active) roots.Add(Sandbox.Root);
        // A folder-mode sandbox searches only its own folder; otherwise every ready fixed or
        // removable drive root is searched.
        if (!Sandbox.Active || Sandbox.IsVolume)
            foreach (var d in DriveInfo.GetDrives())
            {
                try { if (d is { DriveType: DriveType.Fixed or DriveType.Removable, IsReady: true }) roots.Add(d.Name.TrimEnd('\\')); }
                catch { }
            }
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // An unreadable root is skipped and the search goes on with the others.
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root + @"\", Stem + "*.tmp"))
                {
                    // The set skips folders already handled from the database; any other folder
                    // needs the note.
                    if (!done.Add(dir) || !IsOurs(dir, known: false)) continue;
                    if (Sweep(dir))
                    {
                        removed++;
                        Log.Write("Removed a work folder left by an interrupted free-space wipe: " + dir);
                    }
                }
            }
            catch { }
        }
        return removed;
    }

    private static bool IsOurs(string dir, bool known)
    {
        var name = Path.GetFileName(dir);
        if (!name.StartsWith(Stem) || !name.EndsWith(".tmp") || !Directory.Exists(dir)) return false;
        // A folder recorded in the database needs no further proof; any other must hold the note.
        return known || File.Exists(Path.Combine(dir, Note));
    }

    /// <summary>The first cluster a file holds, or -1 if it cannot be read.</summary>
    internal static long FirstClusterOf(SafeFileHandle h)
    {
        // A null result or a read error gives -1.
        try { var e = Native.Extents(h); return e is null ? -1 : e.FirstOrDefault().lcn; }
        catch { return -1; }
    }
}
