/*
 * Two WPF pages for destroying data beyond recovery: one lists what sits in the Recycle Bin, and
 * the other lists removable and external disks that can be wiped whole. Each page rebuilds its
 * cards from a fresh scan when it is shown and whenever the app's job state changes, so buttons
 * are enabled only while no job is running. A shred or erase asks for confirmation and then hands
 * a plan or request to a background job. That job reports progress back through callbacks and
 * refreshes the page when it ends. In demo mode both pages show sample data, and their actions
 * return without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cinder.Core;

namespace Cinder.Ui;

// Recycle Bin: see, then shred.
public sealed class RecyclePage : PageBase
{
    public override string Title => "Recycle Bin";
    private readonly StackPanel _list = new();
    private readonly Stat _count = new("Items in the bin"), _size = new("Their size");
    /// <summary>
    /// The last scan's bin items, replaced on every Rebuild and read by the "Shred everything"
    /// button's handler.
    /// </summary>
    private List<BinItem> _items = new();

    public RecyclePage()
    {
        Content = Kit.Stack(14,
            Kit.Card(Kit.T("Emptying the Recycle Bin the ordinary way only forgets where the files were. Shredding the bin overwrites each deleted file first, together with the bin's own record of its original name, and then removes it. Only your own bin is touched, never another user's.", 13, Kit.Dim, wrap:true), 16),
            Kit.Tiles(_count, _size),
            _list);
        // The subscription lives as long as the page, and the IsVisible check skips rescans for a
        // hidden page; Shown covers the rebuild when it reappears.
        App.JobChanged += () => { if (IsVisible) Rebuild(); };
    }

    public override void Shown() => Rebuild();

    private void Rebuild()
    {
        _list.Children.Clear();
        // Outside demo mode, only volumes whose DriveType is 2 or 3 are scanned, and the same list
        // later supplies each group's heading and media kind.
        var volumes = Demo.On ? Demo.Volumes()
            : Drives.Volumes().Where(v => v.DriveType is 2 or 3).ToList();
        _items = Demo.On ? Demo.Bin() : RecycleBin.List(volumes);
        _count.Set(_items.Count.ToString("N0"));
        _size.Set(Fmt.Size(_items.Sum(i => i.Size)));

        if (_items.Count == 0) { _list.Children.Add(Kit.Card(Kit.T("Your Recycle Bin is empty on every drive.", 13, Kit.Faint), 16)); return; }

        var all = new Button { Content = "Shred everything in the bin…" };
        all.IsEnabled = App.Running == null;
        all.HorizontalAlignment = HorizontalAlignment.Left;
        all.Margin = new Thickness(0, 0, 0, 14);
        all.Click += (_, _) => Shred(_items);
        _list.Children.Add(all);

        foreach (var group in _items.GroupBy(i => i.Drive))
        {
            // A bin drive with no matching volume still gets a card, showing its raw root and the
            // Unknown media kind.
            var vol = volumes.FirstOrDefault(x => x.Root == group.Key);
            var one = Kit.Ghost("Shred the bin of " + group.Key.TrimEnd('\\') + "…");
            one.IsEnabled = App.Running == null;
            // Copied into a list so each drive's button shreds exactly the items shown on its
            // card.
            var items = group.ToList();
            one.Click += (_, _) => Shred(items);

            var tab = new Table(("Was", 3, false), ("Size", .7, true), ("Deleted", 1, true));
            tab.SetRows(items.OrderByDescending(i => i.Deleted).Take(200)
                .Select(i => new[] { i.Original, Fmt.Size(i.Size), Fmt.When(i.Deleted) }).ToList());

            var head = Kit.Across(10, Kit.T(vol?.Display ?? group.Key, 16, bold: true),
                Kit.Chip(Drives.KindName(vol?.Kind ?? MediaKind.Unknown), vol != null && vol.Kind == MediaKind.Internal ? Kit.Good : Kit.Watch),
                Kit.T(Fmt.Count(items.Count, "item", "items") + "  ·  " + Fmt.Size(items.Sum(i => i.Size)), 12.5, Kit.Dim));
            var c = Kit.Stack(12, head, tab);
            if (items.Count > 200) c.Children.Add(Kit.T($"…and {items.Count - 200:N0} more. The confirmation window lists every one.", 12, Kit.Faint));
            c.Children.Add(one);
            var card = Kit.Card(c, 16);
            card.Margin = new Thickness(0, 0, 0, 14);
            _list.Children.Add(card);
        }
    }

    /// <summary>
    /// Async void because it is a click handler; the plan is built with Task.Run so scanning the
    /// bin does not freeze the UI thread.
    /// </summary>
    private async void Shred(List<BinItem> items)
    {
        // This repeats the button's enabled check, because a click can arrive after a job has
        // started but before the page has rebuilt.
        if (Demo.On || App.Running != null) return;
        // file name → where that bin item was, so the confirmation window shows the original name
        var originals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in items)
        {
            // Both the data file and its bin record are mapped, and empty paths are skipped so
            // they never become keys.
            if (it.Data != "") originals[it.Data] = it.Original;
            if (it.Info != "") originals[it.Info] = "the bin's record of " + it.Original;
        }
        var plan = await Task.Run(() => RecycleBin.PlanFor(items));
        // A deleted folder expands into plan items beneath its bin path, and those get a display
        // name from the nearest mapped parent. For example, parent "D:\bin\R1" maps to
        // "D:\Photos", so plan item "D:\bin\R1\a.jpg" becomes "D:\Photos\a.jpg".
        foreach (var item in plan.Items.ToList())
            if (!originals.ContainsKey(item.Path))
            {
                // The trailing backslash stops "D:\bin\R1" from matching a sibling such as
                // "D:\bin\R10".
                var parent = originals.Keys.FirstOrDefault(k => item.Path.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));
                if (parent != null) originals[item.Path] = originals[parent] + item.Path[parent.Length..];
            }
        // Rebuild is passed as the completion callback so the page rescans the bin after
        // shredding.
        ShredPage.Run(this, plan, "Shred", "Shredding the Recycle Bin", originals, RecycleBin.WorkName, Rebuild);
    }
}

// Whole drive: erase and reformat a USB stick, card or external drive.
public sealed class ErasePage : PageBase
{
    public override string Title => "Erase drive";
    private readonly StackPanel _list = new();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap:true);
    /// <summary>
    /// The read-back percentage, taken from the verify pills (0, 2 or 100); it persists across
    /// erases while the page lives.
    /// </summary>
    private int _verifyPercent = 2;
    /// <summary>
    /// The overwrite method starts from saved settings; pill choices change it for later erases but
    /// are not saved back here.
    /// </summary>
    private Method _method;

    public ErasePage()
    {
        _note.Visibility = Visibility.Collapsed;
        _method = App.Data.LoadSettings().Method;
        var refresh = Kit.Ghost("Look again");
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        refresh.Click += (_, _) => Rebuild();
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8,
                Kit.T("For a USB stick, memory card or external drive you are about to sell, give away or throw out. Every sector is overwritten, then a fresh empty partition is made and formatted so the drive can be used again.", 13, Kit.Dim, wrap:true),
                Kit.T("Only removable and external drives are listed. Internal drives, the drive Windows runs from, and any drive Windows uses for paging or hibernation are never offered. Erasing needs an administrator; Windows will ask at that moment.", 13, Kit.Dim, wrap:true)), 16),
            refresh, _note, _list);
        App.JobChanged += () => { if (IsVisible) Rebuild(); };
    }

    public override void Shown() => Rebuild();

    private void Rebuild()
    {
        _list.Children.Clear();
        // The list is rescanned on every rebuild, so "Look again" picks up drives plugged in
        // since.
        var disks = Demo.On ? Demo.Disks() : WholeDrive.Candidates();
        if (disks.Count == 0)
        {
            _list.Children.Add(Kit.Card(Kit.T("No removable or external drive is connected. Plug one in and choose Look again. Internal drives are never offered here.", 13, Kit.Faint, wrap:true), 16));
            return;
        }
        foreach (var d in disks)
        {
            var facts = new Table(("", 1, false), ("", 3, false));
            facts.SetRows(new[]
            {
                new[] { "Size", $"{Fmt.Size(d.Size)}  ({d.Size:N0} bytes)" },
                new[] { "Connected by", d.Connection + (d.RemovableMedia ? ", removable media" : "") },
                new[] { "Drive letters", d.Volumes.Count == 0 ? "none (no readable volume on it)" : string.Join(", ", d.Volumes.Select(v => v.Letter)) },
                new[] { "Volume labels", d.Volumes.Count == 0 ? "none" : string.Join(", ", d.Volumes.Select(v => v.Label == "" ? "(no label)" : v.Label)) },
                new[] { "On it now", d.Volumes.Count == 0 ? "unknown" : string.Join(", ", d.Volumes.Select(v => $"{v.Letter} {v.FileSystem}, {Fmt.Size(v.Size - v.Free)} used")) },
                new[] { "Serial number", d.Serial == "" ? "(the device reports none)" : d.Serial },
            }, (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.", true);
            var erase = new Button { Content = "Erase this drive…" };
            erase.IsEnabled = App.Running == null;
            erase.HorizontalAlignment = HorizontalAlignment.Left;
            // Each button's closure captures its own DiskInfo from the loop, so a click erases the
            // disk whose card holds the button.
            erase.Click += (_, _) => Erase(d);

            // A USB drive (bus 7) gets a glyph of its own; every other bus uses the default one.
            var head = Kit.Across(10,
                Kit.Glyph(d.Bus == 7 ? "\uE88E" : "\uE7F1", 20, Kit.Accent), Kit.T(d.Name, 17, bold: true),
                Kit.Chip(Drives.KindName(d.Kind), d.Kind == MediaKind.Internal ? Kit.Good : Kit.Watch),
                Kit.T($"Disk {d.Number}", 12.5, Kit.Dim));
            var card = Kit.Card(Kit.Stack(12, head, facts, Kit.T(WholeDrive.Advice(d.Kind), 12.5, Kit.Dim, wrap:true), erase), 16);
            card.Margin = new Thickness(0, 0, 0, 14);
            _list.Children.Add(card);
        }
    }

    private void Erase(DiskInfo d)
    {
        if (Demo.On) return;
        // The first non-empty volume label becomes a second accepted confirmation answer; with
        // none, only the size string is accepted.
        var label = d.Volumes.Select(v => v.Label).FirstOrDefault(l => l != "") ?? "";
        var size = Fmt.Size(d.Size);
        // fs holds the default file system and is reassigned by the format pills' callback, so the
        // request built later carries the user's choice.
        var fs = WholeDrive.DefaultFileSystem(d.Size);
        var method = Kit.Pills(new[] { ("One pass, random data (recommended)", 0), ("One pass, zeros", 1), ("Three passes", 2) }, (int)_method, v => _method = (Method)v);
        var verify = Kit.Pills(new[] { ("No read-back", 0), ("Read back a sample", 2), ("Read back every sector", 100) }, _verifyPercent, v => _verifyPercent = v);
        // FAT32 is offered only up to 32 GiB (34,359,738,368 bytes). The pill values are 0 FAT32,
        // 1 exFAT and 2 NTFS, and a default other than "FAT32" preselects 1.
        var formats = Kit.Pills(d.Size <= 32L * (1L << 30) ? new[] { ("FAT32", 0), ("exFAT", 1), ("NTFS", 2) } : new[] { ("exFAT", 1), ("NTFS", 2) }, fs == "FAT32" ? 0 : 1,
            v => fs = v switch { 1 => "exFAT", 0 => "FAT32", _ => "NTFS" });
        // The label box is capped at 11 characters, and the text is trimmed when the request is
        // built.
        var labelBox = new TextBox { Width = 160, Text = "", TextAlignment = TextAlignment.Left, MaxLength = 11 };
        var body = Kit.Stack(12,
            Kit.Titled("The drive", Kit.T($"{d.Name}\nSize {size} ({d.Size:N0} bytes)  ·  connected by {d.Connection}  ·  disk {d.Number}\n" +
                $"Drive letters: {(d.Volumes.Count == 0 ? "none" : string.Join(", ", d.Volumes.Select(v => v.Display)))}\nSerial number: {(d.Serial == "" ? "(none reported)" : d.Serial)}", 13, wrap:true)),
            Kit.Titled("What will happen", Kit.T("•  After you confirm there is a ten-second countdown you can still cancel. Then Windows asks for an administrator.\n" +
                "•  Every volume on the drive is taken offline. If a program has a file on it open, Windows refuses, and nothing is written.\n" +
                $"•  Every sector, {d.Size:N0} bytes, is overwritten. Everything on the drive is destroyed: all files, all partitions, anything deleted earlier.\n" +
                "•  One new empty partition is created and formatted, so the drive is usable again.\n" +
                "•  An erasure report (model, serial number, size, method, date, read-back result) is kept in the log, and can be printed.", 12.5, wrap:true)),
            Kit.Titled("What this achieves", Kit.T(WholeDrive.Advice(d.Kind), 12.5, Kit.Dim, wrap:true)),
            Kit.Titled("How", Kit.Stack(10,
                method, Kit.T("Three passes is there for people whose policy demands it. It is no more secure than one pass on a modern drive.", 12, Kit.Faint, wrap:true),
                verify,
                Kit.Across(10, Kit.T("Format as", 13), formats, Kit.T("New label (optional)", 13), labelBox))));
        var accepted = Dlg.Ask(this, "Cinder: erase a whole drive", $"Erase everything on {d.Name} ({size})?", body, "Erase the whole drive",
            label == "" ? new[] { size } : new[] { label, size }, label == "" ? $"Type the drive's size ({size}) to confirm:" : $"Type the drive's label ({label}) or its size ({size}) to confirm:");
        if (!accepted) return;
        // A second barrier after the typed confirmation: nothing is built or started unless the
        // countdown reaches zero without being cancelled.
        if (!Countdown(d)) return;

        var request = new EraseRequest
        {
            Disk = d.Number, Model = d.Model, Serial = d.Serial, Size = d.Size,
            Method = _method, VerifyPercent = _verifyPercent, FileSystem = fs, Label = labelBox.Text.Trim(),
            StopEvent = @"Local\Cinder-stop-" + Guid.NewGuid().ToString("N"),
        };
        // Pausing is switched off for this job, so cancel (routed through Relay) is the only
        // control that reaches it.
        App.StartJob("Erasing " + d.Name, canPause:false, control =>
        {
            // A manual-reset event stays set once Relay signals it, so a stop request is not lost
            // if it is checked late.
            using var stop = new EventWaitHandle(false, EventResetMode.ManualReset, request.StopEvent);
            control.Progress.Phase = "Waiting for the administrator prompt";
            var helper = new HelperRequest { Cmd = "erase", Erase = request };
            // Which of the two Elevation calls is used depends on whether this process already has
            // administrator rights; both pass each reply to Relay.
            return Native.IsAdmin
                ? Elevation.Serve(helper, r => Relay(control, stop, r))
                : Elevation.Call(helper, r => Relay(control, stop, r));
        }, reply =>
        {
            // Green for success, dim for a cancelled erase and red for anything else; a formatted
            // report summary, when present, is appended to the message.
            _note.Foreground = reply.Ok ? Kit.Good : reply.Cancelled ? Kit.Dim : Kit.Bad;
            _note.Text = reply.Message + (reply.Report?.Formatted is { Length: > 0 } f ? " " + f : "");
            _note.Visibility = Visibility.Visible;
            Rebuild();
            // Only an erase that wrote at least one byte is logged and shown as a report, so one
            // refused before writing leaves no record.
            if (reply.Report is { BytesWritten: not 0 } report)
            {
                Logbook.Erase(App.Data, report, reply.Ok);
                ReportWindow.Show(Window.GetWindow(this), report);
            }
        });
    }

    private static void Relay(JobControl control, EventWaitHandle stop, HelperReply r)
    {
        var p = control.Progress;
        // The start time is stamped on the first reply that carries a total while none is recorded
        // yet, so elapsed time counts from when the size became known.
        if (p.BytesTotal == 0 && r.Total > 0) p.StartedTick = Environment.TickCount64;
        p.Phase = r.Phase; p.BytesDone = r.Done; p.BytesTotal = r.Total;
        // Cancellation is checked on each reply, so a cancel takes effect only when the helper
        // next reports.
        if (control.Cancelled) stop.Set();
    }

    private bool Countdown(DiskInfo d)
    {
        var w = Dlg.Make(Window.GetWindow(this), "Cinder: last chance", 520, 300);
        var left = 10;
        var number = Kit.T("10", 54, Kit.Accent, true, wrap:false);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        // Cancel is both the default and the cancel button, so Enter and Escape both abort;
        // closing the dialog this way makes ShowDialog return false.
        var cancel = new Button { Content = "Cancel: do not erase", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Center };
        var lead = Kit.T($"Erasing {d.Name} ({Fmt.Size(d.Size)}) starts when this reaches zero and you accept Windows' administrator prompt.", 13, wrap:true);
        lead.TextAlignment = TextAlignment.Center;
        w.Content = new Border { Padding = new Thickness(28), Child = Kit.Stack(14, lead, number, cancel) };
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each one-second tick decrements and displays the count, so ten ticks bring it from 10 to
        // 0. Setting DialogResult to true then closes the dialog as accepted.
        timer.Tick += (_, _) => { number.Text = (--left).ToString(); if (left <= 0) { timer.Stop(); w.DialogResult = true; } };
        timer.Start();
        var ok = w.ShowDialog() == true;
        // Stopping the timer again after ShowDialog returns keeps a cancelled countdown from
        // ticking on against the closed window.
        timer.Stop();
        return ok;
    }
}
