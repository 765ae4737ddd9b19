/*
 * Builds the two dialogs around a shred: a confirmation window that lays out a Plan, lets the user
 * choose the overwrite method and read-back check, and gates the action button, and a result
 * window that turns a ShredReport into a headline, notes and a line list. ConfirmWindow copies the
 * method, verify and journal settings into its Options, and the pills and checkbox change them in
 * place. Its dry-run button runs a Shredder over the same plan with DryRun set, shows the report
 * through ResultWindow.ForShred, then resets every item. ResultWindow.Show does the shared layout,
 * and ForShred supplies the sorted lines and wording for a shred report.
 */
namespace Cinder.Ui;

using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cinder.Core;

/// <summary>
/// The confirmation: the plan in full, where it sits on the physical drive, what
/// Cinder will not do, and the SHRED prompt. Destroying data that cannot be
/// restored is worth a long look.
/// </summary>
public sealed class ConfirmWindow : Window
{
    /// <summary>
    /// Starts as a copy of the settings and is changed by the method pills and the verify checkbox,
    /// so after the dialog closes it holds what the user last chose.
    /// </summary>
    public ShredOptions Options { get; } = new();

    /// <summary>
    /// originals maps a listed path to an earlier path: rows then show "(was: ...)", and the File
    /// History and shadow copy checks look up the earlier path. kind is the verb on the action
    /// button.
    /// </summary>
    public ConfirmWindow(Plan plan, Settings settings, string kind,
        Dictionary<string, string>? originals = null)
    {
        Title = "Cinder: confirm";
        Width = 900;
        const double natural = 820;
        var screen = SystemParameters.WorkArea;
        // With a 700-pixel-high work area this gives min(820, 660) = 660, so the window fits with
        // 40 pixels to spare.
        Height = Math.Min(natural, screen.Height - 40);
        MinWidth = 640;
        MinHeight = 480;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        // The title bar call waits for SourceInitialized, when the native window handle exists.
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);

        Options.Method = settings.Method;
        Options.Verify = settings.Verify;
        Options.CycleJournal = settings.CycleJournal;

        // Only non-zero counts are named, so 2 files and 1 folder with no links becomes "Destroy 2
        // files, 1 folder: ...".
        var parts = new List<string>();
        if (plan.Files > 0) parts.Add(Fmt.Count(plan.Files, "file", "files"));
        if (plan.Folders > 0) parts.Add(Fmt.Count(plan.Folders, "folder", "folders"));
        if (plan.Links > 0) parts.Add(Fmt.Count(plan.Links, "link", "links"));
        var headline = plan.Count == 0
            ? "Nothing here can be shredded"
            : $"Destroy {string.Join(", ", parts)}: {Fmt.Size(plan.Bytes)} ({Fmt.Size(plan.OnDisk)} on the drive)";

        // One place, left to right: what is done, why it was refused or left, and the file.
        string Mark(string path) => originals != null && originals.TryGetValue(path, out var o) ? path + "   (was: " + o + ")" : path;
        // Rows are ordered refused, then left alone, then the items to act on. Kind labels are
        // padded to one width so the paths line up. Only file rows get a size, and any row with
        // notes gets them joined after a dash.
        var lines = new List<string>();
        foreach (var (path, reason) in plan.Refused)
            lines.Add($"REFUSED       {Mark(path)}   - {reason}");
        foreach (var i in plan.Items.Where(i => i.Kind == ItemKind.LeftAlone))
            lines.Add($"LEFT ALONE    {Mark(i.Path)}   - {i.Reason}");
        foreach (var i in plan.Items.Where(i => i.Kind != ItemKind.LeftAlone))
            lines.Add($"{(i.Kind == ItemKind.File ? "file  " : i.Kind == ItemKind.Folder ? "folder" : "link  ")}        {Mark(i.Path)}{(i.Kind == ItemKind.File ? $"   ({Fmt.Size(i.Size)})" : "")}{(i.Notes.Count > 0 ? $"   - {string.Join(" ", i.Notes)}" : "")}");

        // Built now from the finished lines, but added at the very bottom of the column.
        var detail = Dlg.Lines(lines);

