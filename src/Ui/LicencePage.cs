/*
 * Builds the licence page and keeps it in step with the shared licence status. Render reads
 * Licensing.Status and chooses which panels and texts show; it runs at construction, on each
 * Licensing.Changed event and whenever the page is shown. Button and Enter-key handlers route
 * every licence and update operation through Busy, which lets only one run at a time and turns an
 * unexpected exception into a logged error note. Activate, Check and Deactivate pass the resulting
 * status to Licensing.Set. CheckUpdate stores any update it finds in Licensing.PendingUpdate,
 * which ShowPendingUpdate and Install read later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cinder.Core;
using Microsoft.Win32;
using Mint.Client;

namespace Cinder.Ui;

/// The licence page: the status, the key box, what a licence includes, and the update check.
///
/// A licensed PC sees the licence server controls instead of the key box. The update check is
/// offered here; an update needs the update period included in the licence.
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    /// <summary>
    /// _note carries the outcome of the last operation. It is cleared each time the page is shown,
    /// and Render hides it whenever its text is empty.
    /// </summary>
    private readonly TextBlock _state, _message, _detail, _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _deactivate, _manage;
    private readonly StackPanel _keyPanel, _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck, _install;
    /// <summary>
    /// Set while an operation started through Busy runs. It needs no lock because the handlers run
    /// on the UI thread, and the flag is checked and set before the first await.
    /// </summary>
    private bool _busy;

    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Lays the given elements out in a horizontal row and centres each one vertically, so a text
    /// box and the buttons beside it line up. Children that are not a FrameworkElement are added
    /// unchanged.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in kids)
        {
            if (child is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(child);
        }
        return row;
    }

    public LicencePage()
    {
        _state = Kit.T("", 24, bold: true);
        _message = Kit.T("", 13.5, wrap: true);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
        // Upper character casing turns typed letters into capitals, so the key sent on activation
        // is in capitals whatever case the user types.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        // Clicking Activate and pressing Enter in the key box take the same path, so both pass
        // through the same single-operation guard.
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        // Opening a link is not a licence operation, so it bypasses Busy and can run while one is
        // in progress.
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        // Both panels are built once. Render shows exactly one of them: the key panel when no
        // licence is held, and the owner panel when one is.
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        var table = new Table(
            ("", 2.2, false), ("After the trial", 0.8, false), ("Licensed", 0.8, false));
        // Each cell gets its colour here. Column 0 uses Kit.Fg and column 2 uses Kit.Good. Column
        // 1 is Kit.Dim for the first six rows, which are the No entries, and Kit.Good from row 6
        // on; for example, row 6 column 1 (exporting the log, Yes) gets Kit.Good. Adding or
        // reordering rows means moving that 6 so the boundary still falls between the No and Yes
        // rows.
        table.SetRows(
            [
                ["Shredding files and folders, including from Explorer's Send to menu", "No", "Yes"],
                ["Wiping free space, and asking Windows to TRIM a drive", "No", "Yes"],
                ["Shredding the contents of the Recycle Bin", "No", "Yes"],
                ["Erasing a whole removable drive, with its erasure report", "No", "Yes"],
                ["Scheduled wipes", "No", "Yes"],
                ["Looking at the erasure log in the app", "No", "Yes"],
                ["Exporting your erasure log to a file", "Yes", "Yes"],
                ["Removing the temporary files of an interrupted free-space wipe", "Yes", "Yes"],
            ],
            (r, c) => c switch
            {
                0 => Kit.Fg,
                2 => Kit.Good,
                _ => r < 6 ? Kit.Dim : Kit.Good,
            },
            "Nothing to show yet.", false);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12, table,
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in "
                    + "the following 12 months. The version you have keeps working after that. Your settings, "
                    + "schedules and erasure log from the trial are kept, so they are there when you decide.",
                    12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // At first the update area shows only the installed version. Install stays collapsed until
        // ShowPendingUpdate finds a pending update.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;

        // Subscribing makes the page redraw whenever the shared status raises Changed. This covers
        // changes made by operations on this page and anywhere else.
        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// The old note is emptied before Render runs, so Render hides it. Any update already held in
    /// Licensing.PendingUpdate is then shown again.
    /// </summary>
    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Licensed gets Kit.Good. Any other state uses Kit.Accent while status.CanRun is true, and
        // Kit.Watch when it is false.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good
            : (status.CanRun ? Kit.Accent : Kit.Watch);
        // Trial and Expired have fixed explanations here. Every other state shows the message
        // carried by the status itself.
        _message.Text = status.State switch
        {
            LicenceState.Trial => "Everything is unlocked during the trial. After it ends, Cinder stops "
                + "working until a licence key is entered: it opens only a screen that asks for one.",
            LicenceState.Expired => "The trial has ended. Enter a licence key to carry on; your settings, "
                + "schedules and erasure log are still here.",
            _ => status.Message,
        };

        // The detail line joins up to three sentences: the update period and offline allowance of
        // a held licence, and a warning when a licence file was rejected. With none of these, the
        // line is collapsed instead of leaving an empty gap.
        var lines = new List<string>();
        if (status.Licence is { } a)
        {
            lines.Add($"Covers versions released until {a.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means there is no offline deadline. Otherwise the deadline is
            // converted to local time before its date is shown.
            lines.Add(a.OfflineUntil is { } off
                ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (status.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Ownership is judged by whether a licence record is present, not by State. So the key box
        // and owner controls switch together with the licence detail lines above.
        bool owned = status.Licence is not null;
        _keyPanel.Visibility = owned ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows an outcome in the note area, in Kit.Bad for problems and Kit.Good otherwise. An empty
    /// text hides the note, which is how operations clear an earlier message before they start.
    /// </summary>
    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Passes the address to the shell so the system's default handler opens it. A failure is only
    /// logged and produces no note.
    /// </summary>
    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) { Log.Write("Open link: " + e.Message); }
    }

    // One licence operation at a time.
    private async Task Busy(Func<Task> action)
    {
        // A request made while another runs is dropped, not queued. So a double click, or a click
        // plus Enter, starts only one operation.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e)
        {
            // The full exception goes to the log, while the note shows only its message.
            Log.Write("Licence action: " + e);
            Say("Something went wrong: " + e.Message, true);
        }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty or whitespace-only key is refused before any server call.
        if (key == "")
        {
            Say("Enter your licence key first.", true);
            return;
        }
        // Clears any earlier note, so a stale error does not stay beside the new outcome.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key box is emptied only on success, so a mistyped key stays for correction. The
        // returned status is stored either way.
        if (result.Success) _key.Clear();
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        // The returned status is stored before the outcome is reported, including when the server
        // could not be reached.
        var result = await Licensing.Client.RefreshAsync(true);
        Licensing.Set(result.Status);
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.ConnectionFailed: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.LicenceInvalid: Say(result.Status.Message, true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The confirmation runs inside Busy, so no other licence operation can start while the
        // dialog is open. Any answer but OK ends the operation with nothing changed.
        var answer = MessageBox.Show(Window.GetWindow(this),
            "Deactivate this PC so the licence can be used on another one?", "Cinder", MessageBoxButton.OKCancel);
        if (answer != MessageBoxResult.OK) return;
        bool done = await Licensing.Client.DeactivateAsync();
        // The status is reloaded and set again whatever the server answered. The value of done
        // only decides which note is shown.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
            : "The licence server could not be reached, so this PC is still activated.", !done);
    });

    private void ShowPendingUpdate()
    {
        // With nothing pending, the method returns without touching the text, so the constructor's
        // version line or the last check's message stays.
        if (Licensing.PendingUpdate is not { } pending) return;
        // Size is divided by 1,048,576 and shown with one decimal, so 15,728,640 becomes 15.0 MB.
        // TrimEnd drops the trailing line break when the notes are empty.
        _updateText.Text = $"Version {pending.Version} is available "
            + $"({pending.Size / 1_048_576d:0.0} MB). You have {Licensing.Version}.\n{pending.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // Clearing the pending update and hiding Install first means a failed check cannot leave
        // an earlier update installable.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            // Verification failures and an unreachable server are reported in the update text, not
            // the note. Any other exception reaches the handler in Busy.
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            if (result.Update is not null) { ShowPendingUpdate(); return; }
            // No offered update and no entitlement means a newer version exists outside the
            // licence's update period. Otherwise the installed version is reported as current.
            if (!result.Entitled)
                _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period "
                    + $"has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            else
                _updateText.Text = $"You have the latest version ({Licensing.Version}).";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        // Does nothing unless a check has stored a pending update.
        if (Licensing.PendingUpdate is not { } update) return;
        try
        {
            // This Progress is created on the UI thread, so its reports can set the text directly;
            // a report of 0.42 shows 42%.
            var progress = new Progress<double>(p => _updateText.Text =
                $"Downloading version {update.Version}… {p * 100:0}%");
            string file = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // The app quits only after the installer has been launched. If download, verification
            // or launch throws, QuitForUpdate is never reached and the text says nothing was
            // installed.
            Licensing.Client.LaunchInstaller(file, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
