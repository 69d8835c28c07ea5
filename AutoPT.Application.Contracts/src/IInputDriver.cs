/*
 * Contract for sending key and mouse input and for releasing all held input. Each send reports
 * success as a bool, and IsReady reports whether the driver can be used.
 */
using AutoPT.Domain.Input;

namespace AutoPT.Application.Contracts;

public interface IInputDriver
{
    bool IsReady { get; }

    ValueTask<bool> SendKeyAsync(KeyInput input, CancellationToken cancellationToken);

    ValueTask<bool> SendMouseAsync(MouseInput input, CancellationToken cancellationToken);

    ValueTask ReleaseAllAsync(CancellationToken cancellationToken = default);
}
