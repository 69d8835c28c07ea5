// Stand-in: one small HTTPS server on localhost:443 for the two servers the clients call.
// The licence stand-in refuses every action. The update stand-in serves one release folder,
// zipped and signed with update_private_key.pem by UpdateRelease, to a caller with an older
// version of the same channel. Usage: RELEASE_DIR VERSION CHANNEL [--components]
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using AutoPT.Stubs;

if (args.Length < 3 || !Directory.Exists(args[0]) || !Version.TryParse(args[1], out var parsedVersion))
{
    Console.Error.WriteLine("Cách dùng: RELEASE_DIR VERSION CHANNEL [--components]");
    return 1;
}
const string BaseUrl = "https://localhost";
var folder = Path.GetFullPath(args[0]);
var releaseVersion = parsedVersion.ToString(3);
var releaseChannel = args[2];

// Everything under /releases/ that the manifest points at, by path.
var releases = new Dictionary<string, byte[]>(StringComparer.Ordinal);
var packagePath = $"/releases/{releaseChannel}-{releaseVersion}.zip";
using (var package = new MemoryStream())
{
    ZipFile.CreateFromDirectory(folder, package);
    releases[packagePath] = package.ToArray();
}
var manifest = UpdateRelease.Manifest(releaseVersion, BaseUrl + packagePath, releases[packagePath], $"Bản {releaseVersion} từ máy chủ cập nhật giả lập.");
if (args.Contains("--components"))
{
    var components = new List<JsonObject>();
    foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
    {
        var componentPath = $"/releases/components/{components.Count}.zip";
        using (var archive = new MemoryStream())
        {
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }
            releases[componentPath] = archive.ToArray();
        }
        components.Add(UpdateRelease.Component(Path.GetRelativePath(folder, file).Replace('\\', '/'), File.ReadAllBytes(file), releases[componentPath], BaseUrl + componentPath));
    }
    UpdateRelease.AddComponents(manifest, releaseChannel, components);
}

// A self-signed certificate for localhost, written out as PEM for the client to trust.
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
var certificatePath = Path.Combine(Path.GetTempPath(), "autopt-stub-cert.pem");
File.WriteAllText(certificatePath, created.ExportCertificatePem());
Console.WriteLine($"Chứng chỉ: {certificatePath}");

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.MapPost("/license/api.php", () => Results.Json(
    new { ok = false, code = "STUB_REFUSED", message = "Máy chủ giấy phép giả lập từ chối mọi yêu cầu." },
    statusCode: StatusCodes.Status403Forbidden));
app.MapGet("/update/api.php", (string? action, string? channel, string? version) =>
    action != "check" ? Results.BadRequest()
    : channel == releaseChannel && Version.TryParse(version, out var current) && parsedVersion > current
        ? Results.Text(manifest.ToJsonString(), "application/json")
        : Results.Json(new { available = false }));
app.MapGet("/releases/{**path}", (HttpContext context) =>
    releases.TryGetValue(context.Request.Path.Value!, out var bytes) ? Results.File(bytes, "application/zip") : Results.NotFound());
app.Run();
return 0;
