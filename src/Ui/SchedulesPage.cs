/*
 * Manages scheduled free-space and Recycle Bin wipes, and the tray and sign-in options they depend
 * on. Settings are loaded from App.Data and saved back on each change rather than kept in a field.
 * The two check boxes are kept consistent: turning on start-at-sign-in also turns the tray on, and
 * turning the tray off also turns start-at-sign-in off. The add form keeps its choices in _kind,
 * _every and the _drive combo. FillDrives refills the drives when the kind changes, and Rebuild
 * redraws the schedule list after every add, toggle or removal.
 */
using System.Windows;
using System.Windows.Controls;
using Cinder.Core;

namespace Cinder.Ui;

public sealed class SchedulesPage : PageBase
{
    public override string Title => "Schedules";

    private readonly StackPanel _list = new StackPanel();
    private readonly CheckBox _tray = Kit.Check("Keep Cinder in the notification area, so that schedules can run");
    private readonly CheckBox _startup = Kit.Check("Start Cinder in the notification area when I sign in to Windows");
    private readonly ComboBox _drive = new ComboBox { Width = 220 };
    /// <summary>
    /// 0 means a free-space wipe and 1 means the Recycle Bin. It picks the stored Kind string and
    /// decides whether "Every drive" is offered.
    /// </summary>
    private int _kind;
    /// <summary>
    /// Days between runs. The initial 30 matches the "Every month" pill, which is selected by
    /// default.
    /// </summary>
    private int _every = 30;

    public SchedulesPage()
    {
        _tray.Click += (_, _) =>
        {
            var s = App.Data.LoadSettings();
            s.Tray = _tray.IsChecked == true;
            App.Data.SaveSettings(s);
            App.ApplyTray();
            if (!s.Tray && _startup.IsChecked == true)
            {
                // Don't leave us set to start at sign-in with nowhere to run from.
                try { App.StartsWithWindows = false; }
                catch (Exception e) { Log.Write("Autostart: " + e.Message); }
                // Unchecked even if clearing autostart threw; that failure only reaches the log.
                _startup.IsChecked = false;
            }
        };
        _startup.Click += (_, _) =>
        {
            // A registration failure is only logged, and the check box keeps the user's choice.
            try { App.StartsWithWindows = _startup.IsChecked == true; }
            catch (Exception e) { Log.Write("Autostart: " + e.Message); }
            // Start-at-sign-in needs the tray, so the tray is switched on, saved and applied along
            // with it.
            if (_startup.IsChecked == true && _tray.IsChecked != true)
            {
                _tray.IsChecked = true;
                var s = App.Data.LoadSettings(); s.Tray = true; App.Data.SaveSettings(s);
                App.ApplyTray();
            }
        };

        // Switching kind refills the drive list, because only the Recycle Bin kind offers the "*"
        // entry.
        var kind = Kit.Pills([("Wipe free space", 0), ("Shred the Recycle Bin", 1)], 0, v => { _kind = v; FillDrives(); });
        var every = Kit.Pills([("Every week", 7), ("Every two weeks", 14), ("Every month", 30), ("Every three months", 90)], 30, v => _every = v);

        var add = new Button { Content = "Add schedule" };
        add.Click += (_, _) =>
        {
            var item = _drive.SelectedItem as ComboBoxItem;
            // Nothing is added when no drive is selected, for example when no fixed or removable
            // volume was found.
            if (item?.Tag is not string root) return;
            // Kind 0 is stored as "freespace" and anything else as "recycle". Drive is either a
            // volume root or "*".
            App.Data.AddSchedule(new Schedule { Kind = _kind == 0 ? "freespace" : "recycle", Drive = root, EveryDays = _every });
            Rebuild();
        };

        Content = Kit.Stack(14,
            Kit.Titled("When schedules run", Kit.Stack(10,
                Kit.T("A scheduled wipe starts only while Cinder is in the notification area, the PC has not been used for a while, and it is on mains power. If the PC goes onto battery during a wipe, the wipe waits. Schedules never erase a whole drive and never shred anything that is not already in the Recycle Bin or in free space.", 12.5, Kit.Dim, wrap: true),
                _tray, _startup)),

            Kit.Titled("Schedules", _list),

            Kit.Titled("Add a schedule", Kit.Stack(12,
                kind,
                Kit.Across(10, Kit.T("Drive", 13), _drive),
                every,
                add,
                Kit.T("A free-space wipe on an SSD wears the drive a little each time, and Windows already TRIMs SSDs by itself. A schedule makes most sense for hard disks.", 12, Kit.Faint, wrap: true))));

        FillDrives();
    }

