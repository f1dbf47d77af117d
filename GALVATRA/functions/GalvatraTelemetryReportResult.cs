/*
 * Positional immutable record bundling one telemetry report outcome: enablement, counts, batch
 * identifier, message and error text.
 */
namespace GallaLor.functions
{
    public sealed record GalvatraTelemetryReportResult(
        bool Enabled,
        int PackageCount,
        int QueuedCount,
        string BatchId,
        string Message,
        string Error);
}
