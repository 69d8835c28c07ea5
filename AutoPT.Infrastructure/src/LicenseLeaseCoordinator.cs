/*
 * Keeps a license session alive with heartbeats on a background loop and reports when the lease is
 * lost. Start launches the loop only if a login has already produced a session. Each successful
 * heartbeat pushes a local deadline one lease length ahead, and temporary failures only update
 * Status until that deadline passes. A rejection code or a passed deadline sets IsValid to false
 * once and raises LeaseLost.
 */
using AutoPT.Application.Contracts;
using AutoPT.Domain.Account;

namespace AutoPT.Infrastructure;

public sealed class LicenseLeaseCoordinator
    : ILicenseLease, IAsyncDisposable
{
    private readonly IAccountClient accountClient;
    private readonly CancellationTokenSource cancellation = new();
    private Task? loop;
    private int valid;
    private int disposed;

    public LicenseLeaseCoordinator(IAccountClient accountClient)
    {
        this.accountClient = accountClient;
        // Validity starts from whether the client already holds a session, and nothing in this
        // class ever sets it back to valid.
        valid = accountClient.CurrentSession is null ? 0 : 1;
        Status = accountClient.CurrentSession is null
            ? "Chưa có phiên LIC"
            : "LIC online hợp lệ";
    }

    public event EventHandler<LicenseLeaseLostEventArgs>? LeaseLost;
    public bool IsValid => Volatile.Read(ref valid) == 1;
    public string Status { get; private set; }

    public void Start()
    {
        if (loop is not null || accountClient.CurrentSession is null)
        {
            return;
        }
        // Later calls are ignored because the loop task is already stored.
        loop = RunAsync(cancellation.Token);
    }

    public async ValueTask DisposeAsync()
    {
        // Stop the loop first, then log out within 5 s, then dispose the client, so logout never
        // overlaps a heartbeat. A second call returns at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }
        cancellation.Cancel();
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await accountClient.LogoutAsync(timeout.Token).ConfigureAwait(false); }
        catch (Exception) { }
        cancellation.Dispose();
        if (accountClient is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Captured once, so the interval and lease length come from the session present at Start.
        AccountSession session = accountClient.CurrentSession!;
        DateTimeOffset deadline = DateTimeOffset.UtcNow + session.LeaseTtl;
        while (true)
        {
            // Waits before the first heartbeat. Cancellation here or inside HeartbeatAsync ends
            // the loop with OperationCanceledException, which DisposeAsync swallows.
            await Task.Delay(session.HeartbeatInterval, cancellationToken)
                .ConfigureAwait(false);
            AccountResult result = await accountClient
                .HeartbeatAsync(cancellationToken)
                .ConfigureAwait(false);
            if (result.IsSuccess)
            {
                deadline = DateTimeOffset.UtcNow + session.LeaseTtl;
                continue;
            }

            bool sessionRejected = result.Code is
                "DEVICE_IN_USE" or "LEASE_EXPIRED" or "LEASE_REVOKED"
                or "LICENSE_BLOCKED" or "LICENSE_EXPIRED";
            // Example: with a 120 s lease renewed at t=0, failed heartbeats at 40 s and 80 s only
            // update Status, while a failure found at or after 120 s loses the lease.
            if (sessionRejected || DateTimeOffset.UtcNow >= deadline)
            {
                Lose(result.Message);
                return;
            }
            Status = $"Mất kết nối LIC tạm thời; phiên còn hiệu lực đến {deadline:HH:mm:ss}";
        }
    }

    private void Lose(string message)
    {
        // The exchange ensures the status change and the LeaseLost event happen only once, even if
        // loss is reported again.
        if (Interlocked.Exchange(ref valid, 0) == 0)
        {
            return;
        }
        Status = message;
        LeaseLost?.Invoke(this, new LicenseLeaseLostEventArgs(message));
    }
}
