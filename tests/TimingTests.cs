using System;
using System.Collections;
using Normal.Realtime;
using Normal.Realtime.Serialization;
using UnityEngine;
using Xunit;
using Context = Normal.Realtime.CoroutineRunner.CoroutineContext;
using State = Normal.Realtime.CoroutineRunner.CoroutineContext.State;

[Collection("Engine")]
public class TimingTests
{
    /// <summary>
    /// The first function blends two entries by t. The second continues from an entry at a fixed
    /// 100 units per second, which keeps extrapolated values easy to check.
    /// </summary>
    static Timeline<double> Lerp() => new((a, b, t) => a.value + (b.value - a.value) * t, (f, time) => f.value + 100 * (time - f.time));

    [Fact]
    public void TimelinePlaysBackAnInterpolationDelayBehindRoomTime()
    {
        var timeline = Lerp();
        for (int i = 0; i < 4; i++) timeline.Add(i * 0.05, i * 10.0);
        var delay = new InterpolationDelay();
        // With these samples the delay becomes 0.11 and its basis becomes the sent time, 0.15.
        delay.Adjust(0.15, 0.2, 0.05);
        Assert.Equal((0.11, 0.15), (Math.Round(delay.delay, 5), delay.basis));
        // Playing back at 0.19 - 0.11 = 0.08 falls between (0.05, 10) and (0.1, 20) at t = 0.6,
        // which gives 16.
        Assert.Equal(16.0, timeline.Get(0.19 - delay.delay), 3);
    }

    [Theory]
    [InlineData(0.5, 10.0)]
    [InlineData(1.5, 15.0)]
    [InlineData(3.5, 80.0)]
    public void TimelineClampsBeforeOldestInterpolatesInsideAndExtrapolatesAfterNewest(double time, double expected)
    {
        var timeline = Lerp();
        for (int i = 1; i <= 3; i++) timeline.Add(i, i * 10.0);
        // With entries (1,10), (2,20) and (3,30): 0.5 clamps to the oldest value, 10; 1.5 blends
        // to 15; and 3.5 extrapolates to 30 + 100 × 0.5 = 80.
        Assert.Equal(expected, timeline.Get(time), 6);
    }

    [Fact]
    public void TimelineKeepsTheNewestTenEntriesInStrictTimeOrder()
    {
        var timeline = new Timeline<double>();
        // An empty timeline has nothing to return, so it throws.
        Assert.Throws<InvalidOperationException>(() => timeline.Get(0));
        for (int i = 1; i <= 12; i++) timeline.Add(i, i);
        // After twelve adds the timeline keeps times 3 to 12. Adding time 12 again is not strictly
        // later than the newest entry, so it throws.
        Assert.Throws<InvalidOperationException>(() => timeline.Add(12, 0));
        // Index 0 is the newest entry. With no blend function given, 5.5 yields the earlier
        // entry's 5 rather than 5.5.
        Assert.Equal((3.0, 3.0, 12.0, 5.0), (timeline.GetOldestTime(), timeline.GetOldestValue(), timeline.GetValueAtIndex(0), timeline.Get(5.5)));
        timeline.Clear();
        // After Clear, a time earlier than the old newest entry is accepted again.
        timeline.Add(0.5, 1);
        Assert.Equal(0.5, timeline.GetOldestTime());
    }

    [Theory]
    [InlineData(0.005f, 0.2, 0.175)]
    [InlineData(0.005f, 0.0, 0.165)]
    [InlineData(1f, 0.2, 0.3)]
    [InlineData(1f, 0.0, 0.0)]
    public void InterpolationDelayStepsAfterFivePenaltiesWithinBounds(float step, double latency, double expected)
    {
        // Both step sizes get the same value, so rises and falls move by the same amount.
        var delay = new InterpolationDelay(step, step);
        delay.Adjust(0, 0.1, 0.05);
        // Four out-of-band samples leave the delay at 0.17; the fifth one changes it.
        for (int i = 1; i <= 4; i++) delay.Adjust(i, i + latency, 0.05);
        Assert.Equal(0.17, delay.delay, 4);
        delay.Adjust(5, 5 + latency, 0.05);
        // With a step of 0.005, the fifth penalty raises 0.17 to 0.175 for high latency or lowers
        // it to 0.165 for zero latency. A step of 1 is clamped to 0.3 at the top and to 0.0 at the
        // bottom.
        Assert.Equal(expected, delay.delay, 4);
    }

