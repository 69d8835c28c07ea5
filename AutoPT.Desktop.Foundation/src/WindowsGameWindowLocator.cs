/*
 * Enumerates the top-level windows on a thread-pool thread and skips those with empty titles. For
 * each remaining window it gathers the process name, class, client size, visibility and minimized
 * state, and whether the window is this process or another AutoPT program. GameWindowPolicy
 * classifies each window, and the policy's Sort orders the resulting list.
 */
using System.Diagnostics;
using System.Text;
using AutoPT.Application.Contracts;
using AutoPT.Domain.Windowing;

namespace AutoPT.Platform.Windows;

/// <summary>
/// Lists the titled top-level windows, each classified by GameWindowPolicy.
/// </summary>
public sealed class WindowsGameWindowLocator : IGameWindowLocator
{
    /// <summary>
    /// The other AutoPT programs, which are never a game window.
    /// </summary>
    private static readonly string[] BlockedProcesses = ["AutoPT-Updater", "AutoPT-Lite-V2", "AutoPT-Full-V2"];

    /// <summary>
    /// Task.Run keeps the native enumeration off the caller's thread.
    /// </summary>
    public Task<IReadOnlyList<GameWindowCandidate>> FindCandidatesAsync(string titleOrProcessHint, CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<GameWindowCandidate>>(() =>
        {
            var candidates = new List<GameWindowCandidate>();
            NativeMethods.EnumWindows((handle, _) =>
            {
                var title = Read(handle, NativeMethods.GetWindowText);
                if (title.Length > 0)
                {
                    candidates.Add(Describe(handle, title, titleOrProcessHint));
                }
                // Returning false ends EnumWindows early once cancellation is requested.
                return !cancellationToken.IsCancellationRequested;
            }, 0);
            // A cancelled enumeration throws instead of returning a partial list.
            cancellationToken.ThrowIfCancellationRequested();
            return GameWindowPolicy.Sort(candidates);
        }, cancellationToken);

    private static GameWindowCandidate Describe(nint handle, string title, string hint)
    {
        NativeMethods.GetWindowThreadProcessId(handle, out var processId);
        var processName = string.Empty;
        var readable = true;
        try
        {
            // If the process has exited or cannot be opened, the window is marked unreadable and
            // its name stays empty.
            using var process = Process.GetProcessById((int)processId);
            processName = process.ProcessName;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            readable = false;
        }
        // The size is taken as right minus left and bottom minus top of the client rectangle.
        NativeMethods.GetClientRect(handle, out var client);
        var input = new WindowClassificationInput(
            handle,
            processName,
            title,
            Read(handle, NativeMethods.GetClassName),
            new Domain.Geometry.Size(client.Right - client.Left, client.Bottom - client.Top),
            NativeMethods.IsWindowVisible(handle),
            NativeMethods.IsIconic(handle),
            readable,
            processId == Environment.ProcessId,
            BlockedProcesses.Contains(processName, StringComparer.OrdinalIgnoreCase));
        var classification = GameWindowPolicy.Classify(input, hint);
        return new GameWindowCandidate(
            handle,
            readable ? $"{title} ({processName}.exe)" : title,
            input.ClientSize,
            input.IsMinimized,
            classification.HasIdentityHint,
            classification.IsEligible,
            classification.Score,
            classification.EligibilitySummary);
    }

    private static string Read(nint handle, Func<nint, StringBuilder, int, int> read)
    {
        // Text longer than the 256-character buffer comes back truncated. The call's return value
        // is ignored, so on failure the builder stays empty and an empty string is returned.
        var text = new StringBuilder(256);
        read(handle, text, text.Capacity);
        return text.ToString();
    }
}
