using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Cinder.Core;

public enum MediaKind { Unknown, HardDisk, Ssd, Flash, Network, Internal }

public sealed class DiskInfo
{
    public int Number { get; set; }
    public long Size { get; set; }
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public int Bus { get; set; }
    public string Connection { get; set; } = "";
    public bool RemovableMedia { get; set; }
    /// <summary>
    /// Null means the value was not determined.
    /// </summary>
    public bool? SeekPenalty { get; set; }
    public bool? Trim { get; set; }
    public MediaKind Kind { get; set; }
    public List<VolumeInfo> Volumes { get; set; } = new();

    /// <summary>
    /// Falls back to "Disk 3" for disk number 3 when both vendor and model are blank.
    /// </summary>
    public string Name => (Vendor + " " + Model).Trim() is var n && n.Length > 0 ? n : $"Disk {Number}";
    /// <summary>
    /// Drives on a USB (7), SD (12) or MMC (13) bus count as external.
    /// </summary>
    public bool External => Bus is 7 /* USB */ or 12 /* SD */ or 13 /* MMC */;
}

public sealed class VolumeInfo
{
    public string Root { get; set; } = "";
    public string Label { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public long Size { get; set; }
    public long Free { get; set; }
    public uint DriveType { get; set; }
    public MediaKind Kind { get; set; }
    /// <summary>Storage Spaces and RAID span more than one physical disk.</summary>
    public List<int> Disks { get; set; } = new();
    /// <summary>True if the OS will TRIM this volume as part of normal operation (null if unknown).</summary>
    public bool? Trim { get; set; }
    public bool System { get; set; }
    public bool Paging { get; set; }

    /// <summary>
    /// "D:\" becomes "D:".
    /// </summary>
    public string Letter => Root.TrimEnd('\\');
    public string Display => Label == "" ? Letter : $"{Letter} ({Label})";
}

/// <summary>
/// The drive letters and the physical disks behind them, as Windows reports them. Everything is
/// asked with query-only handles, so it works without an administrator.
/// </summary>
public static class Drives
{
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x700A0;
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;
    private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x560000;
    private const int StorageDeviceProperty = 0, StorageDeviceSeekPenaltyProperty = 7, StorageDeviceTrimProperty = 8;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetThreadErrorMode(uint mode, out uint old);

    /// <summary>STORAGE_BUS_TYPE by number, in words.</summary>
    private static readonly string[] BusNames =
    {
        "Unknown", "SCSI", "ATAPI", "ATA", "FireWire", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA",
        "SD card", "MMC", "Virtual", "Virtual hard disk", "Storage Spaces", "NVMe", "Storage class memory", "UFS", "NVMe over Fabrics",
    };

    /// <summary>Every drive letter that is ready. A card reader without a card or a drive
    /// without a disc is left out, as there is nothing on it to work on.</summary>
    public static List<VolumeInfo> Volumes() => Volumes(new());

