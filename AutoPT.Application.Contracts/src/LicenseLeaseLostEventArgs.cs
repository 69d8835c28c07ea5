/*
 * Event arguments that carry a single message string, fixed at construction.
 */
namespace AutoPT.Application.Contracts;

public sealed class LicenseLeaseLostEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}
