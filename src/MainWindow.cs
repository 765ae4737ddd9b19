/*
 * Shows one of two faces depending on the licence: a lock screen, or a navigation shell that is
 * built the first time a full licence is seen. In the shell, each sidebar radio button shows one
 * page when it is checked. Show puts that page either in a scrolling host or in a filling host,
 * according to the page's Fills flag. A sidebar status line reports the running job, demo mode and
 * sandbox state. It refreshes on job changes and every 30 seconds, and that refresh also rechecks
 * the licence. Go and SendTo let other code move between pages, and SendTo passes paths on to the
 * Shred page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Cinder;

public sealed class MainWindow : Window
{
    readonly Dictionary<string, Ui.PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    readonly ScrollViewer _scroll;
    readonly Border _fill;
    readonly TextBlock _title, _where, _status, _licence;
    readonly Ellipse _statusDot;
    /// <summary>
    /// Null until the first page is shown; ApplyLicence uses that to choose Shred as the opening
    /// page.
    /// </summary>
    Ui.PageBase? _current;
    Grid? _shell;
    Ui.ShredPage? _shred;
    readonly Ui.JobBar _jobBar;
    readonly Ui.LockScreen _lock;
    /// <summary>
    /// Null means no face has been placed yet, so the first ApplyLicence always sets Content,
    /// licensed or not. True or false records which face is currently in the window.
    /// </summary>
    bool? _open;

    public MainWindow()
    {
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                     HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                     Padding = new Thickness(26, 0, 14, 0) };
        _fill = new Border { Padding = new Thickness(26, 0, 26, 16) };
        _title = Ui.Kit.T("", 22, bold: true);
        _where = Ui.Kit.T("", 12.5, Ui.Kit.Dim);
        _status = Ui.Kit.T("", 12, Ui.Kit.Dim, wrap: true);
        _statusDot = Ui.Kit.Dot(Ui.Kit.Grey);
        _licence = Ui.Kit.T("", 12, Ui.Kit.Dim, bold: true);
        _jobBar = new Ui.JobBar();
        _lock = new Ui.LockScreen();

        Title = "Cinder";
        // Keeps the window inside the work area. For a 1366×728 work area: width is min(1280,
        // 1342) = 1280 and height is min(860, 704) = 704.
        Width = Math.Min(1280, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(860, SystemParameters.WorkArea.Height - 24);
        MinWidth = 980;
        MinHeight = 620;
        Background = Ui.Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // One window, two faces. With a licence the tool is there. Without one it is not: a
        // full-screen empty state that holds entry and activation, and nothing behind it.
        Licensing.Changed += ApplyLicence;
        // Run once now so the window has content before any licence change is raised.
        ApplyLicence();

        // Keep the title bar in step with the window, not just when it is created.
        SourceInitialized += (_, _) => TitleBar(this);
        // The theme can change while the window is open, so the title bar is restyled then as
        // well.
        Ui.Kit.ThemeChanged += () => TitleBar(this);
        // If the icon cannot be loaded, the failure is swallowed and the window keeps its default
        // icon.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/cinder.ico")); }
        catch { }
    }

    // Either the _lock or the shell goes in the window, and only a licence change gets here.
    // The shell is built on the first licence the tool sees, once, and kept after that.
    void ApplyLicence()
    {
        bool full = Licensing.Full;
        if (full && _shell is null) BuildShell();
        // The label is refreshed on every licence change, even when the face stays the same.
        if (_shell is not null) ShowLicenceLabel();
        // A repeated change that leaves Full as it was stops here, so Content is not replaced and
        // the current page stays put.
        if (_open == full) return;
        _open = full;
        if (full)
        {
            Content = _shell;
            // Checking the button raises Checked, which calls Show. When the shell comes back
            // after a lock, the page that was current is kept.
            if (_current is null) _nav["Shred"].IsChecked = true;
        }
        else Content = _lock;
    }

    // The window, built once it is known a licence is in place.
    void BuildShell()
    {
        // _shred keeps a typed reference so SendTo can call Review on it.
        Add("Shred", "\uE74D", _shred = new Ui.ShredPage());
        Add("Free space", "\uEDA2", new Ui.FreeSpacePage());
        Add("Recycle Bin", "\uE107", new Ui.RecyclePage());
        Add("Erase drive", "\uE88E", new Ui.ErasePage());
        Add("Schedules", "\uE823", new Ui.SchedulesPage());
        Add("Log", "\uE9D5", new Ui.LogPage());
        Add("Settings", "\uE713", new Ui.SettingsPage());
        Add("Licence", "\uE8D7", new Ui.LicencePage());
        // Pages send the person to each other: "This PC needs privacy" lands on Erase drive,
        // the Shred page's upsell lands on Licence. They need a way back, and they had none.
        Ui.Kit.Navigate = Go;

        var brand = new StackPanel { Orientation = Orientation.Horizontal,
                                     Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo(26));
        var name = Ui.Kit.T("Cinder", 19, bold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);
        var menu = new StackPanel();
        // The menu is filled from _nav, which Add filled in the order of the calls above.
        foreach (var b in _nav.Values) menu.Children.Add(b);

        var status = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        status.Children.Add(_statusDot);
        status.Children.Add(_status);
        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        // Clicking the label goes through the same radio button path as the menu, so the Licence
        // button is checked as well.
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");

        var side = new DockPanel { Background = Ui.Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        side.Children.Add(brand);
        side.Children.Add(status);
        side.Children.Add(_licence);
        // A DockPanel fills its last child into the space left over. The menu therefore sits
        // between the brand at the top and the status and licence label at the bottom, with status
        // added first so it sits lowest.
        side.Children.Add(menu);

        var head = new DockPanel { Margin = new Thickness(26, 18, 26, 12) };
        _where.VerticalAlignment = VerticalAlignment.Bottom;
        _where.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(_where, Dock.Right);
        head.Children.Add(_where);
        head.Children.Add(_title);
        var main = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        main.Children.Add(head);
        DockPanel.SetDock(_jobBar, Dock.Bottom);
        main.Children.Add(_jobBar);
        // Both hosts share one cell; Show makes exactly one of them visible.
        var pages = new Grid();
        pages.Children.Add(_scroll);
        pages.Children.Add(_fill);
        main.Children.Add(pages);

        _shell = new Grid { Background = Ui.Kit.Bg };
        _shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        _shell.ColumnDefinitions.Add(new ColumnDefinition());
        // A one-pixel divider at the right edge of column 0 draws the line between the sidebar and
        // the main area.
        var div = new Border { Width = 1, Background = Ui.Kit.Line,
                               HorizontalAlignment = HorizontalAlignment.Right };
        _shell.Children.Add(side);
        _shell.Children.Add(div);
        Grid.SetColumn(main, 1);
        _shell.Children.Add(main);

        App.JobChanged += ShowStatus;
        // The timer lets the status notice sandbox changes or the trial ending when no job event
        // fires.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) => ShowStatus();
        timer.Start();
        ShowStatus();
    }

    public static UIElement Logo(double size)
    {
        var image = new Image
        {
            Width = size, Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    void ShowLicenceLabel()
    {
        var s = Licensing.Status;
        _licence.Text = Licensing.ShortLabel(s);
        // No licence shows dim, a licence that can run shows accent, and a licence that cannot run
        // shows the Watch colour.
        _licence.Foreground = s.State == Mint.Client.LicenceState.None ? Ui.Kit.Dim
                            : s.CanRun ? Ui.Kit.Accent : Ui.Kit.Watch;
    }

    void ShowStatus()
    {
        // ApplyLicence swaps in the lock screen here, so there is no shell status left to update.
        if (_open == true && !Licensing.Full) { ApplyLicence(); return; }   // trial ran out mid-session
        var j = App.Running;
        // Priority order is: running job, demo, active sandbox, sandbox problem, then ready.
        _statusDot.Fill = j is not null ? Ui.Kit.Accent
                        : Ui.Demo.On ? Ui.Kit.Good   // a made-up disk is only ever erasable
                        : Core.Sandbox.Active ? Ui.Kit.Watch
                        : Core.Sandbox.Problem is not null ? Ui.Kit.Bad : Ui.Kit.Good;
        _status.Text = j is not null ? j.Title + "…"
                     : Ui.Demo.On ? "Ready"
                     : Core.Sandbox.Active ? $"Sandbox on: confined to {Core.Sandbox.Root}"
                     : Core.Sandbox.Problem is not null ? "Sandbox problem: nothing can be destroyed"
                     : "Ready";
        _where.Text = Core.Sandbox.Active && !Ui.Demo.On ? "SANDBOX" : "";
    }

    // ---- everything asked of the side feeds Shred ---------------------------

    public void SendTo(string[] paths)
    {
        if (_shred is null || !Licensing.Full) return;      // no old path past the welcome screen
        Go("Shred");
        _shred.Review(paths);
    }

    public IEnumerable<string> PageKeys => _pages.Keys;

    public void Go(string key)
    {
        // Unknown keys are ignored. Checking a button that is already checked raises no Checked
        // event, so Show does not run again.
        if (_nav.TryGetValue(key, out var r)) r.IsChecked = true;
    }

    void Show(string key)
    {
        _current = _pages[key];
        _title.Text = _current.Title;
        // An element can have only one parent, so the page is detached from the Border wrapper
        // made on a previous Show before it is placed again.
        if (_current.Parent is Border old) old.Child = null;
        _scroll.Content = null;
        _fill.Child = null;
        if (_current.Fills)
        {
            _fill.Child = _current;
            _fill.Visibility = Visibility.Visible;
            _scroll.Visibility = Visibility.Collapsed;
        }
        else
        {
            // A fresh wrapper each time adds right and bottom padding inside the scroll area.
            _scroll.Content = new Border { Child = _current, Padding = new Thickness(0, 0, 12, 26) };
            _scroll.ScrollToTop();
            _scroll.Visibility = Visibility.Visible;
            _fill.Visibility = Visibility.Collapsed;
        }
        // Called after the page is in the tree, so the page's own code sees itself placed.
        _current.Shown();
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    public static void TitleBar(Window window)
    {
        // Both the Windows 11 name (20) and the one Windows 10 20H1 used (19): one resolves, and
        // the other fails quietly on a machine it was not written for.
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            // Before SourceInitialized there is no handle yet; the SourceInitialized hook repeats
            // the call once one exists.
            if (handle == IntPtr.Zero) return;
            int dark = Ui.Kit.IsDark ? 1 : 0;
            // A nonzero HRESULT means attribute 20 was not accepted, and only then is 19 tried.
            // The size is 4 because the value is an int.
            if (DwmSetWindowAttribute(handle, 20, ref dark, 4) != 0)
                DwmSetWindowAttribute(handle, 19, ref dark, 4);
        }
        catch { }   // Server Core, old builds: the theme colours the body, and that is enough.
    }

    void Add(string key, string glyph, Ui.PageBase page)
    {
        // Adding an existing key again replaces both the page and its button.
        _pages[key] = page;
        var b = new RadioButton
        {
            Content = page.Title,
            Tag = glyph,                 // nav glyphs are Fluent
            Style = (Style)Application.Current.FindResource("Nav"),
            GroupName = "Nav",
        };
        // Each handler captures its own key, so the button shows the page it was created with.
        b.Checked += (_, _) => Show(key);
        _nav[key] = b;
    }
}
