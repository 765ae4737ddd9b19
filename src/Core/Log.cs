/*
 * Appends time-stamped lines to the log under one lock, starting a new file once it passes 2 MB;
 * any failure is swallowed.
 */
using System.IO;

namespace Cinder.Core;

/// <summary>Plain, loss-tolerant logging.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var info = new FileInfo(Paths.LogFile);
                // The whole file is deleted, so the earlier history goes with it.
                if (info.Exists && info.Length > 2_000_000) info.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the app down */ }
    }
}
