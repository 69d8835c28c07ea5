/*
 * Hosts the Lite main view over a view model that shares the license lease, and binds global End
 * and Home hot keys once the window source is initialized. Closing disposes the hot keys, then the
 * view model, then the lease, and logs any failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using AutoPT.Application.Contracts;
using AutoPT.Desktop.Foundation;
using AutoPT.Platform.Windows;

namespace AutoPT.Desktop.Lite;

public partial class MainWindow : Window, IAsyncDisposable
{
    private readonly MainViewModel viewModel;
    private readonly ILicenseLease licenseLease;
    private GlobalHotKeyService? hotKeys;

    public MainWindow(string username, ILicenseLease licenseLease)
    {
        InitializeComponent();
        this.licenseLease = licenseLease;
        viewModel = new MainViewModel(Domain.Settings.ProductEdition.Lite, username, null, false, licenseLease);
        DataContext = viewModel;
        SourceInitialized += RegisterHotKeys;
    }

    /// <summary>
    /// Failures are only logged, so the window stays usable without hot keys.
    /// </summary>
    private void RegisterHotKeys(object? sender, EventArgs e)
    {
        try
        {
            hotKeys = new GlobalHotKeyService(this);
            // BeginInvoke moves hot key handling onto the window's UI thread, where the view model
            // and WindowState are used.
            hotKeys.EndPressed += (_, _) => Dispatcher.BeginInvoke(new Action(viewModel.ToggleAutomation));
            hotKeys.HomePressed += (_, _) => Dispatcher.BeginInvoke(new Func<WindowState>(() => WindowState = WindowState.Minimized));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DesktopCrashReporter.Write(ex.ToString());
        }
    }

    public async ValueTask DisposeAsync()
    {
        hotKeys?.Dispose();
        // Cleared so that a repeated DisposeAsync call skips the hot key service.
        hotKeys = null;
        await viewModel.DisposeAsync();
        await licenseLease.DisposeAsync();
        GC.SuppressFinalize(this);
    }

    protected override async void OnClosed(EventArgs e)
    {
        try { await DisposeAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { DesktopCrashReporter.Write(ex.ToString()); }
        finally { base.OnClosed(e); }
    }
}
