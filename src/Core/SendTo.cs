using System.IO;
using System.Runtime.InteropServices;

namespace Cinder.Core;

/// <summary>
/// The Explorer right-click entry. Explorer offers every file in "SendTo" (under
/// %APPDATA%\Microsoft\Windows\SendTo) for the selection, so a small shortcut there is the lowest
/// friction route: no registry key per file type, no per-user COM server. Removing a per-user file
/// needs no administrator rights.
/// </summary>
public static class SendTo
{
    public const string Name = "Shred with Cinder";

    private static string LinkFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.SendTo), Name + ".lnk");

    public static bool Exists => File.Exists(LinkFile);

    public static void Create()
    {
        // ProcessPath can be null in some hosting setups; the shortcut needs a real executable to
        // point at.
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("The program's own path is not known.");
        Type wsh = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is not available on this PC.");
        // WScript.Shell is late-bound COM, so every member below is resolved at run time and a
        // typo only fails when called.
        dynamic shell = Activator.CreateInstance(wsh)!;
        try
        {
            dynamic link = shell.CreateShortcut(LinkFile);
            link.TargetPath = exe;
            // The --shred argument makes the launch open the confirmation window; Explorer appends
            // the selected paths after it.
            link.Arguments = "--shred";
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.Description = "Open Cinder's confirmation window for the selected files and folders";
            link.Save();
            // Each COM object is released explicitly so the shortcut file is not held open by a
            // lingering wrapper.
            Marshal.FinalReleaseComObject(link);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    public static void Remove()
    {
        // Checking first means a shortcut already gone is not an error.
        if (File.Exists(LinkFile)) File.Delete(LinkFile);
    }
}
