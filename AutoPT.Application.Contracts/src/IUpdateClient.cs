/*
 * Two-step update contract: CheckAsync returns an UpdateResult for a channel and the current
 * version. PrepareAsync then takes that result as its manifest and can optionally report progress.
 */
namespace AutoPT.Application.Contracts;

public interface IUpdateClient
{
    Task<UpdateResult> CheckAsync(string channel, Version currentVersion, CancellationToken cancellationToken = default);

    Task<PreparedUpdate> PrepareAsync(UpdateResult manifest, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default);
}
