using System.Text;

namespace Cinder.Core;

/// <summary>
/// The Recycle Bin's ledger. Deleting a file does not take it away: Windows
/// moves it to "$Recycle.Bin" on the same drive, in a folder named after the
/// user's security id, and keeps an "$I" record of where it was from. Emptying
/// the bin deletes those files too. Nobody remembers the file that way, so
/// Cinder has to look for it here.
///
/// "$Recycle.Bin" is listed by every file browser, so unlike everything else in
/// the safety list it is only off limits as a whole: the one thing Cinder may do
/// with what is in it is shred what is in it.
/// </summary>
public static class RecycleBin
{
    public const string WorkName = "$RCINDER-";

    /// <summary>The root of the user's bin on one drive, or null when the drive
    /// has none (a read-only disc, a drive that was never used, or the sandbox).
    /// It is the user's own folder: bins belonging to other accounts are not
    /// theirs to shred.</summary>
    public static string? Folder(VolumeInfo v)
    {
        // Only removable (2) and fixed (3) drives get a bin; every other drive type yields null
        // before any path is built.
        if (v.DriveType is not (2 or 3)) return null;
        // A folder sandbox's bin is on the volume that holds the folder; the other volumes have none there.
        if (Sandbox.Active && !Sandbox.IsVolume
            && !v.Root.Equals(Native.VolumeRoot(Sandbox.Root!), StringComparison.OrdinalIgnoreCase)) return null;
        string root = (Sandbox.Active && !Sandbox.IsVolume ? Sandbox.Root : v.Root.TrimEnd('\\'))
                      + "\\$Recycle.Bin";
        // FAT and exFAT have no ACLs: the shell keeps one shared folder that
        // everyone can see. NTFS and ReFS give each account its own.
        bool shared = v.FileSystem.StartsWith("FAT", StringComparison.OrdinalIgnoreCase)
                      || v.FileSystem.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
        // In a folder sandbox the bin is always looked for under the current account's id, even
        // when the drive is FAT or exFAT, because the sandbox folder stands in for a per-user bin.
        string path = shared && (!Sandbox.Active || Sandbox.IsVolume)
                          ? root : Path.Combine(root, Native.CurrentSid);
        // Null when the folder is absent, so callers skip the drive rather than fail on it.
        return Directory.Exists(path) ? path : null;
    }

    /// <summary>What every drive is holding for the recycle bin, including items
    /// whose "$I" record can no longer be read: those still have to be erasable.</summary>
    public static List<BinItem> List(IEnumerable<VolumeInfo> volumes)
    {
        var all = new List<BinItem>();
        foreach (VolumeInfo v in volumes)
        {
            string? folder = Folder(v);
            if (folder is null) continue;
            try
            {
                // Names are collected case-insensitively, so "$IABC" pairs with "$rabc" just as
                // Windows would match them.
                var names = Directory.EnumerateFileSystemEntries(folder)
                    .Select(e => Path.GetFileName(e) ?? "")
                    .Where(n => n != "")
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (string info in names.Where(n => n.StartsWith("$I", StringComparison.OrdinalIgnoreCase)))
                {
                    var item = new BinItem { Drive = v.Root, Info = Path.Combine(folder, info) };
                    // The data file shares the suffix after the two-letter prefix: "$IX1Y2.txt"
                    // pairs with "$RX1Y2.txt". A record with no data file still becomes a row with
                    // an empty Data.
                    string mate = "$R" + info[2..];
                    if (names.Contains(mate)) item.Data = Path.Combine(folder, mate);
                    // Read failures are swallowed inside ReadInfo, so one bad record never hides
                    // the rest of the drive.
                    ReadInfo(item);
                    all.Add(item);
                }
                // A "$R" whose record cannot be read at all is still visible.
                foreach (string data in names.Where(n =>
                         n.StartsWith("$R", StringComparison.OrdinalIgnoreCase)
                         && !names.Contains("$I" + n[2..])))
                    all.Add(new BinItem { Drive = v.Root, Data = Path.Combine(folder, data), Original = data });
            }
            catch (Exception ex) { Log.Write($"Recycle Bin on {v.Root}: {ex.Message}"); }
        }
        return all;
    }

    /// <summary>One "$I" record: four fixed fields, then where it came from.
    /// Windows 10 and later use version 2 and put the length of the name in the
    /// record; older versions put a fixed 520-byte field there instead.</summary>
    private static void ReadInfo(BinItem item)
    {
        try
        {
            byte[] b = File.ReadAllBytes(item.Info);
            // Fewer than 24 bytes cannot hold the three fixed 8-byte fields, so the row keeps its
            // file name as its label.
            if (b.Length < 24) return;
            long version = BitConverter.ToInt64(b, 0);
            item.Size = BitConverter.ToInt64(b, 8);
            item.Deleted = DateTimeOffset.FromFileTime(BitConverter.ToInt64(b, 16)).ToUnixTimeSeconds();
            // The version 2 length counts UTF-16 characters, hence the doubling; Math.Min keeps a
            // length larger than the file from reading past the end.
            item.Original = (version == 2 && b.Length >= 28
                ? Encoding.Unicode.GetString(b, 28, Math.Min(b.Length - 28, BitConverter.ToInt32(b, 24) * 2))
                : Encoding.Unicode.GetString(b, 24, b.Length - 24)).TrimEnd('\0');
            // Anything after the first NUL is padding from the fixed-size field and is cut off.
            int cut = item.Original.IndexOf('\0');
            if (cut >= 0) item.Original = item.Original[..cut];
        }
        catch { }
        // An empty or unreadable name falls back to the record's own file name, so every row has
        // something to show.
        if (item.Original == "") item.Original = Path.GetFileName(item.Info);
    }

    /// <summary>The files the shred will cross out: the data and its record, which is
    /// where the name it was deleted under lives. A row whose record cannot be read
    /// at all is still a whole file.</summary>
    public static Plan PlanFor(IEnumerable<BinItem> items) =>
        Planner.Build(items.SelectMany(i => new[] { i.Data, i.Info }).Where(p => p != ""));
}
