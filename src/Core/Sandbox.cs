namespace Cinder.Core;

/// <summary>
/// A safety sandbox. Asked for, for testing: CINDER_SANDBOX points at a folder,
/// and from then on Cinder will only ever act inside it. It only ever adds a
/// restriction.
/// </summary>
public static class Sandbox
{
    /// <summary>A file by this name is what marks a folder as a sandbox. Without it
    /// the environment variable is refused.</summary>
    public const string Marker = ".cinder-sandbox";

    /// <summary>Whether a sandbox must be in use.</summary>
    public const bool Required = false;

    /// <summary>The sandbox folder, in the same volume naming the rest of the app uses.</summary>
    public static string? Root { get; private set; }

    /// <summary>Why there is no sandbox, when the user asked for one and it is not in use.</summary>
    public static string? Problem { get; private set; }
    public static bool Asked { get; private set; }

    public static bool Active => Root is not null;

    /// <summary>The sandbox is a whole disk: everything in it is on that one disk's
    /// one volume. Raw IO asks this instead of guessing by drive letter, so a sandbox
    /// that happens to live on C: is still told apart from the real C:.</summary>
    public static bool IsVolume { get; private set; }

    /// <summary>The disk CINDER_SANDBOX_DISK named, when it names one: the virtual
    /// disk the sandbox folder is on.</summary>
    public static int? Disk { get; private set; }

    /// <summary>How much a run of the erase of a sandboxed drive writes, in bytes:
    /// CINDER_SANDBOX_FILL_MB megabytes, up to 4096, or 64 MB otherwise.</summary>
    public static long FillCap { get; private set; }

    static Sandbox() => Reload();

    public static void Reload()
    {
        Root = null;
        Problem = null;
        IsVolume = false;
        // A value that is not a number leaves Disk null, which never equals a disk number, so no
        // disk matches.
        Disk = int.TryParse(Environment.GetEnvironmentVariable("CINDER_SANDBOX_DISK"),
                            out int n) ? n : null;

        // Megabytes outside 1 to 4096 fall back to 64 MB; 4096 gives 4096 * 1024 * 1024 =
        // 4294967296 bytes.
        FillCap = long.TryParse(Environment.GetEnvironmentVariable("CINDER_SANDBOX_FILL_MB"), out long mb)
                  && mb is > 0 and <= 4096
                      ? mb * 1024 * 1024 : 64L * 1024 * 1024;

        string? path = Environment.GetEnvironmentVariable("CINDER_SANDBOX");
        // Asked is set before any check, so a sandbox that later fails is still known to have been
        // asked for and the guard refuses everything.
        Asked = !string.IsNullOrWhiteSpace(path);
        if (!Asked) return;

        try
        {
            string full = Path.GetFullPath(path!.Trim().Trim('"'));
            // Resolved through links first, so the marker and the root are judged where the folder
            // really is.
            string? real = Native.FinalPath(full);
            if (real is null) { Problem = $"The sandbox folder \"{full}\" does not exist."; return; }
            if (!File.Exists(Path.Combine(real, Marker)))
            { Problem = $"The sandbox folder \"{real}\" has no {Marker} file in it."; return; }

            // Root is set only after the marker is found; every failure below clears it again.
            Root = real.TrimEnd('\\');

            // A whole virtual disk: then everything inside it is that disk's one
            // volume, and Cinder may use raw IO there as on a real drive.
            if (Native.VolumeRoot(real).TrimEnd('\\').Equals(Root, StringComparison.OrdinalIgnoreCase))
            {
                // A whole-volume sandbox must sit only on virtual disks (bus type 15); any other
                // disk, or none found, rejects it.
                List<DiskInfo?> owned = Drives.DisksOf(real.EndsWith('\\') ? real : real + '\\')
                    .Select(Drives.Disk).ToList();
                // A null disk entry also fails the check, since null's Bus is never 15.
                if (owned.Count == 0 || owned.Any(d => d?.Bus != 15))
                {
                    Root = null;
                    Problem = $"\"{real}\" is a whole drive, and it is not a virtual disk. A real drive is never the sandbox.";
                    return;
                }
                IsVolume = true;
            }
        }
        catch (Exception ex) { Root = null; Problem = "The sandbox folder could not be checked: " + ex.Message; }
    }

    /// <summary>Whether a path falls inside the sandbox. Always false without one.</summary>
    public static bool Holds(string realPath) =>
        Root is not null && (realPath.Length > Root.Length
                             && realPath.StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase));
}
