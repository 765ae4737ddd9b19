using Microsoft.Win32.SafeHandles;
using static Cinder.Core.Native;

namespace Cinder.Core;

/// <summary>
/// Everything that can rename, overwrite or delete is here, and not in a GUI
/// file, on purpose: this is the only place the guard and these calls meet, so
/// the door that checks is also the room with the open handles.
/// </summary>
public static class Danger
{
    /// <summary>A handle to overwrite a file with: read and write access, and no
    /// sharing with anybody else while it is open.</summary>
    public static SafeFileHandle OpenToOverwrite(string path, string? stream)
    {
        // Demand runs before any handle exists, so a refused path is never opened.
        Guard.Demand(path);
        // Check what it is first: a folder or a link is never overwritten.
        using (SafeFileHandle peek = OpenForQuery(path))
        {
            if (peek.IsInvalid) throw Native.Error("Opening the file");
            (uint attr, uint tag) = AttributesAndTag(peek);
            if ((attr & FILE_ATTRIBUTE_DIRECTORY) != 0 || ((attr & FILE_ATTRIBUTE_REPARSE_POINT) != 0
                && tag is IO_REPARSE_TAG_SYMLINK or IO_REPARSE_TAG_MOUNT_POINT))
                throw new GuardException($"Refused: {path}. It is a link or a folder; its target is never overwritten.");
        }
        // Read and write, shared with nobody, written straight through, and a
        // link is opened as itself rather than followed.
        SafeFileHandle h = CreateFileW(Native.Long(path) + (stream is null ? "" : ":" + stream),
            GENERIC_READ | GENERIC_WRITE, 0u, 0, OPEN_EXISTING, FILE_FLAG_WRITE_THROUGH | FILE_FLAG_OPEN_REPARSE_POINT, 0);
        if (h.IsInvalid) throw Native.Error("Opening the file");

        (uint keptAttr, uint keptTag) = AttributesAndTag(h);
        // The same test again on the kept handle: the path could have been swapped for a link
        // between the two opens.
        if ((keptAttr & FILE_ATTRIBUTE_DIRECTORY) != 0 || ((keptAttr & FILE_ATTRIBUTE_REPARSE_POINT) != 0
            && keptTag is IO_REPARSE_TAG_SYMLINK or IO_REPARSE_TAG_MOUNT_POINT))
        { h.Dispose(); throw new GuardException($"Refused: {path}. It is a link or a folder; its target is never overwritten."); }
        return h;
    }

    /// <summary>A handle to change a file's attributes or timestamps.</summary>
    public static SafeFileHandle OpenToRelabel(string path)
    {
        Guard.Demand(path);
        // Attributes only, shared with everyone; backup semantics so a folder can be
        // opened too, and a link is opened as itself.
        SafeFileHandle h = CreateFileW(Native.Long(path), 0x00000180u, ShareFlags.All, 0, OPEN_EXISTING,
            FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, 0);
        if (h.IsInvalid) throw Native.Error("Opening to change attributes");
        return h;
    }

    public static void DeleteFile(string path)
    {
        Guard.Demand(path);
        if (!DeleteFileW(Native.Long(path))) throw Native.Error("Deleting");
    }

    public static void RemoveFolder(string path)
    {
        Guard.Demand(path);
        if (!RemoveDirectoryW(Native.Long(path))) throw Native.Error("Removing the folder");
    }

    /// <summary>Renaming the file before it is deleted is what keeps its name off
    /// the drive: deleting does not remove it from the folder, it only frees it.</summary>
    public static void Rename(string from, string to)
    {
        // Same folder is required before the guard runs, so a rename can never move a file out of
        // the checked location.
        if (!string.Equals(Path.GetDirectoryName(from), Path.GetDirectoryName(to), StringComparison.OrdinalIgnoreCase))
            throw new GuardException("Refused: a rename must stay in the same folder.");
        // Both names are checked; the target could otherwise land on a protected name in the same
        // folder.
        Guard.Demand(from); Guard.Demand(to);
        if (!MoveFileExW(Native.Long(from), Native.Long(to), 0)) throw Native.Error("Renaming");
    }

    /// <summary>A work folder of Cinder's own for a shred, on the same volume as what
    /// is being shredded.</summary>
    public static void CreateFolder(string path)
    {
        Guard.Demand(path);
        if (!CreateDirectoryW(Native.Long(path), 0)) throw Native.Error("Creating a work folder");
    }

    /// <summary>
    /// A new file of Cinder's own: it must not exist yet. Shared for reading and
    /// deleting, optionally deleted on close, and optionally unbuffered with
    /// writes going straight through.
    /// </summary>
    public static SafeFileHandle CreateOwn(string path, bool deleteOnClose = false,
                                           bool unbuffered = false)
    {
        Guard.Demand(path);
        uint flags = 0x80u | (deleteOnClose ? 0x04000000u : 0)
                                     | (unbuffered ? FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH : 0);
        // CREATE_NEW fails if the name exists, so an existing file is never taken over as a work
        // file.
        SafeFileHandle h = CreateFileW(Native.Long(path), GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_DELETE, 0, CREATE_NEW, flags, 0);
        if (h.IsInvalid) throw Native.Error("Creating a work file");
        return h;
    }

    /// <summary>The folder last proven safe, so the guard is asked once per folder.</summary>
    private static string _approvedFolder = "";

    /// <summary>An empty work file with a plain name, inside a folder the guard has
    /// approved, deleted again as soon as it is closed.</summary>
    public static void CreateThrowaway(string folder, string name)
    {
        if (name.IndexOfAny(['\\', '/', ':', '.']) >= 0 || name.Length == 0)
            throw new GuardException("Refused: not a plain file name.");
        // Compared by reference, not by text: an equal string held in another object is checked
        // again.
        if (!ReferenceEquals(_approvedFolder, folder))
        {
            Guard.Demand(Path.Combine(folder, name));
            _approvedFolder = folder;
        }
        // Delete-on-close removes the file as soon as the handle is disposed just below.
        SafeFileHandle h = CreateFileW(Native.Long(folder) + @"\" + name, GENERIC_WRITE, 0u, 0,
            CREATE_NEW, 0x00000080u | 0x04000000u, 0);
        if (h.IsInvalid) throw Native.Error("Creating a work file");
        h.Dispose();
    }

    /// <summary>
    /// A whole drive taken apart, and nothing else. Raw IO only, for the
    /// drives the guard allows: never the one Cinder and Windows live on, never
    /// a boot or a paging volume, and only when Cinder can see what is on it.
    /// </summary>
    public static SafeFileHandle OpenDisk(int number, out DiskInfo disk)
    {
        // The disk is looked up fresh by number, so the guard judges what is there now.
        disk = Drives.Disks().FirstOrDefault(d => d.Number == number)
               ?? throw new GuardException($"Refused: disk {number} is not there.");
        if (Guard.WhyNotDisk(disk) is { } why)
            throw new GuardException($"Refused: disk {number} ({disk.Name}). {why}");

        // Shred on the whole disk, not its volumes: the partition table itself
        // goes too, which is what "erase the drive" means when asked for it.
        SafeFileHandle h = CreateFileW($@"\\.\PhysicalDrive{number}",
            GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING,
            FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH, 0);
        if (h.IsInvalid) throw Native.Error("Opening the drive");
        return h;
    }
}
