/*
 * Runs JobControl.Checkpoint on a pool thread and checks when and how it returns. It should return
 * true once resumed or no longer held, and false once cancelled, even while blocked.
 */
using Cinder.Core;

namespace Cinder.Tests;

public class JobControlTests
{
    /// <summary>
    /// Passes only if the delay wins, meaning the job is still blocked after ms.
    /// </summary>
    private static async Task StillWaiting(Task job, int ms) => Assert.NotSame(job, await Task.WhenAny(job, Task.Delay(ms)));

    [Fact]
    public async Task A_paused_job_waits_for_resume_and_a_cancel_wakes_it_to_stop()
    {
        var c = new JobControl();
        Assert.True(c.Checkpoint());
        c.Pause();
        var job = Task.Run(c.Checkpoint);
        await StillWaiting(job, 300);
        c.Resume();
        Assert.True(await job.WaitAsync(TimeSpan.FromSeconds(2)));

        c.Pause();
        job = Task.Run(c.Checkpoint);
        await StillWaiting(job, 100);
        // The cancel wakes it at once, not at its next half-second look.
        c.Cancel();
        Assert.False(await job.WaitAsync(TimeSpan.FromMilliseconds(200)));
        // The cancel lasts, so later checkpoints keep answering false.
        Assert.False(c.Checkpoint());
    }

    [Fact]
    public async Task A_hold_is_asked_every_half_second_and_its_time_is_left_out_of_the_speed()
    {
        bool held = true;
        int asked = 0;
        // Interlocked because Hold is called on the job's thread while the test reads the count.
        var c = new JobControl { Hold = () => { Interlocked.Increment(ref asked); return held; } };
        var job = Task.Run(c.Checkpoint);
        await StillWaiting(job, 700);
        held = false;
        Assert.True(await job.WaitAsync(TimeSpan.FromSeconds(2)));
        // Asked again every half second, not in a busy loop.
        Assert.InRange(asked, 2, 5);
        Assert.True(c.Progress.PausedMs >= 700);
        // Checkpoint spent over 700 ms held, yet Seconds stays under half a second, so held time
        // is not counted.
        Assert.InRange(c.Progress.Seconds, 0.001, 0.5);

        held = true;
        job = Task.Run(c.Checkpoint);
        await StillWaiting(job, 300);
        c.Cancel();
        Assert.False(await job.WaitAsync(TimeSpan.FromSeconds(2)));
    }
}
