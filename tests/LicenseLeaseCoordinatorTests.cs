/*
 * Runs LicenseLeaseCoordinator over an account client that already holds a session and answers
 * every heartbeat the same way. A rejected heartbeat is expected to end the lease exactly once,
 * with LeaseLost carrying the server's message. A network error before the lease deadline keeps
 * the lease valid while heartbeats go on, and a second DisposeAsync must not log out again.
 */
using AutoPT.Application.Contracts;
using AutoPT.Domain.Account;
using AutoPT.Infrastructure;

namespace AutoPT.Tests;

public class LicenseLeaseCoordinatorTests
{
    /// <summary>
    /// An account client that already holds a session, as after sign-in, and answers every
    /// heartbeat with the given result.
    /// </summary>
    private sealed class SignedInClient(AccountResult heartbeat, TimeSpan leaseTtl) : IAccountClient
    {
        public int Heartbeats;
        public int Logouts;
        /// <summary>
        /// The lease time comes from the constructor and the last TimeSpan is 10 ms; the network
        /// test needs at least three heartbeats within its two-second wait.
        /// </summary>
        public AccountSession? CurrentSession { get; } = new("alice", "session", "token", "device", leaseTtl, TimeSpan.FromMilliseconds(10));
        public Task<AccountResult> HeartbeatAsync(CancellationToken cancellationToken = default)
        {
            // Interlocked because heartbeats run away from the test thread while the test reads
            // the counters.
            Interlocked.Increment(ref Heartbeats);
            return Task.FromResult(heartbeat);
        }
        public Task LogoutAsync(CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref Logouts);
            return Task.CompletedTask;
        }
        public Task<AccountResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AccountResult> RegisterAsync(string username, string password, string confirmation, string licenseKey, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AccountResult> RegisterLicenseAsync(string username, string password, string licenseKey, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task RejectedHeartbeatLosesTheLeaseOnce()
    {
        var client = new SignedInClient(new AccountResult(false, "Thiết bị khác đang dùng giấy phép.", Code: "DEVICE_IN_USE"), TimeSpan.FromMinutes(2));
        await using var lease = new LicenseLeaseCoordinator(client);
        var lost = new List<string>();
        lease.LeaseLost += (_, args) => lost.Add(args.Message);
        Assert.True(lease.IsValid);

        lease.Start();
        // Polls for up to 2 s until the loss appears, then waits 100 ms more so that an extra
        // heartbeat or a second event would show in the asserts.
        for (var wait = 0; wait < 200 && lost.Count == 0; wait++) await Task.Delay(10);
        await Task.Delay(100);

        Assert.Equal(["Thiết bị khác đang dùng giấy phép."], lost);
        Assert.False(lease.IsValid);
        Assert.Equal("Thiết bị khác đang dùng giấy phép.", lease.Status);
        // A single heartbeat: once the lease is lost, no more are sent.
        Assert.Equal(1, client.Heartbeats);
    }

    [Fact]
    public async Task NetworkFailureBeforeTheDeadlineKeepsTheLease()
    {
        var client = new SignedInClient(new AccountResult(false, "mất mạng", Code: "NETWORK_ERROR"), TimeSpan.FromMinutes(2));
        await using var lease = new LicenseLeaseCoordinator(client);
        var lost = 0;
        lease.LeaseLost += (_, _) => lost++;

        lease.Start();
        // Waits for at least three heartbeats, all failing with NETWORK_ERROR, well inside the
        // two-minute lease.
        for (var wait = 0; wait < 200 && client.Heartbeats < 3; wait++) await Task.Delay(10);

        Assert.True(client.Heartbeats >= 3);
        Assert.Equal(0, lost);
        Assert.True(lease.IsValid);
        Assert.StartsWith("Mất kết nối LIC tạm thời", lease.Status);
    }

    [Fact]
    public async Task SecondDisposeReturnsWithoutLoggingOutAgain()
    {
        var client = new SignedInClient(new AccountResult(true, "ok"), TimeSpan.FromMinutes(2));
        // Not in a using block, so both disposals are explicit and the logout count reflects them
        // alone.
        var lease = new LicenseLeaseCoordinator(client);
        lease.Start();

        await lease.DisposeAsync();
        await lease.DisposeAsync();

        Assert.Equal(1, client.Logouts);
    }
}
