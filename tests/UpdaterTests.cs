/*
 * Tests the updater executable by launching it as a child process with a fresh XDG_DATA_HOME, then
 * checking the install folder, the ".previous" folder, a marker file and the error log. Folders
 * builds an install tree holding old.txt and a staging tree holding sub/new.txt. It can also add a
 * shell script under the executable's name that records its working directory. ExitedProcessId
 * supplies a --pid whose process has already ended.
 */
using System.Diagnostics;

namespace AutoPT.Tests;

/// <summary>
/// Runs AutoPT-Updater as its own process, with the arguments UpdateClient.LaunchUpdater builds.
/// </summary>
public class UpdaterTests
{
    private static (int ExitCode, string DataHome) RunUpdater(params string[] arguments)
    {
        var dataHome = TestEnvironment.NewFolder();
        // Each argument is wrapped in double quotes and joined with spaces, so a path containing
        // spaces stays one argument.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "AutoPT-Updater"), string.Join(' ', arguments.Select(value => "\"" + value + "\"")))
        {
            UseShellExecute = false
        };
        // The updater writes its log under this variable, so each run's AutoPT/updater-error.log
        // lands in its own fresh folder.
        start.Environment["XDG_DATA_HOME"] = dataHome;
        using var process = Process.Start(start)!;
        // ExitCode throws if the process is still running, so a run longer than 30 seconds fails
        // the test there.
        process.WaitForExit(30_000);
        return (process.ExitCode, dataHome);
    }

    private static (string Install, string Staging, string Marker) Folders(bool stageExecutable)
    {
        var root = TestEnvironment.NewFolder();
        var install = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        // Creating staging/sub returns the sub folder, and Parent yields staging, so one call
        // creates both levels.
        var staging = Directory.CreateDirectory(Path.Combine(root, "staging", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(install, "old.txt"), "old");
        File.WriteAllText(Path.Combine(staging, "sub", "new.txt"), "new");
        var marker = Path.Combine(root, "started");
        if (stageExecutable)
        {
            var exe = Path.Combine(staging, "AutoPT-Lite-V2.exe");
            // The script writes pwd into the marker, which lets the test confirm the new
            // executable started with the install folder as its working directory.
            File.WriteAllText(exe, $"#!/bin/sh\npwd > \"{marker}\"\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return (install, staging, marker);
    }

    /// <summary>
    /// The true command exits at once, so the returned id names a process that is no longer
    /// running.
    /// </summary>
    private static int ExitedProcessId()
    {
        using var process = Process.Start("true")!;
        process.WaitForExit();
        return process.Id;
    }

    [Fact]
    public void SwapStartsTheNewExecutableAndDeletesThePrevious()
    {
        var (install, staging, marker) = Folders(stageExecutable: true);

        var (exitCode, _) = RunUpdater("--pid", ExitedProcessId().ToString(), "--install", install, "--staging", staging, "--exe", "AutoPT-Lite-V2.exe");

        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(Path.Combine(install, "sub", "new.txt")));
        Assert.False(File.Exists(Path.Combine(install, "old.txt")));
        Assert.False(Directory.Exists(install + ".previous"));
        // The script may run after the updater has exited, so this polls up to 100 times at 50 ms,
        // about 5 seconds, for a non-empty marker.
        for (var wait = 0; wait < 100 && !(File.Exists(marker) && new FileInfo(marker).Length > 0); wait++) Thread.Sleep(50);
        Assert.Equal(install, File.ReadAllText(marker).Trim());
    }

    [Fact]
    public void MissingExecutableRollsBackAndLogs()
    {
        var (install, staging, _) = Folders(stageExecutable: false);

        var (exitCode, dataHome) = RunUpdater("--pid", ExitedProcessId().ToString(), "--install", install, "--staging", staging, "--exe", "AutoPT-Lite-V2.exe");

        Assert.Equal(1, exitCode);
        Assert.True(File.Exists(Path.Combine(install, "old.txt")));
        Assert.False(Directory.Exists(install + ".previous"));
        Assert.Contains("FileNotFoundException", File.ReadAllText(Path.Combine(dataHome, "AutoPT", "updater-error.log")));
    }

    /// <summary>
    /// The three cases are a missing --exe, a flag without its dashes, and an --exe value
    /// containing a parent-directory segment.
    /// </summary>
    [Theory]
    [InlineData("--pid", "1", "--install", "a", "--staging", "b")]
    [InlineData("pid", "1", "--install", "a", "--staging", "b", "--exe", "c")]
    [InlineData("--pid", "1", "--install", "a", "--staging", "b", "--exe", "../c")]
    public void MalformedArgumentsExitWithOne(params string[] arguments)
    {
        var (exitCode, dataHome) = RunUpdater(arguments);

        Assert.Equal(1, exitCode);
        Assert.True(File.Exists(Path.Combine(dataHome, "AutoPT", "updater-error.log")));
    }
}
