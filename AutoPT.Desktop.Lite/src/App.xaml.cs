/*
 * Starts the Lite app: after registering crash reporting, a modal login must succeed before a
 * license lease starts and the main window opens. Startup failures other than out-of-memory are
 * reported and exit with code -1.
 */
using System;
using System.Windows;
using AutoPT.Desktop.Foundation;
using AutoPT.Infrastructure;

namespace AutoPT.Desktop.Lite;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DesktopCrashReporter.Register(this);
        var accounts = new AccountClient();
        var loginWindow = new LoginWindow(accounts, Domain.Settings.ProductEdition.Lite);
        // A cancelled or failed login (null or false) ends the app before any lease starts.
        if (loginWindow.ShowDialog() != true) { Shutdown(); return; }
        try
        {
            var lease = new LicenseLeaseCoordinator(accounts);
            lease.Start();
            MainWindow = new MainWindow(loginWindow.AuthenticatedUsername, lease);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { DesktopCrashReporter.ShowStartupFailure(ex); Shutdown(-1); }
    }
}
