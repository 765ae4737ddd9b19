// Stand-in for the maker's licensing client and, behind it, its licence and update server, neither of
// which can be had here. The trial is real and runs out; the server refuses every key and knows of no
// newer build.
namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public DateOnly ReleasedOn { get; set; }
    public string LicencePublicKey { get; set; } = "";
    public string ReleasePublicKey { get; set; } = "";
    public int TrialDays { get; set; }
    public string DataDirectory { get; set; } = "";
}

// Expired and TrialExpired are one state: the program reads an ended trial under both names.
public enum LicenceState { None, Trial, TrialExpired, Expired = TrialExpired, Licensed, Revoked, NeedsCheck, UpdateNotCovered }

public enum CheckOutcome { Confirmed, ConnectionFailed, LicenceInvalid }

public sealed class Licence
{
    public DateTimeOffset UpdatesUntil { get; set; }
    public DateTimeOffset? OfflineUntil { get; set; }
}

public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public bool CanRun { get; init; }
    public int TrialDaysLeft { get; init; }
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public long Size { get; set; }
    public string Notes { get; set; } = "";
}

public sealed record ActivationResult(bool Success, string Error, string Message, LicenceStatus Status);
public sealed record RefreshResult(LicenceStatus Status, CheckOutcome Outcome);
public sealed record UpdateCheck(UpdateInfo? Update, string LatestVersion, bool Entitled, string RenewUrl);

public sealed class MintUnreachableException(string message) : Exception(message);
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>
/// The licensing client. The trial is kept here, on this PC; the licence and update server behind it
/// cannot be had, so it is never contacted: every key is refused and no newer build is known.
/// </summary>
public sealed class MintClient(MintOptions options)
{
    // The trial record: line 1 the local date of first use, line 2 the latest local date seen since,
    // both yyyy-MM-dd. It is written only here, and only ever later dates into line 2.
    private const string TrialFile = "trial";
    // Any "*.lic" file in DataDirectory is taken for a licence file. None is genuine, since nothing
    // here can sign one, so it is ignored and reported.
    private const string LicencePattern = "*.lic";
    private const string DateFormat = "yyyy-MM-dd";

    private readonly object _gate = new();

    /// <summary>The state on this PC, read afresh; the first read starts the trial.</summary>
    public LicenceStatus GetStatus()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(options.DataDirectory);
            bool rejected = Directory.EnumerateFiles(options.DataDirectory, LicencePattern).Any();
            var today = DateOnly.FromDateTime(DateTime.Now);
            // The record is kept in DataDirectory and again for this Windows user, so another data
            // folder does not begin another trial: the earliest start and the latest date seen win.
            string[] files = [Path.Combine(options.DataDirectory, TrialFile),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Mint", options.Product, TrialFile)];
            DateOnly? first = null;
            var seen = today;
            foreach (var file in files.Where(File.Exists))
            {
                var lines = File.ReadAllLines(file);
                if (lines.Length == 0 || !TryDate(lines[0], out var began))
                    return Ended("The trial record on this PC is damaged, so the trial counts as ended.", rejected);
                if (first is null || began < first) first = began;
                // Setting the clock back gains nothing: the count runs from the latest date ever seen.
                if (lines.Length > 1 && TryDate(lines[1], out var s) && s > seen) seen = s;
            }
            var start = first ?? today;
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, $"{Stamp(start)}\n{Stamp(seen)}\n");
            }
            // A first use later than any date seen on this PC was not written by this client.
            if (start > seen)
                return Ended("The trial record on this PC has a start date in the future, so the trial counts as ended.", rejected);
            var end = start.AddDays(options.TrialDays);
            int left = options.TrialDays - (seen.DayNumber - start.DayNumber);
            if (left <= 0) return Ended($"The free trial ended on {end:d MMM yyyy}.", rejected);
            return new LicenceStatus(LicenceState.Trial, $"The free trial began on {start:d MMM yyyy} and ends on {end:d MMM yyyy}.")
            {
                CanRun = true, TrialDaysLeft = left, LicenceFileRejected = rejected,
            };
        }
    }

    /// <summary>The server refuses every key; the status is left as it was.</summary>
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "refused", "The licence server refused this key.", GetStatus()));

    /// <summary>The server is not reached, so the local status comes back unchanged.</summary>
    public Task<RefreshResult> RefreshAsync(bool force = false) =>
        Task.FromResult(new RefreshResult(GetStatus(), CheckOutcome.ConnectionFailed));

    /// <summary>There is no licence on this PC to release, and no server to release it with.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    /// <summary>The update server knows no build newer than this one.</summary>
    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromResult(new UpdateCheck(null, options.AppVersion, true, $"{options.ServerUrl}/p/{options.Product}"));

    /// <summary>No update is ever offered, so there is nothing to download.</summary>
    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new UpdateVerificationException($"Version {update.Version} is not offered by the update server, so nothing was downloaded."));

    /// <summary>Only an installer this client downloaded and verified may start, and there is none.</summary>
    public void LaunchInstaller(string file, UpdateInfo update, string arguments) =>
        throw new UpdateVerificationException($"Version {update.Version} was not downloaded and verified here, so it was not started.");

    private static LicenceStatus Ended(string message, bool rejected) =>
        new(LicenceState.TrialExpired, message) { CanRun = false, TrialDaysLeft = 0, LicenceFileRejected = rejected };

    private static string Stamp(DateOnly d) => d.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);

    private static bool TryDate(string text, out DateOnly d) =>
        DateOnly.TryParseExact(text.Trim(), DateFormat, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out d);
}
