/*
 * Contract for account operations: login, heartbeat, logout and two kinds of registration. Each
 * call is async and cancellable, and every call except logout reports its outcome as an
 * AccountResult.
 */
using AutoPT.Domain.Account;

namespace AutoPT.Application.Contracts;

public interface IAccountClient
{
    /// <summary>
    /// May be null, as its nullable type allows.
    /// </summary>
    AccountSession? CurrentSession { get; }

    Task<AccountResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default);

    Task<AccountResult> HeartbeatAsync(CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike RegisterLicenseAsync, this also takes a confirmation string.
    /// </summary>
    Task<AccountResult> RegisterAsync(string username, string password, string confirmation, string licenseKey, CancellationToken cancellationToken = default);

    Task<AccountResult> RegisterLicenseAsync(string username, string password, string licenseKey, CancellationToken cancellationToken = default);
}
