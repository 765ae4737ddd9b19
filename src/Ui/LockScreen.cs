/*
 * Fills the window with a licence key form for a PC that cannot use the app, and also offers the
 * store page and an export of the erasure log. Render sets the title and message from
 * Licensing.Status at construction and on each Licensing.Changed event. Activate sends the key to
 * the licence client and passes the returned status to Licensing.Set, guarded by its own busy
 * flag. Every outcome shares one note line, which Say shows in the problem colour.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Cinder.Core;
using Mint.Client;

namespace Cinder.Ui;

/// The lock screen shown in place of the app when the trial has ended and this PC is not licensed.
///
/// It fills the window rather than being a dialog, because nothing else in the app works until a
/// licence is entered.
public sealed class LockScreen : UserControl
{
    private readonly TextBox _key;
    private readonly TextBlock _title, _message, _note;
    private readonly Button _activate, _buy, _export;
    /// <summary>
    /// Guards Activate only. Export and the store link ignore it.
    /// </summary>
    private bool _busy;

    public LockScreen()
    {
        // Upper character casing turns typed letters into capitals before the key is sent.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        _title = Kit.T("", 24, bold: true);
        _message = Kit.T("", 13.5, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Bad, wrap: true);
        _activate = new Button { Content = "Enter licence key" };
        _buy = Kit.Ghost("Buy a licence");
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) =>
        {
            try
            {
                // A failure to open the store page is only logged, with no note shown.
                Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception e) { Log.Write("Open link: " + e.Message); }
        };

        _export = Kit.Ghost("Export my erasure log");
        _export.HorizontalAlignment = HorizontalAlignment.Left;
        _export.Click += (_, _) =>
        {
            string? path = Kit.AskCsvFile("cinder-erasure-log");
            // A null path means no file was chosen, so nothing is written.
            if (path is null) return;
            try
            {
                App.Data.ExportLog(path);
                Say($"The erasure log was saved to {path}");
                // Say always applies the problem colour, so the success colour has to be set after
                // it.
                _note.Foreground = Kit.Good;
            }
            catch (Exception e) { Say($"The log could not be saved: {e.Message}"); }
        };
        // The note stays hidden until Say gives it text.
        _note.Visibility = Visibility.Collapsed;

        var name = Kit.T("Cinder", 19, bold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        var brand = Kit.Across(0, MainWindow.Logo(30), name);
        brand.Margin = new Thickness(0, 0, 0, 22);
        var stack = Kit.Stack(14,
                        brand,
                        _title, _message,
                        Kit.Across(10, Kit.Search(_key, "MINT-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", 330), _activate, _buy),
                        _note, _export,
                        Kit.T("Your settings, schedules and erasure log are kept, and are usable again as soon "
                            + "as a licence is active. Scheduled wipes have stopped. If a free-space wipe was "
                            + "interrupted, its temporary files have still been removed.", 12, Kit.Faint, wrap: true));
        var card = Kit.Card(stack, 34);
        card.MaxWidth = 760;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.HorizontalAlignment = HorizontalAlignment.Center;

        // The grid, painted with the background brush, fills the control, and the card is centred
        // within it at up to 760 wide.
        Content = new Grid { Background = Kit.Bg, Children = { card } };
        Licensing.Changed += Render;
        Render();
    }

    private void Render()
    {
        var status = Licensing.Status;
        // Expired gets fixed trial-ended wording. Any other state uses the short label, and the
        // status message followed by the instruction to enter or buy a key.
        _title.Text = status.State == LicenceState.Expired ? "Your free trial has ended"
            : Licensing.ShortLabel(status);
        _title.Foreground = Kit.Fg;
        _message.Text = status.State == LicenceState.Expired
            ? "The 14-day trial of Cinder is over. To keep using it, enter the "
              + "licence key from your purchase email, or buy a licence."
            : status.Message + " Enter a licence key, or buy a licence, to use Cinder on this PC.";
    }

    private async Task Activate()
    {
        if (_busy) return;
        string key = _key.Text.Trim();
        // The key is checked before _busy is set, so an empty key only shows the prompt and leaves
        // the flag clear.
        if (key == "") { Say("Enter your licence key first."); return; }
        _busy = true;
        Say("");
        try
        {
            var result = await Licensing.Client.ActivateAsync(key);
            // A failed activation keeps the key for correction. The returned status is stored
            // either way.
            if (!result.Success) Say(result.Message);
            else _key.Clear();
            Licensing.Set(result.Status);
        }
        catch (Exception e)
        {
            Log.Write("Activate: " + e);
            Say("Something went wrong: " + e.Message);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Every message, including errors from Activate and export, uses Kit.Bad. An empty text hides
    /// the note line.
    /// </summary>
    private void Say(string text)
    {
        _note.Foreground = Kit.Bad;
        _note.Text = text;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }
}
