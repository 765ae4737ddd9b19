namespace Cinder.Core;

/// <summary>Result of shredding a file, erasing a drive or emptying the recycle bin.</summary>
public sealed record ActionResult(bool Ok, string Message, bool Cancelled = false)
{
    /// <summary>
    /// Done is always Ok and never marked cancelled.
    /// </summary>
    public static ActionResult Done(string message) => new(true, message);
    /// <summary>
    /// A cancellation is reported as a failure with Cancelled set.
    /// </summary>
    public static ActionResult Fail(string message, bool cancelled = false) => new(false, message, cancelled);
}
