/*
 * Holds the app's fixed settings: the SQLite database path under the user's application data
 * folder, remote endpoints built from two base addresses, a shared token, and the app name and
 * version from assembly metadata. Each value is set once, when the class is first used.
 */
using System;
using System.IO;
using System.Reflection;

namespace GallaLor;

public static class ProgramConfig
{
    public static string DatabaseFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GallaLor",
        "GallaLor.sqlite");

    public static string WebsiteBaseUrl { get; } = "https://www.product-site.example";

    public static string ApiBaseUrl { get; } = "https://api.product-site.example/api";

    /// <summary>
    /// Trailing slashes are trimmed first, so joining with a path that starts with a slash never
    /// gives a double slash.
    /// </summary>
    public static string LicenseValidationEndpointUrl { get; } = ApiBaseUrl.TrimEnd('/') + "/v1/license/validate";

    public static string PortalBaseUrl { get; } = WebsiteBaseUrl;

    public static string PingEndpointUrl { get; } = ApiBaseUrl.TrimEnd('/') + "/health";

    public static string UploadEndpointUrl { get; } = "https://www.product-site.example/wp-json/product-app/v1/uploads";

    public static string TelemetryEndpointUrl { get; } = "https://www.product-site.example/wp-json/product-app/v1/telemetry";

    public static string UploadToken { get; } = "YOUR_UPLOAD_TOKEN";

    /// <summary>
    /// Reuses the upload token, so the two values cannot drift apart.
    /// </summary>
    public static string LicenseValidationApiKey { get; } = UploadToken;

    /// <summary>
    /// Must stay above AppName and AppVersion because static initializers run in text order and
    /// both read it; falls back when there is no entry assembly.
    /// </summary>
    private static Assembly ApplicationAssembly { get; } = Assembly.GetEntryAssembly()
        ?? Assembly.GetExecutingAssembly();

    public static string AppName { get; } = ApplicationAssembly.GetName().Name ?? "GallaLor";

    public static string AppVersion { get; } = ApplicationAssembly.GetName().Version?.ToString() ?? "1.0.0";
}
