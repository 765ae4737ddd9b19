/*
 * Builds the settings form once, seeding every control from a single LoadSettings snapshot. Each
 * control saves at once through Change, which reloads the settings, applies one edit and saves
 * them. Because of this, the stale snapshot never overwrites an edit made since. Number boxes use
 * the local Number helper with SetNumber or a similar check: refused text is not saved, and the
 * box reverts to its last accepted value. A warning card heads the page when the sandbox is active
 * or reports a problem, except in demo mode.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Cinder.Core;

namespace Cinder.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    public SettingsPage()
    {
        // s only seeds the initial control values; every later change goes through Change instead.
        var s = App.Data.LoadSettings();

        // Any theme other than "light" or "dark" selects "Follow Windows", and choosing that pill
        // saves "system".
        var theme = Kit.Pills([("Follow Windows", 0), ("Light", 1), ("Dark", 2)],
            s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0,
            v =>
            {
                var name = v switch { 2 => "dark", 1 => "light", _ => "system" };
                Change(x => x.Theme = name);
                Kit.ApplyTheme(name);
            });

        var method = Kit.Pills([("One pass, random data (recommended)", 0), ("One pass, zeros", 1), ("Three passes", 2)],
            (int)s.Method, v => Change(x => x.Method = (Method)v));

        var verify = Kit.Check("Read everything back after overwriting, to check it");
        verify.IsChecked = s.Verify;
        verify.Click += (_, _) => Change(x => x.Verify = verify.IsChecked == true);

        var journal = Kit.Check("After shredding very small files, cycle the drive's journal");
        journal.IsChecked = s.CycleJournal;
        journal.Click += (_, _) => Change(x => x.CycleJournal = journal.IsChecked == true);

        var names = Kit.Check("Record the names of shredded files in the erasure log");
        names.IsChecked = s.LogNames;
        names.Click += (_, _) => Change(x => x.LogNames = names.IsChecked == true);

        var sendTo = Kit.Check("Show \"Shred with Cinder\" in Explorer's Send to menu");
        // If reading SendTo.Exists throws, the box stays unchecked.
        try { sendTo.IsChecked = SendTo.Exists; } catch { }
        sendTo.Click += (_, _) =>
        {
            try
            {
                if (sendTo.IsChecked == true) SendTo.Create();
                else SendTo.Remove();
            }
            catch (Exception e)
            {
                Log.Write("Send to: " + e.Message);
                // After a failure, the box is reset to what SendTo.Exists now reports.
                sendTo.IsChecked = SendTo.Exists;
            }
        };

        var openFolder = Kit.Ghost("Open data folder");
        openFolder.HorizontalAlignment = HorizontalAlignment.Left;
        openFolder.Click += (_, _) =>
        {
            // Quoting passes a DataDir containing spaces as one argument. The ?. skips Dispose
            // when Process.Start returns null.
            try { Process.Start("explorer.exe", "\"" + Paths.DataDir + "\"")?.Dispose(); }
            catch (Exception e) { Log.Write("Open folder: " + e.Message); }
        };

        var page = Kit.Stack(14,
            Kit.Titled("Appearance", theme),

            Kit.Titled("Overwriting", Kit.Stack(10,
                method,
                Kit.T("One pass of random data is enough on any modern drive. One pass of zeros does the same job and leaves the space looking empty. Three passes (zeros, ones, random data) is offered only because some policies still ask for it; it is no more secure, just three times slower.", 12, Kit.Faint, wrap: true),
                verify,
                journal,
                Kit.T("Files of a few hundred bytes are stored inside the drive's file table on NTFS, and Windows keeps a short journal of changes to that table, which can hold a copy of such a file for a while. With this on, Cinder ends a shred that included very small files by making and removing many empty files, which pushes the old journal entries out. It adds up to twenty seconds, and stops there if the drive is slow.", 12, Kit.Faint, wrap: true))),

            Kit.Titled("Confirmation", Kit.Stack(10,
                Kit.T("Every shred shows exactly what will be destroyed and asks first. Above these sizes the word SHRED has to be typed. Erasing a whole drive always needs typing.", 12.5, Kit.Dim, wrap: true),
                Number("Type to confirm above", s.TypedFiles.ToString(), "items",
                    t => SetNumber(t, 1, 1000000, (x, n) => x.TypedFiles = n)),
                Number("or above", s.TypedGb.ToString("0.##"), "GB", t =>
                {
                    // Accepts fractions from 0.01 to 100000 GB, so "0.005" is refused and "2.5" is
                    // saved. Parsing uses the current culture, like ToString("0.##") above.
                    if (!double.TryParse(t, out var gb) || gb < 0.01 || gb > 100000) return false;
                    Change(x => x.TypedGb = gb);
                    return true;
                }))),

            Kit.Titled("Free-space wipes", Kit.Stack(10,
                Kit.T("Space left untouched so that Windows does not run out while a drive is being filled. Whatever is left free is not overwritten.", 12.5, Kit.Dim, wrap: true),
                Number("On the Windows drive, leave", s.MarginSystemMb.ToString(), "MB free",
                    t => SetNumber(t, 200, 100000, (x, n) => x.MarginSystemMb = n)),
                Number("On other drives, leave", s.MarginOtherMb.ToString(), "MB free",
                    t => SetNumber(t, 16, 100000, (x, n) => x.MarginOtherMb = n)),
                Number("Scheduled wipes wait until the PC has been idle for", s.IdleMinutes.ToString(), "minutes",
                    t => SetNumber(t, 1, 600, (x, n) => x.IdleMinutes = n)))),

            Kit.Titled("Erasure log", Kit.Stack(10,
                names,
                Kit.T("Off by default: a list of the files you destroyed is itself sensitive. With it off, the log records how many items, how much data, the method, the drive type and the result, and failures by their reason only.", 12, Kit.Faint, wrap: true))),

            Kit.Titled("Explorer", Kit.Stack(10,
                sendTo,
                Kit.T("Send to → Shred with Cinder opens Cinder's confirmation window for the selected files. It never destroys anything by itself.", 12, Kit.Faint, wrap: true))),

            Kit.Titled("Data", Kit.Stack(10,
                Kit.T("Settings, schedules, the erasure log and erasure reports are kept in " + Paths.DataDir + ".", 13, Kit.Dim, wrap: true),
                openFolder)),

            Kit.Titled("About",
                Kit.T("Cinder " + Licensing.Version + ". A file shredder that says what it did and what that achieves. The only times it uses the internet are to check its licence and to look for updates.", 13, Kit.Dim, wrap: true)));

        // Inserting at index 0 puts the warning above every section; in demo mode it is never
        // added.
        if ((Sandbox.Active || Sandbox.Problem != null) && !Demo.On)
        {
            page.Children.Insert(0, Kit.Card(Kit.T(Sandbox.Active
                    ? "Sandbox is ON. Every destructive operation is confined to " + Sandbox.Root + "; anything outside it is refused."
                    : "Sandbox problem: " + Sandbox.Problem + " Every destructive operation is refused.",
                13, Kit.Watch, bold: true, wrap: true), 16));
        }

        Content = page;

        // A number box that keeps its last good value when the new text is refused.
        UIElement Number(string before, string value, string after, Func<string, bool> set)
        {
            var box = new TextBox { Width = 72, Text = value };
            // Text is checked only when the box loses focus, not on each keystroke.
            box.LostFocus += (_, _) =>
            {
                if (!set(box.Text.Trim()))
                {
                    // On refusal the text reverts to value, the last accepted text for this
                    // particular box.
                    box.Text = value;
                    return;
                }
                // Updating value means a later refusal restores this entry. For example, 500 is
                // accepted, then "abc" reverts to 500.
                value = box.Text.Trim();
            };
            return Kit.Across(8, Kit.T(before, 13), box, Kit.T(after, 13, Kit.Dim));
        }
    }

    internal static void Change(Action<Settings> change)
    {
        // Reloads the settings on every call, so two controls changed in turn keep both edits.
        var s = App.Data.LoadSettings();
        change(s);
        App.Data.SaveSettings(s);
    }

    internal static bool SetNumber(string text, int min, int max, Action<Settings, int> set)
    {
        // Both bounds are inclusive. With min 200, "150" returns false and nothing is saved, while
        // "200" is saved and returns true.
        if (!int.TryParse(text, out var n) || n < min || n > max) return false;
        Change(s => set(s, n));
        return true;
    }
}
