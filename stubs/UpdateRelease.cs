// Stand-in: the update server's signing side. It builds the manifest the update stand-in serves
// and signs it with update_private_key.pem (RSA-PSS, SHA-256), the pair of the key that
// AutoPT.Infrastructure embeds. Keys are written in ordinal order, compact, with the relaxed
// encoder, the exact bytes that UpdateSecurity verifies.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoPT.Stubs;

public static class UpdateRelease
{
    private static readonly JsonSerializerOptions Canonical = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly RSA Key = LoadKey();

    /// <summary>
    /// An available update for the whole package, as action=check answers it.
    /// </summary>
    public static JsonObject Manifest(string version, string zipUrl, byte[] package, string notes)
    {
        var signed = new JsonObject
        {
            ["artifact_signature"] = SignHash(package),
            ["notes"] = notes,
            ["sha256"] = Sha256(package),
            ["size"] = (long)package.Length,
            ["version"] = version,
            ["zip_url"] = new Uri(zipUrl).AbsoluteUri
        };
        var manifest = (JsonObject)signed.DeepClone();
        manifest["available"] = true;
        manifest["message"] = $"Có bản cập nhật {version}.";
        manifest["published_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        manifest["manifest_signature"] = SignData(signed);
        return manifest;
    }

    /// <summary>
    /// One per-file component: the file and the archive that holds it alone.
    /// </summary>
    public static JsonObject Component(string path, byte[] file, byte[] archive, string url) => new()
    {
        ["archive_sha256"] = Sha256(archive),
        ["archive_signature"] = SignHash(archive),
        ["archive_size"] = (long)archive.Length,
        ["path"] = path,
        ["sha256"] = Sha256(file),
        ["signature"] = SignHash(file),
        ["size"] = (long)file.Length,
        ["url"] = new Uri(url).AbsoluteUri
    };

    /// <summary>
    /// Adds the components block and its signature to a manifest.
    /// </summary>
    public static void AddComponents(JsonObject manifest, string channel, IEnumerable<JsonObject> files)
    {
        var sorted = new JsonArray(files.OrderBy(file => (string)file["path"]!, StringComparer.Ordinal).Select(file => (JsonNode)file.DeepClone()).ToArray());
        var signed = new JsonObject
        {
            ["channel"] = channel,
            ["files"] = sorted,
            ["schema"] = 1,
            ["version"] = (string)manifest["version"]!
        };
        manifest["components"] = new JsonObject { ["files"] = sorted.DeepClone() };
        manifest["components_signature"] = SignData(signed);
    }

    private static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static string SignHash(byte[] data) =>
        Convert.ToBase64String(Key.SignHash(SHA256.HashData(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

    private static string SignData(JsonNode signed) =>
        Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(signed.ToJsonString(Canonical)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

    private static RSA LoadKey()
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update_private_key.pem")));
        return rsa;
    }
}
