using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Cinder;

public static class Program
{
    // The GUI asks for a plan it cannot build itself when elevated, and reads the JSON back.
    // It has to look picky: a flag with no value meant "build the default plan", which turned
    // a lost arg into a privileged shred of every setting that had not been chosen yet.
    static string? Arg(string[] args, string name, int offset = 1)
    {
        int i = Array.IndexOf(args, name);
        return i < 0 || i + offset >= args.Length || args[i + offset].StartsWith("--") ? null : args[i + offset];
    }

    // Everything after the flag. The shell was splitting the command line again wherever its
    // own rules fell, so --shred receives one joined string and every path after a leading
    // space arrived as ".\ from Explorer\", which is not a file on this machine.
    public static string[] ShredPaths(string[] args)
    {
        // Only the first "--shred" counts. Arguments starting with "--" are dropped wherever they
        // appear after it, and no "--shred" at all gives an empty list.
        int i = Array.IndexOf(args, "--shred");
        if (i < 0) return [];
        return args[(i + 1)..].Where(a => !a.StartsWith("--")).ToArray();
    }

    // Shred needs a confirmation screen; the sandbox runs with no GUI at all.
    [STAThread]
    public static int Main(string[] args)
    {
        // Paths are set up before anything else reads settings, the log or the database.
        Core.Paths.Init(args);

        // --sandbox and --sandbox-disk reach the shredder the same way: environment.
        var sandboxArg = Arg(args, "--sandbox", 1);
        if (sandboxArg is not null) Environment.SetEnvironmentVariable("CINDER_SANDBOX", sandboxArg);
        var sandboxDiskArg = Arg(args, "--sandbox-disk", 1);
        if (sandboxDiskArg is not null) Environment.SetEnvironmentVariable("CINDER_SANDBOX_DISK", sandboxDiskArg);
        // Reload runs after both variables are set, so the sandbox state reflects this command
        // line.
        Core.Sandbox.Reload();

        // --no-admin: behave as if this process were not elevated, so a standard user's run
        // (including the UAC prompt) is testable on an admin account. It disables the relaunch;
        // it does not lower the privilege.
        Core.Elevation.Allowed = !args.Contains("--no-admin");

        // The licence commands and the log export run without a licence, print their outcome
        // and leave; the features after them need the licence.
        var activate = Arg(args, "--activate", 1);
        // Exit codes across these commands: 0 means success, 1 means the command failed, and 2
        // means a licence is needed or missing.
        if (activate is not null)
        {
            var r = Licensing.Client.ActivateAsync(activate).GetAwaiter().GetResult();
            return Report($"Activate: {(r.Success ? "ok" : r.Error)} - {r.Message}", r.Success);
        }
        if (args.Contains("--licence"))
        {
            var s = Licensing.Status;
            Core.Log.Write($"Licence: {Licensing.ShortLabel(s)} | full features: {s.CanRun} | {s.Message}");
            // --licence reports through the log like the other commands, but exits with 2 rather
            // than 1 when the tool cannot run.
            return s.CanRun ? 0 : 2;
        }
        if (args.Contains("--deactivate"))
        {
            var ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            return Report($"Deactivate: {(ok ? "ok" : "the licence server could not be reached")}", ok);
        }
        if (args.Contains("--update-check"))
        {
            // The verification half of the updater, scriptable the same way the erase path is.
            // Without --download this only asks: an offer is never fetched unless that is asked for.
            try
            {
                var check = Licensing.Client.CheckForUpdateAsync().GetAwaiter().GetResult();
                var u = check.Update;
                if (u is null)
                    return Report(
                        $"Update check: this is version {Licensing.Version}; the latest is {check.LatestVersion}. Nothing newer.", true);
                string line = $"Update check: version {u.Version} is available ({u.Size:N0} bytes), signature verified.";
                if (args.Contains("--download"))
                {
                    var path = Licensing.Client.DownloadUpdateAsync(u, new Progress<double>()).GetAwaiter().GetResult();
                    line += $" Downloaded and verified: {path}";
                }
                return Report(line, true);
            }
            catch (Exception e)
            {
                return Report($"Update check failed: {e.Message}", false);
            }
        }
        var exportArg = Arg(args, "--export-log", 1);
        if (exportArg is not null)
        {
            using var db = new Core.Db();
            db.ExportLog(exportArg);
            return 0;
        }
        // Everything above this point stays usable after the trial ends, so that a licence can
        // still be activated, checked or removed.
        if (!Licensing.Full)
        {
            // Only the flags in Features are refused here. A bare launch still reaches the GUI,
            // which shows the lock screen.
            string? asked = args.FirstOrDefault(a => Features.Contains(a));
            if (asked is not null)
            {
                Core.Log.Write($"Refused \"{asked}\": the trial has ended and there is no licence.");
                return 2;
            }
        }
        var pipeName = Arg(args, "--elevated", 1);
        // The helper is dispatched before --plan and friends, so an elevated run does nothing
        // else.
        if (pipeName is not null) return Core.Elevation.RunHelper(pipeName);
        var planPath = Arg(args, "--plan", 1);
        if (planPath is not null)
        {
            var i = Array.IndexOf(args, "--plan");
            // Paths begin two places after --plan, skipping the output file. Flags among them are
            // dropped.
            var plan = Core.Planner.Build(args[(i + 2)..].Where(a => !a.StartsWith("--")));
            // DryRun makes this a listing of what would be destroyed, for the GUI to read back.
            var report = new Core.Shredder(new Core.ShredOptions { DryRun = true }, new Core.JobControl()).Run(plan);
            File.WriteAllText(planPath, JsonSerializer.Serialize(new
            {
                asked = plan.Asked,
                refused = plan.Refused.Select(r => new { r.Path, r.Reason }),
                plan.Files, plan.Folders, plan.Links, plan.Bytes, plan.OnDisk, plan.Volumes,
                items = report.Items,
            }, Pretty));
            return 0;
        }
        var drivesPath = Arg(args, "--drives", 1);
        if (drivesPath is not null)
        {
            var disks = Core.Drives.Disks();
            File.WriteAllText(drivesPath, JsonSerializer.Serialize(new
            {
                disks = disks.Select(d => new
                {
                    d.Number, d.Name, d.Serial, d.Size, d.Connection, d.RemovableMedia,
                    d.SeekPenalty, d.Trim, Kind = d.Kind.ToString(),
                    volumes = d.Volumes.Select(v => v.Letter),
                    ok = Core.Guard.WhyNotDisk(d) is null,
                    why = Core.Guard.WhyNotDisk(d),
                }),
                volumes = Core.Drives.Volumes().Select(v => new
                {
                    v.Root, v.Label, v.FileSystem, v.Size, v.Free, Kind = v.Kind.ToString(), v.System,
                    v.Paging, v.Disks, why = Core.Guard.WhyNotVolume(v),
                }),
            }, Pretty));
            return 0;
        }
        var binPath = Arg(args, "--bin", 1);
        if (binPath is not null)
        {
            File.WriteAllText(binPath, JsonSerializer.Serialize(Core.RecycleBin.List(Core.Drives.Volumes()), Pretty));
            return 0;
        }
        // With no command flag, the GUI starts.
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    static int Report(string line, bool ok)
    {
        Core.Log.Write(line);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties.
    /// </summary>
    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, IncludeFields = true };
    static readonly string[] Features = ["--elevated", "--plan", "--drives", "--bin"];
}
