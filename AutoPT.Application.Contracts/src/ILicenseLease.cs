/*
 * License lease with a validity flag and status text. It is started by an explicit Start call,
 * raises LeaseLost, and is async-disposable.
 */
namespace AutoPT.Application.Contracts;

public interface ILicenseLease : IAsyncDisposable
{
    bool IsValid { get; }

    string Status { get; }

    void Start();

    event EventHandler<LicenseLeaseLostEventArgs>? LeaseLost;
}
