/*
 * Drives the automation panel. It loads settings from a per-edition store or builds defaults, and
 * shows them as editable rows. The one command toggles between StartAsync and StopAsync.
 * StartAsync refuses to start when the licence is invalid, a row is bad or the window is unusable;
 * otherwise it saves the settings and starts RunAsync without awaiting it. The running task is
 * kept in run and the token source in stopping, so StopAsync, whether called from the update,
 * licence or dispose paths, can cancel the run and wait for it.
 */
using System.ComponentModel;
using System.Globalization;
using AutoPT.Application.Contracts;
using AutoPT.Domain.Automation;
using AutoPT.Domain.Settings;
using AutoPT.Infrastructure;
using AutoPT.Platform.Windows;

namespace AutoPT.Desktop.Foundation;

/// <summary>
/// The automation panel: its settings, kept per edition, and the start/stop of one run on the
/// default game window.
/// </summary>
public sealed class AccountAutomationViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Frames per second of MainViewModel.ScanSpeeds, in the same order.
    /// </summary>
    private static readonly double[] ScanRates = [10, 25, 60];
    private readonly EditionAutomationRuntime automation;
    private readonly Action<string> log;
    private readonly bool enableLinkedPotion;
    /// <summary>
    /// Null means no licence check is made at start.
    /// </summary>
    private readonly ILicenseLease? licenseLease;
    private readonly LocalAutomationSettingsStore settingsStore;
    private readonly IGameWindowLocator locator = new WindowsGameWindowLocator();
    private readonly AsyncCommand startStopCommand;
    /// <summary>
    /// Non-null only while a run is going; the finally block in RunAsync disposes it and sets it
    /// back to null.
    /// </summary>
    private CancellationTokenSource? stopping;
    /// <summary>
    /// Starts as a completed task, so StopAsync before any start returns at once.
    /// </summary>
    private Task run = Task.CompletedTask;
    /// <summary>
    /// StopAsync writes this before cancelling, and RunAsync logs it when the cancellation ends the
    /// run, so the log shows the caller's reason.
    /// </summary>
    private string stopReason = string.Empty;
    private bool isBusy;
    private bool isRunning;

    public AccountAutomationViewModel(string title, ProductEdition edition, EditionAutomationRuntime automation, Action<string> log, bool enableLinkedPotion, ILicenseLease? licenseLease)
    {
        Title = title;
        this.automation = automation;
        this.log = log;
        this.enableLinkedPotion = enableLinkedPotion;
        this.licenseLease = licenseLease;
        settingsStore = new LocalAutomationSettingsStore(edition);
        // When Load returns null, all indexes are 0, the four skills are disabled with keys F1 to
        // F4 and "2" seconds, and the HP, MP and STM potions are disabled with keys 1 to 3, "10"
        // seconds and threshold "50".
        var settings = settingsStore.Load() ?? new AutomationSettings(
            0,
            0,
            0,
            [.. Enumerable.Range(1, 4).Select(index => new SkillSettings(index, false, $"F{index}", "2"))],
            [new PotionSettings("HP", false, "1", "10", "50"), new PotionSettings("MP", false, "2", "10", "50"), new PotionSettings("STM", false, "3", "10", "50")]);
        ScanSpeedIndex = settings.ScanSpeedIndex;
        AttackButtonIndex = settings.AttackButtonIndex;
        PotionModeIndex = settings.PotionModeIndex;
        Skills = [.. settings.Skills.Select(skill => new AutomationRow($"Skill {skill.Index}", skill.Enabled, skill.Key, skill.Cooldown))];
        Potions = [.. settings.Potions.Select(potion => new AutomationRow(potion.Name, potion.Enabled, potion.Key, potion.Seconds, potion.Threshold))];
        // CanExecute is false while a toggle is in progress, so a second click cannot start a
        // second run before the first start or stop finishes.
        startStopCommand = new AsyncCommand(ToggleAsync, () => !isBusy);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Title { get; }
    public int ScanSpeedIndex { get; set; }
    public int AttackButtonIndex { get; set; }
    public int PotionModeIndex { get; set; }
    public IReadOnlyList<AutomationRow> Skills { get; }
    public IReadOnlyList<AutomationRow> Potions { get; }
    public System.Windows.Input.ICommand StartStopCommand => startStopCommand;
    public string StartStopText => IsRunning ? "DỪNG (End)" : "BẮT ĐẦU (End)";

    public bool IsRunning
    {
        get => isRunning;
        private set
        {
            isRunning = value;
            // StartStopText is derived from IsRunning, so its change is raised here as well.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartStopText)));
        }
    }

    public Task StopForUpdateAsync() => StopAsync("Đã dừng tự động để cập nhật.");

    public Task StopForLicenseAsync(string message) => StopAsync($"Đã dừng tự động: {message}");

    public async ValueTask DisposeAsync()
    {
        // The run is stopped before the store is disposed, because StartAsync saves through that
        // store.
        await StopAsync("Đã dừng tự động.");
        settingsStore.Dispose();
    }

    private async Task ToggleAsync()
    {
        // isBusy is set before the event is raised, so that CanExecute already reads false.
        isBusy = true;
        startStopCommand.RaiseCanExecuteChanged();
        try
        {
            if (IsRunning) await StopAsync("Đã dừng tự động.");
            else await StartAsync();
        }
        finally
        {
            // This runs even when Start or Stop throws; the exception then reaches AsyncCommand,
            // which writes it to the crash log.
            isBusy = false;
            startStopCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task StartAsync()
    {
        // Matches only a lease that is present and not valid; a null lease passes.
        if (licenseLease is { IsValid: false })
        {
            log($"Không thể bắt đầu: {licenseLease.Status}");
            return;
        }
        // Potion rows are validated only when they will be used.
        var rows = enableLinkedPotion ? Skills.Concat(Potions) : Skills;
        // Only enabled rows are checked. An unparsable value gives null, which fails "> 0" just as
        // 0 or a negative does. For example, "1,5" is refused under the invariant culture, and
        // "1.5" is accepted.
        var badRow = rows.FirstOrDefault(row => row.Enabled && (string.IsNullOrWhiteSpace(row.Key) || Seconds(row) is not > 0));
        if (badRow is not null)
        {
            log($"Không thể bắt đầu: {badRow.Name} cần phím và số giây lớn hơn 0.");
            return;
        }
        // Settings are saved before the window lookup, so they persist even when the start is then
        // refused.
        await settingsStore.SaveAsync(new AutomationSettings(
            ScanSpeedIndex,
            AttackButtonIndex,
            PotionModeIndex,
            [.. Skills.Select((row, index) => new SkillSettings(index + 1, row.Enabled, row.Key, row.Seconds))],
            [.. Potions.Select(row => new PotionSettings(row.Name, row.Enabled, row.Key, row.Seconds, row.Threshold))]), CancellationToken.None);

        var window = GameWindowPolicy.SelectDefault(await locator.FindCandidatesAsync(string.Empty, CancellationToken.None));
        // The checks run in this order, and the first one that fails supplies the message; a null
        // window stops at the first check.
        var refusal = window is null ? "Không tìm thấy cửa sổ game."
            : window.IsMinimized ? $"Cửa sổ game {window.DisplayName} đang thu nhỏ; hãy mở lại rồi bắt đầu."
            : !GameWindowPolicy.IsSupportedSize(window.ClientSize) ? GameWindowPolicy.SupportedSizeMessage(window.ClientSize)
            : !window.IsEligible ? $"Cửa sổ game {window.DisplayName}: {window.EligibilitySummary}"
            : null;
        if (refusal is not null)
        {
            log($"Không thể bắt đầu: {refusal}");
            return;
        }

        // The index is expected to be 0 to 2. For example, index 1 gives 25 fps, so the interval
        // is 1/25 s, which is 40 ms. AttackButtonIndex 0 means Left, and any other value means
        // Right. Potions are only used by threshold when linked potions are on and mode 1 is
        // chosen.
        var options = new AutomationOptions(
            TimeSpan.FromSeconds(1 / ScanRates[ScanSpeedIndex]),
            AttackButtonIndex == 0 ? MouseButton.Left : MouseButton.Right,
            enableLinkedPotion && PotionModeIndex == 1,
            [.. Timed(Skills)],
            enableLinkedPotion ? [.. Timed(Potions)] : []);
        // The window is non-null here, since a null window always sets a refusal.
        var session = new WindowsGameWindowSession(window!);
        stopping = new CancellationTokenSource();
        stopReason = "Đã dừng tự động.";
        log($"Bắt đầu tự động trên {window!.DisplayName}.");
        IsRunning = true;
        // This is not awaited, so the toggle finishes and the command can be used to stop the run.
        // StopAsync awaits this task.
        run = RunAsync(session, new WindowMessageInputDriver(session), options, stopping.Token);
    }

    private async Task RunAsync(IGameWindowSession session, IInputDriver input, AutomationOptions options, CancellationToken cancellationToken)
    {
        try
        {
            await automation.RunAsync(session, input, options, cancellationToken);
            // The runtime returns normally only when the window is no longer valid, so that case
            // is reported as the window closing.
            log("Cửa sổ game đã đóng; đã dừng tự động.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation requested through this run's token lands here; any other
            // OperationCanceledException falls through to the general catch.
            log(stopReason);
        }
        catch (InvalidOperationException error)
        {
            // The runtime uses this exception to refuse a run that needs vision while it is not
            // ready, so it is logged without a crash report.
            log($"Không thể chạy: {error.Message}");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            DesktopCrashReporter.Write(error.ToString());
            log($"Tự động dừng do lỗi: {error.Message}");
        }
        finally
        {
            // Once StopAsync's await of run returns, stopping is null and IsRunning is false.
            stopping?.Dispose();
            stopping = null;
            IsRunning = false;
        }
    }

    /// <summary>
    /// Cancels the run, if one is going, and waits until it has released its input.
    /// </summary>
    private async Task StopAsync(string reason)
    {
        stopReason = reason;
        stopping?.Cancel();
        // With no run going, stopping is null and run is already complete, so this returns at
        // once.
        await run;
    }

    /// <summary>
    /// Float style with the invariant culture accepts "2" or "1.5" but not a thousands separator.
    /// </summary>
    private static double? Seconds(AutomationRow row)
        => double.TryParse(row.Seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : null;

    /// <summary>
    /// The null-forgiving Value relies on StartAsync having refused enabled rows whose seconds do
    /// not parse; disabled rows are never converted.
    /// </summary>
    private static IEnumerable<TimedKey> Timed(IEnumerable<AutomationRow> rows)
        => rows.Where(row => row.Enabled).Select(row => new TimedKey(row.Key.Trim(), TimeSpan.FromSeconds(Seconds(row)!.Value)));
}
