/*
 * Abstracts the current UTC time and cancellable delays, so callers can substitute the time
 * source.
 */
namespace AutoPT.Application.Contracts;

public interface IClock
{
    DateTimeOffset UtcNow { get; }

    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
