/*
 * Pairs a game window session's info with a flag saying whether the session is valid.
 */
using AutoPT.Domain.Windowing;

namespace AutoPT.Application.Contracts;

public interface IGameWindowSession
{
    GameWindowSessionInfo Info { get; }

    bool IsValid { get; }
}
