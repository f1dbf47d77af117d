// Stand-in for the product's web portal (licence server, health, upload and telemetry endpoints), which can't be had here.
// Start: dotnet run --project stubs/GallaLorPortal -- --urls http://127.0.0.1:5080 --data /tmp/gallalor-portal
// An upload is kept in <data>/uploads/<id>/: payload.json as received and each *_base64 field decoded into a file named
// after the field (raw_flow_sheet, processed_spreadsheet, ...); a telemetry event in <data>/telemetry/<id>/payload.json.
// GALVATRA model packages <data>/models/*-<version>.zip: the newest's manifest at <https>/galvatra/models/latest.json over https,
// <https> (an https --urls entry, else a free port) in <data>/portal-https-url.txt, its self-signed certificate in portal-certificate.pem.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var urls = (builder.Configuration["urls"] ?? "http://localhost:5000").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
var httpsUrl = urls.FirstOrDefault(url => url.StartsWith("https://")) ?? FreeHttpsUrl();
var certificate = MakeCertificate();
builder.WebHost.UseUrls([.. urls.Union([httpsUrl])]);
builder.WebHost.ConfigureKestrel(options =>
{
    options.Limits.MaxRequestBodySize = null;
    options.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
});
var app = builder.Build();
var dataFolder = Path.GetFullPath(app.Configuration["data"] ?? "portal-data");
Directory.CreateDirectory(dataFolder);
File.WriteAllText(Path.Combine(dataFolder, "portal-certificate.pem"), certificate.ExportCertificatePem());
File.WriteAllText(Path.Combine(dataFolder, "portal-https-url.txt"), httpsUrl.TrimEnd('/'));

// The licence stand-in refuses every licence: there is no key and no bypass.
app.MapPost("/api/v1/license/validate", () => Results.Json(
    new { success = false, valid = false, code = "license_refused", message = "The licence stand-in refuses every licence." },
    statusCode: 403));
app.MapGet("/api/health", () => Results.Json(new { success = true }));
app.MapPost("/wp-json/product-app/v1/uploads", SaveUploadAsync);
app.MapPost("/wp-json/gallalor/v1/uploads", SaveUploadAsync);
app.MapPost("/wp-json/product-app/v1/telemetry", (HttpRequest request) => SaveAsync(request, "telemetry"));
app.MapGet("/galvatra/models/latest.json", () => ModelPackages().Take(1).ToList() is [var newest]
    ? Results.Json(new
    {
        version = newest.Version.ToString(),
        url = httpsUrl.TrimEnd('/') + "/galvatra/models/" + Uri.EscapeDataString(newest.File.Name),
        size = newest.File.Length,
        sha256 = Sha256Of(newest.File),
        releasedAtUtc = newest.File.LastWriteTimeUtc.ToString("O")
    })
    : Results.NotFound());
app.MapGet("/galvatra/models/{name}", (string name) => ModelPackages().Select(package => package.File).FirstOrDefault(file => file.Name == name) is { } file
    ? Results.File(file.FullName, "application/zip")
    : Results.NotFound());
app.Run();

// <data>/models/<name>-<version>.zip (or <version>.zip), newest first.
IEnumerable<(Version Version, FileInfo File)> ModelPackages() =>
    from file in Directory.CreateDirectory(Path.Combine(dataFolder, "models")).EnumerateFiles("*.zip")
    let version = Version.TryParse(Path.GetFileNameWithoutExtension(file.Name).Split('-')[^1], out var parsed) ? parsed : null
    where version != null
    orderby version descending
    select (version, file);

static string Sha256Of(FileInfo file)
{
    using var stream = file.OpenRead();
    return Convert.ToHexStringLower(SHA256.HashData(stream));
}

static string FreeHttpsUrl()
{
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return "https://127.0.0.1:" + port;
}

// Self-signed, for 127.0.0.1 and localhost; reloaded from PKCS#12 so that every platform's TLS stack takes its key.
static X509Certificate2 MakeCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=GallaLor portal stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
}

Task<IResult> SaveUploadAsync(HttpRequest request)
{
    return string.IsNullOrWhiteSpace(request.Headers["X-GallaLor-Token"])
        ? Task.FromResult(Results.Json(new { success = false, message = "Missing X-GallaLor-Token header." }, statusCode: 401))
        : SaveAsync(request, "uploads");
}

async Task<IResult> SaveAsync(HttpRequest request, string kind)
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    var files = new Dictionary<string, byte[]>();

    try
    {
        using var json = JsonDocument.Parse(body);

        foreach (var field in json.RootElement.EnumerateObject())
        {
            if (field.Name.EndsWith("_base64") && field.Name.Length > 7 &&
                field.Name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') &&
                field.Value.GetString() is { Length: > 0 } base64)
            {
                files[field.Name[..^7]] = Convert.FromBase64String(base64);
            }
        }
    }
    catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
    {
        return Results.Json(new { success = false, message = "Malformed body: " + ex.Message }, statusCode: 400);
    }

    var id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8];
    var folder = Directory.CreateDirectory(Path.Combine(dataFolder, kind, id)).FullName;
    await File.WriteAllTextAsync(Path.Combine(folder, "payload.json"), body);

    foreach (var (name, bytes) in files)
    {
        await File.WriteAllBytesAsync(Path.Combine(folder, name), bytes);
    }

    return Results.Json(new { success = true, id });
}
