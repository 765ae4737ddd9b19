using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Cinder.Core;

/// <summary>Runs an approved <see cref="Plan"/>: overwrites the data, renames, and deletes.</summary>
public sealed class Shredder
{
    private ShredOptions _options;
    private readonly JobControl _control;

    private const int Chunk = 1 << 20;
    private readonly byte[] _buffer = new byte[Chunk];
    private readonly byte[] _check = new byte[Chunk];
    private readonly Dictionary<string, uint> _clusters = new(StringComparer.OrdinalIgnoreCase);

    // What Cinder wrote over: file extents the file table had already let go of, and extents the
    // drive's list of free space now holds old data under.
    private readonly Dictionary<string, List<(long Offset, long Length, string File)>> _abandoned = new(StringComparer.OrdinalIgnoreCase);

    // How many very small files each folder held: those live inside the file table itself, and a
    // few new files are worth creating afterwards to push old copies out of the table's journal.
    private readonly Dictionary<string, int> _tiny = new(StringComparer.OrdinalIgnoreCase);

    // How many items were removed from each folder, and their names: those names linger in the
    // folder's records and are worth writing over afterwards.
    private readonly Dictionary<string, int> _emptied = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _names = new(StringComparer.OrdinalIgnoreCase);

    // Volumes that do not say where a file's data is stored, and the compressed, sparse or
    // encrypted files on them, which Windows may have moved while they were overwritten.
    private readonly List<string> _unchecked = [];
    private readonly HashSet<string> _unmapped = new(StringComparer.OrdinalIgnoreCase);

    private ShredReport _report = new();

    private readonly Dictionary<string, SortedSet<string>> _listing = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _ntfs = new(StringComparer.OrdinalIgnoreCase);

    // Where each folder's block of names lies on the drive, and, once a folder is removed, the
    // freed pieces of that block per volume, so they can be overwritten afterwards.
    private readonly Dictionary<string, List<(long Offset, long Length)>> _index = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(long Offset, long Length, string Folder)>> _lists = new(StringComparer.OrdinalIgnoreCase);

    public Shredder(ShredOptions options, JobControl control)
    {
        _options = options;
        _control = control;
    }

    public string WorkName { get; set; } = ".cinder-work-";
    public string NamePrefix { get; set; } = "";

    private static readonly long Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

    /// <summary>Carries out the plan item by item and reports what happened to each.</summary>
    public ShredReport Run(Plan plan)
    {
        Guard.NewJob();
        var progress = _control.Progress;
        // Each pass writes the data once, and verify reads it once more, so the progress total is
        // the size on disk times that count.
        var passes = Pattern.For(_options.Method);
        var writes = passes.Length + (_options.Verify ? 1 : 0);
        foreach (var pass in passes) pass.Dispose();
        progress.Phase = _options.DryRun ? "Working out what would happen" : "Shredding";
        progress.BytesTotal = plan.OnDisk * writes;
        progress.ItemsTotal = plan.Items.Count;

        _report = new ShredReport
        {
            DryRun = _options.DryRun,
            Method = _options.Method,
            Verified = _options.Verify,
            Items = plan.Items,
            Refused = plan.Refused
        };

        foreach (var item in plan.Items)
        {
            if (!_control.Checkpoint())
            {
                // Only items still Pending are marked. Ones already finished keep their outcome.
                foreach (var skipped in plan.Items.Where(i => i.Outcome == Outcome.Pending))
                {
                    skipped.Outcome = Outcome.NotReached;
                    skipped.Detail = "Cancelled before Cinder got to it. It has not been touched.";
                }
                _report.Cancelled = true;
                break;
            }

            progress.Current = item.Path;
            try
            {
                if (item.Kind == ItemKind.LeftAlone)
                {
                    item.Outcome = Outcome.LeftAlone;
                    item.Detail = item.Reason;
                    continue;
                }

                var why = Guard.WhyNot(item.Path);
                if (why is not null)
                {
                    item.Outcome = Outcome.Failed;
                    item.Detail = "Refused. " + why;
                    continue;
                }

                if (_options.DryRun)
                {
                    item.Outcome = Outcome.WouldDestroy;
                    item.Detail = WouldDo(item);
                    continue;
                }

                item.Detail = item.Kind switch
                {
                    ItemKind.File => File(item),
                    ItemKind.Folder => Folder(item),
                    _ => Link(item)
                };
                item.Outcome = Outcome.Destroyed;
            }
            catch (GuardException e)
            {
                item.Outcome = Outcome.Failed;
                item.Detail = e.Message;
            }
            catch (Win32Exception e) when (e.NativeErrorCode is 32 or 33)
            {
                // Something holds the file. Say who, so the fix is one step
                // instead of a guess.
                var holders = Native.Holders(item.Path);
                item.Outcome = Outcome.Failed;
                item.Detail = "In use, so it was not touched. " +
                    (holders.Count > 0
                        ? "Open in: " + string.Join(", ", holders) + ". Close it there and try again."
                        : "Windows did not say which program has it open.");
            }
            catch (Exception e)
            {
                item.Outcome = Outcome.Failed;
                item.Detail = Failure(item, e);
            }
            finally
            {
                progress.ItemsDone++;
            }
        }

        // Free-space and name scrubbing only happen after a real run, and they still run after a
        // cancellation.
        if (!_options.DryRun) Finish();
        _report.Seconds = progress.Seconds;
        return _report;
    }

