/*
 * Exercises UpdateClient against a fake server whose manifests UpdateRelease signs, with client
 * checks that accept them. The tests cover the up-to-date answer and the check URL, and signature
 * checks on the manifest. They also cover staging a whole-package zip with its entries checked and
 * the updater copied out. Component updates are covered too: unchanged files are copied locally,
 * while a changed archive or component entry is refused. Staged files land under AutoPT/Updater in
 * the temporary data folder that TestEnvironment sets up.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AutoPT.Application.Contracts;
using AutoPT.Infrastructure;
using AutoPT.Stubs;

namespace AutoPT.Tests;

public class UpdateClientTests
{
    private const string Host = "https://autopt.updates.example";

    /// <summary>
    /// Builds a zip in memory; the inner using closes the archive so its central directory is
    /// written before the bytes are copied out.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return memory.ToArray();
    }

    /// <summary>
    /// The update server: action=check answers the manifest, anything else a file by its path.
    /// </summary>
    private static FakeHandler Server(JsonNode manifest, Dictionary<string, byte[]>? files = null) => new(request =>
        request.RequestUri!.AbsolutePath == "/api.php"
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest.ToJsonString()) }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(files![request.RequestUri.AbsolutePath]), RequestMessage = request });

    [Fact]
    public async Task UpToDateWhenTheServerHasNothingNewer()
    {
        var handler = Server(new JsonObject { ["available"] = false });
        using var client = new UpdateClient(handler);

        var result = await client.CheckAsync("lite", new Version(2, 5, 0));

        Assert.Equal((true, false, "up_to_date"), (result.IsSuccess, result.IsAvailable, result.Message));
        // The installed version is sent as three parts, 2.5.0, together with the channel.
        Assert.Equal($"{Host}/api.php?action=check&channel=lite&version=2.5.0", handler.Requests.Single().RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task SignedManifestIsAcceptedAndATamperedOneRefused()
    {
        // The package bytes only feed the hash and signature here; this test never downloads them.
        var manifest = UpdateRelease.Manifest("2.6.0", $"{Host}/releases/lite-2.6.0.zip", Zip(("AutoPT-Lite-V2.exe", "x")), "Sửa lỗi");
        using var client = new UpdateClient(Server(manifest));

        var result = await client.CheckAsync("lite", new Version(2, 5, 0));

        Assert.Equal((true, true, new Version(2, 6, 0), "Sửa lỗi", "lite"), (result.IsSuccess, result.IsAvailable, result.Version, result.Notes, result.Channel));
        Assert.Equal((long)manifest["size"]!, result.Size);
        Assert.Equal((long)manifest["published_at"]!, result.PublishedAtUnix);

        // Notes is one of the signed fields, so changing it after signing breaks
        // manifest_signature and the check must throw.
        manifest["notes"] = "Đã bị sửa";
        using var tampered = new UpdateClient(Server(manifest));
        await Assert.ThrowsAsync<CryptographicException>(() => tampered.CheckAsync("lite", new Version(2, 5, 0)));
    }

    [Fact]
    public async Task WholePackageIsVerifiedAndStagedWithTheUpdaterCopiedOut()
    {
        var package = Zip(("AutoPT-Lite-V2.exe", "lite"), ("AutoPT-Updater.exe", "updater"), ("assets/readme.txt", "đọc"));
        var manifest = UpdateRelease.Manifest("2.6.0", $"{Host}/releases/lite-2.6.0.zip", package, "");
        using var client = new UpdateClient(Server(manifest, new() { ["/releases/lite-2.6.0.zip"] = package }));
        var phases = new List<UpdateProgress>();

        // PrepareAsync takes the result of CheckAsync, so the two run one after the other.
        var prepared = await client.PrepareAsync(await client.CheckAsync("lite", new Version(2, 5, 0)), new SyncProgress(phases.Add));

        Assert.Equal("đọc", File.ReadAllText(Path.Combine(prepared.StagingPath, "assets", "readme.txt")));
        Assert.Equal("updater", File.ReadAllText(prepared.UpdaterPath));
        // The updater is expected beside the staging folder, not inside it.
        Assert.Equal(Path.GetDirectoryName(prepared.StagingPath), Path.GetDirectoryName(prepared.UpdaterPath));
        Assert.StartsWith(Path.Combine(TestEnvironment.DataHome, "AutoPT", "Updater"), prepared.PackagePath);
        // The last phase reported is verification at 100 percent.
        Assert.Equal(("Đang xác minh", 100), (phases[^1].Phase, phases[^1].Percent));
    }

    [Theory]
    [InlineData("../evil.txt", "Package chứa đường dẫn không an toàn.")]
    [InlineData("readme.txt", "Package thiếu file chạy đúng phiên bản.")]
    public async Task PackageWithAnUnsafeOrMissingEntryIsRefused(string entry, string message)
    {
        var package = Zip(("AutoPT-Updater.exe", "updater"), (entry, "x"));
        var manifest = UpdateRelease.Manifest("2.6.0", $"{Host}/releases/lite-2.6.0.zip", package, "");
        using var client = new UpdateClient(Server(manifest, new() { ["/releases/lite-2.6.0.zip"] = package }));

        var error = await Assert.ThrowsAsync<InvalidDataException>(async () => await client.PrepareAsync(await client.CheckAsync("lite", new Version(2, 5, 0))));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task ComponentUpdateStagesEveryListedFile()
    {
        var files = new Dictionary<string, byte[]>();
        var components = new List<JsonObject>();
        // Each file gets its own zip, holding one entry named file, at a random URL the server
        // will answer.
        foreach (var (path, text) in new[] { ("AutoPT-Lite-V2.exe", "lite"), ("AutoPT-Updater.exe", "updater"), ("data/skills.json", "{}") })
        {
            var url = $"/releases/components/{Guid.NewGuid():N}.zip";
            files[url] = Zip(("file", text));
            components.Add(UpdateRelease.Component(path, System.Text.Encoding.UTF8.GetBytes(text), files[url], Host + url));
        }
        // Already installed with the same content, so it is copied rather than downloaded.
        var installed = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "update_private_key.pem"));
        // The key file is its own archive and points at a URL the server lacks, so any attempt to
        // download it would throw in the handler.
        components.Add(UpdateRelease.Component("update_private_key.pem", installed, installed, $"{Host}/releases/components/missing.zip"));
        var manifest = UpdateRelease.Manifest("2.6.0", $"{Host}/releases/lite-2.6.0.zip", installed, "");
        // AddComponents signs the channel, the version and the component list sorted by path.
        UpdateRelease.AddComponents(manifest, "lite", components);
        var handler = Server(manifest, files);
        using var client = new UpdateClient(handler);

        var prepared = await client.PrepareAsync(await client.CheckAsync("lite", new Version(2, 5, 0)));

        Assert.Equal("{}", File.ReadAllText(Path.Combine(prepared.StagingPath, "data", "skills.json")));
        Assert.Equal("lite", File.ReadAllText(Path.Combine(prepared.StagingPath, "AutoPT-Lite-V2.exe")));
        Assert.Equal(installed, File.ReadAllBytes(Path.Combine(prepared.StagingPath, "update_private_key.pem")));
        Assert.Equal("updater", File.ReadAllText(prepared.UpdaterPath));
        // Four requests mean the check plus three archives, with the key file not fetched; a
        // component update leaves PackagePath empty.
        Assert.Equal(("", 4), (prepared.PackagePath, handler.Requests.Count));

        // An archive altered within its signed size is refused before anything is extracted from it.
        files[new Uri((string)components[0]["url"]!).AbsolutePath] = Zip(("file", "LITE"));
        // The manifest is unchanged, so only archive_sha256 and archive_signature can catch the
        // swap; the assert below confirms no upper-case copy was extracted anywhere under Updater.
        using var altered = new UpdateClient(Server(manifest, files));
        await Assert.ThrowsAsync<CryptographicException>(async () => await altered.PrepareAsync(await altered.CheckAsync("lite", new Version(2, 5, 0))));
        Assert.DoesNotContain(Directory.EnumerateFiles(Path.Combine(TestEnvironment.DataHome, "AutoPT", "Updater"), "AutoPT-Lite-V2.exe", SearchOption.AllDirectories), path => File.ReadAllText(path) == "LITE");

        // Editing a size after AddComponents breaks components_signature, so even the check must
        // throw.
        manifest["components"]!["files"]![0]!["size"] = 99L;
        using var tampered = new UpdateClient(Server(manifest, files));
        await Assert.ThrowsAsync<CryptographicException>(() => tampered.CheckAsync("lite", new Version(2, 5, 0)));
    }

    /// <summary>
    /// Calls report directly instead of posting it as Progress&lt;T&gt; does, so every phase is
    /// already in the list when PrepareAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
