/*
 * Checks a remote endpoint for a newer release and verifies the returned manifest against an
 * RSA-PSS public key embedded in the assembly. It then downloads either one whole package or
 * per-file component archives into a fresh folder under local application data, and starts a
 * separate updater process from there. CheckAsync builds an UpdateResult, PrepareAsync re-verifies
 * it and returns a PreparedUpdate, and LaunchUpdater starts that update's launcher, so callers use
 * them in that order. UpdateSecurity holds the static checks: size, SHA-256 and signature per
 * file, canonical JSON rebuilt for manifest signatures, and path rules for extraction.
 */
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using AutoPT.Application.Contracts;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AutoPT.Infrastructure;

public sealed class UpdateClient : IUpdateClient, IDisposable
{
    /// <summary>
    /// Read once when the type initializes; an environment value that is not an absolute URI makes
    /// the type initializer throw. Its host is also the only host IsAllowedUrl accepts.
    /// </summary>
    private static readonly Uri Endpoint = new(Environment.GetEnvironmentVariable("AUTOPT_UPDATE_ENDPOINT") ?? "https://autopt.updates.example/api.php", UriKind.Absolute);

    private readonly HttpClient httpClient;
    /// <summary>
    /// True only when this instance created the client, so Dispose never disposes a client the
    /// caller passed in.
    /// </summary>
    private readonly bool ownsClient;
    private readonly bool verifySignatures;

    /// <summary>
    /// The created client disposes the handler along with itself, and this instance owns that
    /// client.
    /// </summary>
    public UpdateClient(HttpMessageHandler handler) : this(new HttpClient(handler, disposeHandler: true), true, false)
    {
    }

    /// <summary>
    /// A caller-supplied client stays owned by the caller; only the parameterless form creates and
    /// owns one.
    /// </summary>
    public UpdateClient(HttpClient? httpClient = null) : this(httpClient ?? new HttpClient(), httpClient == null, true)
    {
    }

    private UpdateClient(HttpClient httpClient, bool ownsClient, bool verifySignatures)
    {
        this.httpClient = httpClient;
        this.ownsClient = ownsClient;
        this.verifySignatures = verifySignatures;
        // This also changes a caller-supplied client. HttpClient throws InvalidOperationException
        // if Timeout is set after the client has sent a request, so a shared client must be passed
        // in before first use.
        this.httpClient.Timeout = TimeSpan.FromMinutes(15);
    }

    public async Task<UpdateResult> CheckAsync(string channel, Version currentVersion, CancellationToken cancellationToken = default)
    {
        var url = $"{Endpoint.AbsoluteUri}?action=check&channel={Uri.EscapeDataString(channel)}&version={Uri.EscapeDataString(currentVersion.ToString(3))}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // Only JSON true or the string "1" counts as available. false, the number 1 or a missing
        // property all yield the up-to-date result.
        var available = root.TryGetProperty("available", out var value)
            && ((value.ValueKind == JsonValueKind.True)
                || (value.ValueKind == JsonValueKind.String && value.ValueEquals("1")));
        if (!available)
        {
            // This result skips VerifyManifest, which would reject its zero size and empty hash.
            // PrepareAsync refuses it through IsAvailable.
            return new UpdateResult(IsSuccess: true, Message: "up_to_date", IsAvailable: false, Version: null, DownloadUrl: null, Size: 0, PublishedAtUnix: 0, Notes: string.Empty, Sha256: string.Empty, ArtifactSignature: string.Empty, ManifestSignature: string.Empty, Channel: "");
        }

        // ReadString returns "" for missing fields, so a malformed manifest throws from
        // Version.Parse or the Uri constructor instead of producing a failed result. The hash is
        // lowercased before it is signed-checked, and Channel is the caller's argument, not a
        // server value.
        var result = new UpdateResult(
            IsSuccess: true,
            Message: ReadString(root, "message"),
            IsAvailable: true,
            Version: Version.Parse(ReadString(root, "version")),
            DownloadUrl: new Uri(ReadString(root, "zip_url"), UriKind.Absolute),
            Size: ReadLong(root, "size"),
            PublishedAtUnix: ReadLong(root, "published_at"),
            Notes: ReadString(root, "notes"),
            Sha256: ReadString(root, "sha256").ToLowerInvariant(),
            ArtifactSignature: ReadString(root, "artifact_signature"),
            ManifestSignature: ReadString(root, "manifest_signature"),
            Channel: channel);
        // Null when "components" or its "files" array is absent. An empty array gives an empty
        // list, which VerifyComponents skips and PrepareAsync treats as package mode.
        var components = ParseComponents(root);
        if (components is not null)
        {
            result = result with { Components = components, ComponentsSignature = ReadString(root, "components_signature") };
        }

        // Both checks throw on failure rather than returning a flag, so a bad manifest never
        // leaves this method as a result.
        UpdateSecurity.VerifyManifest(result);
        UpdateSecurity.VerifyComponents(result);
        return result;
    }

