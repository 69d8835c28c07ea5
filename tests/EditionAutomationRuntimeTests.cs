/*
 * Runs EditionAutomationRuntime with a clock that moves only when delayed, a window session that
 * turns invalid after a set number of checks, and an input driver that records every key and
 * click. The Lite cases expect right clicks stepping round a circle about the client centre, with
 * timed keys interleaved, until the window goes. They also expect input to be released once on
 * exit or cancellation and threshold potions to be refused. The AI case expects the run to be
 * handed to a ready engine and refused when no engine is given.
 */
using AutoPT.Application.Automation;
using AutoPT.Application.Contracts;
using AutoPT.Domain.Automation;
using AutoPT.Domain.Geometry;
using AutoPT.Domain.Input;
using AutoPT.Domain.Vision;
using AutoPT.Domain.Windowing;
using AutoPT.Infrastructure;

namespace AutoPT.Tests;

public class EditionAutomationRuntimeTests
{
    private sealed class FakeClock : IClock
    {
        /// <summary>
        /// Starts at the Unix epoch; DelayAsync adds the delay instead of waiting, so a run's
        /// timing is exact and takes no real time.
        /// </summary>
        public DateTimeOffset UtcNow { get; private set; } = DateTimeOffset.UnixEpoch;
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            UtcNow += delay;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A held 1024×768 window that stays valid for the given number of checks.
    /// </summary>
    private sealed class FakeSession(int validChecks) : IGameWindowSession
    {
        public GameWindowSessionInfo Info { get; } = new(42, new Size(1024, 768));
        /// <summary>
        /// Each read counts the captured parameter down; with validChecks 9 the first nine reads
        /// are true and every later one false.
        /// </summary>
        public bool IsValid => validChecks-- > 0;
    }

    private sealed class FakeInput : IInputDriver
    {
        public List<object> Sent { get; } = [];
        /// <summary>
        /// Counts ReleaseAllAsync calls; every test that checks it expects exactly one per run.
        /// </summary>
        public int Releases;
        public bool IsReady => true;
        public ValueTask<bool> SendKeyAsync(KeyInput input, CancellationToken cancellationToken) { Sent.Add(input); return ValueTask.FromResult(true); }
        public ValueTask<bool> SendMouseAsync(MouseInput input, CancellationToken cancellationToken) { Sent.Add(input); return ValueTask.FromResult(true); }
        public ValueTask ReleaseAllAsync(CancellationToken cancellationToken = default) { Releases++; return ValueTask.CompletedTask; }
    }