    [Fact]
    public void InterpolationDelayForgivesAPenaltyPerTwentyInBandSamplesAndResets()
    {
        var delay = new InterpolationDelay();
        int sent = 0;
        void Sample(double latency, int n) { for (int i = 0; i < n; i++, sent++) delay.Adjust(sent, sent + latency, 0.05); }
        Sample(0.1, 1);
        Sample(0.2, 4);
        // Twenty in-band samples at 0.09 forgive one of the four penalties, so the next high
        // sample brings the count back to four and leaves the delay at 0.17.
        Sample(0.09, 20);
        Sample(0.2, 1);
        Assert.Equal(0.17, delay.delay, 4);
        Sample(0.2, 1);
        // The fifth penalty steps the delay to 0.175 and sets the basis to that sample's sent
        // time, which is sent - 1 once the loop has counted it.
        Assert.Equal((0.175, sent - 1.0), (Math.Round(delay.delay, 4), delay.basis));
        delay.Reset();
        Assert.Equal(0.1f, delay.delay);
        Sample(0.2, 1);
        // After Reset, the first sample sets the delay straight to 0.29 instead of stepping
        // towards it.
        Assert.Equal(0.29, delay.delay, 4);
    }

    /// <summary>
    /// Decoding against local time 10: 7.5 and 14.5 come back unchanged, while 6.5 shares its code
    /// with 14.5 and decodes as 14.5. 10.00004 rounds to the nearest 2^-14 s, giving
    /// 10.00006103515625. 2^17 steps of 2^-14 s span the 8 s between 6.5 and 14.5.
    /// </summary>
    [Theory]
    [InlineData(7.5, 7.5)]
    [InlineData(14.5, 14.5)]
    [InlineData(6.5, 14.5)]
    [InlineData(10.00004, 10.00006103515625)]
    public void RoomTimeIsRecoveredFromSeventeenBitsNearLocalTime(double sent, double decoded)
        => Assert.Equal(decoded, StreamContextRoomTime.DecodeRoomTime(10, StreamContextRoomTime.EncodeRoomTime(sent)));

    /// <summary>
    /// Starts from the origin with no rotation and with gravity -10 on y. It uses one damping value
    /// and one speed limit for both linear and angular motion, and returns the time left over after
    /// whole steps.
    /// </summary>
    static (Vector3 p, Vector3 v, Quaternion r, float left) Simulate(Vector3 v, Vector3 av, bool gravity, float damping, float max, RigidbodyConstraints c, float dt, float step)
    {
        Vector3 p = Vector3.zero;
        var r = Quaternion.identity;
        var left = PhysXEmulation.SimulatePhysX(ref p, ref r, ref v, ref av, gravity, new Vector3(0, -10, 0), damping, damping, max, max, c, dt, step);
        return (p, v, r, left);
    }

    [Fact]
    public void PhysXRunsWholeStepsAndReturnsTheRemainder()
    {
        var (p, _, _, left) = Simulate(new(1, 0, 0), Vector3.zero, false, 0, 100, RigidbodyConstraints.None, 0.05f, 0.02f);
        // 0.05 s holds two 0.02 s steps, so the body moves 1 × 0.04 = 0.04 and 0.01 s is returned.
        Assert.Equal((0.01f, 0.04f), (MathF.Round(left, 4), MathF.Round(p.x, 4)));
    }

    /// <summary>
    /// Starting at 10 upward, in one 0.1 s step gravity gives 9. Damping 5 scales that by 1 - 0.5
    /// to 4.5. Damping 20 would go below zero, so the result is 0. A max of 5 caps it at 5, and a Y
    /// lock zeroes it. The position then moves by the new velocity × 0.1.
    /// </summary>
    [Theory]
    [InlineData(0f, 100f, RigidbodyConstraints.None, 9f)]
    [InlineData(5f, 100f, RigidbodyConstraints.None, 4.5f)]
    [InlineData(20f, 100f, RigidbodyConstraints.None, 0f)]
    [InlineData(0f, 5f, RigidbodyConstraints.None, 5f)]
    [InlineData(0f, 100f, RigidbodyConstraints.FreezePositionY, 0f)]
    public void PhysXTickAppliesGravityDampingLimitAndLocksBeforeMoving(float damping, float max, RigidbodyConstraints c, float vy)
    {
        var (p, v, _, _) = Simulate(new(0, 10, 0), Vector3.zero, true, damping, max, c, 0.1f, 0.1f);
        Assert.Equal((vy, MathF.Round(vy * 0.1f, 4)), (MathF.Round(v.y, 4), MathF.Round(p.y, 4)));
    }

