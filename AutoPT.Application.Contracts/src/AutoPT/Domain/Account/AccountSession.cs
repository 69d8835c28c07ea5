/*
 * Holds one account's session identifiers, token, device id, lease lifetime and heartbeat
 * interval.
 */
namespace AutoPT.Domain.Account;

public sealed record AccountSession(
    string Username,
    string SessionId,
    string Token,
    string DeviceId,
    TimeSpan LeaseTtl,
    TimeSpan HeartbeatInterval);
