// Stand-in for the maker's licensing client and its licence and update server.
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

public sealed class MintClient(MintOptions options)
{
    public LicenceStatus GetStatus() => throw new NotImplementedException();
    public Task<ActivationResult> ActivateAsync(string key) => throw new NotImplementedException();
    public Task<RefreshResult> RefreshAsync(bool force = false) => throw new NotImplementedException();
    public Task<bool> DeactivateAsync() => throw new NotImplementedException();
    public Task<UpdateCheck> CheckForUpdateAsync() => throw new NotImplementedException();
    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) => throw new NotImplementedException();
    public void LaunchInstaller(string file, UpdateInfo update, string arguments) => throw new NotImplementedException();
}