    private sealed class ReadyEngine : IAutomationEngine
    {
        public GameWindowSessionInfo? RanOn;
        public bool IsReady => true;
        public string Status => "sẵn sàng";
        /// <summary>
        /// Empty accessors, because these tests never raise or observe snapshots.
        /// </summary>
        public event EventHandler<VisionSnapshot>? SnapshotAvailable { add { } remove { } }
        public Task RunAsync(GameWindowSessionInfo session, IInputDriver input, AutomationOptions options, CancellationToken cancellationToken)
        {
            RanOn = session;
            return Task.CompletedTask;
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Ticks of 100 ms and the right button, with F1 every 250 ms and key 1 every 400 ms;
    /// byThreshold asks for potions by threshold, which Lite is expected to refuse.
    /// </summary>
    private static AutomationOptions Options(bool byThreshold = false) => new(
        TimeSpan.FromMilliseconds(100), MouseButton.Right, byThreshold,
        [new TimedKey("F1", TimeSpan.FromMilliseconds(250))],
        [new TimedKey("1", TimeSpan.FromMilliseconds(400))]);

    [Fact]
    public async Task CircleClicksAroundTheCentreAndPressesKeysOnTheirIntervalsUntilTheWindowGoes()
    {
        var input = new FakeInput();
        var runtime = new EditionAutomationRuntime(ProductAutomationMode.Lite, null, new FakeClock());

        // Nine valid checks give nine ticks and so nine clicks.
        await runtime.RunAsync(new FakeSession(validChecks: 9), input, Options(), CancellationToken.None);

        var clicks = input.Sent.OfType<MouseInput>().ToArray();
        Assert.Equal(9, clicks.Length);
        Assert.All(clicks, click => Assert.Equal(MouseButton.Right, click.Button));
        // 1024×768 puts the centre at (512, 384) and the radius is 192; click 0 sits at angle 0,
        // click 2 a quarter turn on with y growing downward, and click 4 half a turn on, so eight
        // clicks make one turn and click 8 repeats click 0.
        Assert.Equal(new MouseInput(MouseButton.Right, 512 + 192, 384), clicks[0]);
        Assert.Equal(new MouseInput(MouseButton.Right, 512, 384 + 192), clicks[2]);
        Assert.Equal(new MouseInput(MouseButton.Right, 512 - 192, 384), clicks[4]);
        Assert.Equal(8, clicks.Take(8).Distinct().Count());
        Assert.Equal(clicks[0], clicks[8]);
        // The 0.6 tolerance allows the diagonal points to be rounded to whole pixels.
        Assert.All(clicks, click => Assert.Equal(192, Math.Sqrt(Math.Pow(click.X - 512, 2) + Math.Pow(click.Y - 384, 2)), 0.6));
        // Ticks are 100 ms apart: the potion (400 ms) fires at 0, 400 and 800, the skill (250 ms) at 0, 300 and 600.
        var keys = input.Sent.Select(sent => sent is KeyInput key ? key.Key : "click").ToArray();
        // Within a tick, keys come before the click and the potion before the skill, which is why
        // the list opens with "1", "F1" and then the first click.
        Assert.Equal(["1", "F1", "click", "click", "click", "F1", "click", "1", "click", "click", "F1", "click", "click", "1", "click"], keys);
        Assert.Equal(1, input.Releases);
    }

    [Fact]
    public async Task CancelledRunReleasesInput()
    {
        var input = new FakeInput();
        var runtime = new EditionAutomationRuntime(ProductAutomationMode.Lite, null, new FakeClock());

        // The token is already cancelled, so nothing may be sent, yet input must still be released
        // once.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runtime.RunAsync(new FakeSession(10), input, Options(), new CancellationToken(true)));

        Assert.Empty(input.Sent);
        Assert.Equal(1, input.Releases);
    }

    [Fact]
    public async Task ThresholdPotionsAreRefusedInLite()
    {
        var input = new FakeInput();
        var runtime = new EditionAutomationRuntime(ProductAutomationMode.Lite, null, new FakeClock());

        // The refusal must come before any key or click is sent.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.RunAsync(new FakeSession(10), input, Options(byThreshold: true), CancellationToken.None));

        Assert.Equal("AutoPT Lite không có vision", error.Message);
        Assert.Empty(input.Sent);
    }

    [Fact]
    public async Task AiModeNeedsAReadyEngine()
    {
        // With no engine, AI mode throws with the status text of UnavailableVisionCapability as
        // its message.
        var unavailable = new EditionAutomationRuntime(ProductAutomationMode.AI, null, new FakeClock());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => unavailable.RunAsync(new FakeSession(10), new FakeInput(), Options(), CancellationToken.None));
        Assert.Equal(new UnavailableVisionCapability().Status, error.Message);

        var engine = new ReadyEngine();
        var session = new FakeSession(10);
        var input = new FakeInput();
        // With a ready engine, even threshold potions are accepted; the engine is given the
        // session's Info and input is still released once.
        await new EditionAutomationRuntime(ProductAutomationMode.AI, engine, new FakeClock()).RunAsync(session, input, Options(byThreshold: true), CancellationToken.None);

        Assert.Same(session.Info, engine.RanOn);
        Assert.Equal(1, input.Releases);
    }
}