    private string WouldDo(PlanItem item) => item.Kind switch
    {
        ItemKind.File => "Would overwrite " + Fmt.Size(item.OnDisk) + " with " +
            Pattern.Name(_options.Method).ToLowerInvariant() + (item.Streams > 0 ? ", and its " + Fmt.Count(item.Streams, "extra stream", "extra streams") : "") +
            ", rename it, shrink it and delete it.",
        ItemKind.Folder => "Would be renamed and removed once everything inside it is gone.",
        _ => "The link would be removed. Its target would not be touched."
    };

    /// <summary>Says what had been done before the failure, and why it failed.</summary>
    private static string Failure(PlanItem item, Exception e)
    {
        // A non-empty Detail on a file means some overwriting finished before the failure.
        var did = item.Kind == ItemKind.Folder ? "The folder was not removed"
            : item.Detail == "" ? "It was not changed"
            : "It failed after: " + item.Detail.TrimEnd([' ', ';']) + ". The file may be partly overwritten, and is still there";
        // Windows says a folder is not empty when something inside it was left behind.
        if (item.Kind == ItemKind.Folder && e is Win32Exception { NativeErrorCode: 145 }) return "Not removed, because something inside it was left.";
        return did + ". " + e.Message;
    }

    private string Link(PlanItem item)
    {
        Unname(item.Path, () =>
        {
            if ((item.Attributes & (uint)FileAttributes.Directory) != 0) Danger.RemoveFolder(item.Path);
            else Danger.DeleteFile(item.Path);
        });
        return "The link was removed. What it pointed at was not touched.";
    }

    private string Folder(PlanItem item)
    {
        var root = Native.VolumeRoot(item.Path);
        // Clear the read-only flag first, so the folder can be renamed and removed.
        Relabel(item.Path, clearReadOnly: true);
        // FAT names are scrubbed while the folder still exists, before it is renamed and removed.
        ScrubDying(item.Path, root);

        var now = item.Path;
        // The rename runs inside Unname, so the placeholder and filler go around the original
        // name's entry.
        Unname(item.Path, () => now = RenameAround(item.Path, times: 3));
        Relabel(now, clearReadOnly: false);
        Danger.RemoveFolder(now);
        Gone(item.Path);
        // Where its list of names lived, free again and still holding them (see the note near
        // the head of this class).
        if (_index.TryGetValue(item.Path, out var extents))
            (_lists.TryGetValue(root, out var l) ? l : _lists[root] = []).AddRange(extents.Select(e => (e.Offset, e.Length, item.Path)));
        return "Renamed and removed.";
    }

