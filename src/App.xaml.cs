/*
 * Runs the program as a single copy that can live in the tray. The first process takes a named
 * mutex, calls FreeSpace.Recover and serves paths that later copies forward to it; those later
 * copies then exit. Work goes through StartJob, which lets one RunningJob exist at a time, runs it
 * on a thread-pool task and marshals the outcome back to the dispatcher. A one-minute timer
 * updates the tray tooltip and may start a due schedule when the machine is idle and on mains
 * power. With --shot, the program instead saves each page as a PNG and quits, and it takes no IPC,
 * tray or timer.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Cinder.Core;
using Cinder.Ui;

namespace Cinder;

/// <summary>
/// The one job in progress, published through App.Running. Control is handed to the work delegate,
/// and Scheduled suppresses the failure message box.
/// </summary>
public sealed class RunningJob
{
    public bool Scheduled;
    public string Title = "";
    public JobControl Control = new();
    public bool CanPause = true;
}

public partial class App : Application
{
    /// <summary>
    /// Created in OnStartup before any window exists, so later code reads it with the
    /// null-forgiving operator.
    /// </summary>
    public static Db? Data { get; private set; }
    public static RunningJob? Running { get; private set; }
    /// <summary>
    /// Raised once when a job is taken, on the caller's thread, and once when it ends, on the
    /// dispatcher.
    /// </summary>
    public static event Action? JobChanged;
    /// <summary>
    /// Stays zero when recovery was skipped because this process did not own the mutex, or when
    /// recovery threw.
    /// </summary>
    public static int Recovered { get; private set; }

    /// <summary>
    /// Cancelled in OnExit to end the IPC server loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Started only outside --shot mode.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clock = new()
    { Interval = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Held for the whole run; owning it marks this process as the first copy.
    /// </summary>
    private System.Threading.Mutex? _single;
    private MainWindow? _window;
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Set by Quit so the Closing handler lets the final close through instead of hiding or
    /// refusing it.
    /// </summary>
    private bool _quitting;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Closing the window may only hide it to the tray.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // UI exceptions are logged and marked handled, so the process keeps running.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Write("UI: " + args.Exception);
            args.Handled = true;
        };

        // --shot saves a picture of each page into a folder, rendered in software.
        string? shot = Arg("--shot");
        // This is set before the first window is created.
        if (shot != null) System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        _single = new System.Threading.Mutex(false, Ipc.MutexName);
        bool first;
        // WaitOne(0) does not block. An abandoned mutex still grants ownership, so that case also
        // counts as first.
        try { first = _single.WaitOne(0); }
        catch (AbandonedMutexException) { first = true; }

        // A --shot run carries on even when another copy owns the mutex.
        if (!first && shot == null)
        {
            Ipc.Send(e.Args);
            Shutdown();
            return;
        }

        Data = new Db();

        // Recovery runs only in the process that owns the mutex.
        if (first)
        {
            try { Recovered = FreeSpace.Recover(Data); }
            catch (Exception ex) { Log.Write("Recovery: " + ex); }
        }

        Licensing.Reload();

        // A --theme value overrides the saved theme, including on later system preference changes.
        string? theme = Arg("--theme");
        ApplyTheme();
        // The handler posts to the dispatcher because this event can arrive off the UI thread.
        SystemEvents.UserPreferenceChanged += (_, _) =>
            Dispatcher.BeginInvoke(new Action(ApplyTheme));

        Demo.On = shot != null && e.Args.Contains("--demo");

        _window = new MainWindow();
        MainWindow = _window;
        _window.Closing += (_, ce) =>
        {
            if (_quitting) return;
            // The tray setting is re-read on every close attempt.
            if (Data.LoadSettings().Tray)
            {
                // Hiding still honours a run in progress: the tray keeps going.
                ce.Cancel = true;
                _window.Hide();
                return;
            }
            // Without the tray, a running job blocks the close. Otherwise the close proceeds, and
            // Closed calls Quit.
            if (Running != null)
            {
                ce.Cancel = true;
                System.Windows.MessageBox.Show(_window, Running.Title + " is still running. "
                    + "Cancel it first, or wait for it to finish.\n\n"
                    + "Cancelling stops between files and says exactly what was and was not destroyed.",
                    "Cinder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        };
        // ShutdownMode is explicit, so closing the window ends the process only through Quit.
        _window.Closed += (_, _) => Quit();

        if (shot != null)
        {
            // When paths are given without a full licence, Received only shows the window.
            if (Program.ShredPaths(e.Args).Length > 0 && !Licensing.Full) Received(e.Args);
            // Screenshots quits when it is done. The return skips IPC, the tray, the timer and the
            // licence refresh.
            Screenshots(shot);
            return;
        }

        // Another copy run with a path: this is the one that acts.
        Ipc.Serve(args => Dispatcher.BeginInvoke(() => Received(args)), _stop.Token);
        ApplyTray();
        _clock.Tick += (_, _) => Tick();
        _clock.Start();

        // Launched with --tray (the Windows-startup entry) it stays out of the way.
        if (!e.Args.Contains("--tray") || !Data.LoadSettings().Tray) ShowWindow();
        // Own arguments take the same route as forwarded ones. A lone --tray returns early, so the
        // window stays hidden.
        Received(e.Args);

        // Not awaited; the method catches its own exceptions.
        LicenceBackground();

        string? Arg(string name)
        {
            // Returns the value after the flag, or null when the flag is missing, is the last
            // argument or is followed by another flag.
            int i = Array.IndexOf(e.Args, name);
            // For example, ["--shot", "out"] gives "out", while ["--shot", "--demo"] and
            // ["--shot"] give null.
            return i < 0 || i + 1 >= e.Args.Length || e.Args[i + 1].StartsWith("--") ? null : e.Args[i + 1];
        }

        void ApplyTheme() => Kit.ApplyTheme(theme ?? Data!.LoadSettings().Theme);
    }

    private void Received(string[] args)
    {
        if (args.Contains("--tray") && args.Length == 1) return;
        ShowWindow();
        string[] paths = Program.ShredPaths(args);
        // The window is shown even when the paths are dropped for lack of a full licence.
        if (paths.Length > 0 && Licensing.Full) _window!.SendTo(paths);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _stop.Cancel();
        // The icon is hidden before disposal so that it leaves the notification area.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        base.OnExit(e);
    }

    private void Quit()
    {
        // The flag must be set before Shutdown closes the window, or the Closing handler could
        // cancel the close.
        _quitting = true;
        Shutdown();
    }

    // Refreshes the licence, then looks for a newer build.
    // An unreachable server is not reported.
    private async Task LicenceBackground()
    {
        try
        {
            // Set raises Licensing.Changed. The update check follows after 20 seconds.
            Licensing.Set((await Licensing.Client.RefreshAsync()).Status);
            await Task.Delay(TimeSpan.FromSeconds(20));
            var u = (await Licensing.Client.CheckForUpdateAsync()).Update;
            if (u != null) Licensing.PendingUpdate = u;
        }
        catch (Mint.Client.MintUnreachableException) { }
        catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }
    }

    /// <summary>Quits the program so that an update can take its place.</summary>
    public static void QuitForUpdate()
    {
        ((App)Current).Quit();
    }

    private void ShowWindow()
    {
        _window!.Show();
        // A minimized window is restored before it is activated.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    // ---- jobs ---------------------------------------------------------

    /// One thing at a time. Returns false (and does nothing) if another job is running
    /// or the free account does not include this.
    public static bool StartJob<T>(string title, bool canPause,
        Func<JobControl, T> work, Action<T> done, bool scheduled = false)
    {
        // Returns false without touching Running or raising JobChanged.
        if (Running != null || !Licensing.Full) return false;
        var job = new RunningJob { Title = title, CanPause = canPause, Scheduled = scheduled };
        // Running is set before the task starts, so a second call sees the job at once.
        Running = job;
        JobChanged?.Invoke();
        Task.Run(() =>
        {
            T? result = default;
            Exception? failure = null;
            // Exceptions from the work are captured and logged instead of escaping the task.
            try { result = work(job.Control); }
            catch (Exception ex) { failure = ex; Log.Write($"{title}: {ex}"); }
            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Running is cleared before done runs, so done or a JobChanged handler can start
                // the next job.
                Running = null;
                JobChanged?.Invoke();
                // done runs only on success. A failed scheduled job is only logged, with no
                // message box.
                if (failure == null) done(result!);
                else if (!scheduled) System.Windows.MessageBox.Show(Current.MainWindow, title + " stopped: " + failure.Message,
                    "Cinder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }));
        });
        return true;
    }

    public static void ApplyTray()
    {
        var app = (App)Current;
        // Creates the icon when it is wanted and missing, and disposes it when it is not wanted;
        // otherwise it does nothing.
        bool want = Data!.LoadSettings().Tray;
        if (want && app._tray == null)
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open Cinder", null, (_, _) => app.ShowWindow());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) =>
            {
                if (Running != null)
                {
                    app.ShowWindow();
                    System.Windows.MessageBox.Show(app._window, Running.Title + " is still running. "
                        + "Cancel it first, or wait for it to finish.", "Cinder");
                    return;
                }
                app.Quit();
            });
            System.Drawing.Icon ico;
            // Uses the executable's own icon, falling back to the stock application icon on null
            // or on an exception.
            try { ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application; }
            catch { ico = System.Drawing.SystemIcons.Application; }
            app._tray = new System.Windows.Forms.NotifyIcon
            {
                Text = "Cinder", Icon = ico, Visible = true, ContextMenuStrip = menu
            };
            // A left click opens the window; the right click shows the context menu.
            app._tray.MouseClick += (_, m) => { if (m.Button == System.Windows.Forms.MouseButtons.Left) app.ShowWindow(); };
            app._tray.BalloonTipClicked += (_, _) => app.ShowWindow();
        }
        else if (!want && app._tray != null)
        {
            app._tray.Visible = false; app._tray.Dispose(); app._tray = null;
        }
    }

    public static void Balloon(string title, string text)
    {
        try
        {
            ((App)Current)._tray?.ShowBalloonTip(10000, title,
                text.Length > 250 ? text[..250] : text, System.Windows.Forms.ToolTipIcon.Info);
        }
        catch { }
    }

    // "Start with Windows" is a value under Run; the value carries the mode.
    public static bool StartsWithWindows
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any string value named Cinder counts as on, whatever path it holds.
            return k?.GetValue("Cinder") is string;
        }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // The quoted executable path plus --tray, so a startup launch stays hidden when the
            // tray is enabled.
            if (value) k.SetValue("Cinder", "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue("Cinder", throwOnMissingValue: false);
        }
    }

    private void Tick()
    {
        try
        {
            if (_tray != null)
            {
                // The tooltip is refreshed every minute, even when no schedule can run.
                _tray.Text = Running != null ? "Cinder  ·  working"
                    : !Licensing.Full ? "Cinder  ·  stopped, a licence is needed"
                    : "Cinder";
            }
            var settings = Data!.LoadSettings();
            if (!settings.Tray || !Licensing.Full || Running != null) return;
            // For example, with IdleMinutes at 10, seven minutes of idle time returns here and
            // waits for a later tick.
            if (Native.IdleFor < TimeSpan.FromMinutes(settings.IdleMinutes) || !Native.OnMains) return;

            var volumes = Drives.Volumes();
            // The first due schedule that starts ends the loop. Schedules that fail to start are
            // not marked on this tick.
            foreach (var s in Data.Schedules().Where(s => s.Enabled && s.DueAt <= Fmt.Now))
                if (RunSchedule(s, volumes, settings)) return; // one at a time
        }
        catch (Exception ex) { Log.Write("Schedule: " + ex.Message); }
    }

    /// <summary>Runs one schedule. Returns false if it did not start; true means it owns the job.</summary>
    public static bool RunSchedule(Schedule s, List<VolumeInfo> volumes, Settings settings)
    {
        // Only "freespace" takes this branch; every other kind shreds the Recycle Bin.
        if (s.Kind == "freespace")
        {
            var v = volumes.FirstOrDefault(x => x.Root.Equals(s.Drive, StringComparison.OrdinalIgnoreCase));
            // The drive must be present, and Guard must have no objection to it.
            if (v == null || Guard.WhyNotVolume(v) != null) return false;
            return StartJob("Scheduled free-space wipe of " + v.Letter, true, control =>
            {
                // A laptop waiting to be scheduled would drain itself: pause on battery.
                control.Hold = () => !Native.OnMains;
                return FreeSpace.Wipe(v, settings, Data!, control);
            }, report =>
            {
                Logbook.Wipe(Data!, report, scheduled: true);
                // The prefix "Completed. " is added only when the report is Ok.
                Data!.MarkScheduleRun(s.Id, (report.Ok ? "Completed. " : "") + report.Message);
                Balloon("Free space of " + v.Letter + " wiped", report.Message);
            }, scheduled: true);
        }
        // A drive of "*" selects every volume.
        var chosen = volumes.Where(v => s.Drive == "*" || v.Root.Equals(s.Drive, StringComparison.OrdinalIgnoreCase)).ToList();
        if (chosen.Count == 0) return false;
        // Assigned inside the work on the worker thread, and read in done after the work has
        // finished.
        Plan? plan = null;
        return StartJob("Scheduled Recycle Bin shred", true, control =>
        {
            control.Hold = () => !Native.OnMains;
            // The bin is listed inside the job, on the worker thread.
            plan = RecycleBin.PlanFor(RecycleBin.List(chosen));
            var shredder = new Shredder(new ShredOptions
            {
                Method = settings.Method, Verify = settings.Verify,
                CycleJournal = settings.CycleJournal,
            }, control)
            { WorkName = RecycleBin.WorkName, NamePrefix = "$R" };
            return shredder.Run(plan);
        }, report =>
        {
            Native.SHUpdateRecycleBinIcon();
            // An empty plan writes no log row and shows no balloon, and the schedule records the
            // "already empty" text.
            LogRow? row = plan!.Count == 0 ? null
                : Logbook.Shred(Data!, report, plan, "Recycle Bin", scheduled: true);
            Data!.MarkScheduleRun(s.Id, row?.Result ?? "The Recycle Bin was already empty.");
            if (row != null) Balloon("Recycle Bin shredded", row.Result);
        }, scheduled: true);
    }

    /// <summary>
    /// Async void: any exception is logged, and Quit always ends the run.
    /// </summary>
    private async void Screenshots(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            _window!.Show();
            ((UIElement)_window.Content).IsHitTestVisible = false;
            await Task.Delay(600);
            // Without a full licence, only Locked.png is saved.
            if (!Licensing.Full)
            {
                Capture(_window, Path.Combine(folder, "Locked.png"));
                Quit();
                return;
            }
            foreach (string key in _window.PageKeys.ToList())
            {
                _window.Go(key);
                await Task.Delay(900);
                // Spaces are removed from the key, so a key of "Recycle Bin" would become
                // RecycleBin.png.
                Capture(_window, Path.Combine(folder, key.Replace(" ", "") + ".png"));
            }
            if (Demo.On)
            {
                // The destructive confirmation, on a picked plan, never run.
                var confirm = new ConfirmWindow(Demo.Plan(), Data!.LoadSettings(), "Shred") { Owner = _window };
                confirm.Show();
                await Task.Delay(900);
                Capture(confirm, Path.Combine(folder, "Confirm.png"));
                confirm.Close();
            }
        }
        catch (Exception ex) { Log.Write("Screenshots: " + ex); }
        Quit();
    }

    private static void Capture(System.Windows.Window window, string file)
    {
        // The tree is under the window; its transparent corners are the desktop.
        var visual = (System.Windows.FrameworkElement)System.Windows.Media.VisualTreeHelper.GetChild(window, 0);
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(visual);
        // Pixel size is the layout size times the DPI scale; for example, 800 wide at 1.5 gives
        // 1200 pixels. Pbgra32 keeps alpha, so the transparent corners stay transparent.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(visual.ActualWidth * dpi.DpiScaleX), (int)(visual.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // File.Create overwrites any existing file of that name.
        using var s = File.Create(file);
        enc.Save(s);
    }
}
