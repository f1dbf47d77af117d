/*
 * Bundles a batch run's folders, counts, output paths, flowchart error and per-document results
 * into one immutable value.
 */
namespace GallaLor.functions;

public sealed record PdfOcrBatchResult(
    string InputFolder,
    string OutputFolder,
    int PdfCount,
    int InstrumentCount,
    string RunsheetPath,
    string FlowchartPath,
    string FlowchartError,
    string SummaryPath,
    IReadOnlyList<PdfOcrBatchDocumentResult> Documents);
