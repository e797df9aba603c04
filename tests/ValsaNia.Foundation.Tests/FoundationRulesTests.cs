/*
 * Checks three small foundation rules with xUnit facts: the setup wizard's page order and its
 * gates, the five-minute window of RepeatedFailureTracker, and which VolumeAdjustmentResult
 * outcomes count as success. The tracker test runs on ManualTime, a TimeProvider whose timestamp
 * moves only when Advance is called, so no test waits on the real clock.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Diagnostics;
using ValsaNia.Presentation.Setup;
using Xunit;

namespace ValsaNia.Foundation.Tests;

public class FoundationRulesTests
{
    [Fact]
    public async Task SetupWizard_WalksPagesInOrder_AndStopsAtLicenceWithoutAccess()
    {
        var completed = 0;
        // The callback counts completions, and the final assert expects exactly one, so a wizard
        // that completed twice would fail.
        var flow = new SetupWizardFlow(accessOnly: false, hasAccess: false, () => completed++);
        Assert.Equal(SetupPage.Welcome, flow.Page);

        // Two advances go from Welcome through the second page to Licence.
        await flow.AdvanceAsync();
        await flow.AdvanceAsync();
        Assert.Equal(SetupPage.Licence, flow.Page);

        // Without access the Licence page does not move on, however often AdvanceAsync is called.
        await flow.AdvanceAsync();
        Assert.Equal(SetupPage.Licence, flow.Page);

        // Once Update grants access, three more advances reach Terms, the fifth of five pages as
        // ProgressText shows.
        flow.Update(hasAccess: true, busy: false);
        await flow.AdvanceAsync();
        await flow.AdvanceAsync();
        await flow.AdvanceAsync();
        Assert.Equal(SetupPage.Terms, flow.Page);
        Assert.Equal("Step 5 of 5", flow.ProgressText);

        // Terms is not yet accepted, so this advance neither finishes nor calls the callback.
        await flow.AdvanceAsync();
        Assert.False(flow.Finished);

        flow.TermsAccepted = true;
        await flow.AdvanceAsync();
        Assert.True(flow.Finished);
        Assert.Equal(1, completed);
    }

    [Fact]
    public void RepeatedFailure_IsSuppressedWithinFiveMinutes_ThenReportedWithCount()
    {
        var clock = new ManualTime();
        var tracker = new RepeatedFailureTracker<string>(clock);

        // The first report of a key and message passes; identical repeats are suppressed. A
        // different message for the same key is reported at once with a count of 0, so suppressed
        // "timeout" repeats are not carried over to "refused".
        Assert.True(tracker.TryReport("connect", "timeout", out _));
        Assert.False(tracker.TryReport("connect", "timeout", out _));
        Assert.False(tracker.TryReport("connect", "timeout", out _));
        Assert.True(tracker.TryReport("connect", "refused", out var afterOther));
        Assert.Equal(0, afterOther);

        Assert.False(tracker.TryReport("connect", "refused", out _));
        // Exactly five minutes after the first "refused" the window has closed, so the next report
        // passes and its count is 1, the one "refused" repeat swallowed in between.
        clock.Advance(TimeSpan.FromMinutes(5));
        Assert.True(tracker.TryReport("connect", "refused", out var suppressed));
        Assert.Equal(1, suppressed);
    }

    [Fact]
    public void VolumeResult_SucceedsOnlyForAcceptedOutcomes()
    {
        // Applied, Coalesced and NoOp all succeed; Rejected fails, and its Reason is what the
        // IOperationResult interface gives as FailureReason.
        Assert.True(new VolumeAdjustmentResult(VolumeAdjustmentOutcome.Applied, -30).IsSuccess);
        Assert.True(new VolumeAdjustmentResult(VolumeAdjustmentOutcome.Coalesced, -30).IsSuccess);
        Assert.True(new VolumeAdjustmentResult(VolumeAdjustmentOutcome.NoOp, -30).IsSuccess);
        var rejected = new VolumeAdjustmentResult(VolumeAdjustmentOutcome.Rejected, -30, Reason: "refused");
        Assert.False(rejected.IsSuccess);
        Assert.Equal("refused", ((ValsaNia.Contracts.Features.IOperationResult)rejected).FailureReason);
    }

    private sealed class ManualTime : TimeProvider
    {
        private long _ticks;
        /// <summary>
        /// The timestamp frequency equals TimeSpan's ticks per second, so timestamps are plain
        /// TimeSpan ticks and Advance(5 minutes) moves elapsed time by exactly five minutes.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => _ticks;
        public void Advance(TimeSpan by) => _ticks += by.Ticks;
    }
}
