/*
 * Runs OCR over every PDF directly inside a folder and turns the results into a runsheet workbook,
 * a flowchart workbook and a JSON review summary. Each PDF is OCR'd into its own numbered output
 * folder, split into one or more instruments, and each instrument's fields are extracted and
 * passed through the quality gate. Only after all files finish are the collected documents
 * reconciled across the batch, and the reconciled list feeds the runsheet, the flowchart and the
 * summary. Progress is reported on one 0–100 scale: 1 after discovery, 2–78 shared across files,
 * then 79, 80, 88–98 and 100 for the batch-wide stages.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GallaLor.functions;

/// <summary>
/// CurrentPage and PageCount are only non-zero when forwarded from a per-page OCR report;
/// batch-level reports pass zero.
/// </summary>
public sealed record PdfOcrBatchProgress(
    int Percent,
    string Status,
    int CurrentFile,
    int FileCount,
    int CurrentPage,
    int PageCount);

/// <summary>
/// One PDF can yield several of these, one per instrument segment, each pairing that segment's OCR
/// with its extracted fields.
/// </summary>
public sealed record PdfOcrBatchDocumentResult(
    PdfOcrResult Ocr,
    PdfOcrExtractedDocument Extracted);

public sealed class PdfOcrBatchProcessor
{
    /// <summary>
    /// Throws before creating any output if the source folder is blank, does not exist or holds no
    /// top-level PDFs. Cancellation is checked before each file and before reconciliation and the
    /// summary, but the flowchart conversion is not given the token.
    /// </summary>
    public async Task<PdfOcrBatchResult> ProcessDirectoryAsync(
        string inputFolder,
        string outputFolder,
        IProgress<PdfOcrBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputFolder))
            throw new ArgumentException("A source folder is required.", nameof(inputFolder));

        var fullInputFolder = Path.GetFullPath(inputFolder);
        if (!Directory.Exists(fullInputFolder))
            throw new DirectoryNotFoundException($"The selected OCR source folder does not exist: {fullInputFolder}");

        // Sorting by name makes the numeric prefix of each output folder follow file-name order
        // rather than enumeration order.
        var pdfFiles = Directory
            .EnumerateFiles(fullInputFolder, "*.pdf", SearchOption.TopDirectoryOnly)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (pdfFiles.Length == 0)
            throw new InvalidOperationException("No PDF files were found in the selected folder.");

        // The default output folder sits inside the source folder; its files are not picked up on
        // a later run because only the top directory is searched.
        var fullOutputFolder = string.IsNullOrWhiteSpace(outputFolder)
            ? BuildDefaultOutputFolder(fullInputFolder)
            : Path.GetFullPath(outputFolder);

        Directory.CreateDirectory(fullOutputFolder);
        var ocrRoot = Path.Combine(fullOutputFolder, "OCR");
        Directory.CreateDirectory(ocrRoot);

        var ocrProcessor = new PdfOcrProcessor();
        var extractor = new PdfOcrEntryExtractor();
        var segmenter = new PdfOcrInstrumentSegmenter();
        var documents = new List<PdfOcrBatchDocumentResult>();
        // Keyed by full path, ignoring case, so WriteSummary can find a time by normalising each
        // document's InputPdf the same way.
        var pdfProcessingSeconds = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var batchWatch = Stopwatch.StartNew();

        progress?.Report(new PdfOcrBatchProgress(1, $"Found {pdfFiles.Length} PDF file(s).", 0, pdfFiles.Length, 0, 0));

        for (var fileIndex = 0; fileIndex < pdfFiles.Length; fileIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pdfPath = pdfFiles[fileIndex];
            var pdfWatch = Stopwatch.StartNew();
            var safeName = MakeSafeFolderName(Path.GetFileNameWithoutExtension(pdfPath));
            // The one-based index prefix keeps folders apart even when two names sanitise alike;
            // the third file "Deed" becomes "003-Deed".
            var documentOutputFolder = Path.Combine(ocrRoot, $"{fileIndex + 1:000}-{safeName}");
            var currentFile = fileIndex + 1;
            // Splits the range 2–78 into equal bands per file. With three files the bands are
            // 2–27, 27–52 and 52–78. With many files a band can be empty, so fileSpan is kept at
            // least 1 and the clamp below keeps reports inside the band.
            var fileStart = 2 + (int)Math.Floor(fileIndex * 76.0 / pdfFiles.Length);
            var fileEnd = 2 + (int)Math.Floor((fileIndex + 1) * 76.0 / pdfFiles.Length);
            var fileSpan = Math.Max(1, fileEnd - fileStart);

            progress?.Report(new PdfOcrBatchProgress(
                fileStart,
                $"OCR {currentFile} of {pdfFiles.Length}: {Path.GetFileName(pdfPath)}",
                currentFile,
                pdfFiles.Length,
                0,
                0));

            var pdfProgress = new Progress<PdfOcrProgress>(p =>
            {
                // Maps the processor's own 0–100 into this file's band: at 50% in band 27–52 this
                // is 27 + round(12.5) = 27 + 12 = 39, since Math.Round rounds halves to even.
                var overall = fileStart + (int)Math.Round(p.Percent / 100.0 * fileSpan);
                progress?.Report(new PdfOcrBatchProgress(
                    Math.Clamp(overall, fileStart, fileEnd),
                    Path.GetFileName(pdfPath) + " - " + p.Status,
                    currentFile,
                    pdfFiles.Length,
                    p.CurrentPage,
                    p.PageCount));
            });

            var ocr = await ocrProcessor.ProcessAsync(pdfPath, documentOutputFolder, pdfProgress, cancellationToken);
            // When a PDF splits into more than one instrument, a segmentation JSON and one text
            // file per instrument are written, and the segment is handed to the quality gate; a
            // single instrument gets null there.
            var instruments = segmenter.Segment(ocr);
            if (instruments.Count > 1)
                WriteSegmentationSummary(documentOutputFolder, instruments);

            foreach (var instrument in instruments)
            {
                var extracted = extractor.Extract(instrument.Ocr);
                extracted = PdfOcrFieldQualityGate.Apply(instrument.Ocr, extracted, instruments.Count > 1 ? instrument : null);
                documents.Add(new PdfOcrBatchDocumentResult(instrument.Ocr, extracted));

                if (instruments.Count > 1)
                {
                    File.WriteAllText(
                        Path.Combine(documentOutputFolder, $"instrument-{instrument.SegmentIndex:000}.txt"),
                        instrument.Ocr.CombinedText,
                        System.Text.Encoding.UTF8);
                }
            }

            pdfWatch.Stop();
            // The time covers OCR, segmentation, extraction and the extra file writes for this
            // PDF, so instruments from the same PDF share it in the summary.
            pdfProcessingSeconds[Path.GetFullPath(pdfPath)] = pdfWatch.Elapsed.TotalSeconds;
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new PdfOcrBatchProgress(79, "Cross-checking instruments within the PDF batch...", pdfFiles.Length, pdfFiles.Length, 0, 0));
        // Reconciliation needs every instrument from every PDF, so it runs once after the loop and
        // replaces the list used by everything that follows.
        documents = new PdfOcrBatchReconciler().Reconcile(documents);

        progress?.Report(new PdfOcrBatchProgress(80, "Writing generated runsheet...", pdfFiles.Length, pdfFiles.Length, 0, 0));
        var runsheetPath = Path.Combine(fullOutputFolder, "GALVATRA Runsheet.xlsx");
        var writer = new PdfOcrRunsheetWriter();
        // The runsheet must exist on disk first because the flowchart converter reads it from
        // runsheetPath.
        writer.Write(runsheetPath, documents.Select(d => d.Extracted).ToList());

        var flowchartPath = Path.Combine(fullOutputFolder, "GALVATRA Flowchart.xlsx");
        var flowchartError = string.Empty;
        progress?.Report(new PdfOcrBatchProgress(88, "Attempting to create flowchart...", pdfFiles.Length, pdfFiles.Length, 0, 0));
        // A flowchart failure does not fail the batch; its message goes into the result and the
        // summary instead.
        try
        {
            var converterProgress = new Progress<int>(value =>
            {
                var clamped = Math.Clamp(value, 0, 100);
                // Maps the converter's 0–100 onto 88–98: a value of 55 gives 88 + round(5.5) = 94.
                var overall = 88 + (int)Math.Round(clamped * 0.10);
                progress?.Report(new PdfOcrBatchProgress(
                    Math.Min(98, overall),
                    "Creating flowchart from extracted OCR data...",
                    pdfFiles.Length,
                    pdfFiles.Length,
                    0,
                    0));
            });

            await ConvertRunsheetToFlowchartOnStaThreadAsync(runsheetPath, flowchartPath, converterProgress);
        }
        catch (Exception ex)
        {
            // The innermost exception's message is kept, and any half-written flowchart is deleted
            // so later File.Exists checks report no flowchart; a failed delete is ignored.
            flowchartError = ex.GetBaseException().Message;
            if (File.Exists(flowchartPath))
            {
                try { File.Delete(flowchartPath); }
                catch { }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new PdfOcrBatchProgress(98, "Writing OCR batch review summary...", pdfFiles.Length, pdfFiles.Length, 0, 0));
        var summaryPath = Path.Combine(fullOutputFolder, "ocr-batch-summary.json");
        batchWatch.Stop();
        WriteSummary(summaryPath, fullInputFolder, fullOutputFolder, pdfFiles.Length, runsheetPath, flowchartPath, flowchartError, documents, pdfProcessingSeconds, batchWatch.Elapsed.TotalSeconds);

        progress?.Report(new PdfOcrBatchProgress(100, "OCR directory processing complete.", pdfFiles.Length, pdfFiles.Length, 0, 0));

        // The flowchart path is returned empty whenever no flowchart file is on disk, with the
        // reason, if any, in flowchartError.
        return new PdfOcrBatchResult(
            fullInputFolder,
            fullOutputFolder,
            pdfFiles.Length,
            documents.Count,
            runsheetPath,
            File.Exists(flowchartPath) ? flowchartPath : string.Empty,
            flowchartError,
            summaryPath,
            documents);
    }

    public static string BuildDefaultOutputFolder(string inputFolder)
    {
        // A relative input folder is resolved against the current directory before the subfolder
        // name is added.
        return Path.Combine(Path.GetFullPath(inputFolder), "GALVATRA Output");
    }

    private static Task ConvertRunsheetToFlowchartOnStaThreadAsync(
        string runsheetPath,
        string flowchartPath,
        IProgress<int> progress)
    {
        // The task completes with the converter's outcome, so an exception thrown on the thread
        // surfaces at the caller's await.
        var tcs = new TaskCompletionSource<bool>();
        var thread = new Thread(() =>
        {
            try
            {
                new functions.Run2FlowConverter().ConvertRunsheetToFlowchart(runsheetPath, flowchartPath, progress);
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if the application exits
            // mid-conversion.
            IsBackground = true
        };

        // Apartment state has to be set before Start; the Boolean result of TrySetApartmentState
        // is not checked.
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private static void WriteSummary(
        string summaryPath,
        string inputFolder,
        string outputFolder,
        int pdfCount,
        string runsheetPath,
        string flowchartPath,
        string flowchartError,
        IReadOnlyList<PdfOcrBatchDocumentResult> documents,
        IReadOnlyDictionary<string, double> pdfProcessingSeconds,
        double totalProcessingSeconds)
    {
        // Anonymous object property names become the JSON keys, so renaming a member here changes
        // the summary format. Entry members use their own names as keys, and a document whose PDF
        // has no recorded time gets processingSeconds 0.
        var payload = new
        {
            inputFolder,
            outputFolder,
            pdfCount,
            documentCount = documents.Count,
            runsheetPath,
            flowchartPath = File.Exists(flowchartPath) ? flowchartPath : string.Empty,
            flowchartError,
            totalProcessingSeconds = Math.Round(totalProcessingSeconds, 3),
            documents = documents.Select(d => new
            {
                inputPdf = d.Ocr.InputPdf,
                processingSeconds = pdfProcessingSeconds.TryGetValue(Path.GetFullPath(d.Ocr.InputPdf), out var seconds) ? Math.Round(seconds, 3) : 0,
                outputFolder = d.Ocr.OutputFolder,
                averageConfidence = d.Ocr.AverageConfidence,
                pageCount = d.Ocr.PageCount,
                entry = new
                {
                    d.Extracted.Entry.RecordationType,
                    d.Extracted.Entry.InstrumentName,
                    d.Extracted.Entry.InstrumentType,
                    d.Extracted.Entry.InstrumentNumber,
                    d.Extracted.Entry.InstrumentDate,
                    d.Extracted.Entry.EffectiveDate,
                    d.Extracted.Entry.RecordedDate,
                    d.Extracted.FiledDate,
                    d.Extracted.Entry.Book,
                    d.Extracted.Entry.Page,
                    d.Extracted.Entry.County,
                    d.Extracted.Entry.State,
                    d.Extracted.Entry.Grantor,
                    d.Extracted.Entry.Grantee,
                    d.Extracted.Entry.TractDescription,
                    d.Extracted.Entry.AbstractorsNotes,
                    d.Extracted.OcrRelationship,
                    d.Extracted.OcrMissingReferencesJson
                },
                warnings = d.Extracted.Warnings
            })
        };

        File.WriteAllText(summaryPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }

    private static void WriteSegmentationSummary(
        string outputFolder,
        IReadOnlyList<PdfOcrInstrumentSegment> segments)
    {
        // One JSON object per segment, written into that PDF's output folder only when it split
        // into several instruments.
        var payload = segments.Select(segment => new
        {
            segmentIndex = segment.SegmentIndex,
            segmentCount = segment.SegmentCount,
            startPdfPage = segment.StartPdfPage,
            startsMidInstrument = segment.StartsMidInstrument,
            recordingPageNeedsReview = segment.RecordingPageNeedsReview,
            inferredRecordPage = segment.InferredRecordPage,
            averageConfidence = segment.Ocr.AverageConfidence,
            textLength = segment.Ocr.CombinedText.Length
        });

        File.WriteAllText(
            Path.Combine(outputFolder, "instrument-segmentation.json"),
            JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }),
            System.Text.Encoding.UTF8);
    }

    private static string MakeSafeFolderName(string value)
    {
        // Each character the platform forbids in file names becomes '_', then the result is
        // trimmed; an empty or whitespace-only name such as " " falls back to "document".
        var cleaned = value;
        foreach (var invalid in Path.GetInvalidFileNameChars())
            cleaned = cleaned.Replace(invalid, '_');

        cleaned = cleaned.Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "document" : cleaned;
    }
}
