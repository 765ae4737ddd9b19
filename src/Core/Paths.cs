using System.IO;

namespace Cinder.Core;

/// <summary>Where Cinder keeps its own files.</summary>
public static class Paths
{
    /// <summary>A data folder chosen on the command line or in the environment, if there is one.
    /// This is for the tests and for running a copy from a stick, not for everyday use.</summary>
    private static string? _override;

    public static string? Override
    {
        // The field wins over the environment variable, so --data beats CINDER_DATA_DIR; an empty
        // variable counts as unset.
        get => _override ?? (Environment.GetEnvironmentVariable("CINDER_DATA_DIR") is { Length: > 0 } e ? e : null);
    }

    /// <summary>
    /// Every file path below is derived from this on each read, so Init must run before any of them
    /// is used.
    /// </summary>
    public static string DataDir =>
        Override ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cinder");

    /// <summary>Looks for <c>--data</c> before anything else reads this.</summary>
    public static void Init(string[] args)
    {
        int i = Array.IndexOf(args, "--data");
        // A trailing --data with no value, or an empty one, is ignored and the default folder
        // stays.
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0)
        {
            _override = args[i + 1];
        }
    }
    public static string DbFile => Path.Combine(DataDir, "cinder.db");
    public static string LogFile => Path.Combine(DataDir, "cinder.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");
    public static string ReportsDir => Path.Combine(DataDir, "Reports");

    /// <summary>
    /// Creating a folder that already exists does nothing, so this can be called before every
    /// write.
    /// </summary>
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>A normalised full path with no trailing slash, or the trimmed text itself if the path is nonsense.
    /// This only tidies what the user typed; it does not promise that what it points at is safe.</summary>
    public static string Norm(string path)
    {
        try
        {
            // Quotes are stripped before expansion, so "%TEMP%\x" with quotes still expands; a
            // bare root such as C:\ loses its slash and becomes C:.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch { return path.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar); }
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="tree"/> or somewhere in it. Both must be normalised.</summary>
    public static bool Inside(string path, string tree) =>
        tree.Length > 0 && (path.Equals(tree, StringComparison.OrdinalIgnoreCase) ||
                            path.StartsWith(tree + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
}
