using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cinder.Core;

namespace Cinder.Ui;

// Shred: choose or drop files and folders, see the plan, then destroy them.
public sealed class ShredPage : PageBase
{
    public override string Title => "Shred";
    private readonly List<string> _paths = Demo.On ? Demo.Paths().ToList() : new();
    private readonly StackPanel _list = new();
    private readonly Button _go = new() { Content = "Review and shred…", HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>True while the plan is built or the confirmation is open, so a second Send to only adds to the list.</summary>
    private bool _reviewing;

    public ShredPage()
    {
        var files = Kit.Ghost("Add files…");
        files.Click += (_, _) =>
        {
            var d = new Microsoft.Win32.OpenFileDialog { Title = "Choose files to shred", Multiselect = true };
            if (d.ShowDialog(Window.GetWindow(this)) == true) Add(d.FileNames);
        };
        var folders = Kit.Ghost("Add folders…");
        folders.Click += (_, _) =>
        {
            var d = new Microsoft.Win32.OpenFolderDialog { Title = "Choose folders to shred", Multiselect = true };
            if (d.ShowDialog(Window.GetWindow(this)) == true) Add(d.FolderNames);
        };
        var clear = Kit.Ghost("Clear the list");
        clear.Click += (_, _) => { _paths.Clear(); Rebuild(); };
        _go.Click += (_, _) => Shred();

        var drop = Kit.Card(Kit.Stack(10,
            Kit.Across(10, Kit.Glyph("\uE896", 22, Kit.Accent), Kit.T("Drop files and folders here, or choose them", 15, bold: true)),
            Kit.T("Deleting a file only forgets where it was; its contents stay on the drive until something happens to overwrite them. Shredding overwrites the contents first, renames the file so its name is gone too, and then removes it. You see exactly what will be destroyed before anything happens.", 13, Kit.Dim, wrap: true),
            Kit.Across(8, files, folders, clear)), 16);

        Content = Kit.Stack(14, drop, Kit.Titled("To shred", _list), _go);

        // The whole page takes drops; a transparent background makes its empty parts hit-testable.
        Background = Brushes.Transparent;
        AllowDrop = true;
        DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) Add(dropped); };

        App.JobChanged += () => { if (IsVisible) Rebuild(); };
        Rebuild();
    }

    public override void Shown() => Rebuild();

    /// <summary>Explorer's Send to, or a second launch with --shred: add the paths and show the plan.</summary>
    public void Review(string[] paths)
    {
        Add(paths);
        Shred();
    }

    private void Add(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            if (!_paths.Contains(p, StringComparer.OrdinalIgnoreCase)) _paths.Add(p);
        Rebuild();
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        if (_paths.Count == 0) _list.Children.Add(Kit.T("Nothing chosen yet.", 12.5, Kit.Faint));
        foreach (var p in _paths)
        {
            var remove = Kit.Ghost("Remove");
            remove.Click += (_, _) => { _paths.Remove(p); Rebuild(); };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            var name = Kit.T(p, 13);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            _list.Children.Add(row);
        }
        _go.IsEnabled = _paths.Count > 0 && App.Running == null && !_reviewing;
    }

    private async void Shred()
    {
        if (Demo.On || App.Running != null || _reviewing || _paths.Count == 0) return;
        _reviewing = true;
        Rebuild();
        try
        {
            var asked = _paths.ToList();
            // Walking the folders can take a while, so it runs off the UI thread.
            var plan = await Task.Run(() => Planner.Build(asked));
            // What is gone afterwards leaves the list; what was refused or failed stays.
            Run(this, plan, "Shred", "Shredding " + Fmt.Count(plan.Count, "item", "items"), null, ".cinder-work-", () =>
            {
                _paths.RemoveAll(p => !File.Exists(p) && !Directory.Exists(p));
                Rebuild();
            });
        }
        finally { _reviewing = false; Rebuild(); }
    }

    /// <summary>
    /// The confirmation window with the plan, then the shred as a job with the options it returned,
    /// its log row and the result. A workName starting with "$R" means the Recycle Bin, where Guard
    /// allows only "$R" names, so the renames keep that prefix.
    /// </summary>
    public static void Run(PageBase page, Plan plan, string kind, string jobTitle, Dictionary<string, string>? originals, string workName, Action after)
    {
        var owner = Window.GetWindow(page);
        var confirm = new ConfirmWindow(plan, App.Data!.LoadSettings(), kind, originals) { Owner = owner };
        if (confirm.ShowDialog() != true) return;
        var options = confirm.Options;
        var bin = workName.StartsWith("$R", StringComparison.Ordinal);
        App.StartJob(jobTitle, true, control =>
            new Shredder(options, control) { WorkName = workName, NamePrefix = bin ? "$R" : "" }.Run(plan),
        report =>
        {
            if (bin) Native.SHUpdateRecycleBinIcon();
            Logbook.Shred(App.Data!, report, plan, bin ? "Recycle Bin" : "Shred");
            after();
            ResultWindow.ForShred(owner!, report, originals).ShowDialog();
        });
    }
}
