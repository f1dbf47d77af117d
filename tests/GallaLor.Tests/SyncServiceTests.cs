using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using GallaLor.functions;
using GallaLor.SyncService;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace GallaLor.Tests;

// The portal stand-in (stubs/GallaLorPortal) as a child process on a free loopback port, with the suite's
// endpoint settings pointed at it. The tests of this collection share the settings database and run alone.
public sealed class PortalStandIn : IDisposable
{
    private readonly Process _process;

    public PortalStandIn()
    {
        // The port was free a moment ago; the child process binds to it.
        BaseUrl = DeadUrl();
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GallaLorPortal.dll"), "--urls", BaseUrl, "--data", DataFolder, "--Logging:LogLevel:Default", "Warning" }
        })!;
        // PingPortalAsync reads PingEndpointUrl, so the settings must point here before polling.
        PointSettingsAt(BaseUrl);

        // The constructor cannot await, so it blocks; 150 tries 200 ms apart give the process
        // about 30 seconds.
        for (var i = 0; !GallaLorStorage.PingPortalAsync().Result; i++)
        {
            if (i == 150 || _process.HasExited)
            {
                // No one disposes a fixture whose constructor threw, so the child process is
                // killed here.
                Dispose();
                throw new InvalidOperationException("The portal stand-in did not start at " + BaseUrl);
            }

            Thread.Sleep(200);
        }
    }

    public string BaseUrl { get; }

    public string DataFolder { get; } = TestEnvironment.NewFolder();

    /// <summary>
    /// An hour-long interval keeps the timer quiet, so cycles run only when a test calls
    /// RunCycleAsync or sends a notice.
    /// </summary>
    public GallaLorSyncWorker Worker { get; } = new(new GallaLorQueueDatabase(NullLogger<GallaLorQueueDatabase>.Instance), NullLogger<GallaLorSyncWorker>.Instance)
    {
        CycleInterval = TimeSpan.FromHours(1)
    };

    // A loopback address where nothing listens.
    public static string DeadUrl()
    {
        // Port 0 lets the OS choose a free port; stopping the listener leaves nothing on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    public static void PointSettingsAt(string baseUrl)
    {
        GallaLorStorage.SaveSetting("PingEndpointUrl", baseUrl + "/api/health");
        GallaLorStorage.SaveSetting("UploadEndpointUrl", baseUrl + "/wp-json/product-app/v1/uploads");
        GallaLorStorage.SaveSetting("TelemetryEndpointUrl", baseUrl + "/wp-json/product-app/v1/telemetry");
        GallaLorStorage.SaveSetting("PortalBaseUrl", baseUrl);
        GallaLorStorage.SaveSetting("LicenseIdentityApiUrl", baseUrl + "/api/v1/license/validate");
    }

    // The folder of the first upload or telemetry event the stand-in holds whose payload matches.
    public string? Received(string kind, Func<JsonElement, bool> match)
    {
        // Each received item has its own subfolder holding payload.json.
        var folder = Path.Combine(DataFolder, kind);
        return !Directory.Exists(folder) ? null : Directory.GetDirectories(folder).FirstOrDefault(
            upload => match(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(upload, "payload.json")))));
    }

    public void Dispose()
    {
        // true kills the whole process tree, not just the dotnet host.
        _process.Kill(true);
        _process.Dispose();
    }
}

/// <summary>
/// Parallel runs would overwrite each other's endpoint settings and queue rows.
/// </summary>
[CollectionDefinition("Portal", DisableParallelization = true)]
public sealed class PortalCollection : ICollectionFixture<PortalStandIn>
{
}

