/*
 * Shows the running job, if there is one, as a strip with its title, a phase line, a progress bar,
 * a time-left note and Pause and Cancel buttons. Refresh redraws all of it from App.Running and
 * collapses the strip when no job is running. Refresh is called at construction, on each
 * App.JobChanged, after each button click, and every half second while a job exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cinder.Core;

namespace Cinder.Ui;

/// <summary>The bar under the pages while a job runs: what, how far, how long, and Pause and Cancel.</summary>
public sealed class JobBar : UserControl
{
    private readonly TextBlock _title = Kit.T("", 13.5, bold: true), _phase = Kit.T("", 12.5, Kit.Dim), _left = Kit.T("", 12.5, Kit.Dim);
    private readonly ProgressBar _bar = new() { Height = 6, Maximum = 1, Foreground = Kit.Accent, Background = Kit.Panel2, BorderThickness = new Thickness(0) };
    private readonly Button _pause = Kit.Ghost("Pause"), _cancel = Kit.Ghost("Cancel");
    /// <summary>
    /// Started and stopped only by Refresh, so it polls progress while a job exists and goes quiet
    /// once none is running.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public JobBar()
    {
        _pause.Click += (_, _) =>
        {
            if (App.Running is not { } j) return;
            // One button both pauses and resumes; Refresh then swaps its label to match the new
            // state.
            if (j.Control.Paused) j.Control.Resume(); else j.Control.Pause();
            Refresh();
        };
        _cancel.Click += (_, _) => { App.Running?.Control.Cancel(); Refresh(); };

        var buttons = Kit.Across(8, _left, _pause, _cancel);
        buttons.Margin = new Thickness(16, 0, 0, 0);
        var text = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        text.Children.Add(buttons);
        text.Children.Add(Kit.Stack(2, _title, _phase));
        _bar.Margin = new Thickness(0, 10, 0, 0);

        Content = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(26, 12, 26, 14), Child = Kit.Stack(0, text, _bar),
        };
        _timer.Tick += (_, _) => Refresh();
        App.JobChanged += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        var j = App.Running;
        Visibility = j is null ? Visibility.Collapsed : Visibility.Visible;
        // The timer runs only while there is a job to follow.
        if (j is null) { _timer.Stop(); return; }
        _timer.Start();

        var c = j.Control;
        var p = c.Progress;
        _title.Text = j.Title;
        // Empty parts are dropped so no stray separators appear; without a byte total only the
        // phase and current item show.
        _phase.Text = string.Join("  ·  ", new[] { p.Phase, p.Current,
            p.BytesTotal > 0 ? $"{Fmt.Size(p.BytesDone)} of {Fmt.Size(p.BytesTotal)}" : "" }.Where(s => s != ""));
        _bar.IsIndeterminate = p.BytesTotal <= 0;
        // The fraction is capped at 1 in case BytesDone passes BytesTotal; with no total the bar
        // animates instead.
        _bar.Value = p.BytesTotal > 0 ? Math.Min(1, (double)p.BytesDone / p.BytesTotal) : 0;
        // Cancelled outranks Paused, which outranks the estimate; with no estimate the text is
        // empty.
        _left.Text = c.Cancelled ? "Stopping…" : c.Paused ? "Paused" : p.Remaining is { } r ? "About " + Left(r) + " left" : "";
        _pause.Visibility = j.CanPause ? Visibility.Visible : Visibility.Collapsed;
        _pause.Content = c.Paused ? "Resume" : "Pause";
        _pause.IsEnabled = _cancel.IsEnabled = !c.Cancelled;
    }

    /// <summary>
    /// Under an hour, minutes round up: 90 seconds gives 2 min. From an hour on, it shows whole
    /// hours and the minutes part: 125 minutes gives 2 h 5 min. Under a minute always reads as a
    /// minute.
    /// </summary>
    private static string Left(TimeSpan t) =>
        t.TotalMinutes < 1 ? "a minute"
        : t.TotalHours < 1 ? $"{Math.Ceiling(t.TotalMinutes):0} min"
        : $"{(int)t.TotalHours} h {t.Minutes} min";
}