        // Things worth knowing before anyone clicks the button
        var notes = new List<string>();
        var refusedCount = plan.Refused.Count;
        var left = plan.LeftAlone;
        if (refusedCount > 0)
            notes.Add(Fmt.Count(refusedCount, "item was", "items were") + " refused by Cinder's guard rails and will not be touched (listed below as REFUSED).");
        if (left > 0)
            notes.Add(Fmt.Count(left, "item", "items") + " will be left alone (listed below as LEFT ALONE, with the reason). A folder that still has something in it is not removed.");
        // Counts any item whose link count is above one, whatever its kind.
        var hardLinked = plan.Items.Count(i => i.Links > 1);
        if (hardLinked > 0)
            notes.Add(Fmt.Count(hardLinked, "file has", "files have") + " more than one name (hard links). Every name shares the same data, so the contents are destroyed under all of them.");
        if (plan.Links > 0)
            notes.Add(Fmt.Count(plan.Links, "link is removed as a link", "links are removed as links") + ". What a link points at is never touched.");
        // Only files count here, and any one of the three attribute bits is enough.
        var compressed = plan.Items.Count(i => (i.Attributes & (uint)(FileAttributes.Compressed | FileAttributes.SparseFile | FileAttributes.Encrypted)) != 0 && i.Kind == ItemKind.File);
        if (compressed > 0)
            notes.Add(Fmt.Count(compressed, "file is", "files are") + " compressed, sparse or encrypted. Windows writes into such files in new space; Cinder tracks that and tells you afterwards if an old copy was left in free space.");
        if (plan.Items.Any(i => i.Network))
            notes.Add("Some items are on a network drive, where an overwrite cannot be guaranteed.");

        // "Other places" must show what it did.
        var other = Kit.T("", 12.5, Kit.Dim, wrap: true);
        // Hidden until one of the two check buttons fills it.
        other.Visibility = Visibility.Collapsed;
        // Left-alone items are not checked, and a mapped item is looked up under its earlier path.
        var paths = plan.Items.Where(i => i.Kind != ItemKind.LeftAlone).Select(i => originals != null && originals.TryGetValue(i.Path, out var o) ? o : i.Path).ToList();
        var fileHistoryButton = Kit.Ghost("Check File History");
        fileHistoryButton.Click += (_, _) => { other.Text = string.Join("\n", Elsewhere.FileHistory(paths)); other.Visibility = Visibility.Visible; };
        var shadowCopiesButton = Kit.Ghost("Check shadow copies (asks for an administrator)");
        shadowCopiesButton.Click += async (_, _) =>
        {
            // The shadow copy check runs on a pool thread so the window keeps responding, and the
            // button stays disabled meanwhile so it cannot start a second check.
            shadowCopiesButton.IsEnabled = false;
            var result = await Task.Run(() => Elsewhere.ShadowCopies(paths));
            other.Text = string.Join("\n", result);
            other.Visibility = Visibility.Visible;
            shadowCopiesButton.IsEnabled = true;
        };

        // The pill values 0, 1 and 2 are cast straight to Method and back, so they must match the
        // enum's numbers.
        var methodPills = Kit.Pills(new[]
        {
            ("One pass, random data (recommended)", 0),
            ("One pass, zeros", 1),
            ("Three passes", 2),
        }, (int)Options.Method, v => Options.Method = (Method)v);

        var verify = Kit.Check("Read everything back afterwards to check it (takes about twice as long)");
        verify.IsChecked = Options.Verify;
        verify.Click += (_, _) => Options.Verify = verify.IsChecked == true;

