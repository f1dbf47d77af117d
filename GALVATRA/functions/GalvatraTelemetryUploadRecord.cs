/*
 * Describes one upload outcome tied to an input file and a run sheet; its init-only properties are
 * fixed once the object initializer completes.
 */
namespace GallaLor.functions
{
    internal sealed class GalvatraTelemetryUploadRecord
    {
        public long InputFileId { get; init; }
        public long RunSheetId { get; init; }
        /// <summary>
        /// String properties left unset stay empty rather than null.
        /// </summary>
        public string PackageType { get; init; } = string.Empty;
        public string SourceName { get; init; } = string.Empty;
        public string OutputName { get; init; } = string.Empty;
        public bool Uploaded { get; init; }
        public bool Queued { get; init; }
        public string Message { get; init; } = string.Empty;
    }
}
