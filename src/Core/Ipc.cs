using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cinder.Core;

/// <summary>
/// Hands further paths from a second launch to the copy already running. The pipe is on the
/// user's account, so another account cannot send to it.
/// </summary>
public static class Ipc
{
    /// <summary>Per account and per data folder, so a --data copy does not talk to the real one.</summary>
    private static string PipeName =>
        "Cinder.Ipc." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Native.CurrentSid + "|" + Paths.DataDir.ToLowerInvariant()))).Substring(0, 16);

    /// <summary>
    /// The mutex shares the pipe's name, so single-instance checks follow the same account and data
    /// folder split.
    /// </summary>
    public static string MutexName => @"Local\" + PipeName;

    /// <summary>Sends to the running copy. False if there is none to send to.</summary>
    public static bool Send(string[] args)
    {
        try
        {
            using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.Out);
            // Waits at most four seconds; a copy that is starting up or busy past that is treated
            // as absent.
            pipe.Connect(4000);
            using StreamWriter writer = new(pipe);
            // One JSON line per launch keeps paths with spaces or quotes intact and lets the
            // server read exactly one message.
            writer.WriteLine(JsonSerializer.Serialize(args));
            return true;
        }
        catch (Exception e)
        {
            // Not running, or not answering in time. Either way the caller opens its own window.
            Log.Write("Hand-over to the running copy failed: " + e.Message);
            return false;
        }
    }

    /// <summary>Accepts arguments from later launches for as long as the app runs.</summary>
    public static void Serve(Action<string[]> received, CancellationToken stop) => _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = new(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // Only one server instance exists, so a second launch waits until this loop comes
                // round again.
                await pipe.WaitForConnectionAsync(stop);
                using StreamReader reader = new(pipe);
                string? line = await reader.ReadLineAsync(stop);
                // A client that closes without writing gives a null line and is skipped.
                if (line != null && JsonSerializer.Deserialize<string[]>(line) is { } args) received(args);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                // A client that connects and drops must not stop the server; log and go round again.
                Log.Write("Ipc: " + e.Message);
                // The pause stops a repeating failure, such as a name already in use, from
                // spinning the loop.
                await Task.Delay(500);
            }
        }
    });
}