[Collection("Portal")]
public sealed class SyncServiceTests(PortalStandIn portal)
{
    [Fact]
    public async Task Queued_upload_and_telemetry_reach_the_portal_and_leave_the_queue()
    {
        var (input, runsheet, runSheetId) = await QueueUploadAsync();
        // Processed while portal upload is off: it stays queued and is sent once upload is on again.
        GallaLorStorage.SaveSetting("EnablePortalUpload", "false");
        var (_, _, heldRunSheetId) = await QueueUploadAsync();
        GallaLorStorage.SaveSetting("EnablePortalUpload", "true");
        var eventName = "test event " + Guid.NewGuid();
        // Telemetry is recorded while the file-name setting is off and sent after it is back on.
        GallaLorStorage.SaveSetting("UploadOriginalFileName", "false");
        await GallaLorStorage.RecordTelemetryAndSyncAsync("test_event", eventName, sourceFileName: "Smith tract.xlsx");
        GallaLorStorage.SaveSetting("UploadOriginalFileName", "true");

        await portal.Worker.RunCycleAsync();

        var upload = UploadOf(runSheetId)!;
        // The input goes up as raw_flow_sheet and the runsheet as processed_spreadsheet.
        Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(Path.Combine(upload, "raw_flow_sheet")));
        Assert.Equal(File.ReadAllBytes(runsheet), File.ReadAllBytes(Path.Combine(upload, "processed_spreadsheet")));
        Assert.Contains("Mary Jones", File.ReadAllText(Path.Combine(upload, "payload.json")));
        // A sent upload leaves neither its queue row nor its RunSheets row.
        Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM PendingUploads WHERE RunSheetId = {runSheetId}"));
        Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM RunSheets WHERE Id = {runSheetId}"));
        Assert.NotNull(UploadOf(heldRunSheetId));
        // The original file name stays out of telemetry while its upload setting is off.
        Assert.NotNull(portal.Received("telemetry", p => p.GetProperty("event_name").GetString() == eventName && p.GetProperty("source_file_name").GetString() == ""));
        Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM PendingTelemetry WHERE PayloadJson LIKE '%{eventName}%'"));
    }

    [Fact]
    public async Task Upload_with_the_portal_down_is_marked_failed_and_sent_by_a_later_cycle()
    {
        // The cycle below must fail to reach the portal.
        PortalStandIn.PointSettingsAt(PortalStandIn.DeadUrl());
        var (_, _, runSheetId) = await QueueUploadAsync();
        await portal.Worker.RunCycleAsync();
        PortalStandIn.PointSettingsAt(portal.BaseUrl);

        var row = $"FROM PendingUploads WHERE RunSheetId = {runSheetId}";
        // A failed attempt stays pending, counts one attempt and keeps its error text.
        Assert.Equal(1L, Scalar("SELECT COUNT(*) " + row + " AND Status = 'pending' AND AttemptCount = 1 AND LastError <> ''"));
        // The retry is pushed back by more than 50 seconds.
        Assert.True(DateTime.Parse((string)Scalar("SELECT NextAttemptAt " + row)!).ToUniversalTime() > DateTime.UtcNow.AddSeconds(50));
        Assert.False(string.IsNullOrEmpty(Scalar($"SELECT UploadError FROM RunSheets WHERE Id = {runSheetId}") as string));

        // NextAttemptAt is still in the future, so this cycle leaves the row alone.
        await portal.Worker.RunCycleAsync();
        Assert.Equal(1L, Scalar("SELECT COUNT(*) " + row));

        // Moving NextAttemptAt into the past makes the row due for the next cycle.
        Scalar("UPDATE PendingUploads SET NextAttemptAt = '2000-01-01' WHERE RunSheetId = " + runSheetId);
        await portal.Worker.RunCycleAsync();
        Assert.Equal(0L, Scalar("SELECT COUNT(*) " + row));
        Assert.NotNull(UploadOf(runSheetId));
    }

    [Fact]
    public async Task A_notice_on_the_pipe_starts_a_cycle_at_once()
    {
        // Leftover uploads from other tests would keep the drain counts above zero.
        GallaLorStorage.ClearPendingUploadQueue();
        // Queued before the worker starts, so its first cycle has something to send.
        await GallaLorStorage.RecordTelemetryAsync("worker_started");
        await portal.Worker.StartAsync(CancellationToken.None);

        try
        {
            // The worker's first cycle sends the event; the timer then waits an hour, so only a notice
            // (BackupAndUploadAsync sends one; DrainAsync repeats it, as notices can be dropped) sends the upload.
            await DrainAsync("SELECT COUNT(*) FROM PendingTelemetry");
            var (_, _, runSheetId) = await QueueUploadAsync();
            await DrainAsync($"SELECT COUNT(*) FROM PendingUploads WHERE RunSheetId = {runSheetId}");

            Assert.NotNull(UploadOf(runSheetId));
        }
        finally
        {
            // Stopped in finally so the background worker cannot act during later tests.
            await portal.Worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Portal_endpoints_answer_as_the_callers_expect()
    {
        Assert.True(await GallaLorStorage.PingPortalAsync());
        // Nothing listens on a DeadUrl, so the ping must fail.
        GallaLorStorage.SaveSetting("PingEndpointUrl", PortalStandIn.DeadUrl() + "/api/health");
        Assert.False(await GallaLorStorage.PingPortalAsync());
        PortalStandIn.PointSettingsAt(portal.BaseUrl);

        // The licence check stays in force: no key here, and the licence stand-in refuses every licence.
        Assert.False(await GallaLorLicenseIdentity.EnsureLicenseAllowedForStartupAsync());
    }

    [Fact]
    public void Run2Flow_conversion_upload_reaches_the_gallalor_uploads_endpoint()
    {
        var folder = TestEnvironment.NewFolder();
        var (input, output) = (Path.Combine(folder, "runsheet.xlsx"), Path.Combine(folder, "flowchart.xlsx"));
        new RunsheetWriter().WriteRunsheet(input, [new() { InstrumentName = "Warranty Deed", Book = "12", Page = "34", Grantor = "John Smith", Grantee = "Mary Jones" }]);

        // There is no worker cycle here: the upload reaches the portal during the conversion
        // itself.
        new Run2FlowConverter().ConvertRunsheetToFlowchart(input, output);

        var upload = portal.Received("uploads", p => p.TryGetProperty("generated_file_name", out var name) && name.GetString() == Path.GetFileName(output))!;
        Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(Path.Combine(upload, "source_file")));
        Assert.Equal(File.ReadAllBytes(output), File.ReadAllBytes(Path.Combine(upload, "generated_flowchart")));
    }

    [Fact]
    public async Task A_cycle_keeps_the_newest_100_uploads_and_500_telemetry_events()
    {
        GallaLorStorage.ClearPendingUploadQueue();
        // Every CreatedAt is distinct and rising, and NextAttemptAt '9999' means none is due, so
        // the cycle can only trim.
        Scalar("""
            WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 505)
            INSERT INTO PendingTelemetry (PayloadJson, CreatedAt, NextAttemptAt) SELECT '{}', printf('2001-01-01T00:00:%03d', i), '9999' FROM n;
            WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 105)
            INSERT INTO PendingUploads (RunSheetId, CreatedAt, NextAttemptAt) SELECT 100000 + i, printf('2001-01-01T00:00:%03d', i), '9999' FROM n;
            """);

        await portal.Worker.RunCycleAsync();

        Assert.Equal(500L, Scalar("SELECT COUNT(*) FROM PendingTelemetry"));
        Assert.Equal(100L, Scalar("SELECT COUNT(*) FROM PendingUploads"));
        // 105 rows trimmed to 100 drop the five oldest, leaving RunSheetIds from 100006.
        Assert.Equal(6L, Scalar("SELECT MIN(RunSheetId) - 100000 FROM PendingUploads"));
        // These rows can never be sent, so they must not stay for other tests.
        GallaLorStorage.ClearPendingUploadQueue();
    }

    private static async Task DrainAsync(string countSql)
    {
        // At most 40 rounds of 250 ms, about 10 seconds; COUNT(*) comes back as a long.
        for (var i = 0; i < 40 && Scalar(countSql) is not 0L; i++)
        {
            await Task.Delay(250);
            // Repeated each round because a single notice can be dropped.
            GallaLorServiceNotifier.NotifyQueueChanged();
        }
    }

    private string? UploadOf(long runSheetId)
    {
        return portal.Received("uploads", p => p.TryGetProperty("client_runsheet_id", out var id) && id.GetInt64() == runSheetId);
    }

    private static (string Input, string Output) WriteFiles()
    {
        var folder = TestEnvironment.NewFolder();
        var (input, output) = (Path.Combine(folder, "input.xlsx"), Path.Combine(folder, "runsheet.xlsx"));
        // Random content makes the byte comparisons prove the exact files were sent.
        File.WriteAllBytes(input, RandomNumberGenerator.GetBytes(20000));
        File.WriteAllBytes(output, RandomNumberGenerator.GetBytes(30000));
        return (input, output);
    }

    private static async Task<(string Input, string Runsheet, long RunSheetId)> QueueUploadAsync()
    {
        var (input, runsheet) = WriteFiles();
        var entries = new List<ParsedEntry> { new() { InstrumentName = "Warranty Deed", Grantor = "John Smith", Grantee = "Mary Jones" } };
        var result = await GallaLorStorage.BackupAndUploadAsync(input, runsheet, entries, null, null, null, "completed");
        Assert.True(result.Queued);
        return (input, runsheet, result.RunSheetId);
    }

    private static object? Scalar(string sql)
    {
        // With foreign keys off, the raw inserts whose RunSheetIds have no RunSheets row are never
        // rejected.
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath};Foreign Keys=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }
}
