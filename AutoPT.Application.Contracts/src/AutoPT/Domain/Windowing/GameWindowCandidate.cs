using AutoPT.Domain.Geometry;

namespace AutoPT.Domain.Windowing;

/// <summary>
/// A window as the locator found it, with its classification by GameWindowPolicy.
/// </summary>
public sealed record GameWindowCandidate(
    nint Handle,
    string DisplayName,
    Size ClientSize,
    bool IsMinimized,
    bool HasIdentityHint,
    bool IsEligible,
    int Score,
    string EligibilitySummary);
