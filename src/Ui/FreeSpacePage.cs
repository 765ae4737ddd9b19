using System.Windows;
using System.Windows.Controls;
using Cinder.Core;

namespace Cinder.Ui;

// Free space: overwrite what deleted files left behind, one drive at a time, or ask Windows to TRIM.
public sealed class FreeSpacePage : PageBase
{
    public override string Title => "Free space";
    private readonly StackPanel _list = new();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public FreeSpacePage()
    {
        _note.Visibility = Visibility.Collapsed;
        var intro = Kit.Stack(8,
            Kit.T("A file deleted the ordinary way leaves its contents in the drive's free space until something else is written there. A free-space wipe fills that space with random data, goes back over the part kept free so Windows does not run out, and reuses the free entries in the file table where very small files and old names live. Then it removes its temporary files. Your files are not touched.", 13, Kit.Dim, wrap: true),
            Kit.T("While a wipe runs the drive is almost full for a while. You can pause or cancel it at any time; a cancelled wipe still removes its temporary files.", 13, Kit.Dim, wrap: true));
        // Work folders from a wipe that never finished are removed at start; say so once here.
        if (App.Recovered > 0)
            intro.Children.Add(Kit.T($"When Cinder started it removed {Fmt.Count(App.Recovered, "work folder", "work folders")} left by a free-space wipe that did not finish.", 12.5, Kit.Watch, wrap: true));
        Content = Kit.Stack(14, Kit.Card(intro, 16), _note, _list);
        // The buttons depend on whether a job is running, so the cards are rebuilt when a job
        // starts or ends. A hidden page skips this and rebuilds in Shown instead.
        App.JobChanged += () => { if (IsVisible) Rebuild(); };
    }

    public override void Shown() => Rebuild();

    private void Rebuild()
    {
        _list.Children.Clear();
        // Demo mode lists its own volumes and skips the drive-type filter.
        var volumes = Demo.On ? Demo.Volumes() : Drives.Volumes().Where(v => v.DriveType is 2 or 3).ToList();
        if (volumes.Count == 0) { _list.Children.Add(Kit.Card(Kit.T("No drive to wipe was found.", 13, Kit.Faint), 16)); return; }
        foreach (var v in volumes)
        {
            // A non-null reason disables both buttons and is shown on the card. Demo mode asks no
            // reason.
            var why = Demo.On ? null : Guard.WhyNotVolume(v);
            // Both actions are off while any job runs. Only one job runs at a time.
            var wipe = new Button { Content = "Wipe the free space of " + v.Letter + "…", IsEnabled = App.Running == null && why == null };
            wipe.Click += (_, _) => Wipe(v);
            var buttons = Kit.Across(8, wipe);
            // Only a drive that accepts TRIM is offered it.
            if (v.Trim == true)
            {
                var trim = Kit.Ghost("Ask Windows to TRIM " + v.Letter);
                trim.IsEnabled = App.Running == null && why == null;
                // The button goes along so Trim can switch it off while the helper works.
                trim.Click += (_, _) => Trim(v, trim);
                buttons.Children.Add(trim);
            }

            var head = Kit.Across(10, Kit.Glyph("\uEDA2", 20, Kit.Accent), Kit.T(v.Display, 16, bold: true),
                Kit.Chip(Drives.KindName(v.Kind), v.Kind == MediaKind.Internal ? Kit.Good : Kit.Watch),
                Kit.T($"{Fmt.Size(v.Free)} free of {Fmt.Size(v.Size)}  ·  {v.FileSystem}", 12.5, Kit.Dim));
            var c = Kit.Stack(12, head, Kit.T(Advice(v.Kind), 12.5, Kit.Dim, wrap: true));
            if (why != null) c.Children.Add(Kit.T(why, 12.5, Kit.Watch, wrap: true));
            c.Children.Add(buttons);
            var card = Kit.Card(c, 16);
            card.Margin = new Thickness(0, 0, 0, 14);
            _list.Children.Add(card);
        }
    }

    /// <summary>
    /// Any kind without its own text gets the general advice.
    /// </summary>
    private static string Advice(MediaKind kind) => kind switch
    {
        MediaKind.HardDisk => "On a hard disk a free-space wipe reaches every place a deleted file was, so nothing deleted before it can be brought back.",
        MediaKind.Ssd => "An SSD decides for itself where data goes and keeps spare space no program can reach, so a wipe cannot promise to reach every old copy, and it wears the drive a little. Windows' TRIM already tells the drive which space is free so it can clear it; asking Windows to TRIM now is the lighter choice.",
        MediaKind.Flash => "A USB stick or memory card moves data around by itself, so a wipe cannot promise to reach every old copy. To be sure, erase the whole drive.",
        _ => "A free-space wipe overwrites the space deleted files left behind, as far as the drive lets a program reach it.",
    };

    private void Wipe(VolumeInfo v)
    {
        // Checked again at the click because the button's state can be older than the running job.
        if (Demo.On || App.Running != null) return;
        if (!Kit.Confirm(this, $"Wipe the free space of {v.Display}?\n\n{Fmt.Size(v.Free)} of free space will be filled with random data. This takes a while and the drive is almost full until it ends. Your files are not touched.")) return;
        // The settings are loaded when the wipe is confirmed, not when the page was built.
        var settings = App.Data!.LoadSettings();
        // The owner is taken now, so the result window can belong to this page's window when the
        // report arrives.
        var owner = Window.GetWindow(this)!;
        App.StartJob("Wiping the free space of " + v.Letter, true,
            control => FreeSpace.Wipe(v, settings, App.Data!, control),
            report =>
            {
                // The wipe is logged first. The stored row's Result becomes the heading of the
                // result window.
                var row = Logbook.Wipe(App.Data!, report);
                // Lines are padded so the values line up in the window's fixed-width list.
                var lines = new List<string>
                {
                    $"Drive                    {v.Display}",
                    $"Free space overwritten   {Fmt.Size(report.BytesWritten)}",
                    $"File-table entries       {report.TableFiles:N0}",
                    $"Kept free for Windows    {Fmt.Size(report.MarginLeft)}",
                    $"Time taken               {TimeSpan.FromSeconds(Math.Round(report.Seconds)):g}",
                    $"Temporary files          {(report.CleanedUp ? "removed" : "left behind; Cinder tries again at its next start")}",
                };
                // The colour is green only when the wipe finished and removed its temporary files.
                // A finished wipe that left them is amber, a cancelled one plain, any other end
                // red.
                var color = report.Ok ? (report.CleanedUp ? Kit.Good : Kit.Watch) : report.Cancelled ? Kit.Fg : Kit.Bad;
                ResultWindow.Show(owner, "Cinder: free space", row.Result, color, report.Notes, lines).ShowDialog();
            });
    }

    private async void Trim(VolumeInfo v, Button button)
    {
        // TRIM needs the full licence. Demo mode and a running job make the click do nothing.
        if (Demo.On || App.Running != null || !Licensing.Full) return;
        // The button is off while the helper runs, so a second click cannot start another request.
        button.IsEnabled = false;
        // The helper asks for an administrator and waits for Windows, so it runs off the UI thread.
        var reply = await Task.Run(() => Elevation.Call(new HelperRequest { Cmd = "trim", Volume = v.Root }));
        Logbook.Trim(App.Data!, v, reply);
        Kit.Say(_note, reply.Ok ? ActionResult.Done(reply.Message) : ActionResult.Fail(reply.Message, reply.Cancelled));
        // The button stays off if a job started while the helper was working.
        button.IsEnabled = App.Running == null;
    }
}