    public static VolumeInfo? VolumeOf(string root) =>
        Volumes().FirstOrDefault(v => v.Root.Equals(root, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every \\.\PhysicalDriveN that opens, with the volumes on it.</summary>
    public static List<DiskInfo> Disks()
    {
        var known = new Dictionary<int, DiskInfo?>();
        // Disk numbers can have gaps once a drive is unplugged, so a few misses in a row end the search.
        for (int n = 0, misses = 0; misses < 16; n++)
            misses = (known[n] = Query(n)) is null ? misses + 1 : 0;
        var volumes = Volumes(known);
        var disks = known.Values.OfType<DiskInfo>().OrderBy(d => d.Number).ToList();
        foreach (var d in disks) d.Volumes = volumes.Where(v => v.Disks.Contains(d.Number)).ToList();
        return disks;
    }

    public static DiskInfo? Disk(int number)
    {
        if (Query(number) is not { } d) return null;
        d.Volumes = Volumes(new() { [number] = d }).Where(v => v.Disks.Contains(number)).ToList();
        return d;
    }

    /// <summary>The physical disks a volume lies on; none when Windows will not say. The root may be
    /// a drive letter or a folder a volume is mounted on.</summary>
    public static IEnumerable<int> DisksOf(string root)
    {
        using SafeFileHandle h = Native.CreateFileW(Native.VolumePath(root), 0, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE,
            IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero);
        if (h.IsInvalid) return new List<int>();
        // VOLUME_DISK_EXTENTS: a count, then 24-byte DISK_EXTENTs that start with the disk number.
        byte[] o = new byte[8 + 24 * 64];
        if (!Native.DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, o, o.Length, out _, IntPtr.Zero))
            return new List<int>();
        int count = Math.Min(BitConverter.ToInt32(o, 0), 64);
        return Enumerable.Range(0, count).Select(i => BitConverter.ToInt32(o, 8 + 24 * i)).Distinct().ToList();
    }

    public static string KindName(MediaKind kind) => kind switch
    {
        MediaKind.HardDisk => "Hard disk",
        MediaKind.Ssd => "SSD",
        MediaKind.Flash => "Flash storage",
        MediaKind.Network => "Network drive",
        MediaKind.Internal => "Internal drive",
        _ => "Unknown",
    };

    /// <summary>What overwriting a file reaches on this drive, in a sentence or two.</summary>
    public static string FileAdvice(VolumeInfo volume) => volume.Kind switch
    {
        MediaKind.HardDisk => "A hard disk writes the new data in the same place as the old, so the file's contents cannot be read back afterwards.",
        MediaKind.Ssd => "An SSD writes new data to fresh cells and clears the old ones later, so the overwrite may not reach the cells that held the file. " + volume.Trim switch
        {
            true => "Windows TRIMs this drive, so the SSD clears the freed cells by itself; asking Windows to TRIM it now makes that happen sooner.",
            false => "Windows does not TRIM this drive, so old copies can stay in its cells until it reuses them; wiping its free space is the stronger step.",
            null => "Wiping its free space, or asking Windows to TRIM it, is the stronger step.",
        },
        MediaKind.Flash => "Flash storage writes new data to fresh cells and can keep old copies where no program can reach them, so the overwrite may miss some. Wiping its free space helps; erasing the whole drive is the strongest step.",
        MediaKind.Network => "The overwrite is asked of another computer, which decides where the data goes. Its own copies, such as snapshots, backups or its own recycle bin, are out of Cinder's reach.",
        _ => "Windows does not say whether this is a hard disk or an SSD. On a hard disk the overwrite reaches the old data; an SSD or flash storage may keep old copies elsewhere, and wiping the drive's free space is then the stronger step.",
    };

    /// <summary>The volumes, with the disks they lie on taken from <paramref name="known"/> or asked
    /// for (and added to it).</summary>
    private static List<VolumeInfo> Volumes(Dictionary<int, DiskInfo?> known)
    {
        string system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
        var paging = PagingLetters();
        // Windows sends no TRIM at all when delete notifications are switched off (fsutil behavior
        // set DisableDeleteNotify 1).
        bool noTrim = false;
        try
        {
            using var fs = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
            noTrim = fs?.GetValue("DisableDeleteNotification") is 1;
        }
        catch { }

        var list = new List<VolumeInfo>();
        // SEM_FAILCRITICALERRORS: an empty drive answers "not ready" instead of asking for a disk.
        SetThreadErrorMode(1, out uint mode);
        try
        {
            foreach (string root in Environment.GetLogicalDrives())
            {
                if (!Native.GetDiskFreeSpaceExW(root, out long available, out long total, out _)) continue;
                var v = new VolumeInfo { Root = root, Size = total, Free = available, DriveType = Native.GetDriveTypeW(root) };
                (v.Label, v.FileSystem) = Native.VolumeFacts(root);
                v.System = root.Equals(system, StringComparison.OrdinalIgnoreCase);
                v.Paging = paging.Contains(char.ToUpperInvariant(root[0]));
                if (v.DriveType == Native.DRIVE_REMOTE) { v.Kind = MediaKind.Network; list.Add(v); continue; }

                v.Disks = DisksOf(root).ToList();
                var disks = v.Disks.Select(n => known.TryGetValue(n, out var d) ? d : known[n] = Query(n)).OfType<DiskInfo>().ToList();
                var kinds = disks.Select(d => d.Kind).Distinct().ToList();
                // A volume across disks of different kinds is judged by the one an overwrite reaches least.
                v.Kind = kinds.Count == 0 ? MediaKind.Unknown : kinds.Count == 1 ? kinds[0]
                    : kinds.Contains(MediaKind.Flash) ? MediaKind.Flash : kinds.Contains(MediaKind.Ssd) ? MediaKind.Ssd : MediaKind.Internal;
                v.Trim = disks.Count == 0 ? null : noTrim || disks.Any(d => d.Trim == false) ? false
                    : disks.All(d => d.Trim == true) ? true : (bool?)null;
                list.Add(v);
            }
        }
        finally { SetThreadErrorMode(mode, out _); }
        return list;
    }

    /// <summary>The letters of the drives that hold a page file, from what Windows recorded at start-up
    /// and what it is set to use.</summary>
    private static HashSet<char> PagingLetters()
    {
        var letters = new HashSet<char>();
        try
        {
            using var mm = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            foreach (string value in new[] { "ExistingPageFiles", "PagingFiles" })
                if (mm?.GetValue(value) is string[] files)
                    // "\??\C:\pagefile.sys", or "C:\pagefile.sys 0 0"; "?:\" (Windows chooses) is left to
                    // ExistingPageFiles.
                    foreach (string f in files.Select(f => Native.Short(f.Trim())))
                        if (f.Length > 1 && f[1] == ':' && char.IsAsciiLetter(f[0])) letters.Add(char.ToUpperInvariant(f[0]));
        }
        catch { }
        return letters;
    }

    /// <summary>One physical disk's facts, without its volumes; null when it does not open.</summary>
    private static DiskInfo? Query(int number)
    {
        using SafeFileHandle h = Native.CreateFileW($@"\\.\PhysicalDrive{number}", 0,
            Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero);
        if (h.IsInvalid) return null;
        var d = new DiskInfo { Number = number };

        // DISK_GEOMETRY_EX: the 24-byte DISK_GEOMETRY, then the size in bytes. A reader without
        // its card answers nothing, and the size stays 0.
        byte[] g = new byte[256];
        if (Native.DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 0, g, g.Length, out int got, IntPtr.Zero) && got >= 32)
            d.Size = BitConverter.ToInt64(g, 24);

        if (Property(h, StorageDeviceProperty) is { Length: >= 32 } s)
        {
            // STORAGE_DEVICE_DESCRIPTOR: RemovableMedia at 10; offsets of the vendor, product and
            // serial strings at 12, 16 and 24; the bus type at 28.
            d.RemovableMedia = s[10] != 0;
            d.Vendor = Text(s, BitConverter.ToInt32(s, 12));
            d.Model = Text(s, BitConverter.ToInt32(s, 16));
            d.Serial = Text(s, BitConverter.ToInt32(s, 24));
            d.Bus = BitConverter.ToInt32(s, 28);
        }
        d.Connection = d.Bus >= 0 && d.Bus < BusNames.Length ? BusNames[d.Bus] : "Other";
        // DEVICE_SEEK_PENALTY_DESCRIPTOR and DEVICE_TRIM_DESCRIPTOR both carry their answer at 8.
        if (Property(h, StorageDeviceSeekPenaltyProperty) is { Length: >= 9 } p) d.SeekPenalty = p[8] != 0;
        if (Property(h, StorageDeviceTrimProperty) is { Length: >= 9 } t) d.Trim = t[8] != 0;

        // USB sticks and cards rarely answer the seek-penalty question, but mark their media
        // removable; an external hard disk says it has a seek penalty. Internal drives that do not
        // answer stay plain internal drives.
        d.Kind = d.Bus is 12 or 13 ? MediaKind.Flash
            : d.External ? (d.RemovableMedia || d.SeekPenalty == false ? MediaKind.Flash
                : d.SeekPenalty == true ? MediaKind.HardDisk : MediaKind.Unknown)
            : d.SeekPenalty switch { false => MediaKind.Ssd, true => MediaKind.HardDisk, null => MediaKind.Internal };
        return d;
    }

    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY's standard query for one property; null when the
    /// device does not answer it.</summary>
    private static byte[]? Property(SafeFileHandle h, int id)
    {
        // STORAGE_PROPERTY_QUERY: the property, then PropertyStandardQuery (0), then one spare byte.
        byte[] q = new byte[12];
        BitConverter.TryWriteBytes(q, id);
        byte[] o = new byte[4096];
        return Native.DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, q.Length, o, o.Length, out int got, IntPtr.Zero)
            ? o[..got] : null;
    }

    /// <summary>A descriptor's ANSI string at an offset; 0 means none.</summary>
    private static string Text(byte[] b, int offset)
    {
        if (offset <= 0 || offset >= b.Length) return "";
        int end = Array.IndexOf(b, (byte)0, offset);
        return Encoding.ASCII.GetString(b, offset, (end < 0 ? b.Length : end) - offset).Trim();
    }
}