    /// <summary>Notes a folder is gone, keeping what was in it: those names are worth replacing afterwards.</summary>
    private void Gone(string path)
    {
        var parent = Path.GetDirectoryName(path)!;
        Count(_emptied, parent);
        if (!_names.TryGetValue(parent, out var seen)) _names[parent] = seen = [];
        // At most 2,000 names are kept per parent. The count in _emptied keeps growing past that.
        if (seen.Count < 2000) seen.Add(Path.GetFileName(path));
    }

    private string File(PlanItem item)
    {
        var path = item.Path;
        var root = Native.VolumeRoot(path);

        Relabel(path, clearReadOnly: true);
        var detail = new List<string>();

        // Extra streams are data the file browser never shows, so they are overwritten too.
        foreach (var (name, _) in Native.Streams(path))
        {
            // After each stream is overwritten, the detail holds what was done so far. If a later
            // write throws, Failure can then say what had been completed.
            detail.Add($"stream \"{name}\": " + Overwrite(item, name, root));
            item.Detail = string.Join("; ", detail);
        }

        detail.Add(Overwrite(item, null, root));
        item.Detail = string.Join("; ", detail);

        var now = path;
        // Files get five to seven renames; folders always get three.
        Unname(path, () => now = RenameAround(path, RandomNumberGenerator.GetInt32(5, 8)));

        // Make the file empty before it is removed: anything still reading it after the
        // delete (a program that holds it open, or an undelete of a copy sharing its
        // blocks) sees nothing, not the original contents.
        using (var handle = Danger.OpenToOverwrite(now, null))
        using (var doomed = new FileStream(handle, FileAccess.ReadWrite, 1, false))
        {
            doomed.SetLength(0);
            doomed.Flush(flushToDisk: true);
            var info = new Native.BasicInfo
            {
                Created = Epoch, Accessed = Epoch, Written = Epoch, Changed = Epoch
            };
            // The timestamps are set through the handle that is still open, after the data has
            // been emptied. The result of the call is not checked.
            Native.SetFileInformationByHandle(handle, Native.FileBasicInfo, ref info, Marshal.SizeOf<Native.BasicInfo>());
        }

        Danger.DeleteFile(now);
        Gone(path);

        if (item.Network) detail.Add("on a network drive, so not guaranteed");
        return string.Join("; ", detail) + "; renamed, emptied and deleted.";
    }

    private static void Count(Dictionary<string, int> map, string key) => map[key] = map.GetValueOrDefault(key) + 1;

    /// <summary>Clears the read-only flag, or with <paramref name="clearReadOnly"/> false sets every timestamp to the epoch.</summary>
    private static void Relabel(string path, bool clearReadOnly)
    {
        using var handle = Danger.OpenToRelabel(path);
        var attributes = Native.AttributesAndTag(handle).Attributes;
        var info = clearReadOnly
            ? default
            : new Native.BasicInfo { Created = Epoch, Accessed = Epoch, Written = Epoch, Changed = Epoch };
        // Clearing read-only when the flag is not set changes nothing. It returns without touching
        // the timestamps either.
        if (clearReadOnly && (attributes & (uint)FileAttributes.ReadOnly) == 0) return;
        if (clearReadOnly)
        {
            var rest = attributes & ~(uint)FileAttributes.ReadOnly;
            // In this structure an attribute value of zero means "leave unchanged", so a file with
            // no other flags gets Normal instead.
            info.Attributes = rest == 0 ? (uint)FileAttributes.Normal : rest;
        }
        if (!Native.SetFileInformationByHandle(handle, Native.FileBasicInfo, ref info, Marshal.SizeOf<Native.BasicInfo>()))
            throw Native.Error("Changing attributes");
    }

