/*
 * Pins the rules of GameWindowPolicy: how a window is scored and judged eligible with a summary of
 * reasons, and when a process or title counts as a game identity hint. It also fixes which client
 * sizes are accepted and how candidates are sorted and a default chosen. Window builds an input
 * the policy accepts, and each test changes one or a few of its fields.
 */
using AutoPT.Application.Contracts;
using AutoPT.Domain.Geometry;
using AutoPT.Domain.Windowing;

namespace AutoPT.Tests;

public class GameWindowPolicyTests
{
    /// <summary>
    /// Defaults describe an accepted window with handle 42 and a fixed class name; minimized sets
    /// the two flags after the size to opposite values.
    /// </summary>
    private static WindowClassificationInput Window(string process = "Game.exe", string title = "Priston Tale", int width = 1024, int height = 768,
        bool minimized = false, bool self = false, bool blocked = false, nint handle = 42)
        => new(handle, process, title, "D3D Window", new Size(width, height), !minimized, minimized, true, self, blocked);

    /// <summary>
    /// Copies the policy's own classification onto the candidate, so Sort and SelectDefault work on
    /// the same hint, eligibility and score.
    /// </summary>
    private static GameWindowCandidate Candidate(string name, WindowClassificationInput input)
    {
        var classification = GameWindowPolicy.Classify(input);
        return new GameWindowCandidate(input.Handle, name, input.ClientSize, input.IsMinimized,
            classification.HasIdentityHint, classification.IsEligible, classification.Score, classification.EligibilitySummary);
    }

    [Fact]
    public void EligibilityAndItsReasons()
    {
        var ready = GameWindowPolicy.Classify(Window());
        Assert.True(ready.IsEligible);
        // The expected score is written as its five parts, summing to 240.
        Assert.Equal(120 + 80 + 15 + 20 + 5, ready.Score);
        Assert.Equal("Sẵn sàng", ready.EligibilitySummary);

        Assert.Equal("Sẵn sàng, đang thu nhỏ; thao tác bắt đầu sẽ bị từ chối, đang ẩn",
            GameWindowPolicy.Classify(Window(minimized: true)).EligibilitySummary);

        // Every refusal at once: no identity hint, handle 0, the unsupported size 1280×1024,
        // AutoPT's own process and a blocked tool; the summary is expected to list them in that
        // order.
        var refused = GameWindowPolicy.Classify(Window(process: "notepad", title: "Untitled", width: 1280, height: 1024, self: true, blocked: true, handle: 0));
        Assert.False(refused.IsEligible);
        Assert.Equal("Không sẵn sàng: không có dấu hiệu game mạnh, mã định danh cửa sổ không hợp lệ, kích thước không được hỗ trợ, tiến trình của AutoPT, tiến trình công cụ bị chặn",
            refused.EligibilitySummary);
        // Being AutoPT's own process is enough to push an otherwise ready window's score below
        // zero.
        Assert.True(GameWindowPolicy.Classify(Window(self: true)).Score < 0);
    }

    [Fact]
    public void RequestedHintCountsOnlyWithAStrongPhrase()
    {
        // A known game phrase inside a longer title gives a hint on its own.
        var plain = Window(process: "client", title: "My Wartale Server");
        Assert.True(GameWindowPolicy.Classify(plain).HasIdentityHint);

        var unknown = Window(process: "client", title: "Server One");
        // Passing the window's own title, or "ptv", as the requested hint gives a plain client
        // window no hint; "PTV" counts once the process name contains it.
        Assert.False(GameWindowPolicy.Classify(unknown, "Server One").HasIdentityHint);
        Assert.False(GameWindowPolicy.Classify(unknown, "ptv").HasIdentityHint);
        Assert.True(GameWindowPolicy.Classify(Window(process: "ptv-custom.exe", title: "Server One"), "PTV").HasIdentityHint);
    }

    [Fact]
    public void ProcessesMatchExactlyWhileTitlesMatchBySubstring()
    {
        // Process names are trimmed and compared without regard to case even when the title is
        // empty; an unrelated process and title give no hint; a bracketed tag in the title is
        // enough.
        Assert.True(GameWindowPolicy.Classify(Window(process: " WarTale.EXE ", title: "")).HasIdentityHint);
        Assert.False(GameWindowPolicy.Classify(Window(process: "gamebar.exe", title: "Settings")).HasIdentityHint);
        Assert.True(GameWindowPolicy.Classify(Window(process: "launcher", title: "[PTV] Server")).HasIdentityHint);
        // Only the repeated extension is stripped, leaving one .exe.
        Assert.Equal("Game.exe", GameWindowPolicy.NormalizeProcessName("Game.exe.exe"));
    }

    /// <summary>
    /// Sizes a few pixels off a supported mode pass, as 1027×765 and 797×603 do; 1280×1024, 600×450
    /// and a zero height do not.
    /// </summary>
    [Theory]
    [InlineData(1027, 765, true)]
    [InlineData(797, 603, true)]
    [InlineData(1280, 960, true)]
    [InlineData(1280, 1024, false)]
    [InlineData(600, 450, false)]
    [InlineData(640, 0, false)]
    public void SupportedSizes(int width, int height, bool supported)
        => Assert.Equal(supported, GameWindowPolicy.IsSupportedSize(new Size(width, height)));

    [Fact]
    public void SortsByIdentityThenScoreThenNameAndPicksTheDefault()
    {
        var small = Candidate("b small", Window(width: 1280, height: 1024));
        var other = Candidate("c other", Window(process: "client", title: "Editor"));
        var titleOnly = Candidate("B title", Window(process: "client"));
        var titleOnlyToo = Candidate("a title", Window(process: "client"));

        // Expected order: the strongest identity first, then the higher score, then the name
        // compared without regard to case, so "a title" comes before "B title".
        Assert.Equal(["b small", "a title", "B title", "c other"],
            GameWindowPolicy.Sort([other, small, titleOnly, titleOnlyToo]).Select(candidate => candidate.DisplayName));
        // The default is the first eligible candidate in that order; failing that, the test
        // expects a hinted but ineligible window, and null when none has a hint.
        Assert.Same(titleOnlyToo, GameWindowPolicy.SelectDefault([small, other, titleOnly, titleOnlyToo]));
        Assert.Same(small, GameWindowPolicy.SelectDefault([other, small]));
        Assert.Null(GameWindowPolicy.SelectDefault([other]));
    }
}
