/*
 * Code-behind for a login window that binds to itself and runs sign-in, account registration and
 * license activation through IAccountClient. An update check runs when the window loads and again
 * when the user asks. Most handlers return early while IsBusy is set; IsReady is its inverse for
 * the view. Each outcome is shown through Status and StatusIsError. A successful login stores the
 * session username, sets DialogResult to true and closes the window, and closing disposes the
 * UpdateClient.
 */
using System.ComponentModel;
using System.Windows.Input;
using AutoPT.Application.Contracts;
using AutoPT.Domain.Account;
using AutoPT.Domain.Settings;
using AutoPT.Infrastructure;

namespace AutoPT.Desktop.Foundation;

public sealed partial class LoginWindow : INotifyPropertyChanged, IDisposable
{
    private readonly UpdateClient updateClient = new();
    private readonly IAccountClient accountClient;
    private readonly ProductEdition edition;
    /// <summary>
    /// Null until the first check finishes; LatestVersion and UpdateButtonText are derived from it.
    /// </summary>
    private UpdateResult? availableUpdate;

    public string AuthenticatedUsername { get; private set; } = string.Empty;
    public LoginWindow(IAccountClient accountClient, ProductEdition edition)
    {
        this.accountClient = accountClient;
        this.edition = edition;
        EditionName = edition == ProductEdition.Lite ? "PHIÊN BẢN LITE" : "PHIÊN BẢN AI";
        ProductName = edition == ProductEdition.Lite ? "AutoPT Lite V2" : "AutoPT AI V2";
        InitializeComponent();
        DataContext = this;
        Closed += (_, _) => Dispose();
        // The automatic check passes false, so only a found update changes the status and its
        // errors are not shown.
        Loaded += async (_, _) => await CheckUpdateAsync(false);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string EditionName { get; }
    public string ProductName { get; }
    /// <summary>
    /// ToString(3) keeps major.minor.build, e.g. 2.5.1 for version 2.5.1.0.
    /// </summary>
    public static string CurrentVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    public string LatestVersion => availableUpdate?.Version?.ToString(3) ?? "Đang kiểm tra...";
    public string VersionSummary => "Hiện tại: " + CurrentVersion + "  •  Mới nhất: " + LatestVersion;
    public string UpdateButtonText => availableUpdate?.IsAvailable == true ? "CẬP NHẬT LÊN " + LatestVersion : "KIỂM TRA CẬP NHẬT";
    /// <summary>
    /// IsReady is derived, so its change is raised by hand, and only when SetField reports a real
    /// change.
    /// </summary>
    public bool IsBusy { get => isBusy; private set { if (SetField(ref isBusy, value)) PropertyChanged?.Invoke(this, new(nameof(IsReady))); } }
    private bool isBusy;
    public bool IsReady => !IsBusy;
    public string Status { get => status; private set => SetField(ref status, value); }
    private string status = "Nhập thông tin tài khoản để tiếp tục.";
    public bool StatusIsError { get => statusIsError; private set => SetField(ref statusIsError, value); }
    private bool statusIsError;

    private async void UpdateClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // A known update makes the button download and install it; otherwise the button runs a
        // fresh check.
        if (availableUpdate?.IsAvailable == true)
        {
            IsBusy = true;
            try
            {
                // Progress is created on the UI thread, so its callback sets Status there.
                var progress = new Progress<UpdateProgress>(value => Status = $"{value.Phase}: {value.Percent}%");
                // ConfigureAwait(true) keeps LaunchUpdater and Shutdown on the UI thread.
                var preparedUpdate = await updateClient.PrepareAsync(availableUpdate, progress).ConfigureAwait(true);
                UpdateClient.LaunchUpdater(preparedUpdate);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                ShowUnexpectedError(error);
            }
            finally { IsBusy = false; }
            return;
        }
        await CheckUpdateAsync(true);
    }

