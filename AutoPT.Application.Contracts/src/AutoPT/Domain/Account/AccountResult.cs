namespace AutoPT.Domain.Account;

/// <summary>
/// RetryAfter is set only for a rate-limited request; Code is empty when the server sent none.
/// </summary>
public sealed record AccountResult(bool IsSuccess, string Message, TimeSpan? RetryAfter = null, string Code = "");
