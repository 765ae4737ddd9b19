using System.Collections.Concurrent;
using Microsoft.Win32;

namespace Cinder.Core;

public sealed class GuardException : Exception
{
    public GuardException(string message) : base(message) { }
}

/// <summary>
/// The last line of defence. Every pass, every raw write and every delete
/// asks this class whether the path is safe before it touches the disk, and does
/// it against the path's real location, because a Windows path is one part of
/// the story and a junction is another.
/// </summary>
public static class Guard
{
    /// <summary>Locations and why they are off limits: a tree, and the folder itself.</summary>
    private static readonly List<(string Path, string Why)> Trees = new(), Whole = new();

    private static readonly HashSet<string> RootFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        // The paging and hibernation files, so they are off limits by name.
        "pagefile.sys", "hiberfil.sys", "swapfile.sys",
        // The boot environment: removing one of these fixed files is what makes
        // a drive unbootable.
        "bootmgr", "BOOTNXT", "BOOTSECT.BAK", "DumpStack.log", "DumpStack.log.tmp",
        "ntldr", "NTDETECT.COM", "boot.ini", "IO.SYS", "MSDOS.SYS", "bootTel.dat",
        // NTFS's own metadata: hidden on every NTFS volume, and shredding one is
        // done by wiping the whole drive rather than a name in it.
        "$MFT", "$MFTMirr", "$LogFile", "$Volume", "$AttrDef", "$Bitmap", "$Boot", "$BadClus", "$Secure", "$UpCase"
    };

    private static readonly HashSet<string> RootTrees = new(StringComparer.OrdinalIgnoreCase)
    {
        "System Volume Information", "Recovery", "Boot", "EFI", "$Extend",
        "$WinREAgent", "$SysReset", "Config.Msi", "Documents and Settings",
        // Windows' upgrade folders: removing them makes the last upgrade
        // impossible to take back.
        "$Windows.~BT", "$Windows.~WS"
    };

    /// <summary>Real parent folders, cached for the current job: a file's parent
    /// does not change within a job.</summary>
    private static readonly ConcurrentDictionary<string, string?> RealParents = new(StringComparer.OrdinalIgnoreCase);

    static Guard()
    {
        Protect(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Windows");
        Protect(Environment.GetEnvironmentVariable("ProgramFiles"), "Program Files");
        Protect(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Program Files");
        Protect(Environment.GetEnvironmentVariable("ProgramW6432"), "Program Files");
        Protect(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProgramData");
        Protect(AppContext.BaseDirectory, "the folder Cinder runs from");
        Protect(Paths.DataDir, "Cinder's own data folder");

        // The whole user-profile tree, whatever account it is, read from the
        // places Windows itself says it is: the known folders and the registry.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        ProtectWhole(profile, "a user profile folder");
        ProtectWhole(Path.GetDirectoryName(profile), "the folder that holds every user profile");
        ProtectWhole(Path.Combine(profile, "AppData"), "a user profile's AppData folder");
        ProtectWhole(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "a user profile's AppData folder");
        ProtectWhole(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "a user profile's AppData folder");

        // Never a throw: a profile Cinder cannot read is simply not protected,
        // and everything else still is.
        try
        {
            using RegistryKey? list = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (list is not null)
            {
                foreach (string value in new[] { "ProfilesDirectory", "Default", "Public" })
                    if (list.GetValue(value) is string p) ProtectWhole(Environment.ExpandEnvironmentVariables(p));
                foreach (string sid in list.GetSubKeyNames())
                    using (RegistryKey? r = list.OpenSubKey(sid))
                        if (r?.GetValue("ProfileImagePath") is string p)
                            ProtectWhole(Environment.ExpandEnvironmentVariables(p));
            }
        }
        catch { }
    }

    /// <summary>Where a path really is once every folder in it that is a junction
    /// or a symlink is followed. A name is just a name until it is opened.</summary>
    private static string Real(string path)
    {
        string full = Path.GetFullPath(path).TrimEnd('\\');
        // Where the path really is, once a folder reached through a link has
        // been followed: the string beside the link means nothing.
        return (Native.FinalPath(full) ?? full).TrimEnd('\\');
    }

    private static bool Inside(string path, string tree)
    {
        return path.Equals(tree, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(tree + @"\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Forget every folder's parent, for a job starting now.</summary>
    public static void NewJob() => RealParents.Clear();

    /// <summary>Where a path really is, by what the folders in it are: its parent's real folder and its own name,
    /// so a file under a link is judged where the link leads.</summary>
    public static string? RealPath(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); } catch { return null; }
        string? parent = Path.GetDirectoryName(full.TrimEnd('\\'));
        if (parent is null) return full.TrimEnd('\\');
        // Cached per parent folder, including a null result, until NewJob clears it; a folder that
        // could not be resolved stays unresolved for the job.
        string? real = RealParents.GetOrAdd(parent, p => Native.FinalPath(p)?.TrimEnd('\\'));
        return real is null ? null : real + @"\" + Path.GetFileName(full.TrimEnd('\\'));
    }

    /// <summary>Why a path is refused, or null when it is all right.</summary>
    public static string? WhyNot(string path)
    {
        // Never quietly work somewhere else than the sandbox the user asked for.
        if (Sandbox.Asked && !Sandbox.Active)
            return Sandbox.Problem ?? "The sandbox that was asked for is not in force.";

        string? why = Rule(path, out string? real);
        if (why is not null) return why;
        // Rule sets real whenever it returns null, so the null-forgiving use here holds.
        if (Sandbox.Active && !Sandbox.Holds(real!))
            return $"The sandbox is on, and this is outside the sandbox folder ({Sandbox.Root}).";
        return null;
    }

    /// <summary>Whether a path may be touched at all: not a drive root, not a Windows
    /// system file or folder, not a protected location and nothing that holds one.
    /// Also gives the path's real location.</summary>
    public static string? Rule(string path, out string? real)
    {
        real = null;
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(['*', '?', '<', '>', '|', '"']) >= 0)
            return "That is not the path of one file or folder.";
        if (path.StartsWith(@"\\.\", StringComparison.Ordinal)
            || path.StartsWith(@"\\?\GLOBALROOT", StringComparison.OrdinalIgnoreCase))
            return "Devices are never shredded as files.";

        // The short-name form is taken first, so the drive-letter and colon checks below judge the
        // form the rest of the method uses.
        path = Native.Short(path);
        // Needs a drive letter or a UNC start, and no further colon, which keeps alternate data
        // streams such as "file:stream" out.
        if (path.Length < 3 || (path[1] != ':' && !path.StartsWith(@"\\")) || path.IndexOf(':', 2) >= 0)
            return "That is not the full path of one file or folder.";

        real = RealPath(path);
        if (real is null)
            return "The folder it is in could not be opened, so where it really is could not be checked.";

        string volume = Native.VolumeRoot(real).TrimEnd('\\');
        // A drive root is refused however it is spelled: by volume root, by path root, or by
        // having no parent.
        if (real.Equals(volume, StringComparison.OrdinalIgnoreCase)
            || real.Equals(Path.GetPathRoot(real)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || Path.GetDirectoryName(real) is null)
            return "It is the root of a drive. Cinder never shreds a whole drive as a folder; Erase drive is for removable drives.";

        // Below a volume, some names still are not Cinder's to shred: every
        // file browser hides them.
        if (volume.Length > 0 && real.Length > volume.Length
            && real.StartsWith(volume, StringComparison.OrdinalIgnoreCase))
        {
            // Split after the volume and its separator, so parts[0] is the first folder below the
            // root.
            var parts = real[(volume.Length + 1)..].Split('\\');
            if (parts[0].Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase))
            {
                // The user's own folder is how the recycle bin is emptied, and "$I"/"$R"
                // are how Windows names the two halves of what was deleted: exactly what
                // Cinder shreds when it erases the bin. A FAT or exFAT volume has no
                // per-user folders at all: the whole bin is one shared folder, holding the
                // same names.
                bool own = parts.Length >= 3
                    && parts[1].Equals(Native.CurrentSid, StringComparison.OrdinalIgnoreCase)
                    && IsBinItem(parts[2]);
                // A shared bin is accepted only when the volume reports a FAT or exFAT file
                // system, matching RecycleBin.Folder.
                bool shared = parts.Length >= 2 && IsBinItem(parts[1])
                    && (Native.VolumeFacts(volume + @"\").FileSystem.StartsWith("FAT", StringComparison.OrdinalIgnoreCase)
                        || Native.VolumeFacts(volume + @"\").FileSystem.Equals("exFAT", StringComparison.OrdinalIgnoreCase));
                if (!own && !shared)
                    return "It is part of the Recycle Bin's own folder. Use Recycle Bin in Cinder to shred what is in the bin.";
            }
            else if (parts.Length == 1 && RootFiles.Contains(parts[0]))
                return $"\"{parts[0]}\" is a Windows system file.";
            else if (RootTrees.Contains(parts[0]))
                return $"\"{parts[0]}\" is a Windows system folder.";
        }

        // Protected trees refuse the location and everything below it.
        foreach ((string tree, string what) in Trees)
            if (Inside(real, tree))
                return (real.Equals(tree, StringComparison.OrdinalIgnoreCase)
                           ? "It is " : "It is inside ") + what + ".";

        // Profile folders are refused only as themselves; files inside them stay allowed.
        foreach ((string whole, string what) in Whole)
            if (real.Equals(whole, StringComparison.OrdinalIgnoreCase))
                return $"It is {what}, as a whole. Choose what is inside it instead.";

        // Never pick a folder that contains something Cinder keeps: shredding
        // the folder would delete it too.
        foreach ((string kept, string what) in Trees.Concat(Whole))
            if (Inside(kept, real))
                return $"It contains {what} ({kept}).";

        return null;
    }

    private static bool IsBinItem(string name)
        => name.StartsWith("$R", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("$I", StringComparison.OrdinalIgnoreCase);

    public static void Demand(string path)
    {
        string? why = WhyNot(path);
        if (why is not null) throw new GuardException($"Refused: {path}. {why}");
    }

    /// <summary>Whether a drive may be worked on as a volume. Any ordinary disk drive is fair game.</summary>
    public static string? WhyNotVolume(VolumeInfo v)
    {
        if (Sandbox.Asked && !Sandbox.Active) return Sandbox.Problem ?? "The sandbox that was asked for is not in force.";
        // Its free space belongs to the server, and a drive letter mapped to a
        // computer that has gone offline answers as if it were full rather than gone.
        if (v.DriveType == Native.DRIVE_REMOTE || v.Kind == MediaKind.Network)
            return "It is a network drive. Its free space belongs to another computer.";
        if (v.DriveType is not (2 or 3)) return "It is not a disk drive.";
        if (Sandbox.Active)
        {
            // A whole-volume sandbox is its own root; a folder sandbox allows only the volume it
            // lives on.
            string want = Sandbox.IsVolume ? Sandbox.Root + @"\" : Native.VolumeRoot(Sandbox.Root);
            if (!v.Root.Equals(want, StringComparison.OrdinalIgnoreCase))
                return "The sandbox is on, and this is not the sandbox's drive.";
        }
        return null;
    }

    /// <summary>A whole drive, for the raw IO paths that must open one.</summary>
    public static string? WhyNotDisk(DiskInfo d)
    {
        // These three checks repeat DiskRule's, because the sandbox branch below returns before
        // DiskRule runs.
        if (Sandbox.Asked && !Sandbox.Active) return Sandbox.Problem ?? "The sandbox that was asked for is not in force.";
        if (d.Size <= 0) return "Windows does not report a size for it.";
        if (d.Volumes.Any(v => v.System)) return "It is the drive Windows runs from.";
        if (d.Volumes.Any(v => v.Paging)) return "Windows uses it for paging or hibernation.";

        // Never the drive Cinder runs from or keeps its data on.
        foreach (string held in new[] { AppContext.BaseDirectory, Paths.DataDir })
        {
            // Resolved through links, so Cinder's folders reached through a junction still protect
            // the drive they really sit on.
            string root = Native.VolumeRoot(Real(held));
            if (d.Volumes.Any(v => v.Root.Equals(root, StringComparison.OrdinalIgnoreCase)))
                return "Cinder itself is on it.";
        }

        if (Sandbox.Active)
        {
            // In a sandbox only the named virtual disk of at most 8 GiB passes; the external-drive
            // rule does not apply there.
            if (Sandbox.Disk != d.Number || d.Bus != 15 || d.Size > 8L << 30)
                return "The sandbox is on, and this is not the sandbox's virtual disk.";
            return null;
        }
        return DiskRule(d);
    }

    /// <summary>Everything about whether a drive may be overwritten that does not
    /// depend on the sandbox: its size, whether Windows runs or pages from it,
    /// and that it is an external drive.</summary>
    public static string? DiskRule(DiskInfo d)
    {
        if (d.Size <= 0) return "Windows does not report a size for it.";
        if (d.Volumes.Any(v => v.System)) return "It is the drive Windows runs from.";
        if (d.Volumes.Any(v => v.Paging)) return "Windows uses it for paging or hibernation.";
        if (!d.External)
            return $"It is an internal drive ({d.Connection}). Whole-drive erase is only for USB sticks, memory cards and external drives.";
        return null;
    }

    internal static void Protect(string? path, string what)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Stored by real location, so a check against a real path matches even when the folder is
        // reached through a link.
        Trees.Add((Real(path), what));
    }

    internal static void ProtectWhole(string? path, string what = "a user profile folder")
    {
        if (!string.IsNullOrWhiteSpace(path))
            Whole.Add((Real(path), what));
    }
}
