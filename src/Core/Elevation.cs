namespace Cinder.Core;

public sealed class HelperRequest
{
    public string Cmd { get; set; } = "";
    public string Volume { get; set; } = "";
    public EraseRequest? Erase { get; set; }
}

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

public static class Elevation
{
    public static bool Allowed { get; set; } = true;
    public static HelperReply Call(HelperRequest request, Action<HelperReply>? progress = null) => throw new NotImplementedException();
    public static HelperReply Serve(HelperRequest request, Action<HelperReply>? progress) => throw new NotImplementedException();
    public static int RunHelper(string arg) => throw new NotImplementedException();
}
