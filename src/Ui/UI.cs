/*
 * Builds a drive-erasure report from a DriveReport and presents it in three ways: a modal window,
 * a printed FlowDocument and a saved HTML page. All three take their lines from Rows and end with
 * the same Scope text, so a field added to Rows appears in each. Show builds the window and wires
 * its buttons to Print and Html. The file also supplies fixed sample volumes, disks, recycle-bin
 * items, log rows, schedules and a deletion plan, with times counted back from Fmt.Now.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Cinder.Core;

namespace Cinder.Ui;

/// <summary>A human-readable record of what erasing one drive actually did, which can be printed or saved and handed over.</summary>
public static class ReportWindow
{
    /// <summary>What this report is careful not to claim. Shown in the window and printed on it.</summary>
    public const string Scope = "What this report states: the sectors of the device that Windows can address were overwritten as described. Flash and solid-state devices keep spare areas that no general tool can address; this report makes no statement about those.";

    /// <summary>The rows, as name and value, in the order both outputs use. Kept apart from the window so the printed page and the saved web page cannot disagree, and so they cannot silently drop a line when one is added.</summary>
    public static List<(string What, string Value)> Rows(DriveReport r) => new()
    {
        ("Device", r.Model),
        ("Serial number", r.Serial == "" ? "(the device reports none)" : r.Serial),
        ("Connection", r.Connection),
        ("Type", r.DriveType),
        ("Size", $"{Fmt.Size(r.Size)} ({r.Size:N0} bytes)"),
        ("Method", r.Method),
        ("Started", Fmt.When(r.Started)),
        ("Finished", Fmt.When(r.Finished)),
        ("Data written", $"{Fmt.Size(r.BytesWritten)} ({r.BytesWritten:N0} bytes)"),
        ("Result", r.Result),
        ("Read-back check", r.Verification),
        ("Afterwards", r.Formatted),
        ("Computer", r.Computer),
        ("Software", "Cinder " + r.CinderVersion),
    };

    /// <summary>Raise the report for one drive as a sheet over its own window.</summary>
    public static void Show(Window owner, DriveReport r)
    {
        // The window is owned by the caller's window and sized 760 by 640. It is made modal by the
        // ShowDialog call at the end.
        var win = Dlg.Make(owner, "Cinder: erasure report", 760, 640);

        // The two columns have relative widths 1 and 3, so the labels get a quarter of the width
        // and the values get the rest. Both header texts are empty.
        var t = new Table(("", 1.0, false), ("", 3.0, false));
        // Each row becomes a two-string array. The colour function gets the column index, giving
        // dim labels (column 0) and normal values. Wrapping matters because values such as the
        // read-back text can be a whole sentence.
        t.SetRows(Rows(r).Select(x => new[] { x.What, x.Value }).ToList(), (_, c) => c == 0 ? Kit.Dim : Kit.Fg, wrap: true);

        var print = new Button { Content = "Print" };
        // Print opens its own print dialog, independent of the report window.
        print.Click += (_, _) => Print(r);
        var save = Kit.Ghost("Save as a web page");
        save.Click += (_, _) =>
        {
            // The suggested name uses the finish time as given by Fmt.Local, down to the minute in
            // 24-hour form. For example, a report finished at 14:05 ends in -1405.html.
            var d = new SaveFileDialog
            {
                FileName = $"cinder-erasure-report-{Fmt.Local(r.Finished):yyyy-MM-dd-HHmm}.html",
                Filter = "Web page (*.html)|*.html",
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as "do not save". Write errors are not caught here.
            if (d.ShowDialog(win) == true)
                // UTF-8 with a byte-order mark.
                File.WriteAllText(d.FileName, Html(r), new UTF8Encoding(true));
        };
        var close = Kit.Ghost("Close");
        // With IsCancel set, pressing Esc or clicking this button closes the dialog without any
        // Click handler.
        close.IsCancel = true;

        var buttons = Kit.Across(8, print, save, close);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(22, 12, 14, 18);

        var page = new DockPanel();
        // The buttons are docked to the bottom and added before the body. This lets the body, as
        // the last child, fill the remaining space and scroll while the buttons stay in view.
        DockPanel.SetDock(buttons, Dock.Bottom);
        page.Children.Add(buttons);

        var body = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(22, 18, 22, 0) };
        body.Content = Kit.Stack(14,
            Kit.T("Erasure report", 20, bold: true),
            Kit.Card(t),
            Kit.T(Scope, 12, fg: Kit.Faint, wrap: true));
        page.Children.Add(body);

        win.Content = page;
        // Blocks until the report window is closed.
        win.ShowDialog();
    }

    // A print document of its own rather than a screenshot, so the pages are text at printer resolution.
    static void Print(DriveReport r)
    {
        var d = new PrintDialog();
        // A cancelled or dismissed dialog prints nothing.
        if (d.ShowDialog() != true) return;

        // An infinite ColumnWidth keeps the text in one column across the page rather than
        // splitting it into several. Page size comes from the printer's printable area, so
        // pagination matches the paper.
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(60),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            ColumnWidth = double.PositiveInfinity,
            PageWidth = d.PrintableAreaWidth,
            PageHeight = d.PrintableAreaHeight,
        };

        doc.Blocks.Add(new Paragraph(new Run("Erasure report")) { FontSize = 22, FontWeight = FontWeights.SemiBold });

        // Fully qualified because the unqualified Table in this namespace is the window's own
        // table class used in Show.
        var grid = new System.Windows.Documents.Table { CellSpacing = 0 };
        // The label column is fixed at 150 device-independent units (1/96 inch each), and the
        // value column takes the rest of the page width.
        grid.Columns.Add(new TableColumn { Width = new GridLength(150) });
        grid.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        foreach (var (what, value) in Rows(r))
        {
            var row = new TableRow();
            // Labels are dim grey, as in the window. The 8-unit right padding keeps them apart
            // from the values.
            row.Cells.Add(new TableCell(new Paragraph(new Run(what)) { Foreground = Brushes.DimGray }) { Padding = new Thickness(0, 4, 8, 4) });
            row.Cells.Add(new TableCell(new Paragraph(new Run(value))) { Padding = new Thickness(0, 4, 0, 4) });
            group.Rows.Add(row);
        }
        grid.RowGroups.Add(group);
        doc.Blocks.Add(grid);

        doc.Blocks.Add(new Paragraph(new Run(Scope)) { FontSize = 10.5, Foreground = Brushes.DimGray });

        // Space to sign.
        doc.Blocks.Add(new Paragraph(new Run("Signature: ______________________________        Date: ______________")) { Margin = new Thickness(0, 40, 0, 0) });

        // FlowDocument exposes its paginator only through the interface, so the cast is required.
        // The second argument is the job name shown in the print queue.
        d.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Cinder erasure report");
    }

    /// <summary>The report as a self-contained page, for mail or the file browser. Plain HTML with no script and no style references, so the file shows the same everywhere.</summary>
    public static string Html(DriveReport r)
    {
        // Every value passes through HtmlEncode, so a model or serial containing < or & is
        // displayed literally and cannot alter the markup.
        static string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        var b = new StringBuilder();
        b.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Erasure report</title>");
        // The styling is embedded in the page itself, so no outside file is needed to display it.
        b.Append("<style>body{font:14px 'Segoe UI',sans-serif;max-width:720px;margin:40px auto;color:#222}h1{font-size:24px}td{padding:6px 12px 6px 0;vertical-align:top}td:first-child{color:#666;white-space:nowrap}p.s{color:#666;font-size:12px}</style></head><body>");
        b.Append("<h1>Erasure report</h1><table>");
        foreach (var (what, value) in Rows(r))
            b.Append($"<tr><td>{E(what)}</td><td>{E(value)}</td></tr>");
        b.Append($"</table><p class=\"s\">{E(Scope)}</p>");
        // &nbsp; keeps a visible gap between the two blanks, since HTML would collapse the run of
        // spaces the printed version uses.
        b.Append("<p style=\"margin-top:48px\">Signature: ______________________________ &nbsp; Date: ______________</p></body></html>");
        return b.ToString();
    }
}

/// <summary>
/// The sample objects refer to each other by disk numbers, sizes and times, so these values must
/// stay consistent when one is changed.
/// </summary>
public static class Demo
{
    /// <summary>
    /// These values match the Windows drive-type codes for removable and fixed drives and the
    /// Windows storage bus number for USB.
    /// </summary>
    const uint DriveRemovable = 2;
    const uint DriveFixed = 3;
    const int BusUsb = 7;

    public static bool On;

    /// <summary>
    /// Each call builds new objects, so a caller can change what it gets without affecting later
    /// calls. Disks holds disk numbers, tying C: to disk 0, D: to disk 1 and E: to disk 2.
    /// </summary>
    public static List<VolumeInfo> Volumes() => new()
    {
        new VolumeInfo { Root = @"C:\", Label = "Windows", FileSystem = "NTFS", Size = 549_755_813_888L, Free = 196_494_753_792L, DriveType = DriveFixed,
            Kind = MediaKind.Ssd, Trim = true, System = true, Paging = true, Disks = new List<int> { 0 } },
        new VolumeInfo { Root = @"D:\", Label = "Archive", FileSystem = "NTFS", Size = 2_147_483_648_000L, Free = 796_716_433_408L, DriveType = DriveFixed,
            Kind = MediaKind.HardDisk, Disks = new List<int> { 1 } },
        new VolumeInfo { Root = @"E:\", Label = "KINGSTON", FileSystem = "exFAT", Size = 66_571_993_088L, Free = 44_023_414_784L, DriveType = DriveRemovable,
            Kind = MediaKind.Flash, Disks = new List<int> { 2 } },
    };

    /// <summary>
    /// Disk 2 takes E: from a fresh Volumes() call, so it matches that entry in content but is a
    /// separate object. Disk 3's F: volume exists only here.
    /// </summary>
    public static List<DiskInfo> Disks() => new()
    {
        new DiskInfo { Number = 2, Vendor = "Kingston", Model = "DataTraveler 3.0", Serial = "E0D55EA574F1", Size = 66_571_993_088L, Bus = BusUsb,
            Connection = "USB", RemovableMedia = true, Kind = MediaKind.Flash, Volumes = new List<VolumeInfo> { Volumes()[2] } },
        new DiskInfo { Number = 3, Vendor = "WD", Model = "Elements 25A2", Serial = "WX42A81F0K3L", Size = 1_073_741_824_000L, Bus = BusUsb,
            Connection = "USB", SeekPenalty = true, Kind = MediaKind.HardDisk, Volumes = new List<VolumeInfo>
            {
                new VolumeInfo { Root = @"F:\", Label = "Backup 2019", FileSystem = "NTFS", Size = 1_073_741_824_000L, Free = 657_129_996_288L,
                    DriveType = DriveFixed, Kind = MediaKind.HardDisk, Disks = new List<int> { 3 } },
            } },
    };

    /// <summary>
    /// Times are in seconds, so each day is 86,400. For example, 2 days ago is Fmt.Now minus
    /// 172,800.
    /// </summary>
    public static List<BinItem> Bin() => new()
    {
        new BinItem { Drive = @"C:\", Original = @"C:\Users\Sam\Documents\Tax 2023 draft.xlsx", Size = 184_320, Deleted = Fmt.Now - 2 * 86_400 },
        new BinItem { Drive = @"C:\", Original = @"C:\Users\Sam\Downloads\passport-scan.pdf", Size = 2_411_724, Deleted = Fmt.Now - 5 * 86_400 },
        new BinItem { Drive = @"C:\", Original = @"C:\Users\Sam\Desktop\Old contracts", Size = 96_468_992, Deleted = Fmt.Now - 9 * 86_400 },
        new BinItem { Drive = @"D:\", Original = @"D:\Scans\bank-statements-2021.zip", Size = 412_316_860, Deleted = Fmt.Now - 20 * 86_400 },
    };

    /// <summary>
    /// Ids run newest first: 5 hours, then 2, 6, 12, 13 and 15 days back. Only row 5 carries a
    /// DriveReport. That report finishes at the row's own time and starts 2,400 seconds (40
    /// minutes) earlier, and its size matches disk 2 in Disks(). The TRIM row leaves Items and
    /// Bytes at their defaults.
    /// </summary>
    public static List<LogRow> Log() => new()
    {
        new LogRow { Id = 6, Ts = Fmt.Now - 5 * 3600, Kind = "Shred", Items = 42, Bytes = 333_447_168L,
            Method = "One pass of random data", DriveType = "D: Hard disk", Result = "Completed: 42 destroyed" },
        new LogRow { Id = 5, Ts = Fmt.Now - 2 * 86_400, Kind = "Erase drive", Items = 1, Bytes = 66_571_993_088L,
            Method = "One pass of random data", DriveType = "Flash storage (USB)",
            Result = "Every sector was overwritten. A new empty exFAT partition was created and formatted.",
            Report = new DriveReport
            {
                Model = "Kingston DataTraveler 3.0", Serial = "E0D55EA574F1", Connection = "USB", DriveType = "Flash storage",
                Size = 66_571_993_088L, Method = "One pass of random data", Started = Fmt.Now - 2 * 86_400 - 2400, Finished = Fmt.Now - 2 * 86_400,
                BytesWritten = 66_571_993_088L, Result = "Every sector was overwritten.", Verification = "Passed: a sample of 1.24 GB (2% of the drive) was read back and matched what was written.",
                Formatted = "A new empty exFAT partition was created and formatted.", Computer = "STUDY-PC", CinderVersion = Licensing.Version,
            } },
        new LogRow { Id = 4, Ts = Fmt.Now - 6 * 86_400, Kind = "Recycle Bin", Items = 17, Bytes = 100_663_296L,
            Method = "One pass of random data", DriveType = "C: SSD", Result = "Completed: 17 destroyed", Scheduled = true },
        new LogRow { Id = 3, Ts = Fmt.Now - 12 * 86_400, Kind = "Free space", Items = 18_420, Bytes = 795_642_691_584L,
            Method = "One pass of random data", DriveType = "D: Hard disk",
            Result = "Completed. Overwrote 741 GB of free space and reused 18,420 free entries in the file table.", Scheduled = true },
        new LogRow { Id = 2, Ts = Fmt.Now - 13 * 86_400, Kind = "TRIM",
            Method = "Windows TRIM (retrim)", DriveType = "C: SSD",
            Result = "Completed. Windows sent TRIM for all the free space on C:." },
        new LogRow { Id = 1, Ts = Fmt.Now - 15 * 86_400, Kind = "Shred", Items = 3, Bytes = 12_582_912L,
            Method = "One pass of random data", DriveType = "C: SSD",
            Result = "Finished with problems: 3 destroyed, 1 failed", Failures = new List<string> { "In use by another program" } },
    };

    /// <summary>
    /// Each LastRun lines up with a log row: 12 days back with row 3, and 6 days back with row 4.
    /// </summary>
    public static List<Schedule> Schedules() => new()
    {
        new Schedule { Id = 1, Kind = "freespace", Drive = @"D:\", EveryDays = 30, Created = Fmt.Now - 40 * 86_400,
            LastRun = Fmt.Now - 12 * 86_400, LastResult = "Completed. Overwrote 741 GB of free space." },
        new Schedule { Id = 2, Kind = "recycle", Drive = "*", EveryDays = 7, Created = Fmt.Now - 40 * 86_400,
            LastRun = Fmt.Now - 6 * 86_400, LastResult = "Completed: 17 destroyed" },
    };

    public static string[] Paths() => new[]
    {
        @"D:\Scans\Old payslips",
        @"D:\Scans\bank-statements-2021.zip",
        @"C:\Users\Sam\Documents\Tax 2023 draft.xlsx",
    };

    /// <summary>
    /// The plan covers the three asked paths and takes only the first two volumes, C: and D:, which
    /// are the drives those paths lie on.
    /// </summary>
    public static Plan Plan()
    {
        var plan = new Plan { Asked = Paths().ToList(), Volumes = Volumes().Take(2).ToList() };
        // The D2 format numbers the files 01 to 12. Size grows by 911 per file, so file 3 is
        // 148,000 + 2,733 = 150,733 bytes. Each file occupies 151,552 bytes on disk, which is 37
        // blocks of 4,096.
        for (int i = 1; i <= 12; i++)
            plan.Items.Add(new PlanItem { Path = $@"D:\Scans\Old payslips\payslip-2021-{i:D2}.pdf", Kind = ItemKind.File, Size = 148_000 + i * 911, OnDisk = 151_552 });
        plan.Items.Add(new PlanItem { Path = @"D:\Scans\Old payslips\Shortcut to archive", Kind = ItemKind.Link,
            Notes = new List<string> { @"A link to E:\Archive. Only the link is removed; what it points at is not touched." } });
        // The folder entry comes after the files and link inside it.
        plan.Items.Add(new PlanItem { Path = @"D:\Scans\Old payslips", Kind = ItemKind.Folder });
        plan.Items.Add(new PlanItem { Path = @"D:\Scans\bank-statements-2021.zip", Kind = ItemKind.File, Size = 412_316_860, OnDisk = 412_319_744 });
        plan.Items.Add(new PlanItem { Path = @"C:\Users\Sam\Documents\Tax 2023 draft.xlsx", Kind = ItemKind.File, Size = 184_320, OnDisk = 184_320, Links = 1 });
        return plan;
    }
}