    [Theory]
    [InlineData(RigidbodyConstraints.None, 90f)]
    [InlineData(RigidbodyConstraints.FreezeRotationY, 0f)]
    public void PhysXAngularVelocityTurnsAboutItsAxisUnlessLocked(RigidbodyConstraints c, float degrees)
    {
        // π/2 rad/s over four 0.25 s steps turns the body 90° about Y, or not at all when Y
        // rotation is locked.
        var (_, _, r, _) = Simulate(Vector3.zero, new(0, Mathf.PI / 2, 0), false, 0, 100, c, 1f, 0.25f);
        Assert.True(Quaternion.Dot(Quaternion.Euler(0, degrees, 0), r) > 0.9999f);
    }

    [Fact]
    public void RigidbodyFrameExtrapolatesItsTurnInRadiansPerSecond()
    {
        var frame = new RigidbodyPhysicsBodyFrame(Vector3.zero, Quaternion.identity, Vector3.one, Vector3.zero, new(0, Mathf.PI / 2, 0));
        // One second at π/2 rad/s gives the same 90° as the simulation, so the frame's angular
        // velocity is read in radians per second.
        var r = RigidbodyPhysicsBodyFrame.Extrapolate(new TimelineEntry<RigidbodyPhysicsBodyFrame>(0, frame), 1).rotation;
        Assert.True(Quaternion.Dot(Quaternion.Euler(0, 90, 0), r) > 0.9999f);
    }

    static (CoroutineRunner, GameObject) Runner()
    {
        // Each runner test starts from a fresh engine, so objects and coroutines from earlier
        // tests are gone.
        Engine.Reset();
        var go = new GameObject("runner");
        return (go.AddComponent<CoroutineRunner>(), go);
    }

    [Fact]
    public void CoroutineRunnerRunsABoundCoroutineToCompletionOnce()
    {
        var (runner, _) = Runner();
        int steps = 0, cleanups = 0;
        var ctx = new Context { cleanupAction = () => cleanups++ };
        IEnumerator Run() { steps++; yield return null; steps++; ctx.CompleteAndCleanUp(); }
        ctx.Bind(Run());
        // RunCoroutine runs the body up to its first yield before it returns, so steps is already
        // 1.
        Assert.Same(ctx, runner.RunCoroutine(ctx));
        Assert.Equal((1, State.Running), (steps, ctx.state));
        Engine.Step(0.02f);
        Assert.Equal((2, 1, State.Completed), (steps, cleanups, ctx.state));
        // A completed context is not started again, and RunCoroutine returns null.
        Assert.Null(runner.RunCoroutine(ctx));

        // A body that completes before its first yield.
        var early = new Context { cleanupAction = () => cleanups++ };
        IEnumerator Done() { early.CompleteAndCleanUp(); yield break; }
        early.Bind(Done());
        // The body completes before yielding, so its cleanup runs inside RunCoroutine.
        runner.RunCoroutine(early);
        Assert.Equal((2, State.Completed), (cleanups, early.state));
    }

    [Fact]
    public void CoroutineCancelStopsItAndDestroyingTheRunnerCancelsTheRest()
    {
        var (runner, go) = Runner();
        int[] steps = new int[2], cleanups = new int[2];
        var ctx = new Context[2];
        IEnumerator Loop(int k) { while (true) { steps[k]++; yield return null; } }
        for (int i = 0; i < 2; i++)
        {
            int k = i;
            ctx[k] = new() { cleanupAction = () => cleanups[k]++ };
            ctx[k].Bind(Loop(k));
            runner.RunCoroutine(ctx[k]);
        }
        // Loop 0 is cancelled after its first step, so it stays at one step while loop 1 gets a
        // second step on the next frame.
        ctx[0].CancelAndCleanUp();
        // A body that cancels itself before its first yield.
        int early = 0;
        var self = new Context();
        IEnumerator Cancel() { self.CancelAndCleanUp(); while (true) { early++; yield return null; } }
        self.Bind(Cancel());
        runner.RunCoroutine(self);
        Engine.Step(0.02f);
        Assert.Equal(new[] { 1, 2 }, steps);
        // Cancelling inside the body does not stop the code before the first yield, so early is 1.
        // The body is not resumed after that.
        Assert.Equal((1, State.Cancelled), (early, self.state));
        // Destroying the runner's object cancels loop 1, which is still running. Loop 0 was
        // already cancelled and is not cleaned up a second time.
        UnityEngine.Object.Destroy(go);
        Engine.Step(0.02f);
        Assert.All(ctx, c => Assert.Equal(State.Cancelled, c.state));
        Assert.Equal(new[] { 1, 1 }, cleanups);
    }
}
