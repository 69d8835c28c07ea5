/*
 * Returns a per-user device id of 64 lowercase hex characters, stored in device.id in an AutoPT
 * folder under local application data. On first use the id is created from the SHA-256 of 32
 * random bytes. A lock serializes callers within one process. Across processes, the id is written
 * to a temporary file named after the process and then moved without overwriting, so only one
 * creator's file is kept. A stored value that is not 64 hex characters is replaced.
 */
using System.Security.Cryptography;
using System.Text;

namespace AutoPT.Infrastructure;

public static class DeviceIdentity
{
    private static readonly object Sync = new();

    public static string GetOrCreate()
    {
        lock (Sync)
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "AutoPT");
            string path = Path.Combine(directory, "device.id");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            if (File.Exists(path))
            {
                string existing = File.ReadAllText(path).Trim().ToLowerInvariant();
                // Invalid content falls through and ends up overwritten by a newly generated id.
                if (IsValid(existing))
                {
                    return existing;
                }
            }

            string generated = Convert.ToHexString(
                    SHA256.HashData(RandomNumberGenerator.GetBytes(32)))
                .ToLowerInvariant();
            string temporaryPath = path + $".{Environment.ProcessId}.tmp";
            File.WriteAllText(temporaryPath, generated, new UTF8Encoding(false));
            try
            {
                File.Move(temporaryPath, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Either another process created the file first, or an invalid file was already
                // there. A valid existing id is kept; otherwise the generated one overwrites it.
                File.Delete(temporaryPath);
                string winner = File.ReadAllText(path).Trim().ToLowerInvariant();
                if (IsValid(winner))
                {
                    return winner;
                }
                File.WriteAllText(path, generated, new UTF8Encoding(false));
            }
            // Re-reads the file so the returned id is whatever ended up on disk.
            return File.ReadAllText(path).Trim().ToLowerInvariant();
        }
    }

    private static bool IsValid(string value) =>
        value.Length == 64 && value.All(character => char.IsAsciiHexDigit(character));
}