        // Typing is demanded when the item count is strictly above TypedFiles or the bytes exceed
        // TypedGb gibibytes (TypedGb 10 gives 10,737,418,240 bytes).
        var needsTyping = plan.Count > settings.TypedFiles || plan.Bytes > settings.TypedGb * 1073741824.0;
        var typed = new TextBox { Width = 160, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        var go = new Button { Content = plan.Count == 0 ? "Nothing to shred" : $"{kind} {Fmt.Count(plan.Count, "item", "items")}" };
        // When typing is needed the button starts disabled, and only the text box below can enable
        // it.
        go.IsEnabled = plan.Count > 0 && !needsTyping;
        // CharacterCasing turns "shred" into "SHRED" as it is typed, and Trim lets surrounding
        // spaces pass. The box is on screen only when typing is needed.
        typed.TextChanged += (_, _) => go.IsEnabled = plan.Count > 0 && typed.Text.Trim() == "SHRED";
        // Setting DialogResult closes the modal dialog with true.
        go.Click += (_, _) => DialogResult = true;

        var cancel = Kit.Ghost("Cancel");
        cancel.IsCancel = true;
        var dryRun = Kit.Ghost("What would happen (dry run)");
        // Unlike the action button, this tests Items, so a plan whose items are all left alone can
        // still be dry-run.
        dryRun.IsEnabled = plan.Items.Count > 0;
        dryRun.Click += (_, _) =>
        {
            // Runs synchronously on the UI thread with fresh options that copy the current
            // choices, add DryRun, and use their own JobControl.
            var report = new Shredder(new ShredOptions { Method = Options.Method, Verify = Options.Verify,
                CycleJournal = Options.CycleJournal, DryRun = true }, new JobControl()).Run(plan);
            ResultWindow.ForShred(this, report, null).ShowDialog();
            // Run records outcomes on the plan's own items, so without this a later real run would
            // start from the dry run's outcomes and details.
            foreach (var i in plan.Items) { i.Outcome = Outcome.Pending; i.Detail = ""; }   // nothing was done
        };

        var actions = new DockPanel { Margin = new Thickness(22, 12, 22, 18) };
        var buttons = Kit.Across(8, dryRun, cancel, go);
        DockPanel.SetDock(buttons, Dock.Right);
        actions.Children.Add(buttons);
        // With no typing needed, an empty panel fills the left side so the buttons stay docked
        // right.
        actions.Children.Add(needsTyping
            ? Kit.Across(8, Kit.T("Type SHRED to confirm:", 12.5, Kit.Fg, bold: true, wrap: false), typed)
            : new StackPanel());

        // The content
        var column = Kit.Stack(12,
            Kit.T(headline, 18, bold: true, wrap: true),
            Kit.T("This cannot be undone. There is no Recycle Bin and no way back.", 13.5, Kit.Bad, bold: true, wrap: true),
            Kit.Titled("What this achieves on your drives", Kit.Stack(10,
                Dlg.DriveAdvice(plan.Volumes, Drives.FileAdvice),
                Kit.T(Pattern.Name(Method.ThreePass) + " is offered for people whose policy asks for it. It is no more secure than one pass on any modern drive; it only takes three times as long.",
                    12, Kit.Faint, wrap: true))),
            Kit.Titled("Copies that may exist elsewhere", Kit.Stack(10,
                Kit.T("Shredding destroys this copy. The same file may still exist somewhere else: in a backup; in a cloud service (OneDrive, Google Drive, Dropbox) and its bin or version history; in File History; in a Windows shadow copy or restore point; as an autosave or temporary copy made by the program that edited it; or as an attachment in an email. Its name can also remain in recent-file lists and in the drive's own change journal. Cinder cannot reach those places.",
                    12.5, Kit.Dim, wrap: true),
                Kit.Across(8, fileHistoryButton, shadowCopiesButton), other)));

        // The "Before you agree" section appears only when at least one note applies.
        if (notes.Count > 0)
            column.Children.Add(Gap(Kit.Titled("Before you agree",
                Kit.T(string.Join("\n", notes.Select(n => "•  " + n)), 12.5, wrap: true)), 12));

        column.Children.Add(Gap(Kit.Titled("How", Kit.Stack(10, methodPills, verify)), 12));

        var caption = Kit.Caption($"The full list ({lines.Count:N0} lines)");
        caption.Margin = new Thickness(0, 14, 0, 6);
        column.Children.Add(caption);

        // Capped at 320 so a long list does not push the method choices out of sight.
        detail.MaxHeight = 320;
        column.Children.Add(detail);

        // Everything scrolls together; only the actions stay at the bottom
        var frame = new DockPanel();
        // The actions are docked before the scroll viewer is added, because a DockPanel's last
        // child fills the space left over.
        DockPanel.SetDock(actions, Dock.Bottom);
        frame.Children.Add(actions);
        frame.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Padding = new Thickness(22, 18, 22, 0), Content = column });
        Content = frame;
    }

    /// <summary>
    /// Replaces the whole margin with a top gap and returns the element, so it can wrap a child
    /// while it is being added.
    /// </summary>
    private static T Gap<T>(T element, double top) where T : FrameworkElement
    {
        element.Margin = new Thickness(0, top, 0, 0);
        return element;
    }
}