    private async Task CheckUpdateAsync(bool showCurrent)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Falls back to 2.5.0 when the entry assembly or its version is unavailable.
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(2, 5, 0);
            // The edition is sent as the channel string "lite" or "full".
            availableUpdate = await updateClient.CheckAsync(edition == ProductEdition.Lite ? "lite" : "full", version);
            // These properties have no setters, so the view is told of their change explicitly.
            PropertyChanged?.Invoke(this, new(nameof(UpdateButtonText)));
            PropertyChanged?.Invoke(this, new(nameof(LatestVersion)));
            PropertyChanged?.Invoke(this, new(nameof(VersionSummary)));
            if (availableUpdate.IsAvailable || showCurrent)
            {
                Status = availableUpdate.Message;
                StatusIsError = !availableUpdate.IsSuccess;
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Failures of the automatic check are swallowed; only a user-requested check reports
            // them.
            if (showCurrent) ShowUnexpectedError(error);
        }
        finally { IsBusy = false; }
    }

    private async void LoginClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // An async void handler has no caller to catch for it, so errors end here.
        try { await LoginAsync(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            ShowUnexpectedError(error);
        }
    }

    private async void RegisterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (IsBusy) return;
        IsBusy = true;
        Status = "Đang tạo tài khoản...";
        StatusIsError = false;
        try
        {
            var username = RegisterUsername.Text;
            var result = await accountClient.RegisterAsync(
                username,
                RegisterPassword.Password,
                RegisterConfirmation.Password,
                RegisterLicense.Text);
            ShowResult(result);
            // Both password boxes are cleared whether registration succeeded or not.
            RegisterPassword.Clear();
            RegisterConfirmation.Clear();
            if (result.IsSuccess)
            {
                // Fills the login tab with the normalized name, e.g. " Alice " becomes "alice".
                LoginUsername.Text = AccountUsername(username);
                AuthTabs.SelectedIndex = 0;
                LoginPassword.Focus();
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            ShowUnexpectedError(error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void LicenseClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (IsBusy) return;
        IsBusy = true;
        Status = "Đang kích hoạt giấy phép...";
        StatusIsError = false;
        try
        {
            var result = await accountClient.RegisterLicenseAsync(
                LicenseUsername.Text,
                LicensePassword.Password,
                LicenseKey.Text);
            ShowResult(result);
            // The password is cleared whatever the result.
            LicensePassword.Clear();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            ShowUnexpectedError(error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || IsBusy) return;
        // Handled stops Enter from reaching other handlers. Tab 0 logs in, tab 1 registers, and
        // any other tab activates a license.
        e.Handled = true;
        if (AuthTabs.SelectedIndex == 0) await LoginAsync();
        else if (AuthTabs.SelectedIndex == 1) RegisterClick(sender, new System.Windows.RoutedEventArgs());
        else LicenseClick(sender, new System.Windows.RoutedEventArgs());
    }

    private async Task LoginAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        Status = "Đang xác thực với máy chủ giấy phép...";
        StatusIsError = false;
        try
        {
            var result = await accountClient.LoginAsync(LoginUsername.Text, LoginPassword.Password);
            // Cleared before the result is shown, on success and failure alike.
            LoginPassword.Clear();
            ShowResult(result);
            // Both a success result and a non-null session are needed; otherwise the window stays
            // open.
            if (result.IsSuccess && accountClient.CurrentSession is { } session)
            {
                AuthenticatedUsername = session.Username;
                // Tells the caller that login succeeded before the window closes.
                DialogResult = true;
                Close();
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            ShowUnexpectedError(error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowUnexpectedError(Exception exception)
    {
        // The full exception goes to the crash log; the user sees only its message.
        DesktopCrashReporter.Write(exception.ToString());
        Status = "Lỗi: " + exception.Message;
        StatusIsError = true;
    }

    private void ShowResult(AccountResult result)
    {
        Status = result.Message;
        StatusIsError = !result.IsSuccess;
    }

    public void Dispose()
    {
        updateClient.Dispose();
        GC.SuppressFinalize(this);
    }

    private static string AccountUsername(string username)
    {
        // Null becomes empty, then the text is trimmed and lower-cased with invariant culture.
        return (username ?? string.Empty).Trim().ToLowerInvariant();
    }

    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no notification and return false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // CallerMemberName fills in the calling property's name.
        PropertyChanged?.Invoke(this, new(propertyName));
        return true;
    }
}
