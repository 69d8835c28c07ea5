/*
 * Replaces an application's install folder with a staged update after the running copy exits, then
 * launches the new executable. Main reads the pid, install, staging and exe arguments through
 * Parse. It copies the staging folder into a sibling ".staging" folder with CopyDirectory and
 * renames the old install to ".previous". If a step fails after that rename, it restores the old
 * folder, logs the error and returns 1.
 */
using System.Diagnostics;

namespace AutoPT.Updater;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var argumentsByName = Parse(args);
            var processId = int.Parse(argumentsByName["pid"], System.Globalization.CultureInfo.InvariantCulture);
            var installDirectory = Path.GetFullPath(argumentsByName["install"]);
            var stagingDirectory = Path.GetFullPath(argumentsByName["staging"]);
            var executableName = argumentsByName["exe"];

            // The executable must be a bare file name such as "app.exe". A value like "..\x.exe"
            // changes under GetFileName and is rejected, so the launch stays inside the install
            // folder.
            if (Path.GetFileName(executableName) != executableName ||
                !Directory.Exists(stagingDirectory))
            {
                throw new InvalidDataException("Tham số updater không hợp lệ.");
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has this id, meaning it
                // has already exited. Otherwise the update goes ahead after at most 60 seconds,
                // whether or not the process has exited by then.
                Process.GetProcessById(processId).WaitForExit(60_000);
            }
            catch (ArgumentException)
            {
            }

            // GetFullPath can keep a trailing separator, so it is trimmed first. For example,
            // "C:\Apps\AutoPT\" becomes "C:\Apps\AutoPT.previous", a sibling of the install folder
            // rather than a folder inside it.
            var backupDirectory = installDirectory.TrimEnd(Path.DirectorySeparatorChar) + ".previous";
            var pendingDirectory = installDirectory.TrimEnd(Path.DirectorySeparatorChar) + ".staging";

            if (Directory.Exists(pendingDirectory))
            {
                Directory.Delete(pendingDirectory, true);
            }

            // The copy finishes before the install folder is touched, so a failed copy leaves the
            // current install in place.
            CopyDirectory(stagingDirectory, pendingDirectory);

            if (Directory.Exists(backupDirectory))
            {
                Directory.Delete(backupDirectory, true);
            }

            Directory.Move(installDirectory, backupDirectory);

            // Only steps after the install folder has been renamed are covered, since rollback
            // needs the ".previous" folder to exist.
            try
            {
                Directory.Move(pendingDirectory, installDirectory);
                var executablePath = Path.Combine(installDirectory, executableName);
                if (!File.Exists(executablePath))
                {
                    throw new FileNotFoundException("Bản cập nhật thiếu executable.");
                }

                Process.Start(new ProcessStartInfo(executablePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = installDirectory
                });

                // The backup is deleted after 10 seconds; Main waits for the deletion, so it runs
                // before the process ends.
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    try
                    {
                        Directory.Delete(backupDirectory, true);
                    }
                    catch
                    {
                    }
                }).Wait();

                return 0;
            }
            catch
            {
                if (Directory.Exists(installDirectory))
                {
                    // This removes a partly moved or incomplete new install so the backup can take
                    // its name again.
                    Directory.Delete(installDirectory, true);
                }

                if (Directory.Exists(backupDirectory))
                {
                    Directory.Move(backupDirectory, installDirectory);
                }

                throw;
            }
        }
        catch (Exception exception)
        {
            // Failures are appended to updater-error.log under the user's local application data
            // folder.
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AutoPT",
                "updater-error.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, $"{DateTimeOffset.Now:O}{Environment.NewLine}{exception}{Environment.NewLine}");
            return 1;
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        // Folders are created before files so every file's parent already exists. This also copies
        // empty subfolders.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(source, directory);
            Directory.CreateDirectory(Path.Combine(destination, relativePath));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(source, file);
            // The destination is freshly created, so overwrite false throws only if two source
            // paths collide.
            File.Copy(file, Path.Combine(destination, relativePath), overwrite: false);
        }
    }

    private static Dictionary<string, string> Parse(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Arguments are read in "--name value" pairs. A trailing unpaired argument is skipped, and
        // a repeated name keeps its last value.
        for (var index = 0; index + 1 < args.Length; index += 2)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Tham số updater không hợp lệ.");
            }

            // This strips the leading "--", so "--pid" is stored under "pid". Names are matched
            // case-sensitively.
            result[args[index][2..]] = args[index + 1];
        }

        foreach (var requiredKey in new[] { "pid", "install", "staging", "exe" })
        {
            if (!result.ContainsKey(requiredKey))
            {
                throw new InvalidDataException($"Thiếu tham số {requiredKey}.");
            }
        }

        return result;
    }
}
