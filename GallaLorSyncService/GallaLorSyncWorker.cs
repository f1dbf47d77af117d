using System.IO.Pipes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GallaLor.SyncService;

/// <summary>
/// Runs one sync cycle per CycleInterval, or earlier when a "queue_changed" line arrives on the
/// named pipe.
/// </summary>
public sealed class GallaLorSyncWorker : BackgroundService
{
    private const string PipeName = "GallaLorSyncService";
    private const int BatchSize = 20;

    private readonly GallaLorQueueDatabase _queueDatabase;
    private readonly ILogger<GallaLorSyncWorker> _logger;
    /// <summary>
    /// Starts at 0. The listener releases only while the count is 0, so a burst of notices triggers
    /// one early cycle, not several.
    /// </summary>
    private readonly SemaphoreSlim _queueChanged = new(0);
    /// <summary>
    /// A restarted process gets a new id, so rows the old process left in processing wait for the
    /// 15-minute stale recovery.
    /// </summary>
    private readonly string _workerId = Environment.MachineName + ":" + Environment.ProcessId;

    public GallaLorSyncWorker(GallaLorQueueDatabase queueDatabase, ILogger<GallaLorSyncWorker> logger)
    {
        _queueDatabase = queueDatabase;
        _logger = logger;
    }

    public TimeSpan CycleInterval { get; init; } = TimeSpan.FromMinutes(1);

    public async Task RunCycleAsync()
    {
        var dbPath = ProgramConfig.DatabaseFilePath;

        // GallaLorStorage creates the tables; the user's "EnablePortalUpload" setting holds for the service too.
        if (!GallaLorStorage.GetSettingBool("EnablePortalUpload", true))
        {
            return;
        }

        // Uploads go before telemetry, at most 20 of each per cycle. A failing job is recorded and
        // the loop moves on. If recording the failure throws, the cycle ends and the remaining
        // claimed rows stay processing.
        foreach (var job in _queueDatabase.ClaimPendingUploads(dbPath, _workerId, BatchSize))
        {
            try
            {
                var payloadJson = _queueDatabase.BuildUploadPayloadJson(dbPath, job.RunSheetId);

                if (await GallaLorStorage.PostUploadToServerAsync(payloadJson))
                {
                    _queueDatabase.DeleteCompletedUpload(dbPath, job.RunSheetId);
                }
                else
                {
                    _queueDatabase.MarkPendingUploadFailed(dbPath, job.Id, job.RunSheetId, "Server rejected upload.", job.AttemptCount);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Upload of runsheet {RunSheetId} failed", job.RunSheetId);
                _queueDatabase.MarkPendingUploadFailed(dbPath, job.Id, job.RunSheetId, ex.Message, job.AttemptCount);
            }
        }

        foreach (var job in _queueDatabase.ClaimPendingTelemetry(dbPath, _workerId, BatchSize))
        {
            try
            {
                if (await GallaLorStorage.PostTelemetryToServerAsync(job.PayloadJson))
                {
                    _queueDatabase.DeletePendingTelemetry(dbPath, job.Id);
                }
                else
                {
                    _queueDatabase.MarkPendingTelemetryFailed(dbPath, job.Id, "Server rejected telemetry.", job.AttemptCount);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Telemetry event {Id} failed", job.Id);
                _queueDatabase.MarkPendingTelemetryFailed(dbPath, job.Id, ex.Message, job.AttemptCount);
            }
        }

        // Trimming runs after sending, so rows already delivered no longer count toward the
        // limits.
        _queueDatabase.EnforceLocalQueueLimits(dbPath);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        GallaLorStorage.Initialize();
        // Not awaited: the listener runs alongside the loop until stoppingToken is cancelled.
        _ = ListenForNoticesAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunCycleAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sync cycle failed");
            }

            try
            {
                // A cycle starts when the timer runs out or at once on a notice.
                await _queueChanged.WaitAsync(CycleInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task ListenForNoticesAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A single inbound instance, so one client is served at a time. Each connection
                // reads one line, then a fresh pipe is created.
                await using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(stoppingToken);

                using var reader = new StreamReader(pipe);

                // Any other line, or a client that closes without writing, is ignored.
                if (await reader.ReadLineAsync(stoppingToken) == "queue_changed" && _queueChanged.CurrentCount == 0)
                {
                    _queueChanged.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Pipe {PipeName} failed", PipeName);
                // The pause keeps a pipe that keeps failing from spinning the loop.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }
}
