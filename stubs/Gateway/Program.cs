// Stand-in for the product's gateway server, for trying the programs on this machine. It binds to
// localhost only. Options: --state DIR (its data folder), --port N (HTTP), --tls-port N (HTTPS, with
// a self-signed certificate for localhost written as DIR/cert.pem) and --release DIR (an install laid
// out by stubs/install, offered as the current release).
// Pairing: a random 6-digit code is printed; each code is taken once, then the next is printed.
// Devices live in DIR/devices.json, read on every request, so removing a device revokes it.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string? Option(string name) => Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;
string state = Path.GetFullPath(Option("--state") ?? "gateway-state");
int port = int.Parse(Option("--port") ?? "5080");
int tlsPort = int.Parse(Option("--tls-port") ?? "5443");
string? releaseDir = Option("--release");
string devicesPath = Path.Combine(state, "devices.json");
JsonSerializerOptions json = JsonSerializerOptions.Web;
object gate = new();
Directory.CreateDirectory(state);

using RSA key = RSA.Create(2048);
// A subject of its own for each certificate, so that cert-sync files it apart from earlier ones.
CertificateRequest certificateRequest = new($"CN=localhost, O=Gateway stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
SubjectAlternativeNameBuilder names = new();
names.AddDnsName("localhost");
certificateRequest.CertificateExtensions.Add(names.Build());
using X509Certificate2 certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(Path.Combine(state, "cert.pem"), certificate.ExportCertificatePem());

// The installer is the installer stand-in's exe with a zip of the release carried at its end.
JsonElement? release = null;
byte[] installer = [];
if (releaseDir is not null)
{
    release = JsonDocument.Parse(File.ReadAllText(Path.Combine(releaseDir, "release.json"))).RootElement;
    using MemoryStream zip = new();
    ZipFile.CreateFromDirectory(releaseDir, zip);
    byte[] setup = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../Setup/bin/Debug/net48/BrideMexSetup.exe"));
    installer = [.. setup, .. zip.ToArray(), .. BitConverter.GetBytes(zip.Length)];
}
string installerSha = Convert.ToHexStringLower(SHA256.HashData(installer));

string code = NewCode();
WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(port);
    kestrel.ListenLocalhost(tlsPort, listen => listen.UseHttps(certificate));
});
WebApplication app = builder.Build();

app.MapPost("/device/pair", (PairRequest pair) =>
{
    lock (gate)
    {
        if (pair.Code != code) return Results.Unauthorized();
        Device device = new(Guid.NewGuid().ToString("N"), pair.DeviceName, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        File.WriteAllText(devicesPath, JsonSerializer.Serialize(ReadDevices().Append(device), json));
        Console.WriteLine($"Paired device {device.DeviceId} ({device.DeviceName}).");
        code = NewCode();
        return Results.Ok(new { device.DeviceId, device.Token });
    }
});

app.MapGet("/device/relay", (HttpRequest request) => IsKnown(request) ? Results.NoContent() : Results.Unauthorized());

app.MapGet("/device/releases/windows", (HttpRequest request, string? buildId) =>
{
    if (!IsKnown(request)) return Results.Unauthorized();
    if (release is not { } offered) return Results.Ok(new { updateAvailable = false, reason = "No release is offered.", buildId = "" });
    string offeredId = offered.GetProperty("buildId").GetString() ?? "";
    bool available = buildId != offeredId;
    return Results.Ok(new
    {
        updateAvailable = available,
        reason = available ? "A different build is offered." : "This build is current.",
        buildId = offeredId,
        version = offered.GetProperty("version").GetString(),
        channel = offered.GetProperty("channel").GetString(),
        platform = offered.GetProperty("platform").GetString(),
        builtAt = offered.GetProperty("builtAt").GetString(),
        url = $"https://localhost:{tlsPort}/releases/BrideMexSetup.exe",
        sha256 = installerSha,
        bytes = installer.LongLength
    });
});

app.MapGet("/releases/BrideMexSetup.exe", () => release is null ? Results.NotFound() : Results.File(installer, "application/octet-stream"));

await app.StartAsync();
Console.WriteLine($"Gateway stand-in on http://localhost:{port} and https://localhost:{tlsPort}; state {state}.");
await app.WaitForShutdownAsync();

string NewCode()
{
    string next = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    Console.WriteLine($"Pairing code: {next}");
    return next;
}

List<Device> ReadDevices()
{
    return File.Exists(devicesPath) ? JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(devicesPath), json) ?? [] : [];
}

bool IsKnown(HttpRequest request)
{
    string authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Device ", StringComparison.Ordinal) && ReadDevices().Any(device => device.Token == authorization["Device ".Length..]);
}

internal sealed record PairRequest(string Code, string DeviceName);

internal sealed record Device(string DeviceId, string DeviceName, string Token);
