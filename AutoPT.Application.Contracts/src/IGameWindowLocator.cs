/*
 * Contract that returns the game window candidates matching a title or process hint.
 */
using AutoPT.Domain.Windowing;

namespace AutoPT.Application.Contracts;

public interface IGameWindowLocator
{
    Task<IReadOnlyList<GameWindowCandidate>> FindCandidatesAsync(string titleOrProcessHint, CancellationToken cancellationToken);
}
