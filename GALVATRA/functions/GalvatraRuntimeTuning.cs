namespace GallaLor.functions
{
    /// <summary>
    /// Sizes the OCR work to the machine: on a small memory budget the extractors that
    /// hold large ONNX sessions are skipped or released early and the detectors read smaller inputs.
    /// GALLALOR_GALVATRA_LOW_MEMORY=1 forces low-memory mode and =0 turns it off; otherwise it is on
    /// when the process may use less than 8 GiB.
    /// </summary>
    internal static class GalvatraRuntimeTuning
    {
        /// <summary>
        /// Read once when the class initializes. It is the GC's limit for this process, so a
        /// container memory cap lowers it. The manuscript tile width reads it directly, so the
        /// environment override does not change that width.
        /// </summary>
        private static readonly long AvailableMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        /// <summary>
        /// Any other value, including unset, falls back to the memory test. For example, 6 GiB
        /// available gives one ONNX thread and 1800-pixel detector crops.
        /// </summary>
        public static bool LowMemoryMode { get; } = Environment.GetEnvironmentVariable("GALLALOR_GALVATRA_LOW_MEMORY") switch
        {
            "1" => true,
            "0" => false,
            _ => AvailableMemory < 8L * 1024 * 1024 * 1024
        };

        /// <summary>Intra-op threads for the historic V6 recognizer sessions.</summary>
        public static int HistoricOnnxThreads { get; } = LowMemoryMode ? 1 : Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

        /// <summary>Longest side of a field crop given to the localized text detector.</summary>
        public static int HistoricDetectorSideLen { get; } = LowMemoryMode ? 1800 : 2600;

        /// <summary>Tile width for the low-memory manuscript detector sweep (callers clamp it to 1800..2400).</summary>
        public static int HistoricManuscriptDetectorSideLen { get; } = AvailableMemory < 4L * 1024 * 1024 * 1024 ? 1800 : 2400;
    }
}
