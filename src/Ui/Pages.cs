using System.Windows;
using System.Windows.Controls;
using Cinder.Core;

namespace Cinder.Ui;

public sealed class ShredPage : PageBase
{
    public override string Title => "Shred";
    public void Review(string[] paths) => throw new NotImplementedException();
    public static void Run(PageBase page, Plan plan, string kind, string jobTitle, Dictionary<string, string> originals, string workName, Action after) => throw new NotImplementedException();
}
public sealed class FreeSpacePage : PageBase { public override string Title => "Free space"; }
public sealed class JobBar : UserControl { }
public static class Dlg
{
    public static Window Make(Window? owner, string title, double width, double height) => throw new NotImplementedException();
    public static FrameworkElement Lines(IEnumerable<string> lines) => throw new NotImplementedException();
    public static UIElement DriveAdvice(IEnumerable<VolumeInfo> volumes, Func<VolumeInfo, string> advice) => throw new NotImplementedException();
    public static bool Ask(FrameworkElement from, string title, string headline, UIElement body, string button, string[] accepted, string prompt) => throw new NotImplementedException();
}
