namespace Cinder.Core;

/// <summary>An item in the Recycle Bin.</summary>
public sealed class BinItem
{
    public string Drive { get; set; } = "";
    public string Data { get; set; } = "";
    public string Info { get; set; } = "";
    public string Original { get; set; } = "";
    public long Size { get; set; }
    /// <summary>When it was deleted, in seconds since 1970 (UTC).</summary>
    public long Deleted { get; set; }
}
