using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaLor.classes;

namespace GallaLor.functions;

internal static class Run2FlowTelemetryClient
{
    private const string ProductCode = "R2F";
    private const string ModuleName = "Run2Flow";
    private const string ConversionDirection = "RunsheetToFlowchart";
    private const string DefaultPortalBaseUrl = "https://www.portal.example";
    private const string UploadEndpointPath = "/wp-json/gallalor/v1/uploads";
    private const string TelemetryEndpointPath = "/wp-json/gallalor/v1/telemetry";

    public static void DeleteLegacyDiagnosticLog()
    {
        try
        {
            var legacyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GallaLor",
                "logs",
                "run2flow-telemetry.log");

            if (File.Exists(legacyPath))
                File.Delete(legacyPath);
        }
        catch
        {
            // Ignore diagnostic-cleanup failures.
        }
    }

    public static void WriteDiagnosticLog(string message)
    {
        // Run2Flow telemetry diagnostics are intentionally disabled.
        // GallaLor should not create publisher run2flow-telemetry.log files.
    }

    public static async Task UploadConversionAsync(
        string inputFilePath,
        string outputFilePath,
        int entryCount,
        TimeSpan elapsed,
        string status,
        string message)
    {
        if (!GallaLorStorage.TelemetryTransmissionEnabled)
        {
            await Task.CompletedTask;
            return;
        }

        WriteDiagnosticLog("Run2Flow upload telemetry starting.");

        var sourceBase64 = File.Exists(inputFilePath)
            ? Convert.ToBase64String(await ReadAllBytesWithSharedAccessAsync(inputFilePath))
            : string.Empty;

        var processedBase64 = File.Exists(outputFilePath)
            ? Convert.ToBase64String(await ReadAllBytesWithSharedAccessAsync(outputFilePath))
            : string.Empty;

        var telemetry = BuildCommonPayload();
        telemetry["event_type"] = "conversion_completed";
        telemetry["event_name"] = "Run2Flow Conversion Completed";
        telemetry["severity"] = "info";
        telemetry["message"] = message;
        telemetry["source_file_name"] = Path.GetFileName(inputFilePath);
        telemetry["processed_file_name"] = Path.GetFileName(outputFilePath);
        telemetry["entry_count"] = entryCount;
        telemetry["conversion_duration_ms"] = (long)elapsed.TotalMilliseconds;
        telemetry["client_created_at_utc"] = DateTime.UtcNow.ToString("O");

        await SendTelemetryAsync(
            "conversion_completed",
            "Run2Flow Conversion Completed",
            "info",
            Path.GetFileName(inputFilePath),
            Path.GetFileName(outputFilePath),
            entryCount,
            elapsed,
            message,
            string.Empty);

        var upload = BuildCommonPayload();
        upload["source_file_name"] = Path.GetFileName(inputFilePath);
        upload["processed_file_name"] = Path.GetFileName(outputFilePath);
        upload["original_file_name"] = Path.GetFileName(inputFilePath);
        upload["generated_file_name"] = Path.GetFileName(outputFilePath);
        upload["source_file_type"] = "runsheet";
        upload["processed_file_type"] = "flowchart";
        upload["source_file_base64"] = sourceBase64;
        upload["processed_file_base64"] = processedBase64;
        upload["raw_runsheet_base64"] = sourceBase64;
        upload["generated_flowchart_base64"] = processedBase64;
        upload["source_file_sha256"] = File.Exists(inputFilePath) ? ComputeSha256(inputFilePath) : string.Empty;
        upload["processed_file_sha256"] = File.Exists(outputFilePath) ? ComputeSha256(outputFilePath) : string.Empty;
        upload["entry_count"] = entryCount;
        upload["conversion_status"] = status;
        upload["status"] = status;
        upload["conversion_duration_ms"] = (long)elapsed.TotalMilliseconds;
        upload["client_created_at_utc"] = DateTime.UtcNow.ToString("O");
        upload["telemetry_json"] = telemetry;

        await PostJsonAsync(UploadEndpointPath, upload);
        await SendTelemetryAsync(
            "upload_completed",
            "Run2Flow Upload Completed",
            "info",
            Path.GetFileName(inputFilePath),
            Path.GetFileName(outputFilePath),
            entryCount,
            elapsed,
            "Run2Flow files and telemetry uploaded to portal successfully.",
            string.Empty);
        WriteDiagnosticLog("Run2Flow upload telemetry completed successfully.");
    }

    public static async Task SendTelemetryAsync(
        string eventType,
        string eventName,
        string severity,
        string sourceFileName,
        string processedFileName,
        int entryCount,
        TimeSpan elapsed,
        string message,
        string details)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["product_code"] = ProductCode,
            ["module"] = ModuleName,
            ["conversion_direction"] = ConversionDirection,
            ["processed_file_name"] = processedFileName,
            ["conversion_duration_ms"] = (long)elapsed.TotalMilliseconds
        };

        await GallaLorStorage.RecordTelemetryAndSyncAsync(
            eventType,
            eventName,
            severity,
            message,
            details,
            metadata,
            sourceFileName,
            entryCount);
    }

    private static Dictionary<string, object?> BuildCommonPayload()
    {
        return new Dictionary<string, object?>
        {
            ["app_name"] = "GallaLor",
            ["product_code"] = ProductCode,
            ["module"] = ModuleName,
            ["conversion_direction"] = ConversionDirection,
            ["app_version"] = GetAppVersion(),
            ["installer_version"] = GetSetting("InstallerVersion", string.Empty),
            ["machine_name"] = Environment.MachineName,
            ["windows_user_name"] = Environment.UserName,
            ["machine_hash"] = GetMachineHash(),
            ["os_version"] = Environment.OSVersion.ToString(),
            ["dotnet_version"] = Environment.Version.ToString()
        };
    }

    private static async Task PostJsonAsync(string endpointPath, Dictionary<string, object?> payload)
    {
        if (!GallaLorStorage.TelemetryTransmissionEnabled)
        {
            await Task.CompletedTask;
            return;
        }

        var url = GetPortalBaseUrl().TrimEnd('/') + endpointPath;
        var json = JsonSerializer.Serialize(payload);

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var token = GetUploadToken();
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.TryAddWithoutValidation("X-GallaLor-Token", token);
        else
            WriteDiagnosticLog("No GallaLor upload token was found. The portal will reject telemetry/uploads unless no token is required.");

        WriteDiagnosticLog($"POST {url} payload_bytes={Encoding.UTF8.GetByteCount(json)} token_present={!string.IsNullOrWhiteSpace(token)}");

        using var response = await Http.SendAsync(request);
        var responseText = await response.Content.ReadAsStringAsync();
        WriteDiagnosticLog($"Response {(int)response.StatusCode} {response.ReasonPhrase} from {endpointPath}: {responseText}");

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"GallaLor portal returned HTTP {(int)response.StatusCode} {response.ReasonPhrase} for {endpointPath}. Response: {responseText}");
    }

    private static string GetPortalBaseUrl()
    {
        foreach (var key in new[] { "PortalBaseUrl", "PortalUrl", "ApiBaseUrl", "BaseUrl" })
        {
            var value = GetSetting(key, string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            value = GetStaticStringFromProgramConfig(key);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return DefaultPortalBaseUrl;
    }

    private static string GetUploadToken()
    {
        foreach (var key in new[] { "UploadToken", "TelemetryToken", "GallaLorToken", "PortalToken", "ApiToken" })
        {
            var value = GetSetting(key, string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            value = GetStaticStringFromProgramConfig(key);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return string.Empty;
    }

    private static string GetSetting(string key, string defaultValue)
    {
        try
        {
            return GallaLorStorage.GetSetting(key, defaultValue);
        }
        catch
        {
            return defaultValue;
        }
    }

    private static string GetStaticStringFromProgramConfig(string propertyOrFieldName)
    {
        try
        {
            var type = Type.GetType("GallaLor.functions.ProgramConfig")
                       ?? Type.GetType("GallaLor.ProgramConfig");

            if (type == null)
                return string.Empty;

            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;

            var field = type.GetField(propertyOrFieldName, flags);
            if (field?.GetValue(null) is string fieldValue)
                return fieldValue;

            var property = type.GetProperty(propertyOrFieldName, flags);
            if (property?.GetValue(null) is string propertyValue)
                return propertyValue;
        }
        catch
        {
            // Ignore optional config lookups.
        }

        return string.Empty;
    }

    private static string GetAppVersion()
    {
        try
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string GetMachineHash()
    {
        var dbValue = GetSetting("MachineHash", string.Empty);
        if (!string.IsNullOrWhiteSpace(dbValue))
            return dbValue;

        var source = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion?.ToString();
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static async Task<byte[]> ReadAllBytesWithSharedAccessAsync(string path)
    {
        Exception? lastException = null;

        for (var attempt = 1; attempt <= 6; attempt++)
        {
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    81920,
                    FileOptions.Asynchronous);

                var data = new byte[stream.Length];
                var offset = 0;
                while (offset < data.Length)
                {
                    var read = await stream.ReadAsync(data.AsMemory(offset, data.Length - offset));
                    if (read <= 0)
                        break;
                    offset += read;
                }

                if (offset != data.Length)
                    Array.Resize(ref data, offset);

                return data;
            }
            catch (IOException ex)
            {
                lastException = ex;
                WriteDiagnosticLog($"File read attempt {attempt} failed for '{path}': {ex.Message}");
                await Task.Delay(350);
            }
            catch (UnauthorizedAccessException ex)
            {
                lastException = ex;
                WriteDiagnosticLog($"File read attempt {attempt} failed for '{path}': {ex.Message}");
                await Task.Delay(350);
            }
        }

        throw new IOException("Unable to read file for Run2Flow telemetry after multiple attempts: " + path, lastException);
    }

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        var hashBytes = SHA256.HashData(stream);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
}