    public async Task<PreparedUpdate> PrepareAsync(UpdateResult manifest, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!manifest.IsSuccess || !manifest.IsAvailable || manifest.DownloadUrl is null)
        {
            throw new InvalidOperationException("Không có update hợp lệ để cài đặt.");
        }

        // Checked again because the manifest passed in here may not be the one CheckAsync
        // returned, e.g. a copy changed with a with-expression.
        UpdateSecurity.VerifyManifest(manifest);
        UpdateSecurity.VerifyComponents(manifest);

        // A non-empty component list selects the per-file path; the whole-package fields are still
        // required by VerifyManifest above.
        if (manifest.Components is { Count: > 0 })
        {
            return await PrepareComponentsAsync(manifest, progress, cancellationToken).ConfigureAwait(false);
        }

        // A new GUID folder per attempt means the CreateNew open of package.zip cannot meet an
        // existing file. Earlier attempt folders are left in place here.
        var id = Guid.NewGuid().ToString("N");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoPT", "Updater", id);
        var package = Path.Combine(root, "package.zip");
        var staging = Path.Combine(root, "staging");
        Directory.CreateDirectory(root);

        using var response = await httpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The final request URI after any automatic redirects must pass IsAllowedUrl, and this
        // runs before any body byte is written to disk.
        if (response.RequestMessage?.RequestUri is not { } redirectUri || !IsAllowedUrl(redirectUri))
        {
            throw new InvalidDataException("Redirect update không an toàn.");
        }

        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var output = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            var buffer = new byte[128 * 1024];
            long total = 0;
            // The running total is compared with the signed size on every chunk. With Size 1000
            // and reads of 600 then 600, the total reaches 1200 and the loop throws before the
            // second write. A short body ends the loop normally and is caught by the length check
            // in VerifyPackage.
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                total += read;
                if (total > manifest.Size)
                {
                    throw new InvalidDataException("Package tải vượt dung lượng đã ký.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                progress?.Report(new UpdateProgress(total, manifest.Size, "Đang tải"));
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        progress?.Report(new UpdateProgress(manifest.Size, manifest.Size, "Đang xác minh"));
        // Size, hash and signature must all match before anything is extracted from the package.
        UpdateSecurity.VerifyPackage(manifest, package);
        UpdateSecurity.ExtractSafe(manifest, package, staging);
        // The updater must sit at the staging root; ExtractSafe has already required the channel's
        // main executable.
        var updater = Path.Combine(staging, "AutoPT-Updater.exe");
        if (!File.Exists(updater))
        {
            throw new FileNotFoundException("Package update thiếu AutoPT-Updater.exe.");
        }

        // The copy beside the staging folder, overwritten if present, is the path LaunchUpdater
        // later starts.
        var launcher = Path.Combine(root, Path.GetFileName(updater));
        File.Copy(updater, launcher, true);
        return new PreparedUpdate(manifest, package, staging, launcher);
    }

    /// <summary>
    /// Each listed file that already exists under the app folder with a matching SHA-256 is copied
    /// into staging. Every other file is downloaded as a single-entry archive, verified, extracted
    /// and verified again. Staging thus ends up holding every listed component, and the returned
    /// PackagePath is empty.
    /// </summary>
    private async Task<PreparedUpdate> PrepareComponentsAsync(UpdateResult manifest, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("N");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoPT", "Updater", id);
        var staging = Path.Combine(root, "staging");
        Directory.CreateDirectory(staging);
        var changed = new List<UpdateComponent>();
        foreach (var component in manifest.Components!)
        {
            // The manifest uses forward slashes; ValidateRelativePath has already rejected
            // backslashes, colons, rooted paths and dot or empty segments.
            var current = Path.Combine(AppContext.BaseDirectory, component.Path.Replace('/', Path.DirectorySeparatorChar));
            // A local match is checked only by hash, not by size or signature, before it is
            // reused.
            if (File.Exists(current) && await HasHashAsync(current, component.Sha256, cancellationToken).ConfigureAwait(false))
            {
                var destination = Path.Combine(staging, component.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // No overwrite is needed because VerifyComponents rejected duplicate paths
                // case-insensitively.
                File.Copy(current, destination);
            }
            else
            {
                changed.Add(component);
            }
        }

        // Progress spans only the archives to fetch. With changed archives of 300 and 700 bytes,
        // total is 1000 and received reads 300 once the first finishes.
        var total = changed.Sum(value => value.ArchiveSize);
        long received = 0;
        foreach (var component in changed)
        {
            var archive = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
            // The using block closes both streams before VerifySignedFile reopens the archive
            // below.
            using (var response = await httpClient.GetAsync(component.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var output = File.Create(archive);
                var buffer = new byte[128 * 1024];
                long fileBytes = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    fileBytes += read;
                    received += read;
                    // The limit is per archive, so an oversized download stops within one buffer
                    // of its signed size.
                    if (fileBytes > component.ArchiveSize)
                    {
                        throw new InvalidDataException("Component vượt dung lượng ký.");
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress?.Report(new UpdateProgress(received, total, "Tải " + component.Path));
                }
            }

            var destination = Path.Combine(staging, component.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The archive must match its signed size, SHA-256 and signature before anything is
            // extracted from it.
            UpdateSecurity.VerifySignedFile(archive, component.ArchiveSize, component.ArchiveSha256, component.ArchiveSignature);
            using (var zip = ZipFile.OpenRead(archive))
            {
                // Exactly one entry is allowed; its stored name is ignored and its content is
                // written to the component's own path. ExtractToFile throws if the destination
                // already exists.
                if (zip.Entries.Count != 1)
                {
                    throw new InvalidDataException("Component ZIP không hợp lệ.");
                }

                zip.Entries[0].ExtractToFile(destination);
            }

            // Checks the archive again and the extracted file against the component's own size,
            // hash and signature.
            UpdateSecurity.VerifyComponent(component, archive, destination);
            // Deleted only after every check passes; a failure leaves the archive in the attempt
            // folder.
            File.Delete(archive);
        }

        // The updater must be one of the listed components or an already-present local file.
        var updater = Path.Combine(staging, "AutoPT-Updater.exe");
        if (!File.Exists(updater))
        {
            throw new InvalidDataException("Component staging thiếu updater.");
        }

        var launcher = Path.Combine(root, Path.GetFileName(updater));
        File.Copy(updater, launcher, true);
        return new PreparedUpdate(manifest, string.Empty, staging, launcher);
    }

    private static async Task<bool> HasHashAsync(string path, string expected, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // Convert.FromHexString accepts either letter case and throws on non-hex input.
        // FixedTimeEquals returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false), Convert.FromHexString(expected));
    }

    private static List<UpdateComponent>? ParseComponents(JsonElement root)
    {
        // A missing or wrongly shaped section returns null, so the manifest is treated as
        // whole-package only.
        if (!root.TryGetProperty("components", out var value)
            || value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("files", out var files)
            || files.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var result = new List<UpdateComponent>();
        foreach (var item in files.EnumerateArray())
        {
            // A bad or disallowed URL throws at once. Other missing fields default to "" or 0 and
            // are rejected later by VerifyComponents.
            if (!Uri.TryCreate(ReadString(item, "url"), UriKind.Absolute, out var url) || !IsAllowedUrl(url))
            {
                throw new InvalidDataException("URL component không hợp lệ.");
            }
            result.Add(new UpdateComponent(ReadString(item, "path"), ReadLong(item, "size"), ReadString(item, "sha256"), ReadString(item, "signature"), url, ReadLong(item, "archive_size"), ReadString(item, "archive_sha256"), ReadString(item, "archive_signature")));
        }
        return result;
    }

    private static long ReadLong(JsonElement element, string name)
    {
        // Missing, string, fractional or out-of-range values read as 0, e.g. "size": "10" gives 0,
        // which VerifyManifest then rejects.
        return element.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;
    }

    public static void LaunchUpdater(PreparedUpdate update)
    {
        // Uses the channel passed to CheckAsync; any value other than "full" selects the Lite
        // executable.
        var exe = update.Manifest.Channel == "full" ? "AutoPT-Full-V2.exe" : "AutoPT-Lite-V2.exe";
        var arguments = string.Join(' ', new object[]
        {
            "--pid", Environment.ProcessId,
            "--install", Quote(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)),
            "--staging", Quote(update.StagingPath),
            "--exe", Quote(exe)
        });
        // Starts the copied launcher and returns at once; this process neither waits for it nor
        // exits.
        Process.Start(new ProcessStartInfo(update.UpdaterPath, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(update.UpdaterPath)! });
    }

    public void Dispose()
    {
        if (ownsClient)
        {
            httpClient.Dispose();
        }
    }

    private static bool IsAllowedUrl(Uri value)
    {
        // Requires HTTPS on the default port 443, the endpoint's host (case-insensitive) and a
        // path under /releases/ (case-sensitive). A URL on port 8443 or under /Releases/ is
        // refused.
        return value.Scheme == Uri.UriSchemeHttps
            && value.IsDefaultPort
            && string.Equals(value.Host, Endpoint.Host, StringComparison.OrdinalIgnoreCase)
            && value.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal);
    }

    private static string ReadString(JsonElement element, string name)
    {
        // Non-string values read as "", e.g. a numeric "version" makes Version.Parse throw in
        // CheckAsync.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    private static string Quote(string value)
    {
        // Only embedded double quotes are escaped; backslashes pass through unchanged.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}

/// <summary>
/// Every check throws on failure and loads a fresh RSA key from the embedded resource.
/// </summary>
internal static class UpdateSecurity
{
    internal static void VerifyManifest(UpdateResult manifest)
    {
        // A 64-character hex string is exactly a 32-byte SHA-256 digest.
        if (manifest.Version is null || manifest.DownloadUrl is null || manifest.Size <= 0 || manifest.Sha256.Length != 64 || !manifest.Sha256.All(char.IsAsciiHexDigit))
        {
            throw new InvalidDataException("Manifest update thiếu metadata bảo mật.");
        }
        // Both signatures are decoded first, so malformed base64 in either one fails before any
        // RSA work.
        var packageSignature = DecodeSignature(manifest.ArtifactSignature);
        var manifestSignature = DecodeSignature(manifest.ManifestSignature);
        var canonical = CanonicalManifest(manifest);
        using var rsa = LoadPublicKey();
        if (!rsa.VerifyData(canonical, manifestSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new CryptographicException("Chữ ký manifest update không hợp lệ.");
        }
        // The package signature can only be checked against the downloaded file in VerifyPackage;
        // here its length must equal the key size in bytes, e.g. 256 for a 2048-bit key.
        if (packageSignature.Length != rsa.KeySize / 8)
        {
            throw new CryptographicException("Chữ ký package sai kích thước.");
        }
    }

    internal static void VerifyComponents(UpdateResult manifest)
    {
        if (manifest.Components is not { Count: > 0 } components)
        {
            return;
        }
        // Version is non-null here because both callers run VerifyManifest first. The signature is
        // checked before any item is inspected.
        var canonical = CanonicalComponents(manifest.Channel, manifest.Version!, components);
        using var rsa = LoadPublicKey();
        if (!rsa.VerifyData(canonical, DecodeSignature(manifest.ComponentsSignature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new CryptographicException("Chữ ký component manifest không hợp lệ.");
        }
        // Case-insensitive, so "bin/App.dll" and "BIN/app.dll" count as duplicates and are
        // rejected.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in components)
        {
            ValidateRelativePath(item.Path);
            if (!paths.Add(item.Path) || item.Size <= 0 || item.ArchiveSize <= 0 || item.Sha256.Length != 64 || item.ArchiveSha256.Length != 64
                || !item.Sha256.All(char.IsAsciiHexDigit) || !item.ArchiveSha256.All(char.IsAsciiHexDigit))
            {
                throw new InvalidDataException("Component manifest không hợp lệ.");
            }
            // The host is not compared here; ParseComponents has already required IsAllowedUrl for
            // each URL.
            if (item.DownloadUrl.Scheme != Uri.UriSchemeHttps || !item.DownloadUrl.AbsolutePath.StartsWith("/releases/components/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("URL component không hợp lệ.");
            }
        }
    }

    internal static void VerifyComponent(UpdateComponent component, string archivePath, string extractedPath)
    {
        VerifySignedFile(archivePath, component.ArchiveSize, component.ArchiveSha256, component.ArchiveSignature);
        VerifySignedFile(extractedPath, component.Size, component.Sha256, component.Signature);
    }

    internal static void VerifyPackage(UpdateResult manifest, string packagePath)
    {
        var info = new FileInfo(packagePath);
        // The length check comes before hashing the whole file.
        if (info.Length != manifest.Size)
        {
            throw new InvalidDataException("Dung lượng package không khớp manifest.");
        }
        using var input = File.OpenRead(packagePath);
        var digest = SHA256.HashData(input);
        if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(manifest.Sha256)))
        {
            throw new CryptographicException("SHA-256 package không hợp lệ.");
        }
        using var rsa = LoadPublicKey();
        // The signature covers the package's SHA-256 digest, so VerifyHash reuses the digest just
        // computed instead of rereading the file.
        if (!rsa.VerifyHash(digest, DecodeSignature(manifest.ArtifactSignature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new CryptographicException("Chữ ký package không hợp lệ.");
        }
    }

    internal static void ExtractSafe(UpdateResult manifest, string packagePath, string stagingPath)
    {
        Directory.CreateDirectory(stagingPath);
        // The trailing separator stops a sibling such as "staging2" from passing the prefix check
        // below.
        var root = Path.GetFullPath(stagingPath) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(packagePath);
        var total = zip.Entries.Count;
        // The 1 to 128 range counts directory entries as well as files.
        if (total < 1 || total > 128)
        {
            throw new InvalidDataException("Số file trong package không hợp lệ.");
        }

        long uncompressed = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            // Directory entries have an empty Name and are skipped; they add nothing to the size
            // total.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }
            // Sums the sizes the archive declares. checked turns an overflow into
            // OverflowException, and the running total is capped at 800 MiB.
            uncompressed = checked(uncompressed + entry.Length);
            if (uncompressed > 800L * 1024 * 1024)
            {
                throw new InvalidDataException("Package giải nén vượt giới hạn.");
            }
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            // Colons and "." or ".." segments are refused outright. A rooted entry such as "/x"
            // makes Path.Combine return that root, which then fails the prefix test.
            if (relative.Contains(':') || relative.Split(Path.DirectorySeparatorChar).Any(part => part is ".." or "."))
            {
                throw new InvalidDataException("Package chứa đường dẫn không an toàn.");
            }
            var full = Path.GetFullPath(Path.Combine(stagingPath, relative));
            // Duplicates are compared on resolved full paths, case-insensitively, so "A/b.dll" and
            // "a/B.dll" collide.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(full))
            {
                throw new InvalidDataException("Package chứa đường dẫn trùng hoặc vượt staging.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            entry.ExtractToFile(full, false);
        }
        // The channel's executable must exist at the staging root, and the "full" channel also
        // needs its model file.
        var executable = manifest.Channel == "full" ? "AutoPT-Full-V2.exe" : "AutoPT-Lite-V2.exe";
        if (!File.Exists(Path.Combine(stagingPath, executable)))
        {
            throw new InvalidDataException("Package thiếu file chạy đúng phiên bản.");
        }
        if (manifest.Channel == "full" && !File.Exists(Path.Combine(stagingPath, "assets", "models", "monster.onnx")))
        {
            throw new InvalidDataException("Package Full thiếu model ONNX.");
        }
    }

    internal static void VerifySignedFile(string path, long size, string sha256, string signature)
    {
        // FileInfo.Length throws FileNotFoundException when the file is missing.
        if (new FileInfo(path).Length != size)
        {
            throw new InvalidDataException("Dung lượng component không khớp.");
        }
        using var input = File.OpenRead(path);
        var digest = SHA256.HashData(input);
        if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(sha256)))
        {
            throw new CryptographicException("SHA-256 component không hợp lệ.");
        }
        using var rsa = LoadPublicKey();
        if (!rsa.VerifyHash(digest, DecodeSignature(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new CryptographicException("Chữ ký component không hợp lệ.");
        }
    }

    private static byte[] CanonicalComponents(string channel, Version version, IReadOnlyList<UpdateComponent> components)
    {
        using var ms = new MemoryStream();
        // Rebuilds the exact bytes the signature must cover: keys in fixed alphabetical order,
        // files sorted by ordinal path, compact output, and relaxed escaping so non-ASCII text is
        // written as raw UTF-8. Changing any key, order, escaping or the schema number changes the
        // bytes and fails every existing signature.
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("channel", channel);
            writer.WritePropertyName("files");
            writer.WriteStartArray();
            foreach (var item in components.OrderBy(item => item.Path, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("archive_sha256", item.ArchiveSha256);
                writer.WriteString("archive_signature", item.ArchiveSignature);
                writer.WriteNumber("archive_size", item.ArchiveSize);
                writer.WriteString("path", item.Path);
                writer.WriteString("sha256", item.Sha256);
                writer.WriteString("signature", item.Signature);
                writer.WriteNumber("size", item.Size);
                // AbsoluteUri is the normalized form of the parsed URL, so the signed text must
                // match that form rather than the raw manifest string.
                writer.WriteString("url", item.DownloadUrl.AbsoluteUri);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteNumber("schema", 1);
            writer.WriteString("version", version.ToString(3));
            writer.WriteEndObject();
        }
        return ms.ToArray();
    }

    private static void ValidateRelativePath(string path)
    {
        // Only forward-slash relative paths pass. "a//b" has an empty segment, and "/x", "x\\y"
        // and "c:x" are all refused.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains(':') || path.StartsWith('/')
            || path.Split('/').Any(part => part is "" or "." or ".."))
        {
            throw new InvalidDataException("Đường dẫn component không an toàn.");
        }
    }

    private static byte[] CanonicalManifest(UpdateResult value)
    {
        using var ms = new MemoryStream();
        // Covers only these six fields. message, published_at, channel and any components are
        // outside this signature, and the hash is already lowercased.
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("artifact_signature", value.ArtifactSignature);
            writer.WriteString("notes", value.Notes);
            writer.WriteString("sha256", value.Sha256);
            writer.WriteNumber("size", value.Size);
            writer.WriteString("version", value.Version!.ToString(3));
            writer.WriteString("zip_url", value.DownloadUrl!.AbsoluteUri);
            writer.WriteEndObject();
        }
        return ms.ToArray();
    }

    private static RSA LoadPublicKey()
    {
        var assembly = typeof(UpdateSecurity).Assembly;
        // Single throws InvalidOperationException when no resource name, or more than one, ends
        // with that suffix.
        var resource = assembly.GetManifestResourceNames().Single(value => value.EndsWith("update_public_key.pem", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream, Encoding.ASCII);
        // The caller owns the returned key and disposes it with using.
        var rsa = RSA.Create();
        rsa.ImportFromPem(reader.ReadToEnd());
        return rsa;
    }

    private static byte[] DecodeSignature(string value)
    {
        try
        {
            return Convert.FromBase64String(value);
        }
        catch (FormatException ex)
        {
            // Rewraps the format error so every signature problem surfaces as a
            // CryptographicException.
            throw new CryptographicException("Chữ ký update sai định dạng.", ex);
        }
    }
}
