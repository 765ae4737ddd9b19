/*
 * Holds user preferences with their starting values, including the method, verify and journal
 * choices that ShredOptions also carries, and margins given in megabytes.
 */
namespace Cinder.Core;

public sealed class Settings
{
    public Method Method { get; set; }
    public string Theme { get; set; } = "system";
    public bool Verify { get; set; }

    public bool CycleJournal { get; set; } = true;

    public int MarginSystemMb { get; set; } = 1024;
    public int MarginOtherMb  { get; set; } = 64;

    public int IdleMinutes { get; set; } = 10;

    public int TypedFiles { get; set; } = 100;
    public double TypedGb { get; set; } = 1.0;

    public bool LogNames { get; set; }
    public bool Tray { get; set; }
}
