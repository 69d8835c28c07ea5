/*
 * Implements the clock contract directly with the system's UTC time and Task.Delay.
 */
using AutoPT.Application.Contracts;

namespace AutoPT.Infrastructure;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        Task.Delay(delay, cancellationToken);
}
