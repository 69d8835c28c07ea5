using System.IO;
using System.Windows;

namespace AutoPT.Desktop.Foundation;

/// <summary>
/// Appends errors, each under an ISO 8601 timestamp, to LocalApplicationData/AutoPT/crash.log, as
/// the updater does with its own log.
/// </summary>
public static class DesktopCrashReporter
{
    private static readonly object Sync = new();

    /// <summary>
    /// Logs exceptions that reach no handler; it does not mark them handled.
    /// </summary>
    public static void Register(System.Windows.Application application)
    {
        application.DispatcherUnhandledException += (_, e) => Write(e.Exception.ToString());
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(e.ExceptionObject.ToString() ?? string.Empty);
        TaskScheduler.UnobservedTaskException += (_, e) => Write(e.Exception.ToString());
    }

    /// <summary>
    /// Never throws: a log that cannot be written is dropped, since callers are already handling
    /// an error.
    /// </summary>
    public static void Write(string message)
    {
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AutoPT",
            "crash.log");
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"{DateTimeOffset.Now:O}{Environment.NewLine}{message}{Environment.NewLine}");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public static void ShowStartupFailure(Exception exception)
    {
        Write(exception.ToString());
        MessageBox.Show(
            "Không khởi động được AutoPT: " + exception.Message,
            "AutoPT",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
