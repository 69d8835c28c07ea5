using AutoPT.Application.Contracts;

namespace AutoPT.Domain.Automation;

/// <summary>
/// What one run reads. Skills and Potions hold only the enabled rows.
/// </summary>
public sealed record AutomationOptions(
    TimeSpan ScanInterval,
    MouseButton AttackButton,
    bool PotionsByThreshold,
    IReadOnlyList<TimedKey> Skills,
    IReadOnlyList<TimedKey> Potions);

/// <summary>
/// A key pressed again once Interval has passed since it was last pressed.
/// </summary>
public sealed record TimedKey(string Key, TimeSpan Interval);
