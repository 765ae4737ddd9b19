using Cinder.Core;
using Mint.Client;

namespace Cinder;

/// <summary>
/// Everything about paying, in one place.
/// </summary>
public static class Licensing
{
    public const string ServerUrl = "https://store.example";
    public const string Product = "cinder";

    /// <summary>
    /// Public keys for verifying signed licences and releases; used only to check, not to sign.
    /// </summary>
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    /// <summary>The release date of this build.</summary>
    public static readonly DateOnly ReleasedOn = new(2026, 10, 12);

    /// <summary>Length of the free trial, in days.</summary>
    public const int TrialDays = 14;

    public static event Action? Changed;

    /// <summary>The newest build, noticed in the background at start-up.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    private static MintClient? _client;
    private static LicenceStatus _status = new(LicenceState.Trial, "");
    /// <summary>
    /// Environment.TickCount64 at the last read of the status; 0 forces a reload on the first
    /// access.
    /// </summary>
    private static long _statusAt;

    public static string StoreUrl => $"{ServerUrl}/p/{Product}";
    public static string ManageUrl => $"{ServerUrl}/licence";
    public static string Version
    {
        get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    public static MintClient Client => _client ??= new(new MintOptions
    {
        ServerUrl = ServerUrl, Product = Product, AppVersion = Version,
        ReleasedOn = ReleasedOn, LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey, TrialDays = TrialDays,
        DataDirectory = Paths.LicenceDir,
    });

    /// <summary>
    /// What the program may do. Read at the start of every job, so it
    /// re-reads on a short timer rather than asking Mint on each one.
    /// </summary>
    public static LicenceStatus Status
    {
        get
        {
            // Read at most once a minute; Environment.TickCount64 is monotonic, so clock changes
            // do not affect it.
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }

    public static bool Full => Status.CanRun;

    public static void Reload()
    {
        _statusAt = Environment.TickCount64;
        // On failure the last known status is kept, and the timestamp has already moved, so a
        // failing read is retried only after another minute.
        try { _status = Client.GetStatus(); }
        catch (Exception ex) { Log.Write("Licence: " + ex.Message); }
    }

    /// <summary>Sets it outright (used by the background refresh, which already has the answer).</summary>
    public static void Set(LicenceStatus status)
    {
        // Stamping the time keeps the next Status read from replacing this fresh answer with the
        // local one.
        _status = status;
        _statusAt = Environment.TickCount64;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlisted states fall back to the enum name.
    /// </summary>
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed           => "Licensed",
        LicenceState.Trial              => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired       => "Trial ended",
        LicenceState.Revoked            => "Licence revoked",
        LicenceState.NeedsCheck         => "Licence needs a check",
        LicenceState.UpdateNotCovered   => "Version not covered",
        _                               => s.State.ToString(),
    };
}