    private void FillDrives()
    {
        _drive.Items.Clear();
        // The tag "*" stands for every drive; Rebuild shows it as "on every drive".
        if (_kind == 1) _drive.Items.Add(new ComboBoxItem { Content = "Every drive", Tag = "*" });
        foreach (var v in Demo.On ? Demo.Volumes() : Drives.Volumes())
        {
            // Only removable (2) and fixed (3) drives, as Windows numbers drive types.
            if (v.DriveType != 3 && v.DriveType != 2) continue;
            _drive.Items.Add(new ComboBoxItem { Content = v.Display + "  ·  " + Drives.KindName(v.Kind), Tag = v.Root });
        }
        // Selects the first entry so Add works without a choice. For the Recycle Bin kind that
        // entry is "Every drive".
        if (_drive.Items.Count > 0) _drive.SelectedIndex = 0;
    }

    public override void Shown()
    {
        _tray.IsChecked = App.Data.LoadSettings().Tray;
        // If reading autostart throws, the box keeps its current state.
        try { _startup.IsChecked = App.StartsWithWindows; } catch { }
        Rebuild();
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        var all = Demo.On ? Demo.Schedules() : App.Data.Schedules();
        if (all.Count == 0) _list.Children.Add(Kit.T("No schedules yet.", 12.5, Kit.Faint));
        foreach (var s in all)
        {
            // The trailing backslash is trimmed for display, so "D:\" shows as "D:".
            var what = s.Kind == "freespace" ? "Wipe the free space of " + s.Drive.TrimEnd('\\')
                     : s.Drive == "*" ? "Shred the Recycle Bin on every drive"
                     : "Shred the Recycle Bin of " + s.Drive.TrimEnd('\\');
            // Intervals other than the four pill values fall back to a day count, so 45 gives
            // "every 45 days".
            var every = s.EveryDays switch
            {
                7 => "every week", 14 => "every two weeks", 30 => "every month", 90 => "every three months",
                _ => $"every {s.EveryDays} days",
            };
            var on = Kit.Check("On");
            on.IsChecked = s.Enabled;
            // Each check box and button captures its own schedule s. After each change the list is
            // rebuilt from storage.
            on.Click += (_, _) => { App.Data.SetScheduleEnabled(s.Id, on.IsChecked == true); Rebuild(); };
            var remove = Kit.Ghost("Remove");
            remove.Click += (_, _) => { App.Data.DeleteSchedule(s.Id); Rebuild(); };

            var buttons = Kit.Across(10, on, remove);
            var card = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
            // The buttons are docked right and added first, so the text stack, as the last child,
            // fills the remaining width.
            DockPanel.SetDock(buttons, Dock.Right);
            card.Children.Add(buttons);
            // Shows "Has not run yet." when LastRun is 0 or less. The next due time appears only
            // for enabled schedules.
            card.Children.Add(Kit.Stack(2,
                Kit.T(what + ", " + every, 13.5, bold: true),
                Kit.T((s.LastRun > 0 ? "Last ran " + Fmt.When(s.LastRun) + ": " + s.LastResult : "Has not run yet.")
                      + (s.Enabled ? "  Next due " + Fmt.When(s.DueAt) + "." : "  Switched off."), 12, Kit.Dim, wrap: true)));
            _list.Children.Add(card);
        }
    }
}
