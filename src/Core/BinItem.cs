using Microsoft.Win32.SafeHandles;

namespace Cinder.Core;

/// <summary>An item in the Recycle Bin.</summary>
public sealed class BinItem
{
    public string Drive { get; set; } = "";
    public string Data { get; set; } = "";
    public string Info { get; set; } = "";
    public string Original { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Deleted and Size hold the raw values as read; no unit is applied here.
    /// </summary>
    public long Deleted { get; set; }
}
