/*
 * Contract for capturing one frame from a game window session, with cancellation.
 */
using AutoPT.Domain.Windowing;

namespace AutoPT.Application.Contracts;

public interface IFrameCapture
{
    ValueTask<CapturedFrame> CaptureAsync(GameWindowSessionInfo session, CancellationToken cancellationToken);
}
