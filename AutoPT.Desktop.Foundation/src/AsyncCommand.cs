using System.Windows.Input;

namespace AutoPT.Desktop.Foundation;

/// <summary>
/// Runs an asynchronous action as a command. An exception from the action is written to the
/// crash log instead of reaching the dispatcher.
/// </summary>
public sealed class AsyncCommand(Func<Task> execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute();

    public async void Execute(object? parameter)
    {
        try
        {
            await execute();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            DesktopCrashReporter.Write(error.ToString());
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
