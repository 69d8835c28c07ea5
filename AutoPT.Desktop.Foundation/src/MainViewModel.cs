/*
 * Main-window view model that turns the product edition into display text, keeps a capped
 * timestamped log, and passes start/stop to an AccountAutomationViewModel. The constructor builds
 * the automation runtime and subscribes to license-lease loss, and DisposeAsync undoes both.
 * CheckUpdateAsync must run before OpenUpdateAsync can act, because it fills availableUpdate,
 * which the second command's CanExecute and the version properties read. Lease loss is moved onto
 * the UI dispatcher before it touches the log or stops automation.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using AutoPT.Application.Automation;
using AutoPT.Application.Contracts;
using AutoPT.Domain.Settings;
using AutoPT.Infrastructure;
using System.ComponentModel;

namespace AutoPT.Desktop.Foundation;

public sealed class MainViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private readonly ProductEdition edition;
    private readonly ILicenseLease? licenseLease;
    private readonly UpdateClient updateClient = new();
    /// <summary>
    /// Stays null until the first update check finishes, so LatestVersion shows its placeholder
    /// text and OpenUpdateCommand stays disabled.
    /// </summary>
    private UpdateResult? availableUpdate;
    private bool isCheckingUpdate;

    public IReadOnlyList<string> ScanSpeeds { get; } = ["Thấp (10 FPS)", "Trung bình (25 FPS)", "Cao (60 FPS)"];
    public IReadOnlyList<string> AttackButtons { get; } = ["Trái", "Phải"];
    public IReadOnlyList<string> PotionModes { get; } = ["Theo giây", "Theo ngưỡng"];
    public ObservableCollection<string> Logs { get; } = new();

    public MainViewModel(ProductEdition edition, string username, IAutomationEngine? aiEngine = null, bool previewMode = false, ILicenseLease? licenseLease = null)
    {
        this.edition = edition;
        this.licenseLease = licenseLease;
        if (licenseLease is not null)
        {
            licenseLease.LeaseLost += OnLeaseLost;
        }

        Username = username;
        PreviewMode = previewMode;

        // Lite selects the Lite automation mode and every other edition selects AI, so aiEngine
        // only matters outside Lite.
        var automation = new EditionAutomationRuntime(
            edition == ProductEdition.Lite ? ProductAutomationMode.Lite : ProductAutomationMode.AI,
            aiEngine);
        // Preview mode turns off the linked potion feature.
        Account = new AccountAutomationViewModel("AUTO PT", edition, automation, AddLog, enableLinkedPotion: !previewMode, licenseLease);

        CheckUpdateCommand = new AsyncCommand(CheckUpdateAsync, () => !IsCheckingUpdate);
        // CanExecute tests only for a download URL, while OpenUpdateAsync itself also returns
        // early unless the update is available.
        OpenUpdateCommand = new AsyncCommand(OpenUpdateAsync, () => availableUpdate?.DownloadUrl is not null);

        Logs.Add($"Phiên đăng nhập: {username}");
        if (previewMode)
        {
            Logs.Add("Xem trước giao diện phát triển: không đăng nhập, không kết nối mạng, không lưu dữ liệu.");
        }

        Logs.Add(edition == ProductEdition.Lite
            ? "Bản Lite: một phiên cửa sổ game, chế độ vòng tròn."
            : "Bản Full: một phiên cửa sổ game, hỗ trợ AI và vòng tròn.");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Username { get; }
    public bool PreviewMode { get; }
    public string EditionName => edition == ProductEdition.Lite ? "AutoPT Lite" : "AutoPT Full";
    public string WindowTitle => edition == ProductEdition.Lite ? "AutoPT Lite V2" : "AutoPT Full V2";
    public string EditionBadge => edition == ProductEdition.Lite ? "VÒNG TRÒN" : "AI / VÒNG TRÒN";
    public string VisionStatus => edition == ProductEdition.Lite
        ? "Vòng tròn không dùng AI"
        : "ONNX Runtime C#";
    /// <summary>
    /// True only for Full, while the other edition members treat any non-Lite edition as Full.
    /// </summary>
    public bool IsAiEdition => edition == ProductEdition.Full;
    public IReadOnlyList<string> Modes => edition == ProductEdition.Lite
        ? ["Vòng tròn"]
        : ["AI", "Vòng tròn"];
    public AccountAutomationViewModel Account { get; }
    public ICommand CheckUpdateCommand { get; }
    public ICommand OpenUpdateCommand { get; }
    public static string CurrentVersion => System.Reflection.Assembly
        .GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "2.0.0";
    public string LatestVersion => availableUpdate?.Version?.ToString(3) ?? "Đang kiểm tra...";
    public string VersionSummary => $"Hiện tại: {CurrentVersion}  •  Mới nhất: {LatestVersion}";
    public string UpdateButtonText => availableUpdate?.IsAvailable == true ? "CẬP NHẬT NGAY" : "KIỂM TRA UPDATE";

    public void ToggleAutomation()
    {
        // A call made while the command is disabled does nothing.
        if (Account.StartStopCommand.CanExecute(null))
        {
            Account.StartStopCommand.Execute(null);
        }
    }

    public bool IsCheckingUpdate
    {
        get => isCheckingUpdate;
        // The command refresh runs only when the value actually changes, so the check button stays
        // disabled for the whole check.
        private set { if (SetField(ref isCheckingUpdate, value)) ((AsyncCommand)CheckUpdateCommand).RaiseCanExecuteChanged(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops a late lease-loss event from reaching an Account that is being
        // disposed.
        if (licenseLease is not null)
        {
            licenseLease.LeaseLost -= OnLeaseLost;
        }

        await Account.DisposeAsync();
        updateClient.Dispose();
    }

    private async Task CheckUpdateAsync()
    {
        IsCheckingUpdate = true;
        AddLog($"Đang kiểm tra update {EditionName}...");
        try
        {
            // If the version text cannot be parsed, the check compares against 2.0.0.
            var current = Version.TryParse(CurrentVersion, out var parsed) ? parsed : new Version(2, 0, 0);
            var channel = edition == ProductEdition.Lite ? "lite" : "full";
            availableUpdate = await updateClient.CheckAsync(channel, current);
            AddLog(availableUpdate.Message);
            // These properties are computed from availableUpdate, so they need explicit
            // notifications.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateButtonText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatestVersion)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VersionSummary)));
            ((AsyncCommand)OpenUpdateCommand).RaiseCanExecuteChanged();
        }
        finally
        {
            // Runs even if CheckAsync throws, which re-enables the button, and the exception still
            // propagates to the command.
            IsCheckingUpdate = false;
        }
    }

    private async Task OpenUpdateAsync()
    {
        if (availableUpdate?.IsAvailable != true)
        {
            return;
        }

        AddLog("Đang tải và xác minh bản cập nhật...");
        // A Progress created on the UI thread posts its callbacks back to that thread, so Logs is
        // modified there.
        var progress = new Progress<UpdateProgress>(value => AddLog($"{value.Phase}: {value.Percent}%"));
        // Download and verification finish before anything stops, so a failure here leaves
        // automation and the lease untouched.
        var prepared = await updateClient.PrepareAsync(availableUpdate, progress);
        if (Account.IsRunning) await Account.StopForUpdateAsync();
        // The lease is released before the updater starts and the application shuts down.
        if (licenseLease is not null) await licenseLease.DisposeAsync();
        UpdateClient.LaunchUpdater(prepared);
        System.Windows.Application.Current.Shutdown();
    }

    public void ShowUnavailable(string feature) => AddLog($"{feature}: Chưa triển khai");

    private void OnLeaseLost(object? sender, LicenseLeaseLostEventArgs args)
    {
        // The event may be raised off the UI thread, and Logs and Account are bound to the UI.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            AddLog($"LIC online mất hiệu lực: {args.Message}");
            await Account.StopForLicenseAsync(args.Message);
        });
    }

    private void AddLog(string value)
    {
        Logs.Add($"{DateTime.Now:HH:mm:ss}  {value}");
        while (Logs.Count > 100) Logs.RemoveAt(0);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value raises no PropertyChanged and returns false, which callers use to skip
        // side effects.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
