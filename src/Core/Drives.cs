using System.IO;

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
    /// Bus numbers 7, 12 and 13 count as external, per the inline labels.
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

public static class Drives
{
    public static List<VolumeInfo> Volumes() => throw new NotImplementedException();
    public static VolumeInfo? VolumeOf(string root) => throw new NotImplementedException();
    public static List<DiskInfo> Disks() => throw new NotImplementedException();
    public static DiskInfo? Disk(int number) => throw new NotImplementedException();
    public static IEnumerable<int> DisksOf(string root) => throw new NotImplementedException();
    public static string KindName(MediaKind kind) => throw new NotImplementedException();
    public static string FileAdvice(VolumeInfo volume) => throw new NotImplementedException();
}
