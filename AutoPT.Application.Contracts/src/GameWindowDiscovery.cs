/*
 * Scores and filters candidate game windows. Classify turns a window's handle, process, title,
 * class and client size into identity, size and eligibility flags, a numeric score and localized
 * state and summary texts. Sort and SelectDefault then rank GameWindowCandidate values by
 * identity, score and name to pick a default. The size checks and phrase matching are shared
 * helpers that keep no state.
 */
using AutoPT.Domain.Geometry;
using AutoPT.Domain.Windowing;

namespace AutoPT.Application.Contracts;

/// <summary>
/// Raw facts about one window, gathered elsewhere and passed to Classify; IsSelf and IsBlocked veto
/// eligibility even when the identity matches.
/// </summary>
public sealed record WindowClassificationInput(
    nint Handle,
    string ProcessName,
    string Title,
    string ClassName,
    Size ClientSize,
    bool IsVisible,
    bool IsMinimized,
    bool ProcessReadable,
    bool IsSelf,
    bool IsBlocked);

/// <summary>
/// Result of Classify; Score is only a ranking weight, while IsEligible is the real gate.
/// </summary>
public sealed record WindowClassification(
    bool HasIdentityHint,
    bool IsSupportedSize,
    bool IsEligible,
    int Score,
    string State,
    string EligibilitySummary);

public static class GameWindowPolicy {
    /// <summary>
    /// Matched case-insensitively as substrings of the title and of any requested hint.
    /// </summary>
    private static readonly string[] StrongTitlePhrases =
        ["priston tale", "priston", "wartale", "war tale", "ptv"];
    /// <summary>
    /// Compared to the whole process name after the ".exe" suffix is removed, not as substrings.
    /// </summary>
    private static readonly string[] KnownProcesses =
        ["game", "pristontale", "ptv", "pt", "wartale"];
    private static readonly string[] RenderClassHints =
        ["directx", "d3d", "unreal"];

    /// <summary>
    /// A requested hint counts only if the hint itself contains a strong title phrase and then
    /// appears in the title or the normalized process name.
    /// </summary>
    public static WindowClassification Classify(WindowClassificationInput input, string? requestedHint = null) {
        var processName = NormalizeProcessName(input.ProcessName);
        var requested = requestedHint is not null && IsStrongRequestedHint(requestedHint)
            && (ContainsPhrase(input.Title, requestedHint) || ContainsPhrase(processName, NormalizeProcessName(requestedHint)));
        var titleIdentity = StrongTitlePhrases.Any(value => ContainsPhrase(input.Title, value));
        var processIdentity = KnownProcesses.Contains(
            processName,
            StringComparer.OrdinalIgnoreCase);
        var hasIdentity = requested || titleIdentity || processIdentity;
        var supported = IsSupportedSize(input.ClientSize);
        var validHandle = input.Handle != IntPtr.Zero;
        var eligible = hasIdentity && validHandle && supported
            && !input.IsSelf && !input.IsBlocked;
        // For example, a visible, supported window with a known process and a matching title
        // scores 120+80+20+5 = 225. The −500 for the tool's own process outweighs any positive
        // total, which can reach at most 340.
        var score = (processIdentity ? 120 : 0)
            + (requested ? 100 : 0)
            + (titleIdentity ? 80 : 0)
            + (RenderClassHints.Any(value => ContainsPhrase(input.ClassName, value)) ? 15 : 0)
            + (supported ? 20 : 0)
            + (input.IsVisible ? 5 : 0)
            - (input.IsBlocked ? 200 : 0)
            - (input.IsSelf ? 500 : 0);
        var state = BuildState(input);
        var summary = BuildSummary(input, hasIdentity, supported, eligible, validHandle);
        return new WindowClassification(hasIdentity, supported, eligible, score, state, summary);
    }

