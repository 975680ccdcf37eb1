/*
 * Tests three threading helpers. Debouncer runs its action once after a burst of triggers and
 * sends exceptions to its Error event. LatestWinsMailbox lets a producer fill and publish a
 * reusable item while a consumer takes only the newest, counting replaced ones as dropped. Timebox
 * runs a function with a time limit and reports completion, timeout or failure as a result value.
 */
using ThunderScreen.Logic.Threading;

namespace ThunderScreen.Tests;

public class ThreadingTests
{
    [Fact]
    public void Debouncer_CoalescesABurstIntoOneRunAndReportsErrors()
    {
        var runs = 0;
        using var ran = new SemaphoreSlim(0);
        // All five triggers fall within the 40 ms quiet period, so they coalesce into one run. The
        // action's exception reaches Error instead of escaping.
        using var debouncer = new Debouncer(TimeSpan.FromMilliseconds(40), () =>
        {
            Interlocked.Increment(ref runs);
            ran.Release();
            throw new InvalidOperationException("boom");
        });
        Exception? reported = null;
        debouncer.Error += ex => reported = ex;

        for (var i = 0; i < 5; i++)
        {
            debouncer.Trigger();
        }

        Assert.True(ran.Wait(TimeSpan.FromSeconds(5)));
        // An extra 150 ms with no second release shows no further run was scheduled.
        Assert.False(ran.Wait(TimeSpan.FromMilliseconds(150)));
        Assert.Equal(1, Volatile.Read(ref runs));
        Assert.IsType<InvalidOperationException>(reported);
    }

    [Fact]
    public void Mailbox_KeepsTheNewestItemAndCountsTheDroppedOne()
    {
        // The mailbox builds items with the factory. The reset callback clears Value, which
        // HasContent reads.
        using var mailbox = new LatestWinsMailbox<Item>(() => new Item(), item => item.Value = null);

        mailbox.ProducerItem.Value = 1;
        mailbox.Publish();
        // Publishing again before a take replaces the unread item, and the first publish counts as
        // dropped.
        mailbox.ProducerItem.Value = 2;
        mailbox.Publish();

        var taken = mailbox.TryTake();
        Assert.Equal(2, taken?.Value);
        Assert.Equal(1, mailbox.DroppedCount);
        // The taken item is handed back, and with nothing newly published TryTake returns null.
        mailbox.Release(taken!);
        Assert.Null(mailbox.TryTake());

        mailbox.ProducerItem.Value = 3;
        mailbox.Publish();
        Assert.Equal(3, mailbox.TryTake()?.Value);
        // 3 published = 2 taken + 1 dropped.
        Assert.Equal((3, 1, 2), (mailbox.PublishedCount, mailbox.DroppedCount, mailbox.TakenCount));
    }

    [Fact]
    public void Timebox_ReportsCompletedTimedOutAndFailed()
    {
        // Setting this after the checks lets the timed-out work finish rather than block for its
        // full five seconds.
        var release = new ManualResetEventSlim();

        var completed = Timebox.Run(() => 42, TimeSpan.FromSeconds(5), "ok");
        // Timebox returns after 50 ms with TimedOut and a TimeoutException while the work is still
        // blocked. A thrown IOException comes back as Faulted instead of being rethrown.
        var timedOut = Timebox.Run(() => release.Wait(TimeSpan.FromSeconds(5)), TimeSpan.FromMilliseconds(50), "hang");
        var failed = Timebox.Run<int>(() => throw new IOException("disk"), TimeSpan.FromSeconds(5), "fail");
        release.Set();

        Assert.Equal(new TimeboxResult<int>(TimeboxOutcome.Completed, 42, null), completed);
        Assert.True(completed.Succeeded);
        Assert.Equal(TimeboxOutcome.TimedOut, timedOut.Outcome);
        Assert.IsType<TimeoutException>(timedOut.Error);
        Assert.Equal(TimeboxOutcome.Faulted, failed.Outcome);
        Assert.IsType<IOException>(failed.Error);
        Assert.False(failed.Succeeded);
    }

    /// <summary>
    /// The mailbox reads HasContent to tell a filled item from one its reset callback has cleared.
    /// </summary>
    private sealed class Item : IMailboxItem
    {
        public int? Value { get; set; }

        public bool HasContent => Value is not null;
    }
}
