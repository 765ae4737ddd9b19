using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Cinder.Core;

/// <summary>
/// Builds a <see cref="Plan"/> by walking what was asked for without following anything onward. One
/// question per object: what is it, and what may be said about it.
/// </summary>
public static class Planner
{
    public static Plan Build(IEnumerable<string> asked)
    {
        // Starts a fresh job before any Guard.WhyNot check below.
        Guard.NewJob();
        Plan plan = new();

        // Duplicates, and anything inside something already asked for, add nothing: shredding a
        // folder already covers everything inside it.
        List<string> tops = [];
        foreach (string raw in asked)
        {
            string full;
            // A path Windows rejects goes to Refused and does not stop the others.
            try { full = Path.GetFullPath(raw.Trim().Trim('"')).TrimEnd('\\'); }
            catch { plan.Refused.Add((raw, "That is not a path Windows understands.")); continue; }
            // A bare drive letter resolves to the current folder on that drive, so the root slash
            // is put back.
            if (full.Length == 2 && full[1] == ':') full += "\\";          // "D:" is not a path; "D:\" is
            if (!tops.Contains(full, StringComparer.OrdinalIgnoreCase)) tops.Add(full);
        }
        // Drops any path inside another; comparing with a trailing slash keeps D:\ab from counting
        // as inside D:\a.
        tops = tops.Where(t => !tops.Any(o => o.Length < t.Length && t.StartsWith(o.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))).ToList();
        plan.Asked = tops;

        foreach (string path in tops)
        {
            if (Guard.WhyNot(path) is { } refusal) { plan.Refused.Add((path, refusal)); continue; }
            using SafeFileHandle handle = Native.OpenForQuery(path);
            if (handle.IsInvalid) { plan.Refused.Add((path, new Win32Exception(Marshal.GetLastWin32Error()).Message)); continue; }
            // The top's volume serial is the fence the walk never crosses.
            Native.GetFileInformationByHandle(handle, out Native.ByHandleInfo top);
            // UNC paths and mapped network drives both count as network, which adds a note to each
            // file.
            bool net = path.StartsWith(@"\\") || Native.GetDriveTypeW(Native.VolumeRoot(path)) == Native.DRIVE_REMOTE;
            Walk(plan, path, top.VolumeSerial, net);
        }

        // Only volumes holding something Cinder will act on are listed; items left alone add none.
        foreach (string volume in plan.Items.Where(i => i.Kind != ItemKind.LeftAlone).Select(i => Native.VolumeRoot(i.Path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Drives.VolumeOf(volume) is { } v) plan.Volumes.Add(v);
        }
        return plan;
    }

    private static void Leave(Plan plan, string path, string reason) =>
        plan.Items.Add(new PlanItem { Path = path, Kind = ItemKind.LeftAlone, Reason = reason });

    private static void Walk(Plan plan, string path, uint volume, bool network)
    {
        if (Guard.WhyNot(path) is { } refusal) { Leave(plan, path, refusal); return; }
        using SafeFileHandle handle = Native.OpenForQuery(path);
        if (handle.IsInvalid)
        {
            Leave(plan, path, "It could not be opened: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            return;
        }
        var (attrs, tag) = Native.AttributesAndTag(handle);
        Native.GetFileInformationByHandle(handle, out Native.ByHandleInfo info);
        bool isDir = (attrs & Native.FILE_ATTRIBUTE_DIRECTORY) != 0;

        // A link is recognised on what the object is, not on what its name suggests.
        //
        // Windows also uses the junction tag for a drive mounted in a folder, and that is another
        // volume: it is left alone. Any other link is planned as a link, and only the link itself
        // is removed.
        if ((attrs & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0 &&
            tag is Native.IO_REPARSE_TAG_MOUNT_POINT or Native.IO_REPARSE_TAG_SYMLINK)
        {
            // A mount of another volume targets \??\Volume{...}; a junction to an ordinary folder
            // does not and falls through as a link.
            if (tag == Native.IO_REPARSE_TAG_MOUNT_POINT &&
                Native.LinkTarget(handle).StartsWith(@"\??\Volume{", StringComparison.OrdinalIgnoreCase))
            {
                Leave(plan, path, "Another drive is mounted in this folder. Cinder never goes into it and does not remove the mount.");
                return;
            }
            string target = Native.LinkTarget(handle);
            // Strips the \??\ prefix so the note shows an ordinary path.
            string inside = target.StartsWith(@"\??\") ? target[4..] : target;
            plan.Items.Add(new PlanItem { Path = path, Kind = ItemKind.Link, Attributes = attrs,
                Notes = [$"A link{(inside == "" ? "" : " to " + inside)}. Only the link is removed; what it points at is not touched."] });
            return;
        }

        // A volume mounted below this one is somebody else's drive, however the box reports it.
        if (info.VolumeSerial != volume)
        {
            Leave(plan, path, "It is on a different drive from the folder it appears in. Cinder never crosses into another drive.");
            return;
        }

        if (isDir)
        {
            // Any other kind of reparse point on a folder belongs to Windows or another program.
            if ((attrs & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0)
            {
                Leave(plan, path, "It is a special folder that Windows or another program manages.");
                return;
            }
            List<string> children;
            // Children are listed before the folder is added, so the plan holds contents before
            // their folder.
            try { children = Directory.EnumerateFileSystemEntries(path).ToList(); }
            catch (Exception e) { Leave(plan, path, "Its contents could not be listed: " + e.Message); return; }
            // Recursion uses the top's volume, so every level is compared with where the walk
            // began.
            foreach (string child in children) Walk(plan, child, volume, network);
            plan.Items.Add(new PlanItem { Path = path, Kind = ItemKind.Folder, Attributes = attrs });
            return;
        }

        // A cloud file whose data is not on this PC holds nothing here to shred.
        bool isCloudOnly = (attrs & (Native.FILE_ATTRIBUTE_OFFLINE | Native.FILE_ATTRIBUTE_RECALL_ON_OPEN | Native.FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)) != 0;
        // A cloud file that is also stored here carries one of the cloud reparse tags; it is
        // shredded like any other file, with a note.
        bool isCloudFile = (tag & 0xFFFF0FFFu) == 0x9000001Au;
        // Online-only is checked before the reparse test, so a placeholder with a cloud tag is
        // left alone rather than shredded.
        if (isCloudOnly)
        {
            Leave(plan, path, "An online-only cloud file. None of it is stored on this PC, so " +
                              "there is nothing here to shred. Delete it in the cloud service " +
                              "itself, and empty that service's own bin.");
            return;
        }
        if ((attrs & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0 && !isCloudFile)
        {
            Leave(plan, path, "It is a special file that Windows or another program manages.");
            return;
        }
        PlanItem planned = new() { Path = path, Kind = ItemKind.File, Attributes = attrs, Links = (int)info.Links, Network = network };
        // If the size query fails, Size and OnDisk stay at zero but the file is still planned.
        if (Native.GetFileInformationByHandleEx(handle, Native.FileStandardInfo, out Native.StandardInfo sizes, Marshal.SizeOf<Native.StandardInfo>()))
        {
            planned.Size = sizes.EndOfFile; planned.OnDisk = sizes.AllocationSize;
        }
        List<(string Name, long Size)> streams = Native.Streams(path);
        planned.Streams = streams.Count;
        // Stream sizes are added to both totals, as streams are overwritten too.
        planned.Size += streams.Sum(s => s.Size);
        planned.OnDisk += streams.Sum(s => s.Size);

        // The other names come without a drive; they are all on this file's drive.
        if (planned.Links > 1)
        {
            // For C:\a.txt the root is C:, and a link name \b\c.txt becomes C:\b\c.txt.
            string root = Path.GetPathRoot(path)!.TrimEnd('\\');
            planned.OtherNames = Native.LinkNames(path).Select(n => root + n)
                .Where(n => !n.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList();
            planned.Notes.Add($"This file has {planned.Links} names (hard links). They all share the same data, so " +
                              $"shredding it destroys the contents under every name" +
                              (planned.OtherNames.Count > 0 ? ": " + string.Join(", ", planned.OtherNames) : "") +
                              ". The other names are left behind as empty files.");
        }
        if (streams.Count > 0) planned.Notes.Add("Has " + Fmt.Count(streams.Count, "extra data stream", "extra data streams") + "; each is overwritten too.");
        if ((attrs & Native.FILE_ATTRIBUTE_COMPRESSED) != 0) planned.Notes.Add("Stored compressed. Cinder uncompresses it first and tracks where Windows moves it, because overwriting a compressed file is written to new space.");
        if ((attrs & Native.FILE_ATTRIBUTE_SPARSE_FILE) != 0) planned.Notes.Add("A sparse file: only the parts that really hold data are overwritten.");
        if ((attrs & Native.FILE_ATTRIBUTE_ENCRYPTED) != 0) planned.Notes.Add("Encrypted by Windows (EFS). What is on the drive is already scrambled; it is overwritten all the same.");
        if (isCloudFile) planned.Notes.Add("In a cloud-synced folder. The copy on this PC is shredded; the cloud service keeps its own copy and usually its own bin and version history.");
        if (network) planned.Notes.Add("On a network drive: the overwrite is asked of another computer and cannot be guaranteed.");
        plan.Items.Add(planned);
    }
}
