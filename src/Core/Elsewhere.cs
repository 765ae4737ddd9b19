/*
 * Builds plain-language lines saying which of the given item paths may still have copies in File
 * History or in Windows shadow copies, and changes neither. FileHistory reads the current user's
 * File History configuration and matches each path against the backed-up folders minus the
 * excluded ones. ShadowCopies groups the paths by volume, asks the elevation helper for the
 * shadow-copy list and reports each volume's copies with their times. Both return lines ready to
 * show and append their advice text only when something was found.
 */
using System.IO;
using Microsoft.Win32;

namespace Cinder.Core;

/// <summary>
/// The places outside what you can see that put a copy of a file somewhere else.
/// Cinder does not delete shadow copies and it does not switch File History off:
/// they are restore points the person chose to keep. What it does is say which
/// items are where one of them could be, so shredding the file is not mistaken for
/// shredding everywhere it exists. Listing is read-only; nothing here can change them.
/// </summary>
public static class Elsewhere
{
    /// <summary>
    /// General caution that depends on no check; the two advice texts below are the ones the
    /// methods append only when they find something.
    /// </summary>
    public const string Always =
        "Shredding destroys this copy. The same file may still exist somewhere else: " +
        "in a backup; in a cloud service (OneDrive, Google Drive, Dropbox) and its bin " +
        "or version history; in File History; in a Windows shadow copy or restore " +
        "point; as an autosave or temporary copy made by the program that edited it; or " +
        "as an attachment in an email. Its name can also remain in recent-file lists and " +
        "in the drive's own change journal. Cinder cannot reach those places.";

    public const string ShadowAdvice =
        "A shadow copy made after the file was created may hold a copy of it. Cinder " +
        "does not delete shadow copies, because they are your restore points and " +
        "previous versions. To remove them: Control Panel → System → System protection " +
        "→ select the drive → Configure → Delete. That deletes every restore point for " +
        "the drive.";

    public const string HistoryAdvice =
        "To remove File History's copies: Control Panel → File History → Advanced " +
        "settings → Clean up versions, or open the FileHistory folder on the backup " +
        "drive, find the copies and shred them there.";

    public static List<string> FileHistory(IEnumerable<string> items)
    {
        var list = new List<string>();
        // Any failure while reading or parsing the XML becomes one explanatory line instead of an
        // exception.
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Microsoft\Windows\FileHistory\Configuration");
            const string config = "Config1.xml";
            string file = Path.Combine(folder, config);
            // With no configuration file the method stops at once with a single line, and nothing
            // else is parsed.
            if (!File.Exists(file))
            {
                list.Add("File History has never been set up for this user, so it holds no copies.");
                return list;
            }
            var doc = System.Xml.Linq.XDocument.Load(file);
            // The destination is the first TargetUrl, else the first TargetName, else a generic
            // phrase; an element that exists with empty text still wins over the next choice.
            string target = doc.Descendants("TargetUrl").FirstOrDefault()?.Value
                            ?? doc.Descendants("TargetName").FirstOrDefault()?.Value
                            ?? "the backup drive";
            var folders = doc.Descendants("UserFolder").Select(e => e.Value.Trim()).Where(f => f != "").ToList();
            // The standard library folders and the desktop are added to the configured ones, so
            // items there count as covered even when the file lists no UserFolder entries; a
            // folder Windows cannot resolve gives an empty path and is skipped.
            foreach (var special in new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
                                            Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos,
                                            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Favorites })
            {
                string p = Environment.GetFolderPath(special);
                if (p is { Length: > 0 }) folders.Add(p);
            }
            var excluded = doc.Descendants("FolderExclude").Concat(doc.Descendants("ExcludeFolder"))
                             .Select(e => e.Value.Trim()).Where(f => f != "").ToList();
            // An item is covered when Paths.Inside places it inside some backed-up folder and
            // inside none of the excluded ones, with trailing backslashes stripped first.
            var covered = items.Where(i => folders.Any(f => Paths.Inside(i, f.TrimEnd('\\'))) &&
                                           !excluded.Any(f => Paths.Inside(i, f.TrimEnd('\\')))).ToList();
            if (covered.Count == 0)
                list.Add($"File History is set up (backing up to {target}), but none of these items is in a folder it backs up.");
            else
            {
                list.Add($"File History backs up the folder {(covered.Count == 1 ? "this item is" : covered.Count + " of these items are")} in, to {target}. Earlier versions may be stored there.");
                // At most 20 covered paths are listed, each indented by four spaces.
                list.AddRange(covered.Take(20).Select(c => "    " + c));
                list.Add(HistoryAdvice);
            }
        }
        catch (Exception ex) { list.Add("File History's settings could not be read: " + ex.Message); }
        return list;
    }

    public static List<string> ShadowCopies(IEnumerable<string> items)
    {
        var list = new List<string>();
        // Each distinct volume root is checked once, compared without regard to case, so many
        // items on one drive give one line.
        var volumes = items.Select(Native.VolumeRoot).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var reply = Elevation.Call(new HelperRequest { Cmd = "shadows" });
        if (!reply.Ok)
        {
            // When the helper fails, its message, or a default line if that is empty, is the only
            // output.
            list.Add(reply.Message == "" ? "Windows did not list its shadow copies." : reply.Message);
            return list;
        }
        foreach (var volume in volumes)
        {
            var name = new System.Text.StringBuilder(100);
            // The helper's lines are matched against the volume's GUID name from Windows, not
            // against the drive letter.
            Native.GetVolumeNameForVolumeMountPointW(volume, name, name.Capacity);
            // Each helper line is expected as name|time; lines of another shape, other volumes and
            // unparsable times are dropped, and the rest are shown in local time, oldest first.
            var times = reply.Lines.Select(l => l.Split('|')).Where(a => a.Length == 2 && a[0].Equals(name.ToString(), StringComparison.OrdinalIgnoreCase))
                                   .Select(a => DateTime.TryParse(a[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? (DateTime?)d.ToLocalTime() : null)
                                   .Where(d => d != null).Select(d => d!.Value).OrderBy(d => d).ToList();
            if (times.Count == 0)
                list.Add(volume.TrimEnd('\\') + ": no shadow copies.");
            else
                list.Add($"{volume.TrimEnd('\\')}: {Fmt.Count(times.Count, "shadow copy", "shadow copies")}, made {string.Join(", ", times.Select(d => d.ToString("d MMM yyyy HH:mm")))}.");
        }
        // The advice is added once if any volume reported copies.
        if (list.Any(l => !l.EndsWith("no shadow copies."))) list.Add(ShadowAdvice);
        return list;
    }
}
