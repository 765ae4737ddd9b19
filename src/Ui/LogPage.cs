/*
 * Shows the erasure log as three summary tiles above a list of entries. Rows come from demo data
 * when Demo.On is set and from App.Data otherwise. The constructor builds the layout once and
 * wires the CSV export button. Rebuild clears and refills the tiles and list each time the page is
 * shown, and whenever App.JobChanged fires while the page is visible. The export outcome, success
 * or failure, is reported through _note.
 */
using System.Windows;
using System.Windows.Controls;
using Cinder.Core;

namespace Cinder.Ui;

public sealed class LogPage : PageBase
{
    public override string Title => "Log";

    private readonly Stat _count = new Stat("Operations", 24);
    private readonly Stat _bytes = new Stat("Data overwritten", 24);
    private readonly Stat _problems = new Stat("With problems", 24);
    private readonly StackPanel _list = new StackPanel();
    /// <summary>
    /// Starts empty and is collapsed in the constructor; only the export handler writes to it,
    /// through Kit.Say.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public LogPage()
    {
        var export = Kit.Ghost("Export to CSV…");
        export.HorizontalAlignment = HorizontalAlignment.Left;
        export.Click += (_, _) =>
        {
            var file = Kit.AskCsvFile("cinder-erasure-log");
            // A null file means no file was chosen, so nothing is exported or reported.
            if (file is null) return;
            // Any exception from the export is caught here and its message is shown in the note,
            // so it does not escape the click handler.
            try { App.Data.ExportLog(file); Kit.Say(_note, ActionResult.Done("Saved to " + file)); }
            catch (Exception e) { Kit.Say(_note, ActionResult.Fail("The log could not be saved: " + e.Message)); }
        };
        _note.Visibility = Visibility.Collapsed;

        Content = Kit.Stack(14, Kit.Tiles(_count, _bytes, _problems),
            Kit.Across(10, export, _note),
            Kit.Card(_list));

        // A hidden page is skipped here; Shown rebuilds it when it next appears, so it still
        // catches up.
        App.JobChanged += () => { if (IsVisible) Rebuild(); };
    }

    public override void Shown() => Rebuild();

    private void Rebuild()
    {
        var rows = Demo.On ? Demo.Log() : App.Data.Log();
        // LogNames only chooses which sentence heads the list; the names themselves come from each
        // row.
        var logNames = App.Data.LoadSettings().LogNames;

        _count.Set(rows.Count.ToString("N0"));
        _bytes.Set(Fmt.Size(rows.Sum(r => r.Bytes)));
        // Counts rows with at least one failure, and colours the tile Kit.Watch only when that
        // count is nonzero. For example, 5 rows with 2 failing shows "2" in that colour; with no
        // failing rows the colour is null.
        _problems.Set(rows.Count(r => r.Failures.Count > 0).ToString("N0"), color: rows.Any(r => r.Failures.Count > 0) ? Kit.Watch : null);

        // Clearing first stops repeated rebuilds from stacking duplicate entries.
        _list.Children.Clear();
        _list.Children.Add(Kit.T(logNames
            ? "File names are being recorded (you switched that on in Settings)."
            : "File names are not recorded: a list of what you destroyed would itself be sensitive. Settings has a switch for it.", 12, Kit.Faint, wrap: true));

        if (rows.Count == 0) _list.Children.Add(Kit.T("Nothing has been destroyed with Cinder yet.", 12.5, Kit.Faint));

        foreach (var row in rows)
        {
            var head = Kit.Across(8, Kit.T(row.Kind, 13.5, bold: true), Kit.T(Fmt.When(row.Ts), 12.5, Kit.Dim));
            if (row.Scheduled) head.Children.Add(Kit.Chip("Scheduled", Kit.Blue));
            if (row.Failures.Count > 0) head.Children.Add(Kit.Chip("Problems", Kit.Watch));

            var detail = new List<string>();
            // Item counts appear only for the Shred and Recycle Bin kinds. Zero bytes and empty
            // Method or DriveType are skipped, so the joined line has no blank parts.
            if (row.Kind is "Shred" or "Recycle Bin") detail.Add(Fmt.Count(row.Items, "item", "items"));
            if (row.Bytes > 0) detail.Add(Fmt.Size(row.Bytes));
            if (row.Method != "") detail.Add(row.Method);
            if (row.DriveType != "") detail.Add(row.DriveType);

            var col = Kit.Stack(3, head,
                Kit.T(string.Join("  ·  ", detail), 12.5, Kit.Dim, wrap: true),
                Kit.T(row.Result, 12.5, wrap: true));

            // Shows at most 8 failures per row.
            foreach (var f in row.Failures.Take(8)) col.Children.Add(Kit.T("•  " + f, 12, Kit.Watch, wrap: true));
            // Lists at most 12 names. With 15 names the text ends "…and 3 more".
            if (row.Names.Count > 0)
                col.Children.Add(Kit.T(string.Join("\n", row.Names.Take(12)) + (row.Names.Count > 12 ? $"\n…and {row.Names.Count - 12:N0} more (all are in the CSV export)" : ""),
                    12, Kit.Faint, wrap: true));

            // The report button is added only to rows that carry a report, and each lambda
            // captures that row's own report.
            if (row.Report is { } report)
            {
                var view = Kit.Ghost("Erasure report…");
                view.HorizontalAlignment = HorizontalAlignment.Left;
                view.Margin = new Thickness(0, 6, 0, 0);
                view.Click += (_, _) => ReportWindow.Show(Window.GetWindow(this), report);
                col.Children.Add(view);
            }

            _list.Children.Add(new Border
            {
                BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 10, 0, 10), Margin = new Thickness(0, 8, 0, 0), Child = col,
            });
        }
    }
}
