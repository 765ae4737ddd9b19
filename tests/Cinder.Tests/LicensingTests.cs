using System.Globalization;
using Cinder.Core;
using Mint.Client;

namespace Cinder.Tests;

/// <summary>
/// Licensing keeps its client (pinned to the data folder it first saw) and its status in statics,
/// so the licensing tests share one temporary data folder and never run beside other tests.
/// </summary>
[CollectionDefinition("Licensing", DisableParallelization = true)]
public sealed class LicensingCollection : ICollectionFixture<LicensingFolder>;

/// <summary>
/// A fresh data folder, and the status Licensing read from it at its first use, as the program does
/// at start-up. Later tests only ever move the trial's start earlier, never back to fresh.
/// </summary>
public sealed class LicensingFolder : IDisposable
{
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "cinder-licensing-" + Guid.NewGuid().ToString("N"));
    public string LicenceDir { get; }
    public LicenceStatus First { get; }
    public bool FirstFull { get; }

    public LicensingFolder()
    {
        Directory.CreateDirectory(DataDir);
        // The stand-in keeps a second copy of the trial record for this user, under the local
        // application data folder (XDG_DATA_HOME on Linux): a fresh one here too.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataDir, "user"));
        Paths.Init(["--data", DataDir]);
        LicenceDir = Paths.LicenceDir;
        Licensing.Reload();
        First = Licensing.Status;
        FirstFull = Licensing.Full;
    }

    public void Dispose()
    {
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}

[Collection("Licensing")]
public class LicensingTests(LicensingFolder folder)
{
    // The stand-in's trial record: the local date of first use, yyyy-MM-dd, on its first line.
    private void TrialBegan(int daysAgo) =>
        File.WriteAllText(Path.Combine(folder.LicenceDir, "trial"),
            DateOnly.FromDateTime(DateTime.Now).AddDays(-daysAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\n");

    [Fact]
    public void A_fresh_data_folder_is_a_running_trial_with_full_features()
    {
        var s = folder.First;
        Assert.Equal(LicenceState.Trial, s.State);
        Assert.True(s.CanRun);
        Assert.True(folder.FirstFull);
        Assert.Equal(Licensing.TrialDays, s.TrialDaysLeft);
        Assert.Equal($"Trial: {Licensing.TrialDays} days left", Licensing.ShortLabel(s));
        Assert.False(s.LicenceFileRejected);
        // The first use started the trial in the data folder.
        Assert.True(File.Exists(Path.Combine(folder.DataDir, "Licence", "trial")));
    }

    [Fact]
    public void A_trial_begun_more_than_TrialDays_ago_locks_the_features()
    {
        TrialBegan(Licensing.TrialDays + 1);
        Licensing.Reload();
        var s = Licensing.Status;
        Assert.False(Licensing.Full);
        Assert.Equal(LicenceState.TrialExpired, s.State);
        // The lock screen and the Licence page read the same state under its other name.
        Assert.Equal(LicenceState.Expired, s.State);
        Assert.Equal("Trial ended", Licensing.ShortLabel(s));
    }

    [Fact]
    public async Task An_activation_is_refused_and_leaves_the_features_locked()
    {
        TrialBegan(Licensing.TrialDays + 1);
        Licensing.Reload();
        var r = await Licensing.Client.ActivateAsync("ABCD-1234-EFGH-5678");
        Assert.False(r.Success);
        Assert.NotEmpty(r.Error);
        Assert.NotEmpty(r.Message);
        // Applied as the lock screen and the Licence page apply it.
        Licensing.Set(r.Status);
        Assert.False(Licensing.Full);
        Assert.Equal("Trial ended", Licensing.ShortLabel(Licensing.Status));
    }
}