    /// <summary>
    /// Runs <paramref name="remove"/> on NTFS with a throwaway name next to the item in its folder's
    /// sorted list of names, and afterwards a name about as long as the removed one, so the entry
    /// left behind is written over. Elsewhere it only removes.
    /// </summary>
    private void Unname(string path, Action remove)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        if (!_ntfs.TryGetValue(dir, out var ntfs))
            _ntfs[dir] = ntfs = Native.VolumeFacts(Native.VolumeRoot(dir)).FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
        if (!ntfs)
        {
            remove();
            return;
        }

        if (!_listing.TryGetValue(dir, out var listing))
        {
            listing = new SortedSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
                    listing.Add(Path.GetFileName(entry).ToUpperInvariant());
            }
            catch { }
            _listing[dir] = listing;

            try
            {
                // The name block is read while the folder still exists. Once it is removed, these
                // ranges go to _lists for the final pass.
                using var index = Native.OpenForQuery(dir + ":$I30:$INDEX_ALLOCATION");
                if (!index.IsInvalid && Native.Extents(index) is { } extents) _index[dir] = extents;
            }
            catch { }
        }

        var upper = name.ToUpperInvariant();
        // The item's own name comes out of the cached listing, so later removals in this folder do
        // not pick it as a neighbour.
        listing.Remove(upper);
        // The placeholder takes the name just below this one in ordinal upper-case order, plus "!"
        // and random letters, so it sorts in next to the removed entry. With nothing smaller in
        // the folder it falls back to NamePrefix.
        var neighbour = listing.Count > 0 && string.CompareOrdinal(listing.Min, upper) < 0
            ? listing.GetViewBetween(listing.Min!, upper).Max!
            : NamePrefix;

        string? placeholder = null;
        if (neighbour.Length + 10 < 240)
        {
            placeholder = Path.Combine(dir, neighbour + "!" + RandomName(8));
            try { Danger.CreateOwn(placeholder, false, false).Dispose(); }
            catch (Exception e) when (e is not GuardException || NamePrefix != "") { placeholder = null; }
        }

        try
        {
            remove();
        }
        finally
        {
            if (placeholder is not null)
            {
                // The filler is about six characters longer than the removed name, and never
                // shorter than two extra or longer than 200. Example: an 11-character name with a
                // 21-character placeholder gives 11 + 6 - 21 = -4, clamped to 2.
                var extra = Math.Clamp(name.Length + 6 - Path.GetFileName(placeholder).Length, 2, 200);
                var filler = Path.GetFileName(placeholder).Length + extra + 1 < 250 ? placeholder + "!" + RandomName(extra) : null;
                try { if (filler is not null) Danger.CreateOwn(filler, false, false).Dispose(); }
                catch { filler = null; }
                try { if (filler is not null) Danger.DeleteFile(filler); }
                catch { }
                try { Danger.DeleteFile(placeholder); }
                catch { }
            }
        }
    }

    /// <summary>Renames an item to random names in its folder a number of times, and says where it ended up.</summary>
    private string RenameAround(string path, int times)
    {
        var dir = Path.GetDirectoryName(path)!;
        var now = path;
        // Random names run from 4 to 40 characters and are kept short enough to fit under about
        // 240 characters together with the folder path.
        var longest = Math.Max(4, Math.Min(40, 240 - dir.Length));
        for (var i = 0; i < times; i++)
        {
            var next = Path.Combine(dir, NamePrefix + RandomName(RandomNumberGenerator.GetInt32(Math.Min(4, longest), longest + 1)));
            // A name that already exists is skipped, so that round does not rename. The item can
            // end up renamed fewer times than asked.
            if (Native.GetFileAttributesW(Native.Long(next)) == uint.MaxValue)
            {
                Danger.Rename(now, next);
                now = next;
            }
        }
        return now;
    }

    public static string RandomName(int length) => string.Create(length, 0, (span, _) =>
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        for (var i = 0; i < span.Length; i++) span[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
    });

    /// <summary>The size of one of the volume's clusters, in bytes, asked once per volume.</summary>
    private uint Cluster(string root) =>
        _clusters.TryGetValue(root, out var size) ? size : _clusters[root] = Native.ClusterSize(root);

    /// <summary>Overwrites one stream of a file (its main data when <paramref name="stream"/> is null) and says what was done.</summary>
    private string Overwrite(PlanItem item, string? stream, string root)
    {
        string outcome;
        using (var handle = Danger.OpenToOverwrite(item.Path, stream))
        using (var file = new FileStream(handle, FileAccess.ReadWrite, 1, false))
        {
            var length = file.Length;
            var attr = Native.AttributesAndTag(handle).Attributes;
            var cluster = Cluster(root);
            List<(long Offset, long Length)>? before = null;
            var track = !item.Network;
            if (track)
            {
                try { before = Native.Extents(handle); } catch { track = false; }
            }
            // No length and no extents means there is nothing to write over. Note that `before` is
            // also null when extents could not be read at all.
            if (length == 0 && before is null)
            {
                outcome = "empty";
            }
            else
            {
            var notes = new List<string>();

            // A compressed file's extents are the file's compressed data, so those are the
            // runs Windows has kept in place while it was overwritten. Uncompress it first: the
            // file comes back under the same name with the same contents, and afterwards the
            // extents are what is left of the file, which the pass below then erases.
            if ((attr & (uint)FileAttributes.Compressed) != 0)
            {
                ushort none = Native.CompressionNone;
                if (!Native.DeviceIoControl(handle, Native.FSCTL_SET_COMPRESSION, ref none, sizeof(ushort),
                        IntPtr.Zero, 0, out _, IntPtr.Zero))
                    throw Native.Error("Uncompressing the file");
                file.Flush(flushToDisk: true);
                // The extents are read again after uncompressing. Abandon then records the
                // compressed runs the file no longer uses, and those become the baseline for the
                // overwrite pass.
                var after = track ? Native.Extents(handle) : null;
                Abandon(root, item.Path, before, after);
                before = after;
                notes.Add("uncompressed first");
            }

            var onDisk = Native.GetFileInformationByHandleEx(handle, Native.FileStandardInfo, out Native.StandardInfo info, Marshal.SizeOf<Native.StandardInfo>())
                ? info.AllocationSize : 0;
            // When extents are tracked, no extents at all means the data sits in the file table.
            // Without tracking, an allocation that is not a whole number of clusters is taken as
            // the same sign. Network files are never treated as resident.
            var resident = track ? before is null
                : !item.Network && onDisk % cluster != 0;
            List<(long Offset, long Length)> ranges;
            if (resident)
            {
                // Windows keeps this file inside the file table: there are no extents, and any write
                // moves it out there and back. At most one record's worth of data, one cluster here.
                ranges = [(0, length)];
                Count(_tiny, root);
            }
            else if ((attr & (uint)FileAttributes.SparseFile) != 0)
            {
                // A sparse file is rounded up to whole clusters, and only its allocated ranges are
                // written, so the holes are never filled in.
                file.SetLength(RoundUp(length, cluster));
                ranges = Native.AllocatedRanges(handle, file.Length);
            }
            else
            {
                // Local files grow to at least their whole allocation, so the slack past the end
                // of the data is written over too. Example: 5,000 bytes with 4,096-byte clusters
                // becomes 8,192.
                if (!item.Network) file.SetLength(Math.Max(onDisk, RoundUp(length, cluster)));
                ranges = [(0, file.Length)];
            }

            var written = ranges.Sum(r => r.Length);

            var patterns = Pattern.For(_options.Method);
            try
            {
                foreach (var pattern in patterns)
                {
                foreach (var (offset, chunkLength) in ranges)
                {
                    file.Position = offset;
                    for (long done = 0; done < chunkLength; done += Chunk)
                    {
                        // The return value is ignored here. Any stop has to come from Checkpoint
                        // itself.
                        _control.Checkpoint();
                        var n = (int)Math.Min(Chunk, chunkLength - done);
                        // Each pattern is filled from the absolute file offset, so verify can
                        // rebuild the last pass's bytes for any chunk.
                        pattern.Fill(_buffer.AsSpan(0, n), offset + done);
                        file.Write(_buffer, 0, n);
                        _report.BytesOverwritten += n;
                        _control.Progress.BytesDone += n;
                    }
                }
                file.Flush(flushToDisk: true);
                }

                if (_options.Verify)
                {
                    var final = patterns[^1];
                    foreach (var (offset, chunkLength) in ranges)
                    {
                        file.Position = offset;
                        for (long done = 0; done < chunkLength; done += Chunk)
                        {
                            _control.Checkpoint();
                            var n = (int)Math.Min(Chunk, chunkLength - done);
                            file.ReadExactly(_check, 0, n);
                            final.Fill(_buffer.AsSpan(0, n), offset + done);
                            if (!_check.AsSpan(0, n).SequenceEqual(_buffer.AsSpan(0, n)))
                                throw new IOException("The read-back check failed: what was read is not what was written.");
                            _control.Progress.BytesDone += n;
                        }
                    }
                    notes.Add("read back and matched");
                }
            }
            finally
            {
                // The patterns are disposed even when a write or the check throws.
                foreach (var pattern in patterns) pattern.Dispose();
            }

            if (track)
            {
                var after = Native.Extents(handle);
                // Pieces the file table is no longer using are older data now, whether or not the
                // overwriting went the same way for them.
                if (resident && after is not null) notes.Add("Windows moved it out of the file table while it was overwritten");
                // A resident file has no earlier extents to give up, so only non-resident files
                // are passed on to Abandon.
                if (!resident) Abandon(root, item.Path, before, after);
            }
            else if (!item.Network)
            {
                // On a drive that does not say where a file's data is, this cannot be shown either.
                _unmapped.Add(root);
                // The path is added once even if several streams of the same file pass through
                // here.
                if ((attr & (uint)(FileAttributes.Compressed | FileAttributes.SparseFile | FileAttributes.Encrypted)) != 0 && !_unchecked.Contains(item.Path))
                    _unchecked.Add(item.Path);
            }

            outcome = $"overwrote {Fmt.Size(written)}{(resident ? " inside the file table" : "")} with " +
                $"{(patterns.Length == 1 ? "1 pass" : patterns.Length + " passes")}" +
                (notes.Count > 0 ? " (" + string.Join(", ", notes) + ")" : "");
            }
        }

        return outcome;
    }

    private static long RoundUp(long n, uint unit) => (n + unit - 1) / unit * unit;

    /// <summary>Remembers what a file stopped using while it was being overwritten.</summary>
    private void Abandon(string root, string file, List<(long Offset, long Length)>? before, List<(long Offset, long Length)>? after)
    {
        if (before is null) return;
        foreach (var (offset, length) in before)
        {
            // Each range is held as (start, end) here, not (start, length), so the cuts below are
            // plain comparisons. Example: before (100, 50) starts as (100, 150); after (120, 10)
            // leaves (100, 120) and (130, 150), which go in as lengths 20 and 20.
            var remaining = new List<(long Start, long End)> { (offset, offset + length) };
            foreach (var (o, n) in after ?? [])
                remaining = remaining.SelectMany(r => new[]
                {
                    (r.Start, Math.Min(r.End, o)),
                    (Math.Max(r.Start, o + n), r.End)
                }).Where(r => r.Item1 < r.Item2).ToList();
            foreach (var (o, e) in remaining)
                (_abandoned.TryGetValue(root, out var l) ? l : _abandoned[root] = []).Add((o, e - o, file));
        }
    }

    private void Finish()
    {
        foreach (var root in _unmapped)
            _report.Notes.Add(root.TrimEnd('\\') + " does not tell programs where a file's data is stored on it (some encrypted and managed drives do not). Every file was overwritten through Windows as usual, but Cinder could not check afterwards that Windows had kept each file in the same place while it was overwritten.");
        if (_unchecked.Count > 0)
        {
            _report.LeftInFreeSpace.AddRange(_unchecked);
            _report.Notes.Add(Fmt.Count(_unchecked.Count, "file was", "files were") + " stored compressed, sparse or encrypted on a drive that does not tell programs where a file's data is. Windows usually writes into such files in new space, and Cinder could not see whether it did. Treat the old copy as still being in the drive's free space, and wipe that drive's free space to finish the job.");
        }

        // Per volume: write over old names in folder records, and overwrite space that was
        // freed with old data still in it.
        foreach (var root in _abandoned.Keys.Concat(_lists.Keys).Concat(_tiny.Keys).Concat(_emptied.Keys.Select(Native.VolumeRoot)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            var fs = Native.VolumeFacts(root).FileSystem;
            var fat = IsFat(fs);

            // The work folder goes in the shallowest surviving folder that held something
            // destroyed on this volume.
            var folder = _report.Items.Where(i => i.Outcome == Outcome.Destroyed && Native.VolumeRoot(i.Path).Equals(root, StringComparison.OrdinalIgnoreCase))
                .Select(i => Path.GetDirectoryName(i.Path)!).OrderBy(d => d.Length).FirstOrDefault(Directory.Exists);
            _control.Progress.Phase = "Clearing old names from folder records";
            foreach (var dir in _names.Keys.Where(d => Native.VolumeRoot(d).Equals(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(d)).ToList())
                try { ScrubSurvivor(dir, fat, fs.Equals("NTFS", StringComparison.OrdinalIgnoreCase), _names[dir]); }
                catch (Exception e) { Log.Write("Name scrub: " + e.Message); }

            if (folder is null)
            {
                NoteAbandoned(root, null);
                NoteLists(root, null);
                continue;
            }

            var work = Path.Combine(folder, WorkName + RandomName(8));
            try
            {
                Danger.CreateFolder(work);
                var abandoned = _abandoned.GetValueOrDefault(root) ?? [];
                var lists = _lists.GetValueOrDefault(root) ?? [];
                if (abandoned.Count + lists.Count > 0)
                {
                    _control.Progress.Phase = "Overwriting space that was freed with old data in it";
                    // Ranges count as covered by their starting offset, the same way NoteAbandoned
                    // and NoteLists look them up.
                    var covered = Mop.Cover(root, work, abandoned.Concat(lists).ToList(), Cluster(root), 2048);
                    NoteAbandoned(root, covered);
                    NoteLists(root, covered);
                }

                if (_tiny.GetValueOrDefault(root) > 0 && fs.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    var note = Fmt.Count(_tiny[root], "very small file was", "very small files were") +
                        " stored inside the file table on " + root.TrimEnd('\\') +
                        ", and overwritten there. Windows keeps a short journal of changes to the file table, which can hold a copy of a small file's contents until newer entries push it out.";
                    if (_options.CycleJournal)
                    {
                        _control.Progress.Phase = "Cycling the drive's journal";
                        var (made, wanted) = Journal.Cycle(work, root, _control);
                        _report.Notes.Add(note + $" Cinder pushed {made:N0} harmless entries through the journal to push the old ones out" + (made >= wanted
                            ? "."
                            : $", and stopped there because it was taking long; about {wanted:N0} would take the journal right round on a drive this size. The rest happens by itself as the drive is used."));
                    }
                    else
                    {
                        _report.Notes.Add(note + " Cycling the journal is switched off, so that was left to happen by itself as the drive is used.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Finish: " + e.Message);
                NoteAbandoned(root, null);
                NoteLists(root, null);
            }
            finally
            {
                // The work folder is always removed, even when Cover or Journal fails.
                try { if (Directory.Exists(work)) Danger.RemoveFolder(work); } catch (Exception e) { Log.Write("Work folder: " + e.Message); }
            }
        }
    }

    /// <summary>Says which removed folders' blocks of names were not overwritten.</summary>
    private void NoteLists(string root, HashSet<long>? covered)
    {
        if (!_lists.TryGetValue(root, out var blocks)) return;
        var left = blocks.Where(r => covered is null || !covered.Contains(r.Offset))
            .Select(r => r.Folder).Distinct().Count();
        // Each volume's entry is removed once it is reported, so a later call does not report it
        // twice.
        _lists.Remove(root);
        if (left == 0) return;
        _report.Notes.Add($"{Fmt.Count(left, "folder was", "folders were")} removed from {root.TrimEnd('\\')}. A folder keeps its list of names in a block of its own, and that block was freed with the folder; Cinder could not overwrite it there (that needs an administrator on an internal drive). The contents of the files are destroyed, but old file names from {(left == 1 ? "that folder" : "those folders")} can remain in the drive's free space until it is wiped.");
    }

    /// <summary>Says whether anything Cinder wrote over left an old copy somewhere it could not reach afterwards.</summary>
    private void NoteAbandoned(string root, HashSet<long>? covered)
    {
        if (!_abandoned.TryGetValue(root, out var abandoned)) return;
        var left = abandoned.Where(r => covered is null || !covered.Contains(r.Offset))
            .Select(r => r.File).Distinct().ToList();
        // Each volume's entry is removed once it is reported, so a later call does not report it
        // twice.
        _abandoned.Remove(root);
        if (left.Count == 0) return;
        _report.LeftInFreeSpace.AddRange(left);
        _report.Notes.Add($"Windows moved {Fmt.Count(left.Count, "file", "files")} on {root.TrimEnd('\\')} to new space while {(left.Count == 1 ? "it was" : "they were")} being overwritten (this happens with compressed, sparse and encrypted files). The new copy was destroyed, but the old one is still in the drive's free space until something overwrites it. Wipe the free space of {root.TrimEnd('\\')} to finish the job.");
    }

    private static bool IsFat(string fs) => fs.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) ||
        fs.Equals("exFAT", StringComparison.OrdinalIgnoreCase);

    private void Throwaway(string dir, int count, bool mixed = false)
    {
        // Names as long as the folder's path allows, at most 180 characters, so each one
        // takes as much room in the folder's records as it can.
        var length = Math.Min(180, Math.Max(8, 240 - dir.Length));
        var made = new List<string>();
        try
        {
            for (var i = 0; i < count; i++)
            {
                var name = Path.Combine(dir, NamePrefix + RandomName(mixed
                    ? RandomNumberGenerator.GetInt32(8, Math.Max(9, Math.Min(60, length))) : length));
                try { Danger.CreateOwn(name, false, false).Dispose(); }
                catch (Win32Exception e) when (e.NativeErrorCode is 80 or 183) { continue; }
                made.Add(name);
            }
        }
        finally
        {
            // Every name that was created is deleted again, even if the loop threw.
            foreach (var name in made)
                try { Danger.DeleteFile(name); } catch { }
        }
    }

    /// <summary>
    /// On FAT and exFAT, fills a folder about to be removed with throwaway names, over the
    /// entries its removed contents left behind.
    /// </summary>
    private void ScrubDying(string dir, string root)
    {
        if (IsFat(Native.VolumeFacts(root).FileSystem))
        {
            // The folder gets twelve throwaway names per removed entry, plus 16, capped at 4,000.
            // Example: 3 removed entries give 52.
            try { Throwaway(dir, Math.Clamp(_emptied.GetValueOrDefault(dir) * 12 + 16, 16, 4000)); }
            catch (GuardException) { throw; }
            catch (Exception e) { Log.Write("Folder scrub: " + e.Message); }
        }
    }

    private void ScrubSurvivor(string dir, bool fat, bool ntfs, List<string> names)
    {
        // On FAT and exFAT the entries of removed items linger in the folder that held
        // them: fill it with throwaway names to write over them.
        if (fat)
        {
            // The same sizing as ScrubDying, but based on the remembered names, which stop being
            // counted at 2,000.
            Throwaway(dir, Math.Clamp(names.Count * 12 + 16, 16, 4000));
        }
    }
}
