/*
 * Contract for an engine that runs automation on a game window session. It sends input through an
 * IInputDriver the caller passes in and raises SnapshotAvailable with vision snapshots. It also
 * reports readiness and status and is async-disposable.
 */
using AutoPT.Domain.Automation;
using AutoPT.Domain.Vision;
using AutoPT.Domain.Windowing;

namespace AutoPT.Application.Contracts;

public interface IAutomationEngine : IVisionCapability, IAsyncDisposable
{
    event EventHandler<VisionSnapshot>? SnapshotAvailable;

    Task RunAsync(GameWindowSessionInfo session, IInputDriver input, AutomationOptions options, CancellationToken cancellationToken);
}
