using AutoPT.Application.Contracts;
using AutoPT.Domain.Windowing;

namespace AutoPT.Platform.Windows;

/// <summary>
/// Holds the window chosen at start; it stays valid while the window exists.
/// </summary>
public sealed class WindowsGameWindowSession(GameWindowCandidate window) : IGameWindowSession
{
    public GameWindowSessionInfo Info { get; } = new(window.Handle, window.ClientSize);

    public bool IsValid => NativeMethods.IsWindow(Info.Handle);
}