/// <summary>What happened, and where.</summary>
public static class ResultWindow
{
    /// <summary>
    /// Builds and returns the window without showing it: the close button docks to the bottom and
    /// the headline with its notes to the top, and the line list fills the rest.
    /// </summary>
    public static Window Show(Window owner, string title, string headline, System.Windows.Media.Brush color,
        IEnumerable<string> notes, IEnumerable<string> lines)
    {
        var window = Dlg.Make(owner, title, 880, 640);

        // IsCancel and IsDefault let both Esc and Enter close the window.
        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(22, 12, 22, 18) };
        close.Click += (_, _) => window.Close();

        var head = Kit.Stack(10, Kit.T(headline, 18, color, true, true));
        foreach (var note in notes)
            head.Children.Add(Kit.T(note, 12.5, Kit.Dim, wrap: true));
        head.Margin = new Thickness(22, 18, 22, 12);

        var detail = Dlg.Lines(lines);
        detail.Margin = new Thickness(22, 0, 22, 0);

        var dock = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(close);
        dock.Children.Add(head);
        dock.Children.Add(detail);
        window.Content = dock;
        return window;
    }

    /// <summary>A shred result, in plain words.</summary>
    public static Window ForShred(Window owner, ShredReport r, Dictionary<string, string>? originals)
    {
        string Mark(string path) => originals != null && originals.TryGetValue(path, out var o) ? path + " (was: " + o + ")" : path;
        // Refused entries come first, then items sorted failed, not reached, left alone, then all
        // others. OrderBy is stable, so items within a group keep the report's order.
        var lines = r.Refused.Select(x => "REFUSED         " + Mark(x.Path) + "   - " + x.Reason)
            .Concat(r.Items.OrderBy(i => i.Outcome switch
            {
                Outcome.Failed => 0, Outcome.NotReached => 1, Outcome.LeftAlone => 2, _ => 3,
            }).Select(i => $"{Label(i.Outcome)}   {Mark(i.Path)}   - {i.Detail}"));

        // A copy, so inserting the lead note leaves the report's own list unchanged.
        var notes = new List<string>(r.Notes);
        string headline;
        System.Windows.Media.Brush color = Kit.Fg;
        if (r.DryRun)
        {
            headline = $"Dry run: {r.Items.Count(i => i.Outcome == Outcome.WouldDestroy):N0} items would be destroyed. Nothing was changed.";
            notes.Insert(0, "This is what a real run would do with the method chosen. Items marked LEFT ALONE or REFUSED would not be touched.");
        }
        else
        {
            // Zero counts are dropped except destroyed: a cancelled run with 5 destroyed and 1
            // failed reads "Cancelled. 5 destroyed, 1 failed."
            headline = $"{(r.Cancelled ? "Cancelled. " : "")}{r.Destroyed:N0} destroyed" +
                (r.Failed > 0 ? $", {r.Failed:N0} failed" : "") +
                (r.NotReached > 0 ? $", {r.NotReached:N0} not touched" : "") +
                (r.LeftAlone > 0 ? $", {r.LeftAlone:N0} left alone" : "") + ".";
            // Failures or anything left in free space show in the Watch colour, a clean cancel in
            // plain text, and everything else in the Good colour.
            color = r.Failed > 0 || r.LeftInFreeSpace.Count > 0 ? Kit.Watch : r.Cancelled ? Kit.Fg : Kit.Good;
            // Seconds are rounded before formatting, so 75.6 seconds shows as 0:01:16.
            notes.Insert(0, $"{Fmt.Size(r.BytesOverwritten)} overwritten with {Pattern.Name(r.Method).ToLowerInvariant()}" +
                $"{(r.Verified ? ", and read back to check" : "")}, in {TimeSpan.FromSeconds(Math.Round(r.Seconds)):g}. " +
                "What was destroyed here may still exist in backups, cloud services, File History or shadow copies.");
        }

        return Show(owner, r.DryRun ? "Cinder: dry run" : "Cinder: result", headline, color, notes, lines);
    }

    /// <summary>
    /// Each label is padded to 13 characters, and any other outcome gets 13 spaces, so the paths
    /// after them line up.
    /// </summary>
    private static string Label(Outcome o)
        => o switch
        {
            Outcome.Destroyed => "DESTROYED    ",
            Outcome.WouldDestroy => "WOULD DESTROY",
            Outcome.Failed => "FAILED       ",
            Outcome.LeftAlone => "LEFT ALONE   ",
            Outcome.NotReached => "NOT TOUCHED  ",
            _ => "             ",
        };
}
