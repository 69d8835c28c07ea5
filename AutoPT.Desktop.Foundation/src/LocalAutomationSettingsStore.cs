/*
 * Reads and writes one indented JSON settings file per product edition under the local application
 * data folder. Load tries the main file and then its ".bak" copy, and returns the first one that
 * exists and parses. SaveAsync writes to a uniquely named temporary file beside the target and
 * flushes it to disk. It then swaps that file in with File.Replace, which keeps the old file as
 * the ".bak" copy, or with File.Move when no file exists yet. A semaphore lets only one save of
 * this instance run at a time; Load does not take it.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using AutoPT.Domain.Settings;

namespace AutoPT.Desktop.Foundation;

/// <summary>
/// Persists automation settings per product edition under the local application data folder.
/// </summary>
internal sealed class LocalAutomationSettingsStore : IDisposable
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Capacity one, so concurrent SaveAsync calls queue behind each other.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);
    private readonly string path;

    public LocalAutomationSettingsStore(ProductEdition edition)
    {
        path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AutoPT",
            "settings",
            edition == ProductEdition.Lite ? "lite.json" : "full.json");
    }

    public AutomationSettings? Load()
    {
        // The backup is the previous file left by File.Replace, used when the main file is missing
        // or unreadable.
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            try
            {
                if (File.Exists(candidate))
                {
                    // A document holding a literal JSON null returns null here without trying the
                    // backup.
                    return JsonSerializer.Deserialize<AutomationSettings>(File.ReadAllText(candidate), Options);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                DesktopCrashReporter.Write($"Không đọc được cấu hình {candidate}: {error}");
            }
        }

        return null;
    }

    public async Task SaveAsync(AutomationSettings settings, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a wait cancelled before entry never releases a gate it
        // does not hold.
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporary = null;
        try
        {
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            // The temporary file sits in the same directory so File.Replace works on one volume,
            // and CreateNew fails rather than overwrite an existing file.
            temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, settings, Options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) pushes operating-system buffers to disk before the swap.
                stream.Flush(true);
            }

            if (File.Exists(path))
            {
                File.Replace(temporary, path, path + ".bak", true);
            }
            else
            {
                File.Move(temporary, path);
            }
            // Cleared only after the rename, so the finally block never deletes the file now in
            // place.
            temporary = null;
        }
        finally
        {
            // Released first, so a temporary file that cannot be deleted never leaves the gate held.
            writeGate.Release();
            if (temporary != null)
            {
                File.Delete(temporary);
            }
        }
    }

    public void Dispose() => writeGate.Dispose();
}
