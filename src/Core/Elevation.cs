using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Management;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cinder.Core;

/// <summary>What the copy that asked wants the administrator copy to do.</summary>
public sealed class HelperRequest
{
    public string Cmd { get; set; } = "";
    public string Volume { get; set; } = "";
    public EraseRequest? Erase { get; set; }
}

/// <summary>An answer from the administrator copy: progress on the way, then one final reply.</summary>
public sealed class HelperReply
{
    public bool Ok { get; set; }
    public bool Cancelled { get; set; }
    public string Message { get; set; } = "";
    public List<string> Lines { get; set; } = new();
    public DriveReport? Report { get; set; }
    public string Phase { get; set; } = "";
    public long Done { get; set; }
    public long Total { get; set; }
}

/// <summary>
/// The few things that need administrator rights run in a second copy of Cinder, started through
/// Windows' administrator prompt. The two talk over a named pipe, one JSON object a line.
/// </summary>
public static class Elevation
{
    /// <summary>False under --no-admin: no administrator prompt is raised.</summary>
    public static bool Allowed { get; set; } = true;

    /// <summary>One line on the pipe: a reply, and whether it is the final one.</summary>
    private sealed record Frame(bool Last, HelperReply Reply);

    /// <summary>Runs the request in an administrator copy, passing its progress replies on; gives back its final reply.</summary>
    public static HelperReply Call(HelperRequest request, Action<HelperReply>? progress = null)
    {
        if (!Allowed) return Declined("This needs administrator rights, and --no-admin turned Windows' administrator prompt off.");
        string name = "Cinder.Elevated." + Guid.NewGuid().ToString("N");
        try
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The elevated copy does not inherit this one's environment, so the data folder and the
            // sandbox travel on its command line.
            string args = $"--elevated {name} --data {Quote(Paths.DataDir)}";
            if (Environment.GetEnvironmentVariable("CINDER_SANDBOX") is { Length: > 0 } box) args += " --sandbox " + Quote(box);
            if (Environment.GetEnvironmentVariable("CINDER_SANDBOX_DISK") is { Length: > 0 } disk) args += " --sandbox-disk " + Quote(disk);
            using var helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args) { UseShellExecute = true, Verb = "runas" });

            // A copy that ends without connecting (the licence gate, say) must not leave this waiting.
            var connected = pipe.WaitForConnectionAsync();
            var ended = helper?.WaitForExitAsync() ?? Task.Delay(TimeSpan.FromMinutes(1));
            if (Task.WaitAny(connected, ended) == 1 && !connected.IsCompleted)
                return Failed("The administrator copy of Cinder ended" +
                              (helper is { HasExited: true } ? $" (exit code {helper.ExitCode})" : "") + " before it took the request.");
            connected.GetAwaiter().GetResult();

            using var reader = new StreamReader(pipe, leaveOpen: true);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(request));
            while (reader.ReadLine() is { } line)
            {
                var frame = JsonSerializer.Deserialize<Frame>(line)!;
                if (frame.Last) return frame.Reply;
                progress?.Invoke(frame.Reply);
            }
            return Failed("The administrator copy of Cinder stopped without an answer.");
        }
        // ERROR_CANCELLED: the user said no to the administrator prompt.
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return Declined("Windows' administrator prompt was declined."); }
        catch (Exception e) { return Failed("The administrator copy of Cinder could not be used: " + e.Message); }
    }

    /// <summary>Carries the request out in this process, which must already have administrator rights.</summary>
    public static HelperReply Serve(HelperRequest request, Action<HelperReply>? progress)
    {
        try
        {
            return request.Cmd switch
            {
                "shadows" => Shadows(),
                "trim" => Trim(request.Volume),
                "erase" => WholeDrive.Erase(request.Erase!, progress ?? (_ => { })),
                _ => Failed($"Unknown request \"{request.Cmd}\"."),
            };
        }
        catch (Exception e) { return Failed(e.Message); }
    }

    /// <summary>The administrator copy's side (--elevated PIPE): takes the request from the pipe and sends the replies back.</summary>
    public static int RunHelper(string pipeName)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(10000);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            var request = JsonSerializer.Deserialize<HelperRequest>(reader.ReadLine() ?? "{}")!;
            var reply = Serve(request, r => writer.WriteLine(JsonSerializer.Serialize(new Frame(false, r))));
            writer.WriteLine(JsonSerializer.Serialize(new Frame(true, reply)));
            // The last line must reach the other copy before this one closes the pipe.
            pipe.WaitForPipeDrain();
            return reply.Ok ? 0 : 1;
        }
        catch (Exception e)
        {
            Log.Write("Administrator helper: " + e.Message);
            return 1;
        }
    }

    /// <summary>Every shadow copy as "volume GUID name|creation time"; WMI's answer does not depend on the language of Windows.</summary>
    private static HelperReply Shadows()
    {
        var reply = new HelperReply { Ok = true };
        using var search = new ManagementObjectSearcher(@"root\cimv2", "SELECT VolumeName, InstallDate FROM Win32_ShadowCopy");
        foreach (ManagementObject copy in search.Get())
            using (copy)
                reply.Lines.Add($"{copy["VolumeName"]}|{ManagementDateTimeConverter.ToDateTime((string)copy["InstallDate"]).ToUniversalTime():o}");
        reply.Message = Fmt.Count(reply.Lines.Count, "shadow copy", "shadow copies") + ".";
        return reply;
    }

    /// <summary>Windows' own retrim of one volume, as Optimize Drives does it (defrag /L).</summary>
    private static HelperReply Trim(string volume)
    {
        string target = volume.TrimEnd('\\');
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "defrag.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(target);
        info.ArgumentList.Add("/L");
        using var defrag = Process.Start(info)!;
        string output = defrag.StandardOutput.ReadToEnd();
        defrag.WaitForExit();
        if (defrag.ExitCode == 0) return new HelperReply { Ok = true, Message = $"Windows retrimmed {target}." };
        // defrag's last line is its own explanation, such as a drive that does not take TRIM.
        string last = output.Split('\r', '\n').Select(l => l.Trim()).LastOrDefault(l => l != "") ?? "";
        return Failed($"Windows could not retrim {target} (defrag ended with code 0x{defrag.ExitCode:X8}). {last}".TrimEnd());
    }

    private static HelperReply Failed(string message) => new() { Message = message };
    private static HelperReply Declined(string message) => new() { Cancelled = true, Message = message };

    // Windows' command-line rules: backslashes count only before a quote, so those before a quote
    // or the closing quote are doubled ("E:\" would otherwise swallow its closing quote).
    private static string Quote(string s) =>
        "\"" + Regex.Replace(s, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
}