    /// <summary>
    /// Windows with identity come first because true sorts above false when descending, then higher
    /// score, then display name ignoring case. The result is copied into an array.
    /// </summary>
    public static IReadOnlyList<GameWindowCandidate> Sort(IEnumerable<GameWindowCandidate> candidates)
        => candidates
            .OrderByDescending(candidate => candidate.HasIdentityHint)
            .ThenByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    /// <summary>
    /// Falls back to the first window with identity but not eligible, and returns null when neither
    /// kind exists or the input is empty.
    /// </summary>
    public static GameWindowCandidate? SelectDefault(IEnumerable<GameWindowCandidate> candidates) {
        var sorted = Sort(candidates);
        return sorted.FirstOrDefault(candidate => candidate.IsEligible)
            ?? sorted.FirstOrDefault(candidate => candidate.HasIdentityHint);
    }

    /// <summary>
    /// The 640 and 480 minimums are checked before the division, so a zero height never reaches it.
    /// For example, 1280×960 passes with ratio 1.333, while 1280×1024 has ratio 1.25, which is
    /// 0.083 away from 4:3 and fails.
    /// </summary>
    public static bool IsSupportedSize(Size size)
        => Near(size, LogicalFrame.Size) ||
           Near(size, new Size(800, 600)) ||
           (size.Width >= 640 &&
            size.Height >= 480 &&
            Math.Abs((double)size.Width / size.Height - 4d / 3d) <= 0.07);

    /// <summary>
    /// For example, " Game.EXE " becomes "Game".
    /// </summary>
    public static string NormalizeProcessName(string value) {
        var trimmed = value.Trim();
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^4]
            : trimmed;
    }

    private static bool IsStrongRequestedHint(string hint)
        => !string.IsNullOrWhiteSpace(hint) &&
            StrongTitlePhrases.Any(value => ContainsPhrase(hint, value));

    /// <summary>
    /// Minimized wins over visible, so a minimized window is never reported as shown.
    /// </summary>
    private static string BuildState(WindowClassificationInput input) {
        var items = new List<string> {
            input.IsMinimized ? "Thu nhỏ" : input.IsVisible ? "Hiển thị" : "Ẩn"
        };
        if (!input.ProcessReadable) items.Add("không đọc được tiến trình");
        return string.Join(", ", items);
    }

    private static string BuildSummary(
        WindowClassificationInput input,
        bool hasIdentity,
        bool supportedSize,
        bool eligible,
        bool validHandle) {
        // An eligible window may still be minimized or hidden; these become warnings, not reasons.
        if (eligible) {
            var hints = new List<string>();
            if (input.IsMinimized) hints.Add("đang thu nhỏ; thao tác bắt đầu sẽ bị từ chối");
            if (!input.IsVisible) hints.Add("đang ẩn");
            return hints.Count == 0 ? "Sẵn sàng" : $"Sẵn sàng, {string.Join(", ", hints)}";
        }
        // Every failing condition is listed, not just the first.
        var reasons = new List<string>();
        if (!hasIdentity) reasons.Add("không có dấu hiệu game mạnh");
        if (!validHandle) reasons.Add("mã định danh cửa sổ không hợp lệ");
        if (!supportedSize) reasons.Add("kích thước không được hỗ trợ");
        if (input.IsSelf) reasons.Add("tiến trình của AutoPT");
        if (input.IsBlocked) reasons.Add("tiến trình công cụ bị chặn");
        return $"Không sẵn sàng: {string.Join(", ", reasons)}";
    }

    public static string SupportedSizeMessage(Size actual)
        => $"Client thực tế {actual.Width:0}×{actual.Height:0}. " +
           "Yêu cầu tối thiểu 640×480 và tỷ lệ gần 4:3; " +
           "khuyến nghị 1024×768 hoặc 800×600";

    /// <summary>
    /// Allows up to 3 units in each dimension, so 803×597 counts as 800×600.
    /// </summary>
    private static bool Near(Size actual, Size expected)
        => Math.Abs(actual.Width - expected.Width) <= 3 &&
            Math.Abs(actual.Height - expected.Height) <= 3;

    /// <summary>
    /// A blank value or expected phrase never matches, which keeps an empty hint from matching
    /// every title.
    /// </summary>
    private static bool ContainsPhrase(string value, string expected)
        => !string.IsNullOrWhiteSpace(value) &&
            !string.IsNullOrWhiteSpace(expected) &&
            value.Contains(expected, StringComparison.OrdinalIgnoreCase);
}
