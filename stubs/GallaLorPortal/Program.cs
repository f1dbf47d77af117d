// Stand-in for the product's web portal (licence server, health, upload and telemetry endpoints), which can't be had here.
// Start: dotnet run --project stubs/GallaLorPortal -- --urls http://127.0.0.1:5080 --data /tmp/gallalor-portal
// An upload is kept in <data>/uploads/<id>/: payload.json as received and each *_base64 field decoded into a file named
// after the field (raw_flow_sheet, processed_spreadsheet, ...); a telemetry event in <data>/telemetry/<id>/payload.json.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
var app = builder.Build();
var dataFolder = Path.GetFullPath(app.Configuration["data"] ?? "portal-data");

// The licence stand-in refuses every licence: there is no key and no bypass.
app.MapPost("/api/v1/license/validate", () => Results.Json(
    new { success = false, valid = false, code = "license_refused", message = "The licence stand-in refuses every licence." },
    statusCode: 403));
app.MapGet("/api/health", () => Results.Json(new { success = true }));
app.MapPost("/wp-json/product-app/v1/uploads", SaveUploadAsync);
app.MapPost("/wp-json/gallalor/v1/uploads", SaveUploadAsync);
app.MapPost("/wp-json/product-app/v1/telemetry", (HttpRequest request) => SaveAsync(request, "telemetry"));
app.Run();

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
